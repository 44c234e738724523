/*
 * Lists the running instruments in a MudDataGrid with sortable Symbol and Source columns, with a
 * total count below the grid. The grid's Groupable flag and the Source column's GroupBy let rows
 * be grouped by SourceName. The data is fetched once, after the first render, from IAdminEngine.
 */
namespace SeldaTia.Component.Pages.Admin;
using System.Linq.Expressions;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;


[Layout(typeof(AdminLayout))]
[Route("/admin/instruments")]
public class InstrumentsPage : ComponentBase
{
    [Inject]
    private IAdminEngine _admin { get; set; } = default!;

    /// <summary>
    /// Starts empty, so the first render shows an empty grid and Total: 0 until the load finishes.
    /// </summary>
    private InstrumentConfig[] Instruments = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDataGrid<InstrumentConfig>>(0);
        builder.AddComponentParameter(1, "Height", "75vh");
        builder.AddComponentParameter(2, "Items", (IEnumerable<InstrumentConfig>)Instruments);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Striped", true);
        builder.AddComponentParameter(5, "Hover", true);
        builder.AddComponentParameter(6, "Groupable", true);
        builder.AddAttribute(7, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<PropertyColumn<InstrumentConfig, string>>(0);
            columns.AddComponentParameter(1, "Sortable", (bool?)true);
            columns.AddComponentParameter(2, "Property", (Expression<Func<InstrumentConfig, string>>)(x => x.Symbol));
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<InstrumentConfig, string>>(3);
            columns.AddComponentParameter(4, "Groupable", (bool?)true);
            columns.AddComponentParameter(5, "Sortable", (bool?)true);
            // GroupBy sets the group key to the same SourceName the column displays, so each group
            // holds the instruments of one source.
            columns.AddComponentParameter(6, "GroupBy", new Func<InstrumentConfig, object>(x => x.SourceName));
            columns.AddComponentParameter(7, "Property", (Expression<Func<InstrumentConfig, string>>)(x => x.SourceName));
            columns.AddComponentParameter(8, "Title", "Source");
            columns.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(8);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, "Total: ");
            content.AddContent(1, Instruments.Length);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Fetches only on the first render. OnAfterRender does not re-render by itself, so
    /// StateHasChanged runs through InvokeAsync once data arrives. On a failed response the grid
    /// stays empty and no message is shown.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if(firstRender)
        {
            var response = await _admin.GetAllRunningInstrument();

            if(response.Success)
            {
                Instruments = response.Data;
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
