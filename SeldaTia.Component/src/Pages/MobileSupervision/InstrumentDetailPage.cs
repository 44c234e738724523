/*
 * Holds the static helpers and per-page state for a mobile view of one instrument. The helpers
 * format prices, volumes, spreads, ticks and percentages, and size the order-book depth bars. They
 * also clean up each side of the book into merged, sorted price levels, and map chart periods and
 * order types to their labels and settings. The injected engines and the Symbol parameter supply
 * the page's data. The instance fields keep sync timestamps, chart selection, recent market
 * samples and order-entry input between renders.
 */
#nullable disable
using System.Globalization;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.MobileSupervision.Services;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.MobileSupervision;

public partial class InstrumentDetailPage : MobilePage
{
    private enum InstrumentChartPeriod
    {
        OneMinute,
        FiveMinutes,
        OneHour,
        FourHours,
        OneDay
    }

    private enum PriceReference
    {
        Bid,
        Ask,
        Mid,
        Last,
        Market
    }

    private enum MobileOrderType
    {
        Market,
        Limit,
        Fak,
        Fok,
        Pegged,
        StopLimit,
        StopMit,
        TrailingStopLimit
    }

    private readonly record struct ChartPeriodOption(
        InstrumentChartPeriod Period,
        string Label,
        TimeSpan Duration,
        int BucketSeconds,
        int FallbackPoints);

    private readonly record struct MarketSample(DateTime Time, double MidPrice, double Spread);

    private sealed class BookLevel
    {
        public double Price { get; init; }
        public double Volume { get; init; }
    }

    private sealed class BookPairRow
    {
        public int Index { get; init; }
        public BookLevel Bid { get; init; }
        public BookLevel Ask { get; init; }
    }

    /// <summary>
    /// Entries follow the enum order, because GetPeriodOption picks them by index. For example, the
    /// 1h entry covers 3600 seconds in 10-second buckets, which is 360 buckets.
    /// </summary>
    private static readonly ChartPeriodOption[] PeriodOptions =
    [
        new(InstrumentChartPeriod.OneMinute, "1m", TimeSpan.FromMinutes(1), 1, 80),
        new(InstrumentChartPeriod.FiveMinutes, "5m", TimeSpan.FromMinutes(5), 2, 120),
        new(InstrumentChartPeriod.OneHour, "1h", TimeSpan.FromHours(1), 10, 144),
        new(InstrumentChartPeriod.FourHours, "4h", TimeSpan.FromHours(4), 30, 160),
        new(InstrumentChartPeriod.OneDay, "1d", TimeSpan.FromDays(1), 300, 180)
    ];

    /// <summary>
    /// Only the first five order types are offered for entry; MapOrderType sends any type outside
    /// these five to "LIMIT".
    /// </summary>
    private static readonly MobileOrderType[] EntryOrderTypes =
    [
        MobileOrderType.Market,
        MobileOrderType.Limit,
        MobileOrderType.Fak,
        MobileOrderType.Fok,
        MobileOrderType.Pegged
    ];

    /// <summary>
    /// Market is not offered as an entry reference, and GetPriceReferenceLabel labels it "Bid"
    /// through its default arm.
    /// </summary>
    private static readonly PriceReference[] EntryPriceReferences =
    [
        PriceReference.Bid,
        PriceReference.Ask,
        PriceReference.Mid,
        PriceReference.Last
    ];

    private static string GetPriceReferenceLabel(PriceReference reference)
        => reference switch
        {
            PriceReference.Bid => "Bid",
            PriceReference.Ask => "Ask",
            PriceReference.Mid => "Mid",
            PriceReference.Last => "Last",
            _ => "Bid"
        };

    /// <summary>
    /// A missing level or a zero or negative price shows "-" instead of a number.
    /// </summary>
    private static string FormatBookPrice(BookLevel level)
        => level is null || level.Price <= 0d ? "-" : FormatPrice(level.Price);

    private static string FormatBookVolume(BookLevel level)
        => level is null || level.Volume <= 0d ? "-" : FormatCompactNumber(level.Volume);

