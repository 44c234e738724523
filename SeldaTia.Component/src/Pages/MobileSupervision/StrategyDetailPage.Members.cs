/*
 * The strategy page's state, loading, commands and derived figures for one strategy. When the
 * route's StrategyId changes, OnParametersSetAsync clears the previous strategy's state and forces
 * a load. After that, UpdateUI refreshes at most once a second. RefreshStrategyAsync pulls the
 * live container from the streaming engine and stores it in the shared Cache. It also takes a
 * signal sample, refreshes the PnL rows and re-reads orders at most every two seconds. Each
 * command (run toggle, side toggle, cancel, modify) calls an engine and then forces a refresh, so
 * the page shows the engine's view and not a local guess. Figures prefer the PnL rows and fall
 * back to the container.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Handlers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.MobileSupervision;

/// <summary>
/// The part of the strategy page that its markup and its chart/quote part (StrategyDetailPage.razor.cs,
/// .3) call and no file held: the strategy and its container loaded from the engines, run and side
/// control, the figures drawn from the container, its PnL rows and the strategy's orders.
/// </summary>
public partial class StrategyDetailPage : MobilePage
{
    /// <summary>
    /// Opens OrderEditPopup for QuickModifyOrderAsync.
    /// </summary>
    [Inject] private IDialogService Dialog { get; set; } = null!;

    /// <summary>
    /// RefreshStrategyAsync sets this and CurrentContainer to the same object once a container is
    /// returned; before that, both are null.
    /// </summary>
    private StrategyData? CurrentStrategy;
    private StrategyContainer? CurrentContainer;
    private List<OrderData> ActiveOrders = [];

    /// <summary>
    /// When the injected engine is not a streaming one, this is null, and the refresh, run toggle
    /// and side toggle do nothing (the side toggle only warns).
    /// </summary>
    private IStreamStrategyEngine? StreamEngine => StrategyEngine as IStreamStrategyEngine;
    private string ResolvedStrategyId => CurrentStrategy?.Id ?? StrategyId;
    /// <summary>
    /// The live container wins over the stored strategy; with neither, the strategy counts as
    /// stopped.
    /// </summary>
    private bool IsCurrentRunning => CurrentContainer?.IsRunning ?? CurrentStrategy?.IsRunning ?? false;
    private bool IsBuySideActive => CurrentContainer?.BuyActive ?? CurrentStrategy?.BuyActive ?? false;
    private bool IsSellSideActive => CurrentContainer?.SellActive ?? CurrentStrategy?.SellActive ?? false;

    // ─── Loading ────────────────────────────────────────
    protected override async Task OnParametersSetAsync()
    {
        // The comparison ignores case, so an id that differs only in case keeps the loaded state.
        if (!string.Equals(_activeStrategyId, StrategyId, StringComparison.OrdinalIgnoreCase))
        {
            _activeStrategyId = StrategyId;
            CurrentStrategy = null;
            CurrentContainer = null;
            // Chart handlers and signal samples belong to the old strategy, so they are dropped
            // before the new one loads, and the chart is marked for a full redraw.
            _strategyHandlers = Array.Empty<ChartHandler>();
            _signalSamples.Clear();
            _forceChartRefresh = true;
            await RefreshStrategyAsync(force: true);
        }
    }

    public override async Task UpdateUI()
    {
        // Calls less than a second apart return at once, so frequent UI ticks cost at most one
        // engine round trip per second.
        if ((DateTime.UtcNow - _lastRefreshUtc).TotalSeconds < 1)
            return;
        _lastRefreshUtc = DateTime.UtcNow;
        await RefreshStrategyAsync();
        ClearExpiredStatus();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>The strategy, its live container, PnL rows and open orders, from the engines.</summary>
    private async Task RefreshStrategyAsync(bool force = false)
    {
        if (string.IsNullOrWhiteSpace(StrategyId) || StreamEngine is null)
            return;

        var container = await StreamEngine.GetStrategyContainer(StrategyId);
        // When no container comes back, the previous CurrentContainer and CurrentStrategy stay as
        // they were.
        if (container is not null)
        {
            CurrentContainer = container;
            CurrentStrategy = container;
            // Stores the container in the shared cache under its Id, replacing any earlier entry,
            // so other pages see the same object.
            Cache.StrategyContainers[container.Id] = container;
            // Samples are taken only on a successful container read, so GetCusumState compares
            // real readings.
            CaptureSignalSample();
        }

        await RefreshPnlSnapshotAsync(force);

        // Orders are re-read at most every two seconds unless forced. Commands pass force so their
        // effect shows at once.
        if (force || (DateTime.UtcNow - _lastOrderSyncUtc).TotalSeconds >= 2)
        {
            _lastOrderSyncUtc = DateTime.UtcNow;
            var orders = await OrderEngine.GetOrderDatas();
            // Keeps only entries with HasOrder whose StrategyName equals the strategy's Name
            // exactly, newest first. A failed read leaves the previous list in place.
            if (orders.Success && orders.Data is not null && CurrentStrategy is not null)
                ActiveOrders = orders.Data.Where(x => x.HasOrder && x.StrategyName == CurrentStrategy.Name).OrderByDescending(x => x.CreatedOn).ToList();
        }
    }

    private Task GoBack()
    {
        Navigation.NavigateTo("/mobile/dashboard");
        return Task.CompletedTask;
    }

    // ─── Run and sides ──────────────────────────────────
    private async Task ToggleRunState()
    {
        if (CurrentContainer is null || StreamEngine is null)
            return;

        if (IsCurrentRunning)
            await StreamEngine.StopStrategy(CurrentContainer.Id);
        else
        {
            // A start from the run toggle sets Side to Both first, so both sides are commanded
            // together.
            CurrentContainer.Side = Side.Both;
            await StreamEngine.StartStrategy(CurrentContainer);
        }
        await RefreshStrategyAsync(force: true);
    }

    /// <summary>As the strategy tab's Buy/Sell toggles: the side's flag and the start command.</summary>
    private async Task SetSideStateAsync(Side side, bool enabled)
    {
        if (CurrentContainer is null || StreamEngine is null)
        {
            SetOrderStatus(Severity.Warning, "Strategy container is unavailable.", true);
            return;
        }

        if (side == Side.Buy)
            CurrentContainer.BuyActive = enabled;
        else
            CurrentContainer.SellActive = enabled;
        // IsRunning follows the two flags. Turning off the last active side marks the container
        // stopped, yet StartStrategy is still sent with that state.
        CurrentContainer.IsRunning = CurrentContainer.BuyActive || CurrentContainer.SellActive;
        // Side names only the toggled side, so the start command carries that side's change.
        CurrentContainer.Side = side;
        await StreamEngine.StartStrategy(CurrentContainer);
        SetOrderStatus(Severity.Info, $"Updated {side} side to {enabled}.", true);
        await RefreshStrategyAsync(force: true);
    }

    private async Task OnViewModeChanged(StrategyViewMode mode)
    {
        if (_viewMode == mode)
            return;
        _viewMode = mode;
        // The quote editor belongs to the Execution view, so leaving that view closes it.
        if (mode != StrategyViewMode.Execution)
            _showQuoteEditor = false;
        if (mode == StrategyViewMode.Parameters)
            await EnsureConfigLoadedAsync();
        if (mode == StrategyViewMode.Overview)
            _forceChartRefresh = true;
    }

    private Task JumpToParameters() => OnViewModeChanged(StrategyViewMode.Parameters);

    private async Task ToggleParameterPanel()
    {
        _showParameterEditor = !_showParameterEditor;
        if (_showParameterEditor)
            await EnsureConfigLoadedAsync();
    }

    // ─── Status messages ────────────────────────────────
    private void SetConfigStatus(Severity severity, string message, bool expires)
    {
        _configStatusSeverity = severity;
        _configStatus = message;
        // An expiring message lasts eight seconds; a non-expiring one gets DateTime.MaxValue, so
        // ClearExpiredStatus never removes it.
        _configStatusExpiresUtc = expires ? DateTime.UtcNow.AddSeconds(8) : DateTime.MaxValue;
    }

    /// <summary>
    /// Only the text is cleared; the expiry time stays as set.
    /// </summary>
    private void ClearConfigStatus() => _configStatus = string.Empty;

    private void SetOrderStatus(Severity severity, string message, bool expires)
    {
        _orderStatusSeverity = severity;
        _orderStatus = message;
        _orderStatusExpiresUtc = expires ? DateTime.UtcNow.AddSeconds(8) : DateTime.MaxValue;
    }

    /// <summary>
    /// The two messages expire on their own times, and both checks run on every UpdateUI that
    /// passes the one-second throttle.
    /// </summary>
    private void ClearExpiredStatus()
    {
        if (DateTime.UtcNow >= _configStatusExpiresUtc)
            _configStatus = string.Empty;
        if (DateTime.UtcNow >= _orderStatusExpiresUtc)
            _orderStatus = string.Empty;
    }

    // ─── Figures ────────────────────────────────────────
    private double StrategyTotalPnl => _strategyPnls.Length > 0 ? _strategyPnls.Sum(x => x.Pnl) : CurrentContainer?.Profit ?? CurrentStrategy?.Profit ?? 0;
    /// <summary>
    /// When there are PnL rows, the net position sums their Position; otherwise it uses the
    /// container's Position.
    /// </summary>
    private double StrategyNetPosition => _strategyPnls.Length > 0 ? _strategyPnls.Sum(x => x.Position) : CurrentContainer?.Position ?? 0;
    /// <summary>
    /// Short legs carry negative Market, so the sign is flipped to get a positive exposure: rows of
    /// +600 and -400 give long 600 and short 400.
    /// </summary>
    private double LongLegExposure => _strategyPnls.Where(x => x.Position > 0).Sum(x => x.Market);
    private double ShortLegExposure => _strategyPnls.Where(x => x.Position < 0).Sum(x => -x.Market);
    private string StrategyNetNotionalText => (LongLegExposure - ShortLegExposure).ToString("N0");

    /// <summary>How far the legs' notionals stand apart, as a share of their sum.</summary>
    private double HedgeRatioDrift => LongLegExposure + ShortLegExposure > 0 ? (LongLegExposure - ShortLegExposure) / (LongLegExposure + ShortLegExposure) : 0;

    /// <summary>
    /// With long 600 and short 400, the drift is 200/1000 = 0.2, which is above 0.1, so the label
    /// is "Long heavy".
    /// </summary>
    private string InventorySkewLabel => HedgeRatioDrift switch
    {
        > 0.1 => "Long heavy",
        < -0.1 => "Short heavy",
        _ => "Balanced"
    };

    /// <summary>
    /// Rows with both zero position and zero PnL are left out, and Identifier falls back to Symbol
    /// when it is null.
    /// </summary>
    private List<PositionSnapshotRow> PositionSnapshots => _strategyPnls
        .Where(x => x.Position != 0 || x.Pnl != 0)
        .Select(x => new PositionSnapshotRow(x.Identifier ?? x.Symbol, x.Symbol, x.Position, x.Pnl, x.Market))
        .ToList();

    /// <summary>
    /// A ZScore of exactly 0 is treated as no reading, so the regime shows "Unknown".
    /// </summary>
    private bool HasZScoreValue => CurrentContainer is not null && CurrentContainer.ZScore != 0;
    private double CurrentZScore => CurrentContainer?.ZScore ?? 0;
    /// <summary>Half the bar is three sigma.</summary>
    private double ZScoreDualFillPct => Math.Min(Math.Abs(CurrentZScore) / 3d, 1d) * 50d;

    /// <summary>
    /// Uses 0.01 when the container is missing or reports no positive tick size.
    /// </summary>
    private double StrategyPriceTick => CurrentContainer?.PriceTickSize > 0 ? CurrentContainer.PriceTickSize : 0.01;

    /// <summary>
    /// PriceDiff 0.05 with a 0.01 tick gives "+5.0 ticks"; the three-part format keeps the sign on
    /// both sides of zero.
    /// </summary>
    private string GetDcDistanceLabel()
        => CurrentContainer is null ? "n/a" : $"{CurrentContainer.PriceDiff / StrategyPriceTick:+0.0;-0.0;0.0} ticks";

    /// <summary>The running sum of the spread's moves over the kept samples against one tick.</summary>
    private string GetCusumState()
    {
        // Fewer than two samples cannot show a move, so the state reads "Warmup".
        if (_signalSamples.Count < 2)
            return "Warmup";
        // Only the first and last kept samples are compared. A drift of more than one tick either
        // way counts as a trend.
        var drift = _signalSamples[^1].Spread - _signalSamples[0].Spread;
        return drift > StrategyPriceTick ? "Up drift" : drift < -StrategyPriceTick ? "Down drift" : "Flat";
    }

    private string GetMicroBiasLabel()
    {
        if (CurrentContainer is null || CurrentContainer.BidVolume + CurrentContainer.AskVolume <= 0)
            return "Neutral";
        // Bid volume 300 against ask volume 100 gives 200/400 = 0.5, above 0.15, so the bias is
        // "Up".
        var imbalance = (CurrentContainer.BidVolume - CurrentContainer.AskVolume) / (CurrentContainer.BidVolume + CurrentContainer.AskVolume);
        return imbalance > 0.15 ? "Up" : imbalance < -0.15 ? "Down" : "Neutral";
    }

    /// <summary>
    /// Bands by absolute z: below 1 is "Normal", below 2 is "Mean-Rev", and 2 or more is
    /// "Stretched".
    /// </summary>
    private string GetRegimeLabel() => !HasZScoreValue ? "Unknown" : Math.Abs(CurrentZScore) < 1 ? "Normal" : Math.Abs(CurrentZScore) < 2 ? "Mean-Rev" : "Stretched";

    private Color GetRegimeColor() => GetRegimeLabel() switch
    {
        "Normal" => Color.Success,
        "Mean-Rev" => Color.Warning,
        "Stretched" => Color.Error,
        _ => Color.Default
    };

    /// <summary>The net position against the strategy's maximum trade: OK below three quarters.</summary>
    private string GetRiskLabel()
    {
        var limit = CurrentContainer?.MaxTrade ?? 0;
        if (CurrentContainer is null)
            return "Unknown";
        var position = Math.Abs(StrategyNetPosition);
        // A MaxTrade of 0 or less counts as no limit. With a limit of 100, a position of 74 is
        // "OK", 80 is "Warning" and 100 or more is "Blocked".
        if (limit <= 0 || position < limit * 0.75)
            return "OK";
        return position >= limit ? "Blocked" : "Warning";
    }

    private Color GetRiskColor() => GetRiskLabel() switch
    {
        "OK" => Color.Success,
        "Warning" => Color.Warning,
        "Blocked" => Color.Error,
        _ => Color.Default
    };

    /// <summary>
    /// A running strategy on the timer queue shows the warning color instead of the success color.
    /// </summary>
    private static Color GetRunColor(StrategyData? strategy)
        => strategy is null || !strategy.IsRunning ? Color.Default : strategy.IsTimerQue ? Color.Warning : Color.Success;

    private static string GetMoveClass(double value) => value > 0 ? "text-success" : value < 0 ? "text-danger" : string.Empty;

    private static string GetSignedValueClass(double value) => "mono " + GetMoveClass(value);

    private static string FormatSignedValue(double value) => value > 0 ? $"+{value:N2}" : $"{value:N2}";

    private static string FormatPositionSize(double value) => value > 0 ? $"+{value:N0}" : $"{value:N0}";

    /// <summary>
    /// Longer names are cut to length-1 characters plus an ellipsis, so "Alpha" at length 4 becomes
    /// "Alp…".
    /// </summary>
    private static string TrimName(string? name, int length)
        => string.IsNullOrEmpty(name) || name.Length <= length ? name ?? string.Empty : name[..(length - 1)] + "…";

    private string GetStrategyBidAskText()
        => CurrentContainer is null ? "n/a" : $"{CurrentContainer.Bid ?? "-"} / {CurrentContainer.Ask ?? "-"}";

    private double GetReferencePrice()
    {
        if (CurrentContainer is null)
            return 0;
        var bid = CurrentContainer.ResolvedBidPrice;
        var ask = CurrentContainer.ResolvedAskPrice;
        // With both sides positive, this is the mid (bid 10, ask 12 gives 11). Otherwise it is
        // whichever side is positive, or 0.
        return bid > 0 && ask > 0 ? (bid + ask) / 2 : Math.Max(bid, ask);
    }

    private InstrumentConfig? ResolvePrimaryInstrumentConfig()
    {
        // Takes the first identifier from the chart's fallback list and matches it against the
        // cached configs by Identifier only.
        var identifier = ResolveChartFallbackInstrumentIdentifiers().FirstOrDefault();
        return identifier is null ? null : Cache.InstrumentConfigs.FirstOrDefault(x => string.Equals(x.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Comma, semicolon, pipe, space and slash all separate tokens, and empty pieces are dropped.
    /// </summary>
    private static IEnumerable<string> ExtractInstrumentTokens(string? source)
        => string.IsNullOrWhiteSpace(source)
            ? Array.Empty<string>()
            : source.Split(new[] { ',', ';', '|', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // ─── Execution ──────────────────────────────────────
    private string GetExecutionSidePanelClass(Side side)
        => "pa-2 auction-side-panel " + ((side == Side.Buy ? IsBuySideActive : IsSellSideActive) ? "active" : "inactive");

    private string GetSideSummary(Side side)
        => CurrentContainer is null
            ? "n/a"
            : side == Side.Buy
                ? $"BUY {CurrentContainer.BuyVolume:N0} @ {CurrentContainer.BuyPrice:N4}"
                : $"SELL {CurrentContainer.SellVolume:N0} @ {CurrentContainer.SellPrice:N4}";

    private static string GetSideToggleHint(bool active) => active ? "ON" : "OFF";

    /// <summary>
    /// Timer queue takes precedence over synthetic quoting when both flags are set.
    /// </summary>
    private string GetExecutionMode() => CurrentContainer is null ? "n/a" : CurrentContainer.IsTimerQue ? "Timer queue" : CurrentContainer.SyntheticStrategy ? "Quoting" : "Signal";

    /// <summary>
    /// ActiveOrders is sorted newest first, so this shows the newest order's type.
    /// </summary>
    private string GetOrderTypeLabel() => ActiveOrders.Count == 0 ? "n/a" : ActiveOrders[0].OrderType ?? "n/a";

    /// <summary>
    /// Trades are read only when the history engine is the concrete Handlers.HistoryEngine; any
    /// other implementation gives an empty list. Trades match by strategy Name.
    /// </summary>
    private IEnumerable<TradeOrderData> StrategyTrades
        => CurrentStrategy is null || HistoryEngine is not Handlers.HistoryEngine history
            ? Array.Empty<TradeOrderData>()
            : history.TradeOrders.Where(x => x.StrategyName == CurrentStrategy.Name);

    /// <summary>The share of the strategy's trades that filled at or better than asked.</summary>
    private double FillQualityPct => StrategyTrades.Any() ? StrategyTrades.Count(x => x.Slippage >= 0) * 100d / StrategyTrades.Count() : 0;

    /// <summary>
    /// Each trade's absolute slippage is divided by its volume (with volume floored at 1),
    /// averaged, then converted to ticks.
    /// </summary>
    private double AvgSlippageTicks => StrategyTrades.Any() ? StrategyTrades.Average(x => Math.Abs(x.Slippage) / Math.Max(x.Volume, 1)) / StrategyPriceTick : 0;

    /// <summary>
    /// Counts trades whose Liquidity is "Internal", ignoring case.
    /// </summary>
    private double InternalCrossingPct => StrategyTrades.Any() ? StrategyTrades.Count(x => string.Equals(x.Liquidity, "Internal", StringComparison.OrdinalIgnoreCase)) * 100d / StrategyTrades.Count() : 0;

    /// <summary>
    /// Progress is clamped to the range 0–100 so the gauge cannot overflow.
    /// </summary>
    private double RunnerUtilizationPct => Math.Clamp(CurrentContainer?.Progress ?? 0, 0, 100);

    // ─── Orders ─────────────────────────────────────────
    private static string GetOrderKey(OrderData order) => order.Reference ?? order.OrderId ?? order.GetHashCode().ToString();

    private static string GetOrderHeadline(OrderData order) => $"{order.Side} {order.Symbol} {order.Volume:0.####} @ {order.Price:0.####}";

    private static string GetOrderAge(OrderData order)
    {
        var age = DateTime.UtcNow - order.CreatedOn.ToUniversalTime();
        return age.TotalMinutes < 1 ? $"{Math.Max(age.TotalSeconds, 0):0}s" : age.TotalHours < 1 ? $"{age.TotalMinutes:0}m" : age.TotalDays < 1 ? $"{age.TotalHours:0}h" : $"{age.TotalDays:0}d";
    }

    /// <summary>
    /// Only the order's own best-bid or best-ask flags are used; book depth is not consulted.
    /// </summary>
    private static string GetOrderQueue(OrderData order) => order.IsBestBid || order.IsBestAsk ? "Top" : "Behind";

    private async Task CancelOrder(OrderData order)
    {
        var result = await OrderEngine.CancelOrder(order);
        if (result.Success)
            SetOrderStatus(Severity.Info, $"Cancel request sent for {order.Symbol}.", true);
        else
            SetOrderStatus(Severity.Error, string.IsNullOrWhiteSpace(result.Error) ? "Cancel failed." : result.Error, true);
        // Every cancel forces a full refresh, so the list reflects the engine right away.
        await RefreshStrategyAsync(force: true);
    }

    private async Task CancelAllOrdersAsync()
    {
        // The loop runs over a copy because each CancelOrder refresh can replace ActiveOrders.
        // Each order triggers its own refresh, and the status shows the last result.
        foreach (var order in ActiveOrders.ToList())
            await CancelOrder(order);
    }

    private async Task QuickModifyOrderAsync(OrderData order)
    {
        var dialog = await Dialog.ShowAsync<OrderEditPopup>("Edit Order", new DialogParameters { ["OrderData"] = order });
        // Waits for the dialog to close, whatever the outcome, before refreshing.
        await dialog.Result;
        await RefreshStrategyAsync(force: true);
    }

    // ─── Parameters and quotes ──────────────────────────
    private string GetParameterSummary(params string[] tokens)
    {
        // Gives "n/a" until the editable config is loaded or when no parameter matches the tokens.
        var parameter = _editableConfig?.Parameters?.FirstOrDefault(p => IsParameterMatch(p, tokens));
        return parameter is null ? "n/a" : ReadParameterAsDouble(parameter).ToString("0.####");
    }

    private string GetModifyLevelSummary()
    {
        // Every parameter matching "modify" is listed as "Name: value", joined by " / ".
        var levels = _editableConfig?.Parameters?.Where(p => IsParameterMatch(p, new[] { "modify" })).ToArray() ?? [];
        return levels.Length == 0 ? "n/a" : string.Join(" / ", levels.Select(x => $"{x.Name}: {ReadParameterAsDouble(x):0.####}"));
    }

    private static double ReadParameterAsDouble(StrategyParameter parameter)
    {
        // Takes the first nonzero typed value in this order: double, then int, then the string
        // parsed with the invariant culture, then the bool as 1 or 0. A parameter holding
        // DoubleData 0 and IntData 5 reads as 5.
        if (parameter.DoubleData != 0)
            return parameter.DoubleData;
        if (parameter.IntData != 0)
            return parameter.IntData;
        if (double.TryParse(parameter.StringData, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            return value;
        return parameter.BoolData ? 1 : 0;
    }

    private decimal ResolveStrategyPriceTick() => (decimal)StrategyPriceTick;

    /// <summary>
    /// Uses a volume step of 1 when the container is missing or reports no positive step.
    /// </summary>
    private decimal ResolveStrategyVolumeTick() => CurrentContainer?.StepVolume > 0 ? (decimal)CurrentContainer.StepVolume : 1m;

    /// <summary>
    /// Dividing by a 1 with 28 zero decimals drops trailing zeros. The scale is then read from bits
    /// 16–23 of the flags word that GetBits returns, so a tick of 0.01 gives 2.
    /// </summary>
    private static int GetTickDecimals(decimal tick) => tick <= 0 ? 0 : (decimal.GetBits(tick / 1.0000000000000000000000000000m)[3] >> 16) & 0xFF;

    /// <summary>
    /// Two decimals gives "F2", a fixed-point format string.
    /// </summary>
    private static string BuildDecimalInputFormat(int decimals) => "F" + decimals;

    private decimal NormalizeQuotePrice(decimal price)
    {
        var tick = ResolveStrategyPriceTick();
        // Snaps to the nearest tick multiple, never below zero: 10.037 with a tick of 0.05 is
        // 200.74 ticks, which rounds to 201, giving 10.05. Math.Round on decimal sends exact
        // midpoints to the even multiple.
        return Math.Max(tick > 0 ? Math.Round(price / tick) * tick : price, 0);
    }

    private decimal NormalizeQuoteVolume(decimal volume)
    {
        var tick = ResolveStrategyVolumeTick();
        return Math.Max(tick > 0 ? Math.Round(volume / tick) * tick : volume, 0);
    }
}
