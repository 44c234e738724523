/*
 * Shows instrument groups as a quick-pick list. After the first render it loads groups and configs
 * from the injected engine. A group click turns the group's comma-separated symbols into matching
 * configs and reports them through OnListSelected; closing reports an empty array.
 */
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.DockApp.Instruments
{
    public partial class InstrumentQuickListPopup: ComponentBase
    {
        [Inject]
        private IInstrumentEngine _instrument { get; set; } = null!;

        [Parameter]
        public EventCallback<InstrumentConfig[]> OnListSelected { get; set; }

        private InstrumentGroup[] Groups = [];

        /// <summary>
        /// Both arrays stay empty until the first-render load finishes, so a group click before
        /// then reports an empty list.
        /// </summary>
        private InstrumentConfig[] Configs = [];

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                var grResp = await _instrument.GetInstrumentGroups();
                var cResp = await _instrument.GetInstrumentConfigs();

                // A failed response leaves that array empty instead of holding null.
                Configs = cResp.Success ? cResp.Data : [];
                Groups = grResp.Success ? grResp.Data : [];

                // The data arrives after rendering, so a re-render is requested to show it.
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Close popup
        /// </summary>
        private void Close()
        {
            // An empty array means the popup closed with nothing chosen.
            OnListSelected.InvokeAsync([]);
        }

        private async void OnGroupClick(InstrumentGroup group)
        {
            var searches = new List<InstrumentConfig>();
            if (group?.Symbols != null)
            {
                // Entries are matched exactly against Identifier. Entries with no config are
                // skipped, and a repeated entry adds its config again.
                var symbols = group.Symbols.Split(",");
                foreach (var item in symbols)
                {
                    var config = Configs.FirstOrDefault(x => x.Identifier == item);
                    if (config != null)
                    {
                        searches.Add(config);
                    }
                }
            }

            // For example, with "B1,A1,Q9" and no config for Q9, this reports the two matched
            // configs ordered by Symbol.
            await OnListSelected.InvokeAsync([.. searches.OrderBy(x => x.Symbol)]);
        }
    }
}
