/*
 * Runs an external script through the injected platform service with the first Python engine
 * listed, then has that engine fill a two-column Parameter/Data table from the response. The
 * component clears the table and sets a busy flag before the call, and clears the flag afterwards.
 */
using Lanrafen.Analytics;
using Lanrafen.Analytics.PythonEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SeldaTia.Component.Pages.Tests
{
    public partial class MlProcessingComponent : ComponentBase
    {
        [Inject] IPlatformService PlatformService { get; set; }
        [Parameter] public ObservableList<InstrumentConfig> Instruments { get; set; }
        [Parameter] public InstrumentGroup[] Groups { get; set; }
        [Parameter] public SourceInstrumentGroup[] SourceGroups { get; set; }
        TradingViewChart _chart;

        int Bucket = 60;

        DateTime? Start = DateTime.Today.AddDays(-7);
        DateTime? End = DateTime.Today;

        /// <summary>
        /// FirstOrDefault gives null when GetEngines lists no engines.
        /// </summary>
        private BasePythonEngine CurrentEngine =
            BasePythonEngine.GetEngines().FirstOrDefault();

        private bool IsBusy = false;

        private UIDataTable<string> mainTable = new UIDataTable<string>(new string[] { "Parameter", "Data" });

        private async void RunSelectedMethod()
        {
            mainTable.Clear();
            IsBusy = true;
            // Re-renders before the await so the emptied table and busy state show while the
            // script runs.
            await InvokeAsync(StateHasChanged);

            var response = await PlatformService.RunExternalScript(CurrentEngine);

            // The engine writes the response into mainTable, so the next render shows its rows.
            CurrentEngine.Process(mainTable, response);

            IsBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }
}
