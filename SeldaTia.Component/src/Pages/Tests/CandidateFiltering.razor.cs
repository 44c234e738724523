/*
 * Scans the active instruments for candidate pairs. RunScan needs at least two active configs. It
 * loads price buckets over the chosen dates at the configured bucket size and builds a
 * CandidateUniverse from them. It then runs CandidateFilterEngine on a pool thread, reporting
 * engine progress through Status. Finally it sorts the pairs by ranking score for display.
 */
using Lanrafen.Analytics.CandidateEngine;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Tests.Features.CandidateFiltering;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Tests
{
    /// <summary>
    /// "Pair Scan": CandidateFilterEngine over the chosen instruments' buckets: the liquidity gate,
    /// then the pairs whose links hold across the lookback windows, best ranked first.
    /// </summary>
    public partial class CandidateFiltering : ComponentBase
    {
        [Inject] private IHistoryEngine _history { get; set; }
        [Inject] private ISnackbar _snack { get; set; }
        [Parameter] public ObservableList<InstrumentConfig> Instruments { get; set; }
        [Parameter] public InstrumentGroup[] Groups { get; set; }
        [Parameter] public SourceInstrumentGroup[] SourceGroups { get; set; }

        /// <summary>
        /// The range defaults to the last seven days up to today's midnight.
        /// </summary>
        DateTime? Start = DateTime.Today.AddDays(-7);
        DateTime? End = DateTime.Today;
        private CandidateFilterConfig Config = new();

        private bool IsBusy;
        private string Status = "Select instruments and run.";
        private CandidateFilterResult Result;
        private InstrumentConfig[] _configs = [];

        private string Symbol(string identifier) => _configs.FirstOrDefault(x => x.Identifier == identifier)?.Symbol ?? identifier;

        private async Task RunScan()
        {
            var configs = Instruments.Where(x => x.IsActive).ToArray();
            if (configs.Length < 2)
            {
                _snack.Add("Select at least 2 active instruments.", Severity.Warning);
                return;
            }

            IsBusy = true;
            await InvokeAsync(StateHasChanged);
            try
            {
                // The bucket size passed is DataBucketMinutes times 60, and a cleared date falls
                // back to today.
                var history = await _history.GetPriceBuckets(new HistoryRequest { Start = Start ?? DateTime.Today, End = End ?? DateTime.Today, Bucket = Config.DataBucketMinutes * 60, Configs = configs });
                if (!history.Success || history.Data.Length == 0)
                {
                    _snack.Add(history.Error ?? "No history data available for selected inputs.", Severity.Warning);
                    return;
                }

                // Set only after a successful load, so Symbol() resolves identifiers from the same
                // instruments as the result.
                _configs = configs;
                var engine = new CandidateFilterEngine();
                // The handler only rewrites Status and asks for no render, so the text appears at
                // the next render.
                engine.ProgressChanged += progress => Status = $"{progress.Stage}: {progress.Status}";
                var universe = CandidateUniverse.FromBuckets(history.Data, configs);
                // Task.Run keeps the engine off the render thread. It gets CancellationToken.None,
                // so a scan cannot be stopped.
                Result = await Task.Run(() => engine.RunAsync(universe, Config, CancellationToken.None));
                Status = $"{Result.AfterLiquidityCount} of {Result.UniverseCount} passed the liquidity gate; {Result.Pairs.Count} pairs, {Result.Triplets.Count} triplets.";
                // Sorting happens after Status is built, so the counts in Status are unaffected.
                Result.Pairs = Result.Pairs.OrderByDescending(x => x.RankingScore).ToList();
            }
            finally
            {
                // Runs on the early return and on exceptions as well, so the busy state is always
                // cleared.
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
