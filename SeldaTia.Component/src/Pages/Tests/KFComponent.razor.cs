using Lanrafen.Analytics.IntegrationEngines;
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
    /// "Kalman Beta": the Kalman estimators on the chosen instruments through KalmanRunManager. In
    /// Pairs mode the first active instrument (by symbol) is the target and the second the hedge;
    /// in Single mode the first one is filtered alone.
    /// </summary>
    public partial class KFComponent : ComponentBase
    {
        /// <summary>
        /// The only run. Parameters looks up this entry, so the constructor must register it before
        /// the first render.
        /// </summary>
        private const string RunId = "Run 1";

        [Inject] private IHistoryEngine _history { get; set; }
        [Inject] private ISnackbar _snack { get; set; }
        [Parameter] public ObservableList<InstrumentConfig> Instruments { get; set; }
        [Parameter] public InstrumentGroup[] Groups { get; set; }
        [Parameter] public SourceInstrumentGroup[] SourceGroups { get; set; }

        int Bucket = 300;
        DateTime? Start = DateTime.Today.AddDays(-7);
        DateTime? End = DateTime.Today;

        private bool IsBusy;
        private string Status = "Select instruments and run.";
        private readonly KalmanRunManager _manager;
        private KalmanRunParameters Parameters => _manager.ParametersByRunId[RunId];
        private List<KeyValuePair<string, string>> Summary = [];
        private ChartStackModel Charts = new() { StackId = "kf-stack" };

        // The closes and times the runner filters, set by each run before RunNow.
        private double[] _target = [];
        private double[] _hedge = [];
        private DateTime[] _times = [];

        public KFComponent()
        {
            // The manager calls Run back. Run reads _target, _hedge and _times, so RunFilter must
            // set them before RunNow.
            _manager = new KalmanRunManager(Run);
            _manager.Reset(RunId, id => new KalmanRunParameters { RunId = id });
        }

        private async Task RunFilter()
        {
            // Sorting by symbol fixes which instrument is the target and which is the hedge.
            var configs = Instruments.Where(x => x.IsActive).OrderBy(x => x.Symbol).ToArray();
            var needed = Parameters.Mode == KalmanRunMode.Pairs ? 2 : 1;
            if (configs.Length < needed)
            {
                _snack.Add(needed == 2 ? "Select a target and a hedge instrument." : "Select an instrument.", Severity.Warning);
                return;
            }

            IsBusy = true;
            await InvokeAsync(StateHasChanged);
            try
            {
                // Only the first one or two instruments by symbol are fetched; the rest are
                // ignored.
                configs = configs.Take(needed).ToArray();
                var history = await _history.GetPriceBuckets(new HistoryRequest { Start = Start ?? DateTime.Today, End = End ?? DateTime.Today, Bucket = Bucket, Configs = configs });
                var table = new MatrixTable(history.Success ? history.Data : []);
                // Needs at least two rows, and a column for every chosen instrument, before it
                // indexes them below.
                if (table.Rows.Count < 2 || configs.Any(x => !table.Columns.ContainsKey(x.Identifier)))
                {
                    _snack.Add(history.Error ?? "No history data available for selected inputs.", Severity.Warning);
                    return;
                }

                // Both columns are cut to the shorter one, as KalmanJob does.
                var columns = configs.Select(x => table.Columns[x.Identifier]).ToArray();
                // With 300 target bars and 298 hedge bars, both are cut to 298, and the times come
                // from the target's first 298.
                var n = columns.Min(x => x.Count);
                _times = columns[0].Take(n).Select(x => x.DateTime).ToArray();
                _target = columns[0].Take(n).Select(x => x.Close).ToArray();
                _hedge = needed == 2 ? columns[1].Take(n).Select(x => x.Close).ToArray() : [];
                var result = await Task.Run(() => _manager.RunNow(RunId));
                Show(result, string.Join(" / ", configs.Select(x => x.Symbol)));
            }
            finally
            {
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Pairs mode traces target against hedge; Single mode uses only _target. _times is passed
        /// through unchanged.
        /// </summary>
        private KalmanRunResult Run(KalmanRunParameters parameters)
        {
            if (parameters.Mode == KalmanRunMode.Pairs)
            {
                var trace = new KalmanHedgeEstimator(parameters.PairsConfig).RunTrace(_target, _hedge).Points;
                var diagnostics = Diagnose(trace.Count, trace.Select(x => x.Residual), trace.Select(x => x.NormalizedInnovation));
                return new KalmanRunResult(parameters.RunId, parameters.Mode, _times, trace, null, diagnostics);
            }

            IReadOnlyList<KalmanSingleTracePoint> points;
            if (parameters.SingleModel == KalmanSingleModel.LocalLevel)
            {
                points = new KalmanSingleEstimator(parameters.SingleConfig).RunTrace(_target).Points;
            }
            else
            {
                var config = parameters.SingleLevelSlopeConfig;
                var estimator = new KalmanLevelSlopeEstimator(config);
                points = _target.Select(price =>
                {
                    var r = estimator.Update(price);
                    return new KalmanSingleTracePoint(price, config.UseLogs ? Math.Log(price) : price, r.Level, r.LevelStd, r.Innovation,
                        r.InnovationVar, r.NormalizedInnovation, r.R, r.QLevel, estimator.State.IsInitialized, r.PredictedLevelStd);
                }).ToArray();
            }
            // In Single mode the residual is observed minus level; in Pairs mode it comes from the
            // trace.
            var single = Diagnose(points.Count, points.Select(x => x.Observed - x.Level), points.Select(x => x.NormalizedInnovation));
            return new KalmanRunResult(parameters.RunId, parameters.Mode, _times, null, points, single);
        }

        /// <summary>Half-life of the residuals and Ljung-Box of the innovations, on their finite values.</summary>
        private static KalmanDiagnosticsSummary Diagnose(int count, IEnumerable<double> residuals, IEnumerable<double> innovations)
        {
            // Ljung-Box with 20 lags runs only on more than 20 finite innovations; otherwise it
            // stays null and shows as "-".
            var finite = innovations.Where(double.IsFinite).ToArray();
            return new KalmanDiagnosticsSummary
            {
                SampleCount = count,
                HalfLife = KalmanDiagnostics.EstimateHalfLife(residuals.Where(double.IsFinite).ToArray()),
                LjungBox = finite.Length > 20 ? KalmanDiagnostics.LjungBox(finite, 20) : null,
            };
        }

        private void Show(KalmanRunResult result, string symbols)
        {
            var d = result.Diagnostics;
            Summary =
            [
                new("Samples", d.SampleCount.ToString()),
                new("Half-life (bars)", d.HalfLife?.ToString("N2") ?? "-"),
                new("Ljung-Box Q", d.LjungBox?.Q.ToString("N2") ?? "-"),
                new("Ljung-Box p", d.LjungBox?.PValue.ToString("N4") ?? "-"),
            ];

            // Times are read as UTC whatever their Kind, then turned into Unix seconds.
            var time = result.Time.Select(x => new DateTimeOffset(DateTime.SpecifyKind(x, DateTimeKind.Utc)).ToUnixTimeSeconds()).ToArray();
            List<ChartTimePoint> Line(IEnumerable<double> values) =>
                values.Select((v, i) => new ChartTimePoint { TimeUnixSec = time[i], Value = v }).Where(x => double.IsFinite(x.Value)).ToList();
            ChartPanelModel Panel(string id, string title, params (string Name, string Color, List<ChartTimePoint> Data)[] lines) => new()
            {
                PanelId = id, Title = title,
                Series = lines.Select(x => new ChartSeriesDefinition { SeriesId = x.Name, Name = x.Name, Color = x.Color }).ToList(),
                LineDataBySeriesId = lines.ToDictionary(x => x.Name, x => x.Data),
            };

            if (result.Mode == KalmanRunMode.Pairs)
            {
                // The last point holds the estimate after all bars.
                var last = result.PairsTrace[^1];
                Summary.Add(new("Beta", last.Beta.ToString("N4")));
                Summary.Add(new("Alpha", last.Alpha.ToString("N4")));
                Charts = new ChartStackModel
                {
                    StackId = "kf-stack",
                    Panels =
                    [
                        Panel("kf-beta", "Beta", ("Beta", "#5eead4", Line(result.PairsTrace.Select(x => x.Beta)))),
                        Panel("kf-residual", "Residual", ("Residual", "#f59e0b", Line(result.PairsTrace.Select(x => x.Residual)))),
                    ]
                };
            }
            else
            {
                var last = result.SingleTrace[^1];
                Summary.Add(new("Level", last.Level.ToString("N4")));
                Charts = new ChartStackModel
                {
                    StackId = "kf-stack",
                    Panels =
                    [
                        Panel("kf-prices", "Price and level", ("Price", "#94a3b8", Line(result.SingleTrace.Select(x => x.Observed))),
                            ("Level", "#5eead4", Line(result.SingleTrace.Select(x => x.Level)))),
                        Panel("kf-innovation", "Normalized innovation", ("Innovation", "#f59e0b", Line(result.SingleTrace.Select(x => x.NormalizedInnovation)))),
                    ]
                };
            }
            Status = $"{result.Mode} {symbols}: {d.SampleCount} samples.";
        }
    }
}
