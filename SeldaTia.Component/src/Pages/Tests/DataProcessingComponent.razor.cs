using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Tests
{
    /// <summary>
    /// "Signal Lab": one of the price engines of the analytics on the chosen instruments' buckets.
    /// The weight engines give one weight per instrument and chart the weighted basket; the
    /// regressions take the first active instrument (by symbol) as their target. CUSUM gives each
    /// instrument's signal and charts the first one's markers.
    /// </summary>
    public partial class DataProcessingComponent : ComponentBase
    {
        public enum SignalMethod { PCA, Ridge, Lasso, ElasticNet, RollingBasket, Cusum }

        [Inject] private IHistoryEngine _history { get; set; }
        [Inject] private ISnackbar _snack { get; set; }
        [Parameter] public ObservableList<InstrumentConfig> Instruments { get; set; }
        [Parameter] public InstrumentGroup[] Groups { get; set; }
        [Parameter] public SourceInstrumentGroup[] SourceGroups { get; set; }
        TradingViewChart _chart;

        int Bucket = 300;
        DateTime? Start = DateTime.Today.AddDays(-7);
        DateTime? End = DateTime.Today;
        SignalMethod Method;
        double Lambda = 1e-4;
        double Alpha = 0.5;
        int Window = 20;
        double Threshold = 1;
        double Drift;

        private bool IsBusy;
        private string Status = "Select instruments and run.";
        private UIDataTable<string> mainTable = new("Symbol", "Weight");

        private async Task RunEngine()
        {
            // Ordering by symbol fixes which instrument the regressions take as target and which
            // one CUSUM charts.
            var configs = Instruments.Where(x => x.IsActive).OrderBy(x => x.Symbol).ToArray();
            // CUSUM runs per instrument, so one is enough; the weight methods need at least two.
            var needed = Method == SignalMethod.Cusum ? 1 : 2;
            if (configs.Length < needed)
            {
                _snack.Add($"Select at least {needed} active instrument{(needed > 1 ? "s" : "")}.", Severity.Warning);
                return;
            }

            IsBusy = true;
            await InvokeAsync(StateHasChanged);
            try
            {
                var history = await _history.GetPriceBuckets(new HistoryRequest { Start = Start ?? DateTime.Today, End = End ?? DateTime.Today, Bucket = Bucket, Configs = configs });
                // A failed fetch becomes an empty table, so the row check below catches it. If
                // Error is null, the generic message is shown.
                var buckets = history.Success ? history.Data : [];
                var table = new MatrixTable(buckets);
                if (table.Rows.Count < 5 || table.Columns.Count < needed)
                {
                    _snack.Add(history.Error ?? "No history data available for selected inputs.", Severity.Warning);
                    return;
                }

                string Symbol(string identifier) => configs.FirstOrDefault(x => x.Identifier == identifier)?.Symbol ?? identifier;
                var keys = table.Columns.Keys.ToList();
                // The target is the first instrument by symbol that has a column. Its index is its
                // position in the Columns key order, the order the regressions and ByColumn use.
                var target = keys.IndexOf(configs.First(x => table.Columns.ContainsKey(x.Identifier)).Identifier);
                await _chart.Clear();
                if (Method == SignalMethod.Cusum)
                {
                    mainTable = new("Symbol", "Signal");
                    foreach (var column in table.Columns)
                    {
                        mainTable.Add(Symbol(column.Key), CusumEngine.CalculateSignal(column.Value, Threshold, Drift).ToString());
                    }
                    // Only the target's CUSUM line and markers are charted; the other instruments
                    // get just a table row.
                    var cusum = CusumEngine.CalculateCuSum([.. table.Columns[keys[target]]], Window, Threshold, Drift);
                    await _chart.CreateLine(new ChartHandler { DisplayName = Symbol(keys[target]), Color = Colors.Cyan.Accent2 }, cusum.ToArray());
                    await _chart.SetMarker(Symbol(keys[target]), cusum.Where(x => x.Marker != null).Select(x => x.Marker).ToArray());
                    Status = $"CUSUM of {keys.Count} instruments.";
                    return;
                }

                // PCA gets the raw buckets rather than the table. Lasso and ElasticNet return
                // arrays in column order, which ByColumn names.
                var weights = Method switch
                {
                    SignalMethod.PCA => PCAEngine.Run(buckets),
                    SignalMethod.Ridge => RidgeEngine.CalculateWeights(table, Lambda, 100, 1e-6, target),
                    SignalMethod.Lasso => ByColumn(keys, LassoEngine.CalculateWeights(table, Lambda, 1000, 1e-9, target)),
                    SignalMethod.ElasticNet => ByColumn(keys, ElasticNetEngine.CalculateWeights(table, Lambda, Alpha, 1000, 1e-9, target)),
                    _ => RollingBasketEngine.CalculateWindowSignal(table, Window).Item1,
                };
                mainTable = new("Symbol", "Weight");
                foreach (var weight in weights)
                {
                    mainTable.Add(Symbol(weight.Key), weight.Value.ToString("N4"));
                }

                // The basket: each row's closes weighted and summed.
                var basket = table.Rows.Select(row => new ChartContent("Basket", row.Sum(x => weights.GetValueOrDefault(x.Identifier) * x.Close), row[0].DateTime)).ToArray();
                await _chart.CreateLine(new ChartHandler { DisplayName = "Basket", Color = Colors.Cyan.Accent2 }, basket);
                Status = weights.Count == 0 ? $"{Method} found no weights." : $"{Method} weights of {weights.Count} instruments.";
            }
            finally
            {
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Extra weights past the key count are dropped: 4 weights for 3 keys keep the first three.
        /// With fewer weights than keys, the last keys get none.
        /// </summary>
        private static Dictionary<string, double> ByColumn(List<string> keys, double[] weights) =>
            weights.Select((w, i) => (w, i)).Where(x => x.i < keys.Count).ToDictionary(x => keys[x.i], x => x.w);
    }
}
