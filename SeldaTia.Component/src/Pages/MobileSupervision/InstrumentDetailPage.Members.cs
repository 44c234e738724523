#nullable disable
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Pages.Shared;
using MudBlazor;

namespace SeldaTia.Component.Pages.MobileSupervision;

/// <summary>
/// The members the page's markup and data parts call that none of its other files holds: the
/// instrument lookup, book levels, order and strategy rows, the entry estimates and feedback.
/// </summary>
public partial class InstrumentDetailPage : MobilePage
{
    /// <summary>The route's Symbol is an identifier or a symbol of the node's configs.</summary>
    private InstrumentConfig ResolveCurrentConfig()
        => Cache.InstrumentConfigs.FirstOrDefault(x => string.Equals(x.Identifier, Symbol, StringComparison.OrdinalIgnoreCase))
            ?? Cache.InstrumentConfigs.FirstOrDefault(x => string.Equals(x.Symbol, Symbol, StringComparison.OrdinalIgnoreCase));

    private bool IsFavorite(string identifier) => Cache.FavoriteInstrumentIds.Contains(identifier ?? string.Empty);

    private static string GetMoveClass(double value) => value > 0d ? "text-success" : value < 0d ? "text-danger" : string.Empty;

    private static string GetAccountKey(Account account) => account.SourceName + "|" + account.AccountNumber;

    private static string GetAccountLabel(Account account) => account.FullName;

    private static string GetOrderKey(OrderData order) => order.Reference ?? order.OrderId ?? order.GetHashCode().ToString();

    private bool IsCurrentInstrumentOrder(OrderData order)
        => CurrentConfig != null && string.Equals(order.Identifier, CurrentConfig.Identifier, StringComparison.OrdinalIgnoreCase);