    /// <summary>
    /// The bar width is rounded away from zero to a whole percent and written with invariant
    /// culture, so the CSS value never takes culture-specific formatting. For example, 37.5 becomes
    /// "width:38%;".
    /// </summary>
    private static string GetDepthStyle(BookLevel level, double maxDepthVolume)
    {
        var width = (int)Math.Round(GetDepthWidth(level, maxDepthVolume), MidpointRounding.AwayFromZero);

        return width <= 0
            ? "width:0%;"
            : $"width:{width.ToString(CultureInfo.InvariantCulture)}%;";
    }

    private static double GetMaxDepthVolume(IEnumerable<BookPairRow> rows)
    {
        if (rows is null)
            return 0d;

        // Volumes from both sides are flattened, with a missing side counted as 0. DefaultIfEmpty
        // keeps Max from throwing on an empty row list, and the outer Math.Max never lets the
        // result go below 0.
        return Math.Max(
            rows
                .SelectMany(row => new[] { row.Bid?.Volume ?? 0d, row.Ask?.Volume ?? 0d })
                .DefaultIfEmpty(0d)
                .Max(),
            0d);
    }

    private static double GetDepthWidth(BookLevel level, double maxDepthVolume)
    {
        if (level is null || level.Volume <= 0d || maxDepthVolume <= 0d)
            return 0d;

        // Any positive level gets at least an 8% bar so it stays visible. For example, volume 3
        // against a max of 100 gives 3%, which is raised to 8%; volume 50 gives 50%.
        return Math.Clamp((level.Volume / maxDepthVolume) * 100d, 8d, 100d);
    }

    /// <summary>
    /// Drops null entries and non-positive prices, then fills in zero volumes through ResolveVolume
    /// and drops any level still at zero. Entries at exactly equal prices are merged by summing
    /// their volumes; for example, two asks at 10.0 with volumes 2 and 3 become one level of volume
    /// 5. The result is then ordered and cut to maxRows.
    /// </summary>
    private Amount[] BuildNormalizedSideAmounts(
        IReadOnlyCollection<Amount> sideDatas,
        double bestPrice,
        double bestVolume,
        int maxRows,
        bool isBid)
    {
        if (sideDatas is null || sideDatas.Count == 0)
            return [];

        // The floor keeps the half-tick tolerance in ResolveVolume positive even when PriceTick is
        // zero or negative.
        var tick = Math.Max(PriceTick, 0.0000001d);
        IEnumerable<Amount> ordered = sideDatas
            .Where(x => x != null && x.Price > 0d)
            .Select(x => new Amount(x.Price, ResolveVolume(x.Volume, x.Price, bestPrice, bestVolume, tick)))
            .Where(x => x.Volume > 0d)
            .GroupBy(x => x.Price)
            .Select(group => new Amount(group.Key, group.Sum(x => x.Volume)));

        // Bids run from highest price down and asks from lowest price up, so Take keeps the levels
        // nearest the top of the book.
        ordered = isBid
            ? ordered.OrderByDescending(x => x.Price)
            : ordered.OrderBy(x => x.Price);

        return [.. ordered.Take(maxRows)];
    }

    private static Amount BuildSingleTopOfBookAmount(double price, double volume)
    {
        // Returns null rather than an Amount when either input is zero or negative.
        if (price <= 0d || volume <= 0d)
            return null;

        return new Amount(price, Math.Abs(volume));
    }

    private static double ResolveVolume(
        double levelVolume,
        double levelPrice,
        double bestPrice,
        double bestVolume,
        double tick)
    {
        // A level's own volume wins whenever it is non-zero, and its sign is dropped.
        var normalized = Math.Abs(levelVolume);
        if (normalized > 0d)
            return normalized;

        // A zero-volume level borrows the best volume when its price is within half a tick of the
        // best price. For example, with tick 0.01, best 100.00 at volume 7 and a level at 100.004,
        // the difference 0.004 is within 0.005, so 7 is returned.
        if (bestPrice > 0d &&
            bestVolume > 0d &&
            Math.Abs(levelPrice - bestPrice) <= tick * 0.5d)
        {
            return Math.Abs(bestVolume);
        }

        return 0d;
    }

