/*
 * Loads instrument groups, source groups and instrument configs once the page first renders, after
 * the user state provider's nodes are set up. Configs go into an observable list whose changes
 * trigger a re-render, and a load error is shown as an error snackbar.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using SeldaTia.Component.Pages.Tests.Cointegration;
using SeldaTia.Component.Pages.Tests.Features.CandidateFiltering;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.ComponentModel;

namespace SeldaTia.Component.Pages.Tests;
[Layout(typeof(UserLayout))]
public partial class CointegrationTestPage : ComponentBase
{
    [Inject]
    private UserStateProvider  _provider{ get; set; }
    [Inject]
    private IInstrumentEngine _instrument { get; set; }
    [Inject]
    private IDialogService _dialog { get; set; }
    [Inject]
    private ISnackbar _snack { get; set; }


    /// <summary>
    /// Every change to this list asks the page to re-render, through the handler attached on the
    /// first render.
    /// </summary>
    private ObservableList<InstrumentConfig> SelectedConfigs = [];
    private InstrumentGroup[] _groups = [];
    private SourceInstrumentGroup[] SourceGroups = [];

    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            try
            {
                await _provider.InitializeNodes(reqJsStream: false);

                // Attached before the configs are added so each Add below queues a re-render; this
                // runs once, because the block only executes on the first render.
                SelectedConfigs.CollectionChanged += (s, e) =>
                {
                    InvokeAsync(StateHasChanged);
                };

                var groupDatas = await _instrument.GetInstrumentGroups();
                var sourceGroupDatas = await _instrument.GetNordnetInstrumentGroup();
                var configs = await _instrument.GetInstrumentConfigs();
                // A failed result becomes an empty array rather than null, so markup can always
                // enumerate the groups.
                _groups = groupDatas.Success ? groupDatas.Data : [];
                SourceGroups = sourceGroupDatas.Success ? sourceGroupDatas.Data : [];
                if (configs.Success)
                {
                    // For symbols B then A, the list ends up holding A then B.
                    foreach (var item in configs.Data.OrderBy(x => x.Symbol))
                    {
                        SelectedConfigs.Add(item);
                    }
                }
                // The arrays raise no change event, so this render shows them even when no config
                // was added.
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                // A failed load shows its error instead of ending the page's circuit.
                _snack.Add(ex.Message, Severity.Error);
            }
        }

    }

}
