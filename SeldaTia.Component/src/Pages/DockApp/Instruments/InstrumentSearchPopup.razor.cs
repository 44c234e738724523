/*
 * Backs an instrument search dialog. A search is sent to the engine and the results are grouped by
 * source name. Each picked result goes to ConfigAction as a clone.
 */
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Instruments
{
    public partial class InstrumentSearchPopup: ComponentBase
    {
        [CascadingParameter]
        public IMudDialogInstance MudDialog { get; set; } = null!;

        [Parameter]
        public Action<InstrumentConfig>? ConfigAction { get; set; }

        [Parameter]
        public bool SingleOnly { get; set; }

        [Inject]
        private IInstrumentEngine _instrument { get; set; } = null!;

        private async Task<Dictionary<string, InstrumentConfig[]>> OnSearch(string search)
        {
            var resp = await _instrument.SearchSourceInstrument(search);
            if (resp.Success)
            {
                // Results that share a SourceName land in one array; a failed search gives an
                // empty dictionary.
                return resp.Data.GroupBy(x => x.SourceName).ToDictionary(x => x.Key, x => x.ToArray());
            }

            return [];
        }

        private string ToStringData(InstrumentConfig config)
        {
            return config.SymbolSourceMarket;
        }

        private void SelectedItem(InstrumentConfig data)
        {
            // The callback gets a clone, while the dialog result is the original item.
            ConfigAction?.Invoke(data.Clone());
            // Without SingleOnly the dialog stays open for further picks.
            if (SingleOnly)
            {
                MudDialog.Close(data);
            }
        }
    }
}
