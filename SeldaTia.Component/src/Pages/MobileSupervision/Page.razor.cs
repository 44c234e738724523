/*
 * Shows one instrument's quote, order-book analytics, related orders and strategies, a price chart
 * and a manual order-entry form on a mobile page. UpdateUI is the polling entry point. At most
 * once a second it pulls instrument data, chart sources, the order book (only while shown),
 * orders, accounts and strategies into the shared Cache. It then records a market sample and
 * re-renders. The computed properties re-derive mid, spread, tick size and depth metrics from the
 * cached container and current order book each time they are read. OnParametersSet wipes
 * per-instrument state when the instrument changes, and SubmitOrderAsync turns the entry fields
 * into an OrderData.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;

namespace SeldaTia.Component.Pages.MobileSupervision;

public partial class InstrumentDetailPage : MobilePage
{
    /// <summary>
    /// Resolved anew on every read, so every property built on it follows the latest cache
    /// contents.
    /// </summary>
    private InstrumentConfig? CurrentConfig => ResolveCurrentConfig();
    /// <summary>
    /// Never null: with no config it is an empty container, and with no cached entry it is a fresh
    /// one carrying only identifier, symbol and source.
    /// </summary>
    private InstrumentContainer CurrentContainer => CurrentConfig == null
        ? new InstrumentContainer()
        : (Cache.InstrumentContainers.TryGetValue(CurrentConfig.Identifier, out var container)
            ? container
            : new InstrumentContainer { Identifier = CurrentConfig.Identifier, Symbol = CurrentConfig.Symbol, SourceName = CurrentConfig.SourceName });

    /// <summary>
    /// Builds and sorts a new list on every read, so each use in UpdateUI and SubmitOrderAsync
    /// re-sorts the cache.
    /// </summary>
    private List<Account> AvailableAccounts => Cache.Accounts
        .OrderBy(x => x.SourceName, StringComparer.OrdinalIgnoreCase)
        .ThenBy(x => x.AccountNumber, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Only these order types send a price; SubmitOrderAsync sends 0 for the rest.
    /// </summary>
    private bool RequiresExplicitPrice => _entryOrderType is MobileOrderType.Limit or MobileOrderType.StopLimit or MobileOrderType.StopMit or MobileOrderType.TrailingStopLimit;

    private List<OrderData> RelatedOrders => Cache.Orders
        .Where(x => x.HasOrder)
        .Where(IsCurrentInstrumentOrder)
        .OrderByDescending(x => x.CreatedOn)
        .ToList();

    /// <summary>
    /// Booleans sort false before true, so descending puts running strategies first; only these
    /// eight get position lookups in RefreshStrategiesAsync.
    /// </summary>
    private List<StrategyData> RelatedStrategies => Cache.Strategies
        .Where(IsRelatedStrategy)
        .OrderByDescending(IsStrategyRunning)
        .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
        .Take(8)
        .ToList();

    private List<BookLevel> AskLevels => BuildAskLevels();
    private List<BookLevel> BidLevels => BuildBidLevels();
    private List<BookPairRow> BookRows => BuildBookRows();
    private BookLevel? TopBidLevel => BuildTopBidLevel();
    private BookLevel? TopAskLevel => BuildTopAskLevel();
    private double TopDepthVolume => Math.Max(TopBidLevel?.Volume ?? 0, TopAskLevel?.Volume ?? 0);
    /// <summary>
    /// Needs both sides positive, otherwise falls back to last price; bid 99.5 and ask 100.5 give
    /// 100.
    /// </summary>
    private double MidPrice => CurrentContainer.BidPrice > 0 && CurrentContainer.AskPrice > 0 ? (CurrentContainer.BidPrice + CurrentContainer.AskPrice) / 2 : CurrentContainer.LastPrice;
    private double Spread => CurrentContainer.AskPrice > 0 && CurrentContainer.BidPrice > 0 ? CurrentContainer.AskPrice - CurrentContainer.BidPrice : 0;
    /// <summary>
    /// Without a positive container tick, takes the largest of spread, 0.01% of last and 0.0001, so
    /// the result stays positive: last 250 with spread 0.02 gives max(0.02, 0.025, 0.0001) = 0.025.
    /// </summary>
    private double PriceTick => CurrentContainer.PriceTick > 0 ? CurrentContainer.PriceTick : Math.Max(Spread, Math.Max(CurrentContainer.LastPrice * 0.0001, 0.0001));
    /// <summary>
    /// Three balance readings use different depths: six levels by volume, three levels by volume,
    /// and five levels weighted by price times volume.
    /// </summary>
    private double DepthImbalancePct => CalculateBalancePercent(GetBidAmounts(6).Sum(x => x.Volume), GetAskAmounts(6).Sum(x => x.Volume));
    private double OrderFlowImbalancePct => CalculateBalancePercent(GetBidAmounts(3).Sum(x => x.Volume), GetAskAmounts(3).Sum(x => x.Volume));
    private double DepthSkewPct => CalculateBalancePercent(GetBidAmounts(5).Sum(x => x.Price * x.Volume), GetAskAmounts(5).Sum(x => x.Price * x.Volume));

    /// <summary>
    /// Notional resting within five ticks of mid on both sides, scanning up to 20 levels each; tick
    /// 0.5 and mid 100 admit prices from 97.5 to 102.5.
    /// </summary>
    private double LiquidityFiveTicks
    {
        get
        {
            var tickWindow = PriceTick * 5;
            if (tickWindow <= 0 || MidPrice <= 0)
                return 0;

            var askNotional = GetAskAmounts(20).Where(x => Math.Abs(x.Price - MidPrice) <= tickWindow).Sum(x => x.Price * x.Volume);
            var bidNotional = GetBidAmounts(20).Where(x => Math.Abs(x.Price - MidPrice) <= tickWindow).Sum(x => x.Price * x.Volume);
            return askNotional + bidNotional;
        }
    }

    private double MicroTickDelta
    {
        get
        {
            var topAsk = GetAskAmounts(1).FirstOrDefault();
            var topBid = GetBidAmounts(1).FirstOrDefault();
            if (topAsk == null || topBid == null)
                return 0;

            var totalVolume = topAsk.Volume + topBid.Volume;
            if (totalVolume <= 0 || PriceTick <= 0)
                return 0;

            // Each price is weighted by the opposite side's volume, so a heavy bid pulls the
            // result toward the ask: bid 99 x 30 and ask 101 x 10 give 4020 / 40 = 100.5, which is
            // one tick above a mid of 100 at tick 0.5.
            var microPrice = ((topAsk.Price * topBid.Volume) + (topBid.Price * topAsk.Volume)) / totalVolume;
            var mid = MidPrice;
            if (mid <= 0)
                return 0;

            return (microPrice - mid) / PriceTick;
        }
    }

    /// <summary>
    /// Population standard deviation of log returns between consecutive stored mid samples from the
    /// last minute, needing at least three positive samples, which yield two returns.
    /// </summary>
    private double VolatilityOneMinute
    {
        get
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-1);
            var mids = _marketSamples.Where(x => x.Time >= cutoff).Select(x => x.MidPrice).Where(x => x > 0).ToArray();
            if (mids.Length < 3)
                return 0;

            var returns = new List<double>(mids.Length - 1);
            for (var i = 1; i < mids.Length; i++)
            {
                var prev = mids[i - 1];
                var curr = mids[i];
                if (prev <= 0 || curr <= 0) continue;
                returns.Add(Math.Log(curr / prev));
            }

            if (returns.Count == 0)
                return 0;

            var mean = returns.Average();
            return Math.Sqrt(returns.Average(x => Math.Pow(x - mean, 2)));
        }
    }

    /// <summary>
    /// Classifies the spread's min-to-max range over 45 seconds against the tick; at tick 0.5, a
    /// range of 0.2 is Stable (≤ 0.25), 0.8 is Normal (≤ 1.0) and 1.5 is Wide.
    /// </summary>
    private string SpreadStabilityLabel
    {
        get
        {
            var cutoff = DateTime.UtcNow.AddSeconds(-45);
            var spreads = _marketSamples.Where(x => x.Time >= cutoff).Select(x => x.Spread).Where(x => x >= 0).ToArray();
            if (spreads.Length < 4)
                return "Warmup";

            var min = spreads.Min();
            var max = spreads.Max();
            var range = max - min;
            var tick = PriceTick;
            if (range <= tick * 0.5)
                return "Stable";
            if (range <= tick * 2)
                return "Normal";
            return "Wide";
        }
    }

    private double EstimatedFillProbability => EstimateFillProbability();
    private double EstimatedSlippageTicks => EstimateSlippageTicks();
    private double EstimatedInternalMatchPct => EstimateInternalMatchPct();

    /// <summary>
    /// A micro-price more than 0.15 tick from mid in either direction counts as a bias.
    /// </summary>
    private string MicroBiasLabel => MicroTickDelta switch
    {
        > 0.15 => "Up",
        < -0.15 => "Down",
        _ => "Neutral"
    };

    /// <summary>
    /// Shows n/a when there is no book or its time is unset (MinValue).
    /// </summary>
    private string BookTimestampLabel => _currentOrderbook?.TransactionTime is DateTime dt && dt > DateTime.MinValue ? dt.ToLocalTime().ToString("HH:mm:ss") : "n/a";

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // Falls back to the Symbol parameter when no config resolves; the case-insensitive compare
        // means a change in letter case alone keeps the current state.
        var currentInstrumentKey = CurrentConfig?.Identifier ?? Symbol;
        if (!string.Equals(currentInstrumentKey, _lastInstrumentKey, StringComparison.OrdinalIgnoreCase))
        {
            _lastInstrumentKey = currentInstrumentKey;
            // Clearing the flag makes the next EnsureOrderbookSubscriptionAsync subscribe to the
            // new instrument; the samples are cleared so the volatility and spread readings don't
            // mix instruments.
            _isOrderbookSubscribed = false;
            _currentOrderbook = null;
            _marketSamples.Clear();
            _forceChartRefresh = true;
            _lastChartSignature = string.Empty;
            _lastChartLoadUtc = DateTime.MinValue;
            _activeChartLine = string.Empty;
            _instrumentChartSources = Array.Empty<ChartHandler>();
            _selectedChartDisplayName = string.Empty;
            _lastChartSourcesSyncUtc = DateTime.MinValue;
            _showOrderBook = false;
            _entryOffsetTicks = 0;
            // Default quantity is derived from whatever last price the container holds at this
            // moment.
            _entryQuantity = GetDefaultQuantity((decimal)CurrentContainer.LastPrice);
            ClearEntryFeedback();
        }
    }

    public override async Task UpdateUI()
    {
        ClearExpiredEntryFeedback();

        // The favourites sync sits before the one-second throttle, so it is checked on every call,
        // including throttled ones.
        if ((DateTime.UtcNow - _lastSettingsSyncUtc).TotalSeconds >= 15)
        {
            _lastSettingsSyncUtc = DateTime.UtcNow;
            await LoadFavoritesAsync();
        }

        if ((DateTime.UtcNow - _lastRefreshUtc).TotalSeconds < 1)
            return;

        _lastRefreshUtc = DateTime.UtcNow;

        // The instrument is refreshed first so that RefreshOrderbookAsync receives an up-to-date
        // CurrentContainer, and strategies come after the other refreshes.
        await RefreshInstrumentAsync();
        await RefreshChartSourcesAsync();
        if (_showOrderBook)
        {
            await EnsureOrderbookSubscriptionAsync();
            await RefreshOrderbookAsync();
        }
        await RefreshOrdersAsync();
        await RefreshAccountsAsync();
        await RefreshStrategiesAsync();

        // Picks the first sorted account when nothing is selected or the selection has
        // disappeared; with no accounts the selection becomes empty.
        if (string.IsNullOrWhiteSpace(_entryAccountId) || AvailableAccounts.All(x => !GetAccountKey(x).Equals(_entryAccountId, StringComparison.OrdinalIgnoreCase)))
            _entryAccountId = AvailableAccounts.FirstOrDefault() is { } account ? GetAccountKey(account) : string.Empty;

        // Sampled after the refreshes so the recorded mid and spread reflect the newest quote;
        // these samples feed the volatility and spread-stability readings.
        TrackMarketSample(MidPrice, Spread);
        await InvokeAsync(StateHasChanged);
        await base.UpdateUI();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // Chart work runs only while the chart is expanded, an instrument is resolved and the
        // chart reference is bound.
        if (!_chartExpanded || CurrentConfig == null || _priceChart == null)
            return;

        if (firstRender)
            await Task.Delay(160);

        // A change in instrument, period or chart source, a forced refresh, or 20 seconds elapsed
        // triggers a full reload; otherwise only the last price is appended to the active line.
        var signature = $"{CurrentConfig.Identifier}|{_selectedPeriod}|{_selectedChartDisplayName}";
        var periodicRefreshDue = (DateTime.UtcNow - _lastChartLoadUtc) >= TimeSpan.FromSeconds(20);
        if ((_forceChartRefresh || !string.Equals(signature, _lastChartSignature, StringComparison.Ordinal)) || periodicRefreshDue)
        {
            await RenderInstrumentChartAsync();
            // The bookkeeping is updated only after rendering completes, so an exception leaves
            // the reload pending for the next render.
            _lastChartSignature = signature;
            _forceChartRefresh = false;
            _lastChartLoadUtc = DateTime.UtcNow;
            return;
        }

        if (!string.IsNullOrWhiteSpace(_activeChartLine) && CurrentContainer.LastPrice > 0)
            await _priceChart.UpdateData(_activeChartLine, new ChartContent(_activeChartLine, CurrentContainer.LastPrice));
    }

    private Task GoBack()
    {
        Navigation.NavigateTo("/mobile/instruments", forceLoad: false);
        return Task.CompletedTask;
    }

    private async Task ToggleOrderbookVisibility()
    {
        // Hiding the book keeps the subscription flag set, so showing it again skips
        // resubscribing.
        _showOrderBook = !_showOrderBook;

        if (_showOrderBook)
        {
            await EnsureOrderbookSubscriptionAsync();
            await RefreshOrderbookAsync();
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task RefreshChartSourcesAsync(bool force = false)
    {
        if (CurrentConfig == null)
            return;

        // Refetches at most every 30 seconds unless forced or the list is empty.
        if (!force && _instrumentChartSources.Length > 0 && (DateTime.UtcNow - _lastChartSourcesSyncUtc).TotalSeconds < 30)
            return;

        // The timestamp is set before the request, so a failure with sources already loaded waits
        // 30 seconds, while a failure with none loaded retries on the next tick.
        _lastChartSourcesSyncUtc = DateTime.UtcNow;

        var response = await HistoryEngine.GetInstrumentHandlers(CurrentConfig.Identifier);
        if (!response.Success || response.Data == null)
            return;

        // Drops entries without a display name and keeps the first of each case-insensitive
        // duplicate.
        _instrumentChartSources = response.Data
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.DisplayName))
            .GroupBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToArray();

        // When the selected source vanished, the default is chosen and a redraw is forced.
        if (string.IsNullOrWhiteSpace(_selectedChartDisplayName) || !_instrumentChartSources.Any(x => x.DisplayName.Equals(_selectedChartDisplayName, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedChartDisplayName = SelectDefaultChartDisplayName();
            _forceChartRefresh = true;
        }
    }

    private string SelectDefaultChartDisplayName()
    {
        if (_instrumentChartSources.Length == 0)
            return string.Empty;

        // Prefers the first source matching one of these keys, otherwise the first source.
        var preferred = _instrumentChartSources.FirstOrDefault(x =>
            MatchesChartKey(x, new[] { "mid", "index", "price" }));

        return preferred?.DisplayName ?? _instrumentChartSources.First().DisplayName;
    }

    private async Task RefreshInstrumentAsync()
    {
        // Configs are reloaded when the cache is empty or older than 20 seconds; containers are
        // fetched only from engines that implement the streaming interface.
        if (Cache.InstrumentConfigs.Count == 0 || (DateTime.UtcNow - Cache.LastInstrumentSyncUtc).TotalSeconds > 20)
        {
            var configs = await InstrumentEngine.GetInstrumentConfigs();
            if (configs.Success && configs.Data != null)
                Cache.SetInstrumentConfigs(configs.Data);
        }

        if (CurrentConfig == null || InstrumentEngine is not IInstrumentStreamEngine instrumentStreamEngine)
            return;

        var containers = await instrumentStreamEngine.GetInstrumentContainers(new[] { CurrentConfig.Identifier });
        Cache.SetInstrumentContainers(containers);
    }

    private async Task EnsureOrderbookSubscriptionAsync()
    {
        if (_isOrderbookSubscribed || CurrentConfig == null)
            return;

        var result = await InstrumentEngine.SubscribeOrderbook(CurrentConfig.Identifier);
        // The flag follows the result, so a failed subscription is retried on the next call.
        _isOrderbookSubscribed = result.Success;
    }

    private async Task RefreshOrderbookAsync()
    {
        if (CurrentConfig == null || InstrumentEngine is not IInstrumentStreamEngine instrumentStreamEngine)
            return;

        var orderBook = await instrumentStreamEngine.GetOrderbookData(CurrentContainer);
        // A null result keeps the previous book on screen.
        if (orderBook == null)
            return;

        _currentOrderbook = orderBook;
    }

    private async Task RefreshOrdersAsync()
    {
        // This has no throttle of its own, so it runs on every UpdateUI pass that gets past the
        // one-second limit.
        var orders = await OrderEngine.GetOrderDatas();
        if (orders.Success && orders.Data != null)
            Cache.SetOrders(orders.Data);
    }

    private async Task RefreshAccountsAsync()
    {
        // The throttle reads the cache's account sync time, which this method does not set itself;
        // with no config the source name is empty.
        if ((DateTime.UtcNow - Cache.LastAccountSyncUtc).TotalSeconds < 5)
            return;

        var sourceName = CurrentConfig?.SourceName ?? string.Empty;
        var accounts = await SourceEngine.GetAccounts(sourceName);
        if (accounts.Success && accounts.Data != null)
            Cache.SetAccounts(accounts.Data);
    }

    private async Task RefreshStrategiesAsync()
    {
        if ((DateTime.UtcNow - _lastStrategySyncUtc).TotalSeconds < 5)
            return;

        _lastStrategySyncUtc = DateTime.UtcNow;
        var strategies = await StrategyEngine.ListStrategy();
        if (strategies.Success && strategies.Data != null)
            Cache.SetStrategies(strategies.Data);
        // Each related strategy's own position in this instrument, from its position rows.
        if (StrategyEngine is IStreamStrategyEngine streamStrategy)
            foreach (var strategy in RelatedStrategies)
                _strategyLegPositions[strategy.Id] = (await streamStrategy.GetPositionDatas(strategy.Id))?.Where(x => x.Identifier == CurrentConfig!.Identifier).Sum(x => x.Quantity) ?? 0;
    }

    private async Task LoadFavoritesAsync()
    {
        var response = await DashboardEngine.GetSettings(new[] { "MobileInstruments" });
        if (!response.Success || response.Data == null)
            return;

        // The set is cleared before parsing, so a stored empty value leaves no favourites, while a
        // failed request keeps the current set.
        Cache.FavoriteInstrumentIds.Clear();

        var data = response.Data.FirstOrDefault(x => x.Key == "MobileInstruments")?.Data;
        if (string.IsNullOrWhiteSpace(data))
            return;

        foreach (var favoriteId in data.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Cache.FavoriteInstrumentIds.Add(favoriteId);
    }

    private async Task ToggleFavorite()
    {
        if (CurrentConfig == null || string.IsNullOrWhiteSpace(CurrentConfig.Identifier))
            return;

        // Add returning false means the instrument is already a favourite, so it is removed
        // instead; the whole set is then saved as one comma-joined string.
        if (!Cache.FavoriteInstrumentIds.Add(CurrentConfig.Identifier))
            Cache.FavoriteInstrumentIds.Remove(CurrentConfig.Identifier);

        await DashboardEngine.SaveSettings(new[] { new CustomSetting("MobileInstruments", string.Join(',', Cache.FavoriteInstrumentIds)) });
        await InvokeAsync(StateHasChanged);
    }

    private void SelectPeriod(InstrumentChartPeriod period)
    {
        // Reselecting the current period does nothing, which avoids a needless chart reload.
        if (_selectedPeriod == period)
            return;

        _selectedPeriod = period;
        _forceChartRefresh = true;
    }

    private async Task OnChartExpandedChanged(bool expanded)
    {
        _chartExpanded = expanded;
        if (expanded)
        {
            // Expanding fetches sources immediately, ignoring the 30-second throttle, and forces a
            // redraw on the next render.
            await RefreshChartSourcesAsync(force: true);
            _forceChartRefresh = true;
        }
    }

    private Task OnOrderTypeChanged(MobileOrderType orderType)
    {
        _entryOrderType = orderType;
        return Task.CompletedTask;
    }

    private Task OnPriceReferenceChanged(PriceReference reference)
    {
        _entryPriceReference = reference;
        return Task.CompletedTask;
    }

    private Task OnOffsetTicksChanged(int ticks)
    {
        _entryOffsetTicks = ticks;
        return Task.CompletedTask;
    }

    private Task OnOrderAccountChanged(string accountId)
    {
        _entryAccountId = accountId ?? string.Empty;
        return Task.CompletedTask;
    }

    private Task OnQuantityChanged(decimal quantity)
    {
        // Negative input clamps to 0, which SubmitOrderAsync then rejects.
        _entryQuantity = Math.Max(quantity, 0);
        return Task.CompletedTask;
    }

    private void SetEntrySide(Side side)
    {
        _entrySide = side;
    }

    private decimal GetEntryPrice()
    {
        var reference = _entryPriceReference switch
        {
            PriceReference.Bid => CurrentContainer.BidPrice,
            PriceReference.Ask => CurrentContainer.AskPrice,
            PriceReference.Mid => MidPrice,
            PriceReference.Last => CurrentContainer.LastPrice,
            _ => CurrentContainer.LastPrice
        };

        // Applies the tick offset to the chosen reference; for example, Bid 100 with offset -3 at
        // tick 0.5 gives 98.5. A non-positive result drops the offset: reference 1 with offset -5
        // gives -1.5, so 1 is used.
        var resolved = reference + (_entryOffsetTicks * PriceTick);
        if (resolved <= 0)
            resolved = reference;

        return (decimal)Math.Max(resolved, 0);
    }

    private async Task SubmitOrderAsync()
    {
        if (CurrentConfig == null)
            return;

        if (_entryQuantity <= 0)
        {
            SetEntryFeedback(MudBlazor.Severity.Error, "Quantity must be greater than zero.", true);
            return;
        }

        // Checks run in a fixed order: instrument, then quantity, then price. The price check
        // applies only to types that send one.
        var price = GetEntryPrice();
        if (RequiresExplicitPrice && price <= 0)
        {
            SetEntryFeedback(MudBlazor.Severity.Error, "Set a valid price reference and offset.", true);
            return;
        }

        // An unmatched account id leaves AccountNo null and takes the source from the instrument
        // config.
        var account = AvailableAccounts.FirstOrDefault(x => GetAccountKey(x).Equals(_entryAccountId, StringComparison.OrdinalIgnoreCase));
        var order = new OrderData
        {
            AccountNo = account?.AccountNumber,
            Identifier = CurrentConfig.Identifier,
            Symbol = CurrentConfig.Symbol,
            Side = _entrySide,
            Price = RequiresExplicitPrice ? (double)price : 0,
            Volume = (double)_entryQuantity,
            OrderType = MapOrderType(_entryOrderType),
            StrategyName = "MobileManual",
            SourceName = account?.SourceName ?? CurrentConfig.SourceName
        };

        var result = await OrderEngine.PlaceOrder(order);
        if (result.Success)
            SetEntryFeedback(MudBlazor.Severity.Success, $"{_entrySide} order submitted.", true);
        else
            SetEntryFeedback(MudBlazor.Severity.Error, string.IsNullOrWhiteSpace(result.Error) ? "Order placement failed." : result.Error, true);

        // Orders are reloaded whether or not placement succeeded, so the list reflects the
        // engine's state.
        await RefreshOrdersAsync();
        await InvokeAsync(StateHasChanged);
    }
}