    /// <summary>
    /// Returns one of two inline SVG path sets, chosen by IsStrategyRunning.
    /// </summary>
    private string GetStrategyStateIcon(StrategyData strategy)
        => IsStrategyRunning(strategy)
            ? "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M13.5 5.5c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2zM9.8 8.9L7 23h2.1l1.8-8 2.1 2v6h2v-7.5l-2.1-2 .6-3C14.8 12 16.8 13 19 13v-2c-1.9 0-3.5-1-4.3-2.4l-1-1.6c-.56-.89-1.68-1.25-2.65-.84L6 8.3V13h2V9.6l1.8-.7\"/>"
            : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm.5-13H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>";

    private Color GetStrategyStateColor(StrategyData strategy)
    {
        // A stopped strategy gets the default color; a running one gets Warning when IsTimerQue is
        // set, else Success.
        if (!IsStrategyRunning(strategy))
            return Color.Default;

        return strategy.IsTimerQue ? Color.Warning : Color.Success;
    }

    /// <summary>
    /// Zero and positive values get an explicit "+", and negatives keep their own sign. For
    /// example, 1.5 gives "+1.50t".
    /// </summary>
    private static string FormatTicks(double value)
        => value >= 0d ? $"+{value:N2}t" : $"{value:N2}t";

    private string FormatSpread()
    {
        var spread = Spread;
        // Returning "n/a" here also keeps a zero mid price out of the division below.
        if (spread <= 0d || MidPrice <= 0d)
            return "n/a";

        // The spread as a percent of the mid price. Example: spread 0.5
        // at mid 100 gives "0.5%".
        var spreadPct = spread / MidPrice * 100d;
        return $"{FormatPrice(spread)} ({spreadPct:0.###}%)";
    }

    private static string FormatPercent(double value)
        => value >= 0d ? $"+{value:0.00}%" : $"{value:0.00}%";

    /// <summary>
    /// Fewer decimals are shown as the price grows. "N" uses the current culture's separators, so
    /// 12345.678 gives "12,345.7" under an English culture.
    /// </summary>
    private static string FormatPrice(double value)
    {
        if (value >= 10_000d)
            return value.ToString("N1");
        if (value >= 100d)
            return value.ToString("N2");
        if (value >= 1d)
            return value.ToString("N4");
        return value.ToString("N6");
    }

    private static string GetVolumeLabel(string value)
        => string.IsNullOrWhiteSpace(value) ? "n/a" : value;

    private static string FormatCompactNumber(double value)
    {
        var absValue = Math.Abs(value);
        // The tiers compare the absolute value but divide the signed one, so negatives keep their
        // sign. For example, -2500 gives "-2.5K" and 1,500,000 gives "1.50M".
        if (absValue >= 1_000_000_000d)
            return $"{value / 1_000_000_000d:N2}B";
        if (absValue >= 1_000_000d)
            return $"{value / 1_000_000d:N2}M";
        if (absValue >= 1_000d)
            return $"{value / 1_000d:N1}K";
        return value.ToString("N2");
    }

    private static double CalculateBalancePercent(double positive, double negative)
    {
        var total = positive + negative;
        // With non-negative inputs the result runs from -100 to 100. For example, 30 and 10 give
        // (20 / 40) * 100 = 50. A zero total gives 0.
        return total <= 0d ? 0d : ((positive - negative) / total) * 100d;
    }

    /// <summary>
    /// The first two tiers both give 2 places; for example, a price of 250 gives 3.
    /// </summary>
    private static int ResolvePrecision(decimal price)
        => price switch
        {
            >= 10_000m => 2,
            >= 1_000m => 2,
            >= 100m => 3,
            >= 1m => 4,
            _ => 6
        };

