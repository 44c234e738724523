/*
 * Builds a table of funding-rate gaps between trading venues for the same underlying symbol, and
 * charts the spread for one selected pair. RefreshAsync fetches market info and passes it to
 * BuildRows. BuildRows normalizes each venue's rate, groups venues by root symbol, and keeps only
 * the widest venue pair per symbol. The computed properties filter, rank and sort those rows for
 * display. The selected pair is kept in sync across refreshes: a new pair loads seven days of
 * history into SpreadSamples, and each refresh appends one live sample before the chart data is
 * replaced. After the first render, a 15-second PeriodicTimer keeps refreshing until Dispose
 * cancels it.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace SeldaTia.Component.Pages.Histories;

[Layout(typeof(UserLayout))]
[Route("/funding")]
public partial class FundingPage : IDisposable
{
    /// <summary>
    /// Chooses which unit every displayed number, chart value and matrix sort uses; switching it
    /// reformats existing data without refetching.
    /// </summary>
    private enum FundingValueMode
    {
        BpsPerDay,
        AnnualPct
    }

    /// <summary>
    /// One venue's normalized funding figures for a symbol, after the volume and open-interest
    /// filters have passed it.
    /// </summary>
    private readonly record struct VenueMetric(
        string Venue,
        string Identifier,
        double AnnualPct,
        double DailyBps,
        double QuoteVolume,
        double OpenInterest);

    /// <summary>
    /// One chart point; both units are stored so a value-mode switch can redraw without
    /// recomputing.
    /// </summary>
    private readonly record struct SpreadSample(
        DateTime Time,
        double SpreadDailyBps,
        double SpreadAnnualPct);

    /// <summary>
    /// The widest-spread venue pair for one root symbol. VenueMetrics keeps every qualifying venue,
    /// so the matrix can show venues that are not part of the pair.
    /// </summary>
    private sealed record FundingOpportunityRow(
        string Symbol,
        string ShortVenue,
        string LongVenue,
        double SpreadDailyBps,
        double SpreadAnnualPct,
        double ShortFundingPct,
        double LongFundingPct,
        double MinQuoteVolume,
        double MinOpenInterest,
        IReadOnlyDictionary<string, VenueMetric> VenueMetrics)
    {
        /// <summary>
        /// Matches on symbol and both venues only, ignoring case. Record equality would also
        /// compare the changing numbers and the dictionary reference, so a refreshed row for the
        /// same pair would not match.
        /// </summary>
        public bool IsSamePair(FundingOpportunityRow other)
        {
            return other is not null
                && Symbol.Equals(other.Symbol, StringComparison.OrdinalIgnoreCase)
                && ShortVenue.Equals(other.ShortVenue, StringComparison.OrdinalIgnoreCase)
                && LongVenue.Equals(other.LongVenue, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// These venues always become matrix columns, in this order, even when no current row has data
    /// for them.
    /// </summary>
    private static readonly string[] MatrixVenueOrder =
    [
        "Binance",
        "Bybit",
        "DyDx",
        "Drift",
        "Hyperliquid",
        "Lighter",
        "Paradex",
        "Extended",
        "Pacifica"
    ];

    /// <summary>
    /// Sort keys other than these two take the form "venue:&lt;name&gt;"; see SortedMatrixRows.
    /// </summary>
    private const string MatrixSortSymbol = "symbol";
    private const string MatrixSortSpread = "spread";

    [Inject]
    private UserStateProvider Provider { get; set; }

    [Inject]
    private IInstrumentEngine InstrumentEngine { get; set; }

    [Inject]
    private IHistoryEngine HistoryEngine { get; set; }

    /// <summary>
    /// The refresh loop checks this on every tick; when false, ticks pass without fetching.
    /// </summary>
    private bool AutoRefresh = true;
    /// <summary>
    /// Stops a timer refresh from overlapping a refresh that is still running.
    /// </summary>
    private bool IsBusy;
    /// <summary>
    /// BuildRows applies this and MinOpenInterest to each venue before pairing, so a thin venue can
    /// never appear as either side of a row.
    /// </summary>
    private double MinQuoteVolume;
    private double MinOpenInterest;
    /// <summary>
    /// A symbol whose widest venue gap falls below this many bps per day gets no row.
    /// </summary>
    private double MinSpreadBpsPerDay = 0.2;
    /// <summary>
    /// FilteredRows takes at least 10 rows even when this is set lower.
    /// </summary>
    private int MaxRows = 80;
    private string SearchSymbol = string.Empty;

    private FundingValueMode ValueMode = FundingValueMode.BpsPerDay;
    private string MatrixSortKey = MatrixSortSpread;
    private bool MatrixSortDesc = true;
    /// <summary>
    /// DateTime.MinValue means no refresh has succeeded yet, and LastRefreshLabel shows "--" for
    /// it.
    /// </summary>
    private DateTime LastRefreshUtc = DateTime.MinValue;

    private readonly List<FundingOpportunityRow> Rows = [];
    /// <summary>
    /// Keyed by the identifier on the returned config, compared without regard to case.
    /// </summary>
    private readonly Dictionary<string, InstrumentConfig> ConfigCache = new(StringComparer.OrdinalIgnoreCase);

    private FundingOpportunityRow SelectedRow;
    /// <summary>
    /// Live samples are capped at 240 per append, and history loads at 1000.
    /// </summary>
    private readonly List<SpreadSample> SpreadSamples = [];

    private TradingViewChart SpreadChart;
    private ChartHandler SpreadLine;

    private PeriodicTimer RefreshTimer;
    private CancellationTokenSource RefreshCts;
    private bool IsDisposed;
    private Task RefreshLoopTask;

    private string LastRefreshLabel =>
        LastRefreshUtc == DateTime.MinValue
            ? "--"
            : LastRefreshUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Recomputed on every access: applies the symbol search, then keeps the spread-descending
    /// order that BuildRows set.
    /// </summary>
    private List<FundingOpportunityRow> FilteredRows =>
        Rows
            .Where(x => string.IsNullOrWhiteSpace(SearchSymbol) || x.Symbol.Contains(SearchSymbol.Trim(), StringComparison.OrdinalIgnoreCase))
            .Take(Math.Max(10, MaxRows))
            .ToList();

    /// <summary>
    /// Pairs whose short side receives funding, highest rate first; ties go to the wider spread.
    /// </summary>
    private List<FundingOpportunityRow> TopShortRows =>
        FilteredRows
            .Where(x => x.ShortFundingPct > 0)
            .OrderByDescending(x => x.ShortFundingPct)
            .ThenByDescending(x => x.SpreadDailyBps)
            .Take(10)
            .ToList();

    /// <summary>
    /// Pairs whose long side has negative funding, most negative first.
    /// </summary>
    private List<FundingOpportunityRow> TopLongRows =>
        FilteredRows
            .Where(x => x.LongFundingPct < 0)
            .OrderBy(x => x.LongFundingPct)
            .ThenByDescending(x => x.SpreadDailyBps)
            .Take(10)
            .ToList();

    private List<string> MatrixVenues
    {
        get
        {
            // The set holds every venue seen in the visible rows; known venues are taken out of it
            // below so only the extras remain.
            var set = FilteredRows.SelectMany(x => x.VenueMetrics.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var output = new List<string>();

            foreach (var known in MatrixVenueOrder)
            {
                output.Add(known);
                set.Remove(known);
            }

            // Venues outside MatrixVenueOrder are appended alphabetically after the fixed ones.
            output.AddRange(set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            return output;
        }
    }

    private List<FundingOpportunityRow> SortedMatrixRows
    {
        get
        {
            // An unrecognized sort key leaves rows in FilteredRows order.
            var rows = FilteredRows.AsEnumerable();

            if (string.Equals(MatrixSortKey, MatrixSortSymbol, StringComparison.Ordinal))
            {
                rows = MatrixSortDesc
                    ? rows.OrderByDescending(x => x.Symbol, StringComparer.OrdinalIgnoreCase)
                    : rows.OrderBy(x => x.Symbol, StringComparer.OrdinalIgnoreCase);
            }
            else if (string.Equals(MatrixSortKey, MatrixSortSpread, StringComparison.Ordinal))
            {
                rows = MatrixSortDesc
                    ? rows.OrderByDescending(x => GetSpreadDisplayValue(x))
                    : rows.OrderBy(x => GetSpreadDisplayValue(x));
            }
            else if (MatrixSortKey.StartsWith("venue:", StringComparison.Ordinal))
            {
                // Drops the six-character "venue:" prefix, e.g. "venue:Bybit" becomes "Bybit".
                var venue = MatrixSortKey[6..];
                // A row with no data for the venue maps to MinValue when descending and MaxValue
                // when ascending, so it sorts last either way.
                rows = MatrixSortDesc
                    ? rows.OrderByDescending(x => GetVenueDisplayValue(x, venue) ?? double.MinValue)
                    : rows.OrderBy(x => GetVenueDisplayValue(x, venue) ?? double.MaxValue);
            }

            return rows.ToList();
        }
    }

    /// <summary>
    /// Everything here runs once, after the first render, so the chart component reference exists
    /// before it is used.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        if (!firstRender)
            return;

        await Provider.InitializeNodes(false);
        await RefreshAsync();
        // Dispose may run while the first refresh is awaited; skipping here means no timer or loop
        // is started for a disposed page.
        if (IsDisposed)
            return;

        RefreshCts = new CancellationTokenSource();
        RefreshTimer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        // The task is stored and not awaited, so the loop runs alongside the chart setup below and
        // later renders.
        RefreshLoopTask = RunRefreshLoopAsync(RefreshCts.Token);

        // Give the chart time to initialize before loading series data
        await Task.Delay(300);
        await ResetSpreadChartAsync();
        await SyncSpreadChartAsync();
    }

    private async Task RunRefreshLoopAsync(CancellationToken ct)
    {
        // No timer means setup never reached this point, so there is nothing to loop on.
        if (RefreshTimer is null)
            return;

        try
        {
            // Returns false once the timer is disposed, and throws when the token is cancelled;
            // either way the loop ends.
            while (await RefreshTimer.WaitForNextTickAsync(ct))
            {
                if (!AutoRefresh || IsBusy)
                    continue;

                // The tick runs off the render context, so the refresh is marshalled through
                // InvokeAsync, where StateHasChanged and chart calls are allowed.
                await InvokeAsync(RefreshAsync);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Order matters: rows must be rebuilt before selection checks, history must load before the
    /// live sample is appended, and the chart line must exist before data is synced.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (IsBusy)
            return;

        IsBusy = true;
        try
        {
            var markets = await InstrumentEngine.GetAllMarketInfo([]);
            // A failed fetch keeps the previous Rows and selection; the finally block still clears
            // IsBusy and re-renders.
            if (!markets.Success || markets.Data is null)
                return;

            BuildRows(markets.Data);
            LastRefreshUtc = DateTime.UtcNow;
            // A true result means the selection moved or was cleared, which triggers a fresh
            // history load and a new chart line.
            var changedSelection = EnsureSelectedRow();
            if (changedSelection && SelectedRow is not null)
                await LoadHistoricalSpreadAsync(SelectedRow);
            AppendSpreadSampleFromSelected();
            if (changedSelection)
                await ResetSpreadChartAsync();
            await SyncSpreadChartAsync();
        }
        finally
        {
            IsBusy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Rebuilds Rows from scratch on every refresh: rows are grouped by root symbol, one metric is
    /// kept per venue, and the widest pair per symbol is chosen.
    /// </summary>
    private void BuildRows(IReadOnlyCollection<AllMarketInfo> markets)
    {
        Rows.Clear();

        if (markets is null || markets.Count == 0)
            return;

        var grouped = new Dictionary<string, Dictionary<string, VenueMetric>>(StringComparer.OrdinalIgnoreCase);

        foreach (var market in markets)
        {
            if (market is null)
                continue;

            // Different symbol spellings collapse to one key, so "BTC-USDT-PERP" and "BTCUSD" on
            // two venues both group under "BTC".
            var root = ToFundingRootSymbol(market.Symbol);
            if (string.IsNullOrWhiteSpace(root))
                continue;

            if (!grouped.TryGetValue(root, out var venueDict))
            {
                venueDict = new Dictionary<string, VenueMetric>(StringComparer.OrdinalIgnoreCase);
                grouped[root] = venueDict;
            }

            foreach (var kvp in market.TickerInfo)
            {
                var ticker = kvp.Value;
                if (ticker?.FundingRate is null)
                    continue;

                // A blank venue key still counts as a venue under "N/A".
                var venue = string.IsNullOrWhiteSpace(kvp.Key) ? "N/A" : kvp.Key;

                // Normalize to annual percentage first.
                var normalizedAnnualPct = NormalizeAnnualFundingRate(ticker.FundingRate.Value);

                // Then convert to daily percent and basis points per day.
                var dailyPct = normalizedAnnualPct / 365d;
                // Example: 36.5 annual percent gives 0.1 percent per day, which is 10 bps per day.
                var dailyBps = dailyPct * 100d;

                if (double.IsNaN(dailyPct) || double.IsInfinity(dailyPct))
                    continue;

                var metric = new VenueMetric(
                    Venue: venue,
                    Identifier: ticker.Identifier,
                    AnnualPct: normalizedAnnualPct,
                    DailyBps: dailyBps,
                    QuoteVolume: Math.Max(0, ticker.QuoteVolume ?? 0),
                    OpenInterest: Math.Max(0, ticker.OpenInterest ?? 0));

                // Missing volume or open interest becomes 0, so any positive minimum excludes that
                // venue.
                if (metric.QuoteVolume < MinQuoteVolume || metric.OpenInterest < MinOpenInterest)
                    continue;

                // If two markets map to the same root and venue, the later one overwrites the
                // earlier.
                venueDict[venue] = metric;
            }
        }

        foreach (var pair in grouped)
        {
            var venues = pair.Value.Values.ToArray();
            // A spread needs at least two venues, so symbols listed on only one venue are dropped.
            if (venues.Length < 2)
                continue;

            // Compares every unordered venue pair. The strict greater-than below keeps the first
            // pair found when several spreads tie.
            double maxAbsSpreadBps = 0;
            VenueMetric bestLong = default;
            VenueMetric bestShort = default;

            for (var i = 0; i < venues.Length; i++)
            {
                for (var j = i + 1; j < venues.Length; j++)
                {
                    var left = venues[i];
                    var right = venues[j];

                    var signed = left.DailyBps - right.DailyBps;
                    var absSpread = Math.Abs(signed);
                    if (absSpread <= maxAbsSpreadBps)
                        continue;

                    maxAbsSpreadBps = absSpread;
                    // The venue with the higher rate is the short side. Example: left 10 bps and
                    // right -3 bps gives signed 13, so left is short and right is long.
                    if (signed >= 0)
                    {
                        bestShort = left;
                        bestLong = right;
                    }
                    else
                    {
                        bestShort = right;
                        bestLong = left;
                    }
                }
            }

            if (maxAbsSpreadBps < MinSpreadBpsPerDay)
                continue;

            // Because short has the higher rate, this annual spread is never negative, matching
            // the absolute daily spread.
            var spreadAnnual = bestShort.AnnualPct - bestLong.AnnualPct;
            // The weaker side limits liquidity, so the row reports the smaller volume and open
            // interest of the two venues.
            var minQuoteVolume = Math.Min(bestShort.QuoteVolume, bestLong.QuoteVolume);
            var minOpenInterest = Math.Min(bestShort.OpenInterest, bestLong.OpenInterest);

            Rows.Add(new FundingOpportunityRow(
                Symbol: pair.Key,
                ShortVenue: bestShort.Venue,
                LongVenue: bestLong.Venue,
                SpreadDailyBps: maxAbsSpreadBps,
                SpreadAnnualPct: spreadAnnual,
                ShortFundingPct: bestShort.AnnualPct,
                LongFundingPct: bestLong.AnnualPct,
                MinQuoteVolume: minQuoteVolume,
                MinOpenInterest: minOpenInterest,
                VenueMetrics: pair.Value));
        }

        // Widest daily spread first; equal spreads are ordered by symbol, ignoring case.
        Rows.Sort((a, b) =>
        {
            var delta = b.SpreadDailyBps.CompareTo(a.SpreadDailyBps);
            return delta == 0 ? string.Compare(a.Symbol, b.Symbol, StringComparison.OrdinalIgnoreCase) : delta;
        });
    }

    /// <summary>
    /// Runs when a row is picked. Only a different pair reloads history and recreates the chart
    /// line; picking the same pair just appends a live sample.
    /// </summary>
    private async Task SelectRowAsync(FundingOpportunityRow row)
    {
        var changed = SelectedRow is null || !SelectedRow.IsSamePair(row);
        SelectedRow = row;
        if (changed)
        {
            SpreadSamples.Clear();
            await LoadHistoricalSpreadAsync(row);
            await ResetSpreadChartAsync();
        }
        AppendSpreadSampleFromSelected();
        await SyncSpreadChartAsync();
    }

    /// <summary>
    /// Keeps the selection inside the visible rows, falling back to the first row. When the pair
    /// survives, it rebinds to the new row instance so its numbers are current. Returns true when
    /// the selection changed or was cleared.
    /// </summary>
    private bool EnsureSelectedRow()
    {
        var rows = FilteredRows;
        if (rows.Count == 0)
        {
            SelectedRow = null;
            SpreadSamples.Clear();
            return true;
        }

        if (SelectedRow is null)
        {
            SelectedRow = rows[0];
            SpreadSamples.Clear();
            return true;
        }

        var exists = rows.FirstOrDefault(x => x.IsSamePair(SelectedRow));
        if (exists is null)
        {
            SelectedRow = rows[0];
            SpreadSamples.Clear();
            return true;
        }

        SelectedRow = exists;
        return false;
    }

    private void AppendSpreadSampleFromSelected()
    {
        if (SelectedRow is null)
            return;

        // Looks in Rows, not FilteredRows, so a pair hidden by the search still gets samples.
        var selected = Rows.FirstOrDefault(x => x.IsSamePair(SelectedRow));
        if (selected is null)
            return;

        SpreadSamples.Add(new SpreadSample(
            Time: DateTime.UtcNow,
            SpreadDailyBps: selected.SpreadDailyBps,
            SpreadAnnualPct: selected.SpreadAnnualPct));

        // Drops only the oldest sample per call. A longer list loaded from history keeps its size,
        // because each append is matched by one removal.
        if (SpreadSamples.Count > 240)
            SpreadSamples.RemoveAt(0);
    }

    /// <summary>
    /// Replaces SpreadSamples with a seven-day annual and daily spread series built from both
    /// venues' funding history. Any missing metric, config or data returns early and leaves the
    /// samples as they were.
    /// </summary>
    private async Task LoadHistoricalSpreadAsync(FundingOpportunityRow row)
    {
        if (!row.VenueMetrics.TryGetValue(row.ShortVenue, out var shortMetric) ||
            !row.VenueMetrics.TryGetValue(row.LongVenue, out var longMetric))
            return;

        var shortConfig = await ResolveConfigByIdentifierAsync(shortMetric.Identifier);
        var longConfig = await ResolveConfigByIdentifierAsync(longMetric.Identifier);

        if (shortConfig is null || longConfig is null)
            return;

        var request = new HistoryRequest
        {
            Start = DateTime.UtcNow.AddDays(-7),
            End = DateTime.UtcNow,
            Configs = [shortConfig, longConfig]
        };

        var history = await HistoryEngine.GetTickerInfos(request);
        if (!history.Success || history.Data is null || history.Data.Length == 0)
            return;

        // The resolved configs' identifiers are used, not the metric identifiers, because the
        // history records are matched against these.
        var shortId = shortConfig.Identifier;
        var longId = longConfig.Identifier;

        var buckets = history.Data
            .Where(x => x is not null
                && !string.IsNullOrWhiteSpace(x.Identifier)
                && (x.Identifier.Equals(shortId, StringComparison.OrdinalIgnoreCase)
                    || x.Identifier.Equals(longId, StringComparison.OrdinalIgnoreCase))
                && x.FundingRate.HasValue)
            .Select(x => new Bucket
            {
                Identifier = x.Identifier,
                Symbol = x.Symbol,
                DateTime = x.DateTime,
                Close = NormalizeAnnualFundingRate(x.FundingRate.GetValueOrDefault())
            })
            .OrderBy(x => x.DateTime)
            .ToList();

        if (buckets.Count == 0)
            return;

        var matrix = new MatrixTable(buckets);
        if (!matrix.Columns.TryGetValue(shortId, out var shortSeries)
            || !matrix.Columns.TryGetValue(longId, out var longSeries)
            || shortSeries.Count == 0
            || longSeries.Count == 0)
        {
            return;
        }

        SpreadSamples.Clear();

        // Points are paired by position in each series, and the short series supplies the
        // timestamp; the shorter series sets the length.
        var max = Math.Min(shortSeries.Count, longSeries.Count);
        for (var i = 0; i < max; i++)
        {
            var shortVal = shortSeries[i];
            var longVal = longSeries[i];

            var spreadAnnual = shortVal.Close - longVal.Close;
            // Same conversion as BuildRows: annual percent divided by 365 gives daily percent, and
            // times 100 gives bps.
            var spreadDaily = spreadAnnual / 365d * 100d;

            SpreadSamples.Add(new SpreadSample(
                Time: shortVal.DateTime,
                SpreadDailyBps: spreadDaily,
                SpreadAnnualPct: spreadAnnual));
        }

        // Keeps the newest 1000 points, e.g. 1200 samples drop the first 200.
        if (SpreadSamples.Count > 1000)
        {
            var drop = SpreadSamples.Count - 1000;
            SpreadSamples.RemoveRange(0, drop);
        }
    }

    /// <summary>
    /// Fetches one config per identifier and caches it. Only the first returned config is used. A
    /// blank identifier or a failed load returns null, so the caller skips history.
    /// </summary>
    private async Task<InstrumentConfig> ResolveConfigByIdentifierAsync(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
            return null;

        if (ConfigCache.TryGetValue(identifier, out var config))
            return config;

        var loaded = await InstrumentEngine.GetSelectedConfigs([identifier]);
        if (!loaded.Success || loaded.Data is null || loaded.Data.Length == 0)
            return null;

        var resolved = loaded.Data[0];

        // Stored under the returned config's identifier, which is the key later lookups match on.
        if (!string.IsNullOrWhiteSpace(resolved.Identifier))
            ConfigCache[resolved.Identifier] = resolved;

        return resolved;
    }

    /// <summary>
    /// Clears the chart and creates one line for the selected pair. The cleared SpreadLine makes
    /// SyncSpreadChartAsync do nothing until a new line exists.
    /// </summary>
    private async Task ResetSpreadChartAsync()
    {
        if (SpreadChart is null)
            return;

        await SpreadChart.Clear();

        SpreadLine = null;

        if (SelectedRow is null)
            return;

        SpreadLine = new ChartHandler
        {
            DisplayName = $"{SelectedRow.Symbol}:{SelectedRow.ShortVenue}-{SelectedRow.LongVenue}",
            GroupName = "Funding",
            Color = "#22d3ee",
            BucketSize = 60,
            Precision = ValueMode == FundingValueMode.BpsPerDay ? 3 : 5,
            ChartType = ChartHandlerType.Line
        };

        await SpreadChart.CreateLine(SpreadLine);
    }

    /// <summary>
    /// Sends the whole sample list each time, in the current unit, replacing the line's data rather
    /// than appending to it.
    /// </summary>
    private async Task SyncSpreadChartAsync()
    {
        if (SpreadChart is null || SpreadLine is null)
            return;
        if (SpreadSamples.Count == 0)
            return;

        var content = SpreadSamples.Select(x =>
                new ChartContent(SpreadLine.DisplayName, ValueMode == FundingValueMode.BpsPerDay ? x.SpreadDailyBps : x.SpreadAnnualPct, x.Time))
            .ToArray();

        await SpreadChart.SetData(SpreadLine.DisplayName, content);
    }

    /// <summary>
    /// Only the chart is pushed here; table cells pick up the new mode on the next render.
    /// </summary>
    private Task OnValueModeChanged(FundingValueMode mode)
    {
        ValueMode = mode;
        return SyncSpreadChartAsync();
    }

    /// <summary>
    /// Clicking the active column flips direction. A new column starts ascending for symbol and
    /// descending for spread or venue, so the largest values show first.
    /// </summary>
    private void ToggleMatrixSort(string key)
    {
        if (MatrixSortKey.Equals(key, StringComparison.Ordinal))
        {
            MatrixSortDesc = !MatrixSortDesc;
            return;
        }

        MatrixSortKey = key;
        MatrixSortDesc = !key.Equals(MatrixSortSymbol, StringComparison.Ordinal);
    }

    private string SortMarker(string key)
    {
        if (!MatrixSortKey.Equals(key, StringComparison.Ordinal))
            return string.Empty;

        return MatrixSortDesc ? "▼" : "▲";
    }

    private double GetSpreadDisplayValue(FundingOpportunityRow row)
    {
        return ValueMode == FundingValueMode.BpsPerDay
            ? row.SpreadDailyBps
            : row.SpreadAnnualPct;
    }

    private double? GetVenueDisplayValue(FundingOpportunityRow row, string venue)
    {
        if (!row.VenueMetrics.TryGetValue(venue, out var metric))
            return null;

        return ValueMode == FundingValueMode.BpsPerDay
            ? metric.DailyBps
            : metric.AnnualPct;
    }

    private string GetRowClass(FundingOpportunityRow row)
    {
        if (SelectedRow is null)
            return string.Empty;

        return SelectedRow.IsSamePair(row) ? "funding-row-selected" : string.Empty;
    }

    /// <summary>
    /// Zero counts as up.
    /// </summary>
    private static string GetCellClass(double value)
        => value >= 0 ? "funding-up" : "funding-down";

    private string FormatFundingValue(double spreadBps, double spreadAnnual)
    {
        return ValueMode == FundingValueMode.BpsPerDay
            ? $"{FormatSigned(spreadBps, "N2")} bps/day"
            : $"{FormatSigned(spreadAnnual, "N4")}%";
    }

    /// <summary>
    /// Zero and positive values get a "+"; negative values already carry their minus from ToString.
    /// Formatting uses the current culture.
    /// </summary>
    private static string FormatSigned(double value, string format)
        => (value >= 0 ? "+" : string.Empty) + value.ToString(format);

    /// <summary>
    /// Divides by 100 until the magnitude is at most 1000, e.g. 250000 becomes 2500, then 25.
    /// Values already within that range pass through unchanged.
    /// </summary>
    private static double NormalizeAnnualFundingRate(double fundingRate)
    {
        var normalized = fundingRate;

        // Scale down inflated values until they're in a plausible range
        while (Math.Abs(normalized) > 1000 && normalized != 0)
            normalized = normalized / 100.0;

        return normalized;
    }

    /// <summary>
    /// Builds the grouping key: trims, uppercases, removes separators and contract words anywhere
    /// in the string, then strips one quote suffix. Example: "btc_usdc-perp" becomes "BTC". A bare
    /// "USDT" or "USD" is kept, because of the length checks.
    /// </summary>
    private static string ToFundingRootSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return string.Empty;

        var normalized = symbol
            .Trim()
            .ToUpperInvariant()
            .Replace("/", string.Empty)
            .Replace("-", string.Empty)
            .Replace("_", string.Empty)
            .Replace("PERP", string.Empty)
            .Replace("FUTURE", string.Empty)
            .Replace("SWAP", string.Empty);

        // USDT and USDC are checked before USD, so a suffix such as "USDT" is not cut down to a
        // trailing "T".
        if (normalized.EndsWith("USDT", StringComparison.Ordinal) && normalized.Length > 4)
            normalized = normalized[..^4];
        else if (normalized.EndsWith("USDC", StringComparison.Ordinal) && normalized.Length > 4)
            normalized = normalized[..^4];
        else if (normalized.EndsWith("USD", StringComparison.Ordinal) && normalized.Length > 3)
            normalized = normalized[..^3];

        return normalized;
    }

    /// <summary>
    /// Builds the venue badge markup directly. The value is shown in the current unit with no unit
    /// suffix, or "-" when the venue has no value.
    /// </summary>
    private RenderFragment VenueChip(string venue, double? value, bool isShort)
    {
        return builder =>
        {
            var seq = 0;
            builder.OpenElement(seq++, "div");
            builder.AddAttribute(seq++, "class", isShort ? "venue-chip venue-chip-short" : "venue-chip venue-chip-long");

            builder.OpenElement(seq++, "img");
            builder.AddAttribute(seq++, "src", $"logos/{venue}.png");
            builder.AddAttribute(seq++, "alt", venue);
            builder.AddAttribute(seq++, "class", "venue-icon");
            // Hides the image in the browser when no logo file exists for the venue, leaving only
            // the name.
            builder.AddAttribute(seq++, "onerror", "this.style.display='none'");
            builder.CloseElement();

            builder.OpenElement(seq++, "span");
            builder.AddContent(seq++, venue);
            builder.CloseElement();

            builder.OpenElement(seq++, "span");
            builder.AddAttribute(seq++, "class", "venue-chip-value");
            builder.AddContent(
                seq++,
                value.HasValue
                    ? (ValueMode == FundingValueMode.BpsPerDay ? FormatSigned(value.Value, "N2") : FormatSigned(value.Value, "N4"))
                    : "-");
            builder.CloseElement();

            builder.CloseElement();
        };
    }

    /// <summary>
    /// Setting IsDisposed stops a pending first render from starting the loop. Cancelling the token
    /// ends a running loop, and disposing the timer ends any later wait. Exceptions here are
    /// swallowed.
    /// </summary>
    public void Dispose()
    {
        IsDisposed = true;
        try
        {
            RefreshCts?.Cancel();
            RefreshTimer?.Dispose();
        }
        catch
        {
        }
    }
}