    /// <summary>A strategy's Instruments is a comma-separated list of identifiers or symbols.</summary>
    private bool IsRelatedStrategy(StrategyData strategy)
    {
        if (CurrentConfig == null || string.IsNullOrWhiteSpace(strategy.Instruments))
            return false;
        return strategy.Instruments.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Any(x => x.Equals(CurrentConfig.Identifier, StringComparison.OrdinalIgnoreCase) || x.Equals(CurrentConfig.Symbol, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsStrategyRunning(StrategyData strategy)
        => strategy.IsRunning || (strategy.Id != null && Cache.StrategyContainers.TryGetValue(strategy.Id, out var container) && container.IsRunning);

    private double GetStrategyPosition(StrategyData strategy) => _strategyLegPositions.GetValueOrDefault(strategy.Id);

    private double GetStrategyNotionalExposure(StrategyData strategy) => GetStrategyPosition(strategy) * CurrentContainer.LastPrice;

    // ─── Book ───────────────────────────────────────────
    /// <summary>
    /// The subscribed book's levels, best first; without a book, the container's best quote.
    /// </summary>
    private Amount[] GetBidAmounts(int maxRows) => GetSideAmounts(_currentOrderbook?.BidDatas, CurrentContainer.BidPrice, CurrentContainer.BidVolume, maxRows, true);

    private Amount[] GetAskAmounts(int maxRows) => GetSideAmounts(_currentOrderbook?.AskDatas, CurrentContainer.AskPrice, CurrentContainer.AskVolume, maxRows, false);

    private Amount[] GetSideAmounts(List<Amount> sideDatas, double bestPrice, double bestVolume, int maxRows, bool isBid)
    {
        var amounts = BuildNormalizedSideAmounts(sideDatas, bestPrice, bestVolume, maxRows, isBid);
        if (amounts.Length > 0)
            return amounts;
        var top = BuildSingleTopOfBookAmount(bestPrice, bestVolume);
        return top == null ? [] : [top];
    }

    private List<BookLevel> BuildAskLevels() => GetAskAmounts(20).Select(x => new BookLevel { Price = x.Price, Volume = x.Volume }).ToList();

    private List<BookLevel> BuildBidLevels() => GetBidAmounts(20).Select(x => new BookLevel { Price = x.Price, Volume = x.Volume }).ToList();

    private BookLevel BuildTopBidLevel() => BidLevels.FirstOrDefault();

    private BookLevel BuildTopAskLevel() => AskLevels.FirstOrDefault();

    private List<BookPairRow> BuildBookRows()
    {
        var bids = BidLevels;
        var asks = AskLevels;
        return Enumerable.Range(0, Math.Max(bids.Count, asks.Count))
            .Select(i => new BookPairRow { Index = i, Bid = i < bids.Count ? bids[i] : null, Ask = i < asks.Count ? asks[i] : null })
            .ToList();
    }

    private void TrackMarketSample(double midPrice, double spread)
    {
        var now = DateTime.UtcNow;
        _marketSamples.Add(new MarketSample(now, midPrice, spread));
        // The labels look back one minute at most.
        _marketSamples.RemoveAll(x => x.Time < now.AddMinutes(-2));
    }

    // ─── Entry estimates ────────────────────────────────
    private double GetEntryReferencePrice() => RequiresExplicitPrice ? (double)GetEntryPrice() : 0d;

    /// <summary>
    /// A market order, or a price at or through the opposite best, fills at once; a resting price
    /// loses ten points for each tick it stands away from the touch.
    /// </summary>
    private double EstimateFillProbability()
    {
        var price = GetEntryReferencePrice();
        if (price <= 0d)
            return 100d;
        var opposite = _entrySide == Side.Buy ? CurrentContainer.AskPrice : CurrentContainer.BidPrice;
        var touch = _entrySide == Side.Buy ? CurrentContainer.BidPrice : CurrentContainer.AskPrice;
        if (opposite > 0d && (_entrySide == Side.Buy ? price >= opposite : price <= opposite))
            return 100d;
        if (touch <= 0d || PriceTick <= 0d)
            return 0d;
        var ticksAway = (_entrySide == Side.Buy ? touch - price : price - touch) / PriceTick;
        return Math.Clamp(50d - ticksAway * 10d, 0d, 100d);
    }

    /// <summary>
    /// The entry quantity walked through the opposite side's levels: the average fill price's
    /// distance from the best level, in ticks.
    /// </summary>
    private double EstimateSlippageTicks()
    {
        var levels = _entrySide == Side.Buy ? GetAskAmounts(20) : GetBidAmounts(20);
        var quantity = (double)_entryQuantity;
        if (levels.Length == 0 || quantity <= 0d || PriceTick <= 0d)
            return 0d;
        var limit = GetEntryReferencePrice();
        double left = quantity, cost = 0d;
        foreach (var level in levels)
        {
            if (limit > 0d && (_entrySide == Side.Buy ? level.Price > limit : level.Price < limit))
                break;
            var take = Math.Min(left, level.Volume);
            cost += take * level.Price;
            left -= take;
            if (left <= 0d)
                break;
        }
        var filled = quantity - left;
        if (filled <= 0d)
            return 0d;
        return Math.Abs(cost / filled - levels[0].Price) / PriceTick;
    }

    /// <summary>
    /// The share of the entry quantity that the user's own resting orders on the other side of
    /// this instrument would take.
    /// </summary>
    private double EstimateInternalMatchPct()
    {
        var quantity = (double)_entryQuantity;
        if (quantity <= 0d)
            return 0d;
        var price = GetEntryReferencePrice();
        var own = RelatedOrders
            .Where(x => x.Side != _entrySide)
            .Where(x => price <= 0d || (_entrySide == Side.Buy ? x.Price <= price : x.Price >= price))
            .Sum(x => Math.Max(x.Volume - x.TradedVolume, 0d));
        return Math.Min(own / quantity * 100d, 100d);
    }

    // ─── Entry feedback ─────────────────────────────────
    private void SetEntryFeedback(Severity severity, string message, bool expires)
    {
        _entryFeedbackSeverity = severity;
        _entryFeedback = message;
        _entryFeedbackExpiresUtc = expires ? DateTime.UtcNow.AddSeconds(8) : DateTime.MaxValue;
    }

    private void ClearEntryFeedback()
    {
        _entryFeedback = string.Empty;
        _entryFeedbackExpiresUtc = DateTime.MinValue;
    }

    private void ClearExpiredEntryFeedback()
    {
        if (!string.IsNullOrEmpty(_entryFeedback) && DateTime.UtcNow >= _entryFeedbackExpiresUtc)
            ClearEntryFeedback();
    }

    // ─── Orders ─────────────────────────────────────────
    private static string GetOrderHeadline(OrderData order)
        => $"{order.Symbol} {order.Volume:0.####} @ {(order.Price > 0d ? FormatPrice(order.Price) : order.OrderType)}";

    private static string GetOrderAge(OrderData order)
    {
        var age = DateTime.UtcNow - order.CreatedOn.ToUniversalTime();
        if (age.TotalMinutes < 1)
            return $"{Math.Max(age.TotalSeconds, 0):0}s";
        if (age.TotalHours < 1)
            return $"{age.TotalMinutes:0}m";
        if (age.TotalDays < 1)
            return $"{age.TotalHours:0}h";
        return $"{age.TotalDays:0}d";
    }

    /// <summary>The book's volume at the order's price and better on its own side, ahead of it.</summary>
    private string GetQueueEstimate(OrderData order)
    {
        var side = order.Side == Side.Buy ? GetBidAmounts(20) : GetAskAmounts(20);
        if (side.Length == 0 || order.Price <= 0d)
            return "n/a";
        var ahead = side.Where(x => order.Side == Side.Buy ? x.Price >= order.Price : x.Price <= order.Price).Sum(x => x.Volume);
        return FormatCompactNumber(ahead);
    }

    private async Task CancelOrder(OrderData order)
    {
        var result = await OrderEngine.CancelOrder(order);
        if (!result.Success)
            SetEntryFeedback(Severity.Error, string.IsNullOrWhiteSpace(result.Error) ? "Cancel failed." : result.Error, true);
        await RefreshOrdersAsync();
        await InvokeAsync(StateHasChanged);
    }

    private async Task CancelAllOrdersAsync()
    {
        foreach (var order in RelatedOrders)
            await OrderEngine.CancelOrder(order);
        await RefreshOrdersAsync();
        await InvokeAsync(StateHasChanged);
    }

    // ─── Chart ──────────────────────────────────────────
    /// <summary>
    /// Loads the selected chart source over the selected period and draws it as the chart's one
    /// line.
    /// </summary>
    private async Task RenderInstrumentChartAsync()
    {
        var handler = _instrumentChartSources.FirstOrDefault(x => x.DisplayName.Equals(_selectedChartDisplayName, StringComparison.OrdinalIgnoreCase));
        if (handler == null || _priceChart == null)
            return;

        var option = GetPeriodOption(_selectedPeriod);
        handler.End = DateTime.UtcNow;
        handler.Start = handler.End - option.Duration;
        var result = await HistoryEngine.GetHistoryDatas(handler);
        if (!result.Success || result.Data == null)
            return;

        await _priceChart.Clear();
        await _priceChart.CreateLine(handler, result.Data);
        _activeChartLine = handler.DisplayName;
    }
}