    private static ChartPeriodOption GetPeriodOption(InstrumentChartPeriod period)
        => period switch
        {
            InstrumentChartPeriod.OneMinute => PeriodOptions[0],
            InstrumentChartPeriod.FiveMinutes => PeriodOptions[1],
            InstrumentChartPeriod.OneHour => PeriodOptions[2],
            InstrumentChartPeriod.FourHours => PeriodOptions[3],
            InstrumentChartPeriod.OneDay => PeriodOptions[4],
            _ => PeriodOptions[^1]
        };

    private static string GetPeriodLabel(InstrumentChartPeriod period)
        => GetPeriodOption(period).Label;

    /// <summary>
    /// Higher-priced instruments default to smaller sizes. For example, a price of 500 defaults to
    /// quantity 1, and GetQuantityStep gives a step of 0.10.
    /// </summary>
    private static decimal GetDefaultQuantity(decimal price)
        => price switch
        {
            >= 10_000m => 0.01m,
            >= 1_000m => 0.10m,
            >= 100m => 1m,
            _ => 10m
        };

    private static decimal GetQuantityStep(decimal price)
        => price switch
        {
            >= 10_000m => 0.01m,
            >= 1_000m => 0.01m,
            >= 100m => 0.10m,
            _ => 1m
        };

    private static string MapOrderType(MobileOrderType type)
        => type switch
        {
            MobileOrderType.Market => "MARKET",
            MobileOrderType.Limit => "LIMIT",
            MobileOrderType.Fak => "FAK",
            MobileOrderType.Fok => "FOK",
            MobileOrderType.Pegged => "PEGGED",
            _ => "LIMIT"
        };

    [Inject] private CacheState Cache { get; set; }
    [Inject] private IStrategyEngine StrategyEngine { get; set; }
    [Inject] private ISourceEngine SourceEngine { get; set; }
    [Inject] private IDashboardEngine DashboardEngine { get; set; }
    [Inject] private IOrderEngine OrderEngine { get; set; }
    [Inject] private IInstrumentEngine InstrumentEngine { get; set; }
    [Inject] private IHistoryEngine HistoryEngine { get; set; }
    [Inject] private NavigationManager Navigation { get; set; }

    /// <summary>
    /// Starts as an empty string, not null, so string calls on it do not throw before the parameter
    /// is set.
    /// </summary>
    [Parameter] public string Symbol { get; set; } = string.Empty;
    private System.DateTime _lastRefreshUtc = System.DateTime.MinValue;
    private System.DateTime _lastSettingsSyncUtc = System.DateTime.MinValue;
    private System.DateTime _lastStrategySyncUtc = System.DateTime.MinValue;
    private readonly Dictionary<string, double> _strategyLegPositions = [];
    private InstrumentChartPeriod _selectedPeriod = InstrumentChartPeriod.OneDay;
    private string _lastChartSignature = string.Empty;
    private bool _forceChartRefresh = true;
    private System.DateTime _lastChartLoadUtc = System.DateTime.MinValue;
    private string _activeChartLine = string.Empty;
    private System.DateTime _lastChartSourcesSyncUtc = System.DateTime.MinValue;
    private ChartHandler[] _instrumentChartSources = Array.Empty<ChartHandler>();
    private string _selectedChartDisplayName = string.Empty;
    private string _lastInstrumentKey = string.Empty;
    private readonly List<MarketSample> _marketSamples = [];
    private decimal _entryQuantity = 1m;
    private string _entryAccountId = string.Empty;
    private string _entryFeedback = string.Empty;
    private Severity _entryFeedbackSeverity = Severity.Info;
    private DateTime _entryFeedbackExpiresUtc = DateTime.MinValue;

    /// <summary>
    /// Whether the handler's display name contains any of the given keys.
    /// </summary>
    internal static bool MatchesChartKey(ChartHandler handler, params string[] keys)
    {
        // A null handler or display name is treated as an empty name instead of throwing.
        var name = handler?.DisplayName ?? string.Empty;
        // The match ignores case and needs only one key to hit. Calling it with no keys always
        // returns false.
        return keys.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
}
