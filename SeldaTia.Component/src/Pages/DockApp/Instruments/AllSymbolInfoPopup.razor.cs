/*
 * Shows a dialog that lists instrument configurations, filters them by a search prefix, groups
 * them by source name and deletes one after the user confirms. When the component initializes, it
 * widens the dialog. After the first render, it loads the configs from the injected engine, clears
 * the busy flag and re-renders. A delete sets the busy flag around the engine call and removes the
 * row from the local list only if the call succeeds.
 */
using SeldaTia.Component.Interfaces;
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Instruments
{
    public partial class AllSymbolInfoPopup
    {
        private string SearchString;

        #region Properties
        [Inject]
        private IDialogService _dialog { get; set; }

        [Inject]
        private IInstrumentEngine _instrument { get; set; }

        [CascadingParameter]
        private IMudDialogInstance MudDialog { get; set; } = null!;

        private readonly List<InstrumentConfig> configs = new();

        /// <summary>
        /// Starts true so the view is busy until the first load ends; it is cleared even when the
        /// load fails, which leaves the list empty.
        /// </summary>
        private bool IsBusy = true;
        #endregion

        protected override void OnInitialized()
        {
            var options = new DialogOptions {  MaxWidth= MaxWidth.ExtraLarge };
            MudDialog.SetOptionsAsync(options);
            base.OnInitialized();
        }

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            // Loading only on the first render stops the re-render requested below from fetching
            // again.
            if (firstRender == true)
            {
                ActionResponse<InstrumentConfig[]> result = await _instrument.GetInstrumentConfigs();
                IsBusy = false;

                if (result.Success == true)
                {
                    configs.AddRange(result.Data);
                }
                
                await InvokeAsync(StateHasChanged);
            }
        }

        private async void OnDelete(InstrumentConfig config)
        {
            string message = $"Sure to delete symbol {config.Symbol} of {config.SourceName}";
            
            
            bool? dialogResult = await _dialog.ShowMessageBox(
                "Delete?",
                message,
                yesText: "OK",
                noText: "No");

            // A No answer or a null result skips the delete.
            if (dialogResult == true)
            {
                IsBusy = true;
                await InvokeAsync(StateHasChanged);

                ActionResponse<bool> deleteResponse = await _instrument.DeleteInstrumentConfig(config);

                if (deleteResponse.Success == true)
                {
                    // The local list changes only when the delete succeeds, so a failed delete
                    // keeps the row.
                    configs.Remove(config);
                }

                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private bool SearchFunc(InstrumentConfig element)
        {
            // Blank text matches every row; otherwise Symbol or Identifier must start with the
            // text, ignoring case, so "eur" matches "EURUSD".
            if (String.IsNullOrWhiteSpace(SearchString))
                return true;
            if (element.Symbol.StartsWith(SearchString, StringComparison.OrdinalIgnoreCase))
                return true;
            if (element.Identifier.StartsWith(SearchString, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Groups rows by SourceName; the groups can be expanded and start collapsed.
        /// </summary>
        private TableGroupDefinition<InstrumentConfig> _groupDefinition = new()
        {
            GroupName = "Group",
            Indentation = false,
            Expandable = true,
            IsInitiallyExpanded = false,
            Selector = (e) => e.SourceName
        };

    }
}
