/*
 * Fetches price buckets for the active instruments over a chosen date range and bucket size, runs
 * PValueTest over them, lists the results by descending score, and charts the residuals of a
 * selected pair. RunAction builds a MatrixTable from the fetched buckets and keeps it. Open reuses
 * that same table for PValueTest.RunAdvanced, so it needs a successful run first. After each
 * successful run the component stores the run's instrument set and parameters, and
 * MarkUniverseChangedSinceRun compares them with the current ones to show a stale-results message.
 * IsBusy stops Open from starting while RunAction or another Open is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using Lanrafen.Analytics;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;

namespace SeldaTia.Component.Pages.Tests.Cointegration
{
    public partial class ADFComponent : ComponentBase, IDisposable
    {
        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        private IHistoryEngine _history { get; set; }
       
        [Inject]
        private ISnackbar _snack { get; set; }

        [Parameter]
        public ObservableList<InstrumentConfig> Instruments { get; set; }

        [Parameter]
        public InstrumentGroup[] _groups { get; set; }

        [Parameter]
        public SourceInstrumentGroup[] SourceGroups { get; set; }

        [Parameter]
        public int Bucket { get; set; }

        [Parameter]
        public DateTime? Start { get; set; }

        [Parameter]
        public DateTime? End { get; set; }

        private List<ADFResult> ADFResults = new();
        private TradingViewChart _tradeView;
        private bool IsBusy;
        private ADFResult CurrentResult;
        private MatrixTable table;
        private Dictionary<string, double> Datas = new();
        private List<KeyValuePair<string, double>> DetailItems = new();
        private int HalfCount;
        private string SelectionInfoMessage;
        /// <summary>
        /// These _lastRun fields are a snapshot of the last successful run and are written only
        /// after the fetch succeeds. An empty signature therefore means there are no results to
        /// compare against.
        /// </summary>
        private DateTime? _lastRunStart;
        private DateTime? _lastRunEnd;
        private int _lastRunBucket;
        private string _lastRunUniverseSignature = string.Empty;
        private string _lastRunUniverseSummary = string.Empty;
        /// <summary>
        /// This field holds the list the handler is attached to, so the handler can be detached
        /// from that same instance even after the Instruments parameter points elsewhere.
        /// </summary>
        private ObservableList<InstrumentConfig> _subscribedInstruments;

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // The handler is moved only when the list reference changes. Without the unsubscribe,
            // a replaced list would keep calling this component, and re-adding on every parameter
            // set would stack duplicate handlers.
            if (!ReferenceEquals(_subscribedInstruments, Instruments))
            {
                if (_subscribedInstruments != null)
                {
                    _subscribedInstruments.CollectionChanged -= OnInstrumentCollectionChanged;
                }

                _subscribedInstruments = Instruments;

                if (_subscribedInstruments != null)
                {
                    _subscribedInstruments.CollectionChanged += OnInstrumentCollectionChanged;
                }
            }

            // This runs on every parameter update, so changes to Start, End or Bucket also refresh
            // the stale-results message.
            MarkUniverseChangedSinceRun();
        }

        private void OnInstrumentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The collection can change outside the renderer's context, so the check is marshalled
            // through InvokeAsync before it touches component state.
            _ = InvokeAsync(MarkUniverseChangedSinceRun);
        }

        private void MarkUniverseChangedSinceRun()
        {
            // With no recorded run there is nothing to compare. This includes a run that had zero
            // active instruments, because its signature is also empty.
            if (string.IsNullOrWhiteSpace(_lastRunUniverseSignature))
            {
                return;
            }

            var currentSignature = BuildActiveUniverseSignature();
            // Signatures are sorted identifier lists, so reordering the list does not count as a
            // change. For example, a run over A and B stores "A|B"; deactivating B gives "A",
            // which differs and triggers the message.
            var universeChanged = !string.Equals(currentSignature, _lastRunUniverseSignature, StringComparison.Ordinal);
            var rangeChanged =
                _lastRunStart != Start ||
                _lastRunEnd != End ||
                _lastRunBucket != Bucket;

            if (!universeChanged && !rangeChanged)
            {
                SelectionInfoMessage = null;
            }
            else
            {
                var reasons = new List<string>();
                if (universeChanged && rangeChanged)
                {
                    // The summary names the instruments of the previous run, not the current
                    // selection.
                    reasons.Add($"instrument universe ({_lastRunUniverseSummary}) and date range");
                }
                else if (universeChanged)
                {
                    reasons.Add($"instrument universe ({_lastRunUniverseSummary})");
                }
                else
                {
                    reasons.Add("date range or bucket size");
                }

                SelectionInfoMessage = $"Parameters changed since last run ({reasons[0]}). Results reflect previous selection. Run again to refresh.";
            }

            _ = InvokeAsync(StateHasChanged);
        }

        private string BuildActiveUniverseSignature()
        {
            if (Instruments == null)
            {
                return string.Empty;
            }

            // The format matches BuildUniverseSignature, so it yields the same string when the
            // active set is unchanged. Ordinal ordering keeps the result independent of culture.
            return string.Join(
                "|",
                Instruments
                    .Where(x => x.IsActive)
                    .Select(x => x.Identifier)
                    .OrderBy(x => x, StringComparer.Ordinal));
        }

        private static string BuildUniverseSignature(IEnumerable<InstrumentConfig> configs)
        {
            return string.Join(
                "|",
                configs
                    .Select(x => x.Identifier)
                    .OrderBy(x => x, StringComparer.Ordinal));
        }

        private static string BuildUniverseSummary(IEnumerable<InstrumentConfig> configs)
        {
            var symbols = configs
                .Select(x => x.Symbol)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToArray();

            // With eight symbols, the first six are joined and ", +2 more" is appended.
            if (symbols.Length <= 6)
            {
                return string.Join(", ", symbols);
            }

            var head = string.Join(", ", symbols.Take(6));
            return $"{head}, +{symbols.Length - 6} more";
        }

        /// <summary>
        /// These Get*Class helpers map a metric to a pass, warn or fail CSS class, and null rows
        /// get no class. Every comparison is false for NaN, so a NaN metric falls through to the
        /// fail class.
        /// </summary>
        private static string GetPValueClass(ADFResult row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            if (row.PValue < 0.05)
            {
                return "kf-pass-text";
            }

            if (row.PValue < 0.10)
            {
                return "adf-warn-text";
            }

            return "kf-fail-text";
        }

        private static string GetHurstClass(ADFResult row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            if (row.Hurst < 0.40)
            {
                return "kf-pass-text";
            }

            if (row.Hurst < 0.50)
            {
                return "adf-warn-text";
            }

            return "kf-fail-text";
        }

        private static string GetHalfLifeClass(ADFResult row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            if (row.HalfLife < 50)
            {
                return "kf-pass-text";
            }

            if (row.HalfLife < 100)
            {
                return "adf-warn-text";
            }

            return "kf-fail-text";
        }

        private static string GetSsdClass(ADFResult row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            if (row.Ssd < 0.01)
            {
                return "kf-pass-text";
            }

            if (row.Ssd < 0.1)
            {
                return "adf-warn-text";
            }

            return "kf-fail-text";
        }

        private static string GetScoreClass(ADFResult row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            // Unlike the other metrics, a higher score is better here, so the comparisons are
            // reversed.
            if (row.Score > 0.7)
            {
                return "kf-pass-text";
            }

            if (row.Score > 0.5)
            {
                return "adf-warn-text";
            }

            return "kf-fail-text";
        }

        private async Task RunAction()
        {
            // Old results, selection and table are cleared and rendered before the fetch starts,
            // so stale rows and details never sit beside a busy indicator.
            IsBusy = true;
            SelectionInfoMessage = null;
            Datas.Clear();
            ADFResults.Clear();
            CurrentResult = null;
            table = null;
            DetailItems.Clear();
            await InvokeAsync(StateHasChanged);
            try
            {
                // A null Instruments list or a null Start or End throws here or at .Value below.
                // The catch block reports that through the snackbar instead of crashing the
                // component.
                var configs = Instruments
                    .Where(x => x.IsActive)
                    .ToArray();
                var runUniverseSignature = BuildUniverseSignature(configs);
                var runUniverseSummary = BuildUniverseSummary(configs);
                // Parameters are captured before the await. If they change during the fetch, the
                // snapshot still describes what was actually run, and the later check flags the
                // difference.
                var runStart = Start;
                var runEnd = End;
                var runBucket = Bucket;
                var req = new HistoryRequest
                {
                    Start = Start.Value,
                    End = End.Value,
                    Bucket = Bucket,
                    Configs = configs
                };

                ActionResponse<Bucket[]> resp = await _history.GetPriceBuckets(req);

                // An unsuccessful response leaves the results empty and keeps the previous run
                // snapshot, with no message shown.
                if (resp.Success)
                {
                    table = new MatrixTable(resp.Data);
                    var values = PValueTest.Test(table, configs);
                    ADFResults.AddRange(values.OrderByDescending(x => x.Score));
                    await InvokeAsync(StateHasChanged);
                    _lastRunUniverseSignature = runUniverseSignature;
                    _lastRunUniverseSummary = runUniverseSummary;
                    _lastRunStart = runStart;
                    _lastRunEnd = runEnd;
                    _lastRunBucket = runBucket;
                    // The snapshot must be stored before this call. The call then flags any
                    // parameter or collection change that arrived while the request was running.
                    MarkUniverseChangedSinceRun();
                }
            }
            catch (Exception ex)
            {
                _snack.Add("Error running test: " + ex.Message, Severity.Error);
            }
            finally
            {
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task Open(ADFResult result)
        {
            // This guard drops clicks during a run or another Open, because both replace the
            // table, Datas and the chart.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                CurrentResult = result;

                // The lookup searches all instruments, not only active ones, so a pair stays
                // openable after deactivation as long as the table exists.
                var configA = Instruments.FirstOrDefault(x => x.Identifier == result.IdA);
                var configB = Instruments.FirstOrDefault(x => x.Identifier == result.IdB);

                if (configA == null || configB == null || table == null)
                {
                    SelectionInfoMessage = "Selected pair is unavailable in current state. Run ADF again.";
                    // The finally block still runs on this early return, so IsBusy is reset and
                    // the message is rendered.
                    return;
                }

                Datas = PValueTest.RunAdvanced(configA.Identifier, configB.Identifier, table, CurrentResult, out var residuals, out var offsets);
                DetailItems = GetDetailItems().ToList();
                // This is half the item count rounded up: seven items give 4 and six give 3.
                HalfCount = (DetailItems.Count + 1) / 2;

                // The residuals have no timestamps of their own, so they are placed one minute
                // apart ending at the current time. For example, 120 residuals start 120 minutes
                // ago.
                var currentTime = DateTime.UtcNow.AddMinutes(-residuals.Length);
                var chartPoints = new List<ChartContent>();
                var residualLine = new ChartHandler
                {
                    DisplayName = configA.Symbol + " - " + configB.Symbol,
                    Color = Colors.Cyan.Accent1
                };

                for (var i = 0; i < residuals.Length; i++)
                {
                    chartPoints.Add(new ChartContent(residualLine.DisplayName, residuals[i], currentTime));
                    currentTime = currentTime.AddMinutes(1);
                }

                // Beim ersten Run kann die Chart-Komponente noch nicht fertig initialisiert sein.
                await Task.Delay(100);

                if (_tradeView != null)
                {
                    // The previous pair's line is cleared first so the chart shows only the
                    // selected pair.
                    await _tradeView.Clear();
                    await _tradeView.CreateLine(residualLine, chartPoints.ToArray());
                }
            }
            finally
            {
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// The iterator is lazy. Open materializes it with ToList right after Datas is set, so it
        /// captures that state. The two fixed entries come first, followed by Datas in its
        /// enumeration order.
        /// </summary>
        private IEnumerable<KeyValuePair<string, double>> GetDetailItems()
        {
            yield return new KeyValuePair<string, double>("ADF PValue", CurrentResult.PValue);
            yield return new KeyValuePair<string, double>("Score", CurrentResult.Score);

            foreach (KeyValuePair<string, double> entry in Datas)
            {
                yield return entry;
            }
        }

        public void Dispose()
        {
            // Detaching here keeps the instrument list from calling into a disposed component.
            if (_subscribedInstruments != null)
            {
                _subscribedInstruments.CollectionChanged -= OnInstrumentCollectionChanged;
            }
        }
    }
}
