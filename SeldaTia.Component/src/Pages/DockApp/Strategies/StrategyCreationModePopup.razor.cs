/*
 * Closes the surrounding dialog with an Ok result holding the chosen mode, New or Existing, or a
 * reserved back marker, so the caller can tell a back request from a choice.
 */
using Lanrafen.Model.App;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Strategies;

public partial class StrategyCreationModePopup : ComponentBase
{
    private const string BackResult = "__back__";

    public const string NewMode = "New";
    public const string ExistingMode = "Existing";

    [Parameter]
    public string? CategoryId { get; set; }

    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    private void SelectMode(string mode)
    {
        MudDialog?.Close(DialogResult.Ok(mode));
    }

    private void OnModeKeyDown(KeyboardEventArgs args, string mode)
    {
        // Enter or Space picks the mode, matching a click.
        if (args.Key == "Enter" || args.Key == " ")
        {
            SelectMode(mode);
        }
    }

    private void OnBackRequested()
    {
        MudDialog?.Close(DialogResult.Ok(BackResult));
    }

    /// <summary>
    /// Uses the catalog name, then the raw id, then generic text when no id is set.
    /// </summary>
    private string SelectedCategoryName
        => StrategyCategoryCatalog.FindCategory(CategoryId)?.Name ?? CategoryId ?? "this category";
}
