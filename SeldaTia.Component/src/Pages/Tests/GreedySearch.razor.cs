using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Tests
{
    /// <summary>
    /// "Hedge Fit": greedy search over baskets of the chosen instruments for the combination whose
    /// summed returns are least autocorrelated (PairSelectionTest). Each improvement is one row.
    /// </summary>
    public partial class GreedySearch : ComponentBase
    {
        [Inject] private IHistoryEngine _history { get; set; }
        [Inject] private ISnackbar _snack { get; set; }
        [Parameter] public ObservableList<InstrumentConfig> Instruments { get; set; }
        [Parameter] public InstrumentGroup[] Groups { get; set; }
        [Parameter] public SourceInstrumentGroup[] SourceGroups { get; set; }

        int Bucket = 60;
        int NumAssets = 2;
        int MaxLag = 5;
        DateTime? Start = DateTime.Today.AddDays(-7);
        DateTime? End = DateTime.Today;

        private bool IsBusy;
        private string Status = "Select instruments and run.";
        private UIDataTable<string> mainTable = new("Basket", "Score");

        private async Task RunSearch()
        {
            var configs = Instruments.Where(x => x.IsActive).ToArray();
            // Needs two instruments, or NumAssets if that is larger: NumAssets 4 needs 4 active
            // ones.
            if (configs.Length < Math.Max(2, NumAssets))
            {
                _snack.Add($"Select at least {Math.Max(2, NumAssets)} active instruments.", Severity.Warning);
                return;
            }

            IsBusy = true;
            // Cleared before the run because the search appends one row per improvement, and the
            // status reads the last row.
            mainTable.Clear();
            await InvokeAsync(StateHasChanged);
            try
            {
                var history = await _history.GetPriceBuckets(new HistoryRequest { Start = Start ?? DateTime.Today, End = End ?? DateTime.Today, Bucket = Bucket, Configs = configs });
                if (!history.Success || history.Data.Length == 0)
                {
                    _snack.Add(history.Error ?? "No history data available for selected inputs.", Severity.Warning);
                    return;
                }

                var stockData = PairSelectionTest.CreateStockData(history.Data, configs);
                var best = await PairSelectionTest.FindBestPortfolioGreedy(stockData, mainTable, NumAssets, MaxLag);
                // The last row is the latest improvement, so it is the best basket; an empty table
                // means no basket scored.
                Status = mainTable.DataSet.Count == 0 ? "No basket gave a finite score." : $"Best basket {mainTable.DataSet[^1].Key}: {best:N4}";
            }
            finally
            {
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
