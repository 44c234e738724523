/*
 * Serves a mobile strategy detail page: it draws a one-day chart of a strategy value, keeps a PnL
 * snapshot and a 15-minute window of spread samples, and loads, edits and applies strategy
 * parameters and buy or sell quotes. Charting flows from OnAfterRenderAsync to
 * RenderStrategyChartAsync, which asks BuildChartHandlerAsync for a handler and then
 * LoadChartSeriesAsync for its points. The handler comes from cached strategy handlers, then from
 * instrument handlers, then from a handler built on the strategy id. Parameters are held in
 * _editableConfig, filled by EnsureConfigLoadedAsync and sent by ApplyParametersAsync. The quote
 * editor is seeded by OpenQuoteEditor and sent by ApplyQuoteEditorAsync, with busy flags blocking
 * overlapping saves.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.MobileSupervision.Services;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.MobileSupervision
{
    public partial class StrategyDetailPage : MobilePage
    {
        /// <summary>
        /// Chart component reference; OnAfterRenderAsync and RenderStrategyChartAsync both return
        /// early while it is null, so nothing is drawn before it is bound.
        /// </summary>
        private TradingViewChart? _strategyChart;
        /// <summary>
        /// True only after a non-empty series has been drawn; RenderStrategyChartAsync compares its
        /// value before and after a draw and requests a re-render only when it flips.
        /// </summary>
        private bool _hasStrategyValuePlot;
        /// <summary>
        /// Set while EnsureConfigLoadedAsync waits on the engine, and cleared once the response or
        /// the blank fallback config has been stored.
        /// </summary>
        private bool _isConfigLoading;
        /// <summary>
        /// Re-entry guard for ApplyParametersAsync: a call made while it is true returns without
        /// sending anything.
        /// </summary>
        private bool _isConfigSaving;
        private bool _showQuoteEditor;
        /// <summary>
        /// Re-entry guard for ApplyQuoteEditorAsync, reset in its finally block; CloseQuoteEditor
        /// refuses to close the editor while it is true.
        /// </summary>
        private bool _isQuoteSaving;
        /// <summary>
        /// Side the quote editor targets; the title and label properties and ApplyQuoteEditorAsync
        /// treat any value other than Buy as Sell.
        /// </summary>
        private Side _quoteEditSide = Side.Buy;
        /// <summary>
        /// Editor values are normalized when the editor opens and again before sending, then cast
        /// to double for the request.
        /// </summary>
        private decimal _quoteEditPrice;
        private decimal _quoteEditVolume;
        /// <summary>
        /// While this is Parameters, OnAfterRenderAsync skips chart drawing entirely.
        /// </summary>
        private StrategyViewMode _viewMode = StrategyViewMode.Overview;
        private bool _showParameterEditor;

        bool HasPnlSnapshot => _strategyPnls.Length > 0;
        /// <summary>
        /// Recomputed from the sample window on every read; it stays 0 until at least four samples
        /// exist.
        /// </summary>
        double SignalVolatility => ComputeSignalVolatility();

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);

            // When this returns early, the signature is left unchanged, so a later render with the
            // same strategy id only redraws if a refresh is forced.
            if (_strategyChart is null || CurrentStrategy is null || _viewMode == StrategyViewMode.Parameters)
                return;

            // On the first render the draw waits 120 ms before it starts.
            if (firstRender)
                await Task.Delay(120);

            string signature = ResolvedStrategyId;
            // Redraws only when the strategy id changes or a refresh is forced, so ordinary
            // re-renders do not clear and reload a day of history. The signature is taken before
            // the draw, so renders during the draw do not start a second one.
            if (_forceChartRefresh || !string.Equals(signature, _lastChartSignature, StringComparison.Ordinal))
            {
                _lastChartSignature = signature;
                _forceChartRefresh = false;
                await RenderStrategyChartAsync();
                // Records when the draw finished, not when it started.
                _lastChartLoadUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Throttles engine calls: unless forced, a call within 2 seconds of the previous attempt
        /// keeps the old snapshot. For example, calls at 10.0 s and 11.5 s fetch only once, and a
        /// call at 12.1 s fetches again.
        /// </summary>
        private async Task RefreshPnlSnapshotAsync(bool force = false)
        {
            if (!force && (DateTime.UtcNow - _lastPnlSyncUtc).TotalSeconds < 2)
                return;

            // The timestamp is set before the fetch, so an empty or failing fetch still starts a
            // new 2-second window.
            _lastPnlSyncUtc = DateTime.UtcNow;
            // Only a stream engine supplies PnL data; with any other engine or a blank id the
            // snapshot is emptied and HasPnlSnapshot turns false. A null result and null entries
            // are dropped.
            if (!string.IsNullOrWhiteSpace(ResolvedStrategyId) && StrategyEngine is IStreamStrategyEngine streamEngine)
                _strategyPnls = (await streamEngine.GetPnlDatas(ResolvedStrategyId))?.Where(x => x is not null).ToArray() ?? Array.Empty<PNL>();
            else
                _strategyPnls = Array.Empty<PNL>();
        }

        /// <summary>
        /// Clears the chart before building anything, so if no handler or no points are found the
        /// chart stays empty and the active line name is reset.
        /// </summary>
        private async Task RenderStrategyChartAsync()
        {
            if (_strategyChart is null || CurrentStrategy is null)
                return;

            // Captured before the clear so the flag can be compared once the outcome of this draw
            // is known.
            bool hadPlot = _hasStrategyValuePlot;
            await _strategyChart.Clear();

            ChartHandler? handler = await BuildChartHandlerAsync();
            if (handler is null)
            {
                _hasStrategyValuePlot = false;
                _activeChartLine = string.Empty;
                if (hadPlot != _hasStrategyValuePlot)
                    await InvokeAsync(StateHasChanged);
                return;
            }

            ChartContent[] content = await LoadChartSeriesAsync(handler);
            if (content.Length == 0)
            {
                _hasStrategyValuePlot = false;
                _activeChartLine = string.Empty;
                if (hadPlot != _hasStrategyValuePlot)
                    await InvokeAsync(StateHasChanged);
                return;
            }

            // The flag is set only after CreateLine has completed, so it never reports a plot that
            // was not drawn.
            await _strategyChart.CreateLine(handler, content);
            _activeChartLine = handler.DisplayName;
            _hasStrategyValuePlot = true;
            if (hadPlot != _hasStrategyValuePlot)
                await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Tries, in order, a handler returned for the strategy, a handler for one of the
        /// strategy's instruments, and a handler built on the strategy id. Each result asks for
        /// 10-unit buckets over the last 24 hours, with dynamic scale and a precision taken from
        /// the current value.
        /// </summary>
        private async Task<ChartHandler?> BuildChartHandlerAsync()
        {
            if (CurrentStrategy is null)
                return null;

            // The handler list is fetched only while the cache is empty; a failed or empty
            // response leaves it empty, so the next draw asks again.
            if (_strategyHandlers.Length == 0)
            {
                var handlersResponse = await HistoryEngine!.GetStrategyHandlers(ResolvedStrategyId);
                if (handlersResponse.Success && handlersResponse.Data?.Length > 0)
                    _strategyHandlers = handlersResponse.Data.Where(x => x is not null).ToArray();
            }

            var selectedHandler = SelectBestChartHandler();
            if (selectedHandler is not null)
            {
                // Copies the source fields of the chosen handler but replaces its window, bucket
                // size, precision and chart type. The node falls back to the strategy node, and a
                // blank color falls back to the default cyan.
                return new ChartHandler
                {
                    DisplayName = selectedHandler.DisplayName,
                    Identifier = selectedHandler.Identifier,
                    NodeName = selectedHandler.NodeName ?? CurrentStrategy.Node,
                    ProviderName = selectedHandler.ProviderName,
                    GroupName = selectedHandler.GroupName,
                    Source = selectedHandler.Source,
                    BucketSize = 10,
                    Start = DateTime.UtcNow.AddDays(-1),
                    End = DateTime.UtcNow,
                    Precision = ResolveChartPrecision(),
                    Color = string.IsNullOrWhiteSpace(selectedHandler.Color) ? "#22D3EE" : selectedHandler.Color,
                    IsDynamicScale = true,
                    ChartType = ChartHandlerType.Strategy
                };
            }

            // Reached only when no strategy handler is available.
            ChartHandler? instrumentHandler = await BuildInstrumentFallbackChartHandlerAsync();
            if (instrumentHandler is not null)
                return instrumentHandler;

            // Last resort: a handler keyed by the strategy id with no provider, group or source.
            // If history returns nothing for it, LoadChartSeriesAsync falls back to a single price
            // point.
            return new ChartHandler
            {
                DisplayName = $"{CurrentStrategy.Name} Strategy Value",
                Identifier = ResolvedStrategyId,
                NodeName = CurrentStrategy.Node,
                BucketSize = 10,
                Start = DateTime.UtcNow.AddDays(-1),
                End = DateTime.UtcNow,
                Precision = ResolveChartPrecision(),
                Color = "#22D3EE",
                IsDynamicScale = true,
                ChartType = ChartHandlerType.Strategy
            };
        }

        /// <summary>
        /// Picks the first handler whose name contains any of the keywords, otherwise the first
        /// handler, so list order decides between several matches.
        /// </summary>
        private ChartHandler? SelectBestChartHandler()
        {
            if (_strategyHandlers.Length == 0)
                return null;

            return _strategyHandlers.FirstOrDefault(x => HandlerNameContainsAny(x, new[] { "value", "spread", "diff", "pair", "basket", "price", "mid" }))
                ?? _strategyHandlers.FirstOrDefault();
        }

        /// <summary>
        /// Returns history points sorted by time with nulls dropped. When the identifier is blank
        /// or history fails or is empty, it returns one point stamped now with the fallback price.
        /// With no such price it returns an empty series, and the caller then leaves the chart
        /// blank.
        /// </summary>
        private async Task<ChartContent[]> LoadChartSeriesAsync(ChartHandler handler)
        {
            if (!string.IsNullOrWhiteSpace(handler.Identifier))
            {
                var dataResponse = await HistoryEngine!.GetHistoryDatas(handler);
                if (dataResponse.Success && dataResponse.Data?.Length > 0)
                    return dataResponse.Data.Where(x => x is not null).OrderBy(x => x.Time).ToArray();
            }

            if (TryGetFallbackChartPrice(out double fallbackPrice))
            {
                return new[]
                {
                    new ChartContent(handler.DisplayName, fallbackPrice, DateTime.UtcNow)
                };
            }

            return Array.Empty<ChartContent>();
        }

        /// <summary>
        /// The first identifier whose handler request succeeds with data wins, even if none of its
        /// handlers is usable; in that case the identifier itself, the strategy node and a name
        /// built from the strategy name and identifier are used.
        /// </summary>
        private async Task<ChartHandler?> BuildInstrumentFallbackChartHandlerAsync()
        {
            // Take(3) limits this method to at most three handler requests per draw.
            foreach (string identifier in ResolveChartFallbackInstrumentIdentifiers().Take(3))
            {
                if (string.IsNullOrWhiteSpace(identifier))
                    continue;

                var handlersResponse = await HistoryEngine!.GetInstrumentHandlers(identifier);
                if (!handlersResponse.Success || !(handlersResponse.Data?.Length > 0))
                    continue;

                ChartHandler? selected = SelectBestInstrumentChartHandler(handlersResponse.Data);
                string displayName = string.IsNullOrWhiteSpace(selected?.DisplayName)
                    ? $"{CurrentStrategy?.Name} · {identifier}"
                    : selected.DisplayName;

                return new ChartHandler
                {
                    DisplayName = displayName,
                    Identifier = string.IsNullOrWhiteSpace(selected?.Identifier) ? identifier : selected.Identifier,
                    NodeName = selected?.NodeName ?? CurrentStrategy?.Node,
                    ProviderName = selected?.ProviderName,
                    GroupName = selected?.GroupName,
                    Source = selected?.Source,
                    BucketSize = 10,
                    Start = DateTime.UtcNow.AddDays(-1),
                    End = DateTime.UtcNow,
                    Precision = ResolveChartPrecision(),
                    Color = string.IsNullOrWhiteSpace(selected?.Color) ? "#22D3EE" : selected.Color,
                    IsDynamicScale = true,
                    ChartType = ChartHandlerType.Instrument
                };
            }

            return null;
        }

        /// <summary>
        /// Same choice rule as SelectBestChartHandler, with an instrument keyword list, a separate
        /// name matcher and a null-tolerant input.
        /// </summary>
        private static ChartHandler? SelectBestInstrumentChartHandler(IEnumerable<ChartHandler> handlers)
        {
            var candidates = handlers?.Where(x => x is not null).ToArray() ?? Array.Empty<ChartHandler>();
            if (candidates.Length == 0)
                return null;

            return candidates.FirstOrDefault(x => HandlerNameMatchesAny(x, new[] { "mid", "last", "price", "mark", "index" }))
                ?? candidates.FirstOrDefault();
        }

        /// <summary>
        /// Gathers candidate identifiers from the strategy instruments, then the container symbols,
        /// then the target parameters. Each token is mapped to a configured instrument identifier
        /// when one matches, and is otherwise kept as it is. The set ignores case, so "abc" and
        /// "ABC" count once.
        /// </summary>
        private IEnumerable<string> ResolveChartFallbackInstrumentIdentifiers()
        {
            HashSet<string> identifiers = new(StringComparer.OrdinalIgnoreCase);

            foreach (string token in ExtractInstrumentTokens(CurrentStrategy?.Instruments))
            {
                string? identifier = ResolveInstrumentIdentifier(token) ?? token;
                if (!string.IsNullOrWhiteSpace(identifier))
                    identifiers.Add(identifier);
            }

            foreach (string token in ExtractInstrumentTokens(CurrentContainer?.Symbols))
            {
                string? identifier = ResolveInstrumentIdentifier(token) ?? token;
                if (!string.IsNullOrWhiteSpace(identifier))
                    identifiers.Add(identifier);
            }

            foreach (string token in ResolveTargetTokensFromConfig())
            {
                string? identifier = ResolveInstrumentIdentifier(token) ?? token;
                if (!string.IsNullOrWhiteSpace(identifier))
                    identifiers.Add(identifier);
            }

            return identifiers;
        }

        /// <summary>
        /// Uses only parameters that carry string data and whose Name or Key contains "target" in
        /// any case. Their tokens are flattened and de-duplicated ignoring case. The result is
        /// empty until a config with parameters has been loaded.
        /// </summary>
        private IEnumerable<string> ResolveTargetTokensFromConfig()
        {
            if (_editableConfig?.Parameters is null || _editableConfig.Parameters.Count == 0)
                return Array.Empty<string>();

            return _editableConfig.Parameters
                .Where(x => x is not null
                    && !string.IsNullOrWhiteSpace(x.StringData)
                    && ((x.Name?.Contains("target", StringComparison.OrdinalIgnoreCase) ?? false)
                        || (x.Key?.Contains("target", StringComparison.OrdinalIgnoreCase) ?? false)))
                .SelectMany(x => ExtractInstrumentTokens(x.StringData))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the Identifier of the first cached instrument config whose identifier, symbol or
        /// base symbol normalizes to the same text as the token. It returns null when nothing
        /// matches or the match has a blank identifier, and the caller then keeps the raw token.
        /// </summary>
        private string? ResolveInstrumentIdentifier(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;

            string normalized = NormalizeInstrumentToken(token);
            var match = Cache!.InstrumentConfigs
                .FirstOrDefault(x => x is not null
                    && (MatchesInstrumentToken(x.Identifier, normalized)
                        || MatchesInstrumentToken(x.Symbol, normalized)
                        || MatchesInstrumentToken(x.BaseSymbol, normalized)));

            return string.IsNullOrWhiteSpace(match?.Identifier) ? null : match.Identifier;
        }

        /// <summary>
        /// A blank candidate or an empty normalized target never matches, so a token made only of
        /// punctuation matches nothing.
        /// </summary>
        private static bool MatchesInstrumentToken(string? candidate, string normalizedTarget)
        {
            if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(normalizedTarget))
                return false;

            string normalizedCandidate = NormalizeInstrumentToken(candidate);
            return normalizedCandidate.Equals(normalizedTarget, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased invariantly: "btc-usdt" and "BTC/USDT" both
        /// become "BTCUSDT", so separators and case do not block a match.
        /// </summary>
        private static string NormalizeInstrumentToken(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return string.Empty;

            return new string(source.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }

        /// <summary>
        /// Checks two sources in order: the last price from the cached container of the primary
        /// instrument, then the reference price. Zero and negative values count as missing, and
        /// price stays 0 when the method returns false.
        /// </summary>
        private bool TryGetFallbackChartPrice(out double price)
        {
            price = 0;

            var primaryInstrument = ResolvePrimaryInstrumentConfig();
            if (primaryInstrument is not null
                && !string.IsNullOrWhiteSpace(primaryInstrument.Identifier)
                && Cache!.InstrumentContainers.TryGetValue(primaryInstrument.Identifier, out var instrumentContainer)
                && instrumentContainer is not null
                && instrumentContainer.LastPrice > 0)
            {
                price = instrumentContainer.LastPrice;
                return true;
            }

            double referencePrice = GetReferencePrice();
            if (referencePrice > 0)
            {
                price = referencePrice;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Without a positive price, the container PriceDiff is used, or 0 when there is no
        /// container.
        /// </summary>
        private double GetCurrentChartValue()
        {
            if (TryGetFallbackChartPrice(out double fallbackPrice))
                return fallbackPrice;

            return CurrentContainer?.PriceDiff ?? 0;
        }

        /// <summary>
        /// Appends the current spread (0 without a container) and the reference price, then drops
        /// samples older than 15 minutes from the front. This works because samples are appended in
        /// time order, so the oldest are always at index 0.
        /// </summary>
        private void CaptureSignalSample()
        {
            _signalSamples.Add(new SignalSample(DateTime.UtcNow, CurrentContainer?.PriceDiff ?? 0, GetReferencePrice()));
            DateTime threshold = DateTime.UtcNow.AddMinutes(-15);
            while (_signalSamples.Count > 0 && _signalSamples[0].Time < threshold)
                _signalSamples.RemoveAt(0);
        }

        /// <summary>
        /// Population standard deviation of successive spread changes. For spreads 1, 2, 4 and 7
        /// the changes are 1, 2 and 3, the mean is 2, the variance is (1+0+1)/3 ≈ 0.667 and the
        /// result is ≈ 0.816.
        /// </summary>
        private double ComputeSignalVolatility()
        {
            if (_signalSamples.Count < 4)
                return 0;

            double[] spread = _signalSamples.Select(x => x.Spread).ToArray();
            List<double> diffs = new(spread.Length - 1);
            for (int i = 1; i < spread.Length; i++)
                diffs.Add(spread[i] - spread[i - 1]);

            if (diffs.Count == 0)
                return 0;

            double mean = diffs.Average();
            double variance = diffs.Average(x => Math.Pow(x - mean, 2));
            return Math.Sqrt(variance);
        }

        /// <summary>
        /// A strategy type containing "Basket" in any case gets the basket title; a null type is
        /// treated as empty.
        /// </summary>
        private string GetPrimarySeriesTitle()
        {
            if (CurrentStrategy is null)
                return "Strategy Value (1D)";

            return (CurrentStrategy.StrategyType ?? string.Empty).Contains("Basket", StringComparison.OrdinalIgnoreCase)
                ? "Basket Value (1D)"
                : "Strategy Value (1D)";
        }

        /// <summary>
        /// Chart decimals depend on the size of the current value: 1000 or more gives 2, 10 or more
        /// gives 3, anything smaller gives 4. For example, -25.3 gives 3. With no price available,
        /// the size comes from the spread.
        /// </summary>
        private int ResolveChartPrecision()
        {
            double magnitude = Math.Abs(GetCurrentChartValue());
            if (magnitude >= 1_000)
                return 2;
            if (magnitude >= 10)
                return 3;
            return 4;
        }

        private string QuoteEditorTitle => _quoteEditSide != Side.Buy ? "Edit Sell Quote" : "Edit Buy Quote";
        private string QuoteEditorPriceLabel => _quoteEditSide != Side.Buy ? "Sell Price" : "Buy Price";
        private string QuoteEditorVolumeLabel => _quoteEditSide != Side.Buy ? "Sell Volume" : "Buy Volume";
        private decimal QuotePriceStep => ResolveStrategyPriceTick();
        private decimal QuoteVolumeStep => ResolveStrategyVolumeTick();
        /// <summary>
        /// Decimals are derived from the tick size and clamped to 0..8 before they feed the input
        /// format strings.
        /// </summary>
        private int QuotePriceDecimals => Math.Clamp(GetTickDecimals(QuotePriceStep), 0, 8);
        private int QuoteVolumeDecimals => Math.Clamp(GetTickDecimals(QuoteVolumeStep), 0, 8);
        private string QuotePriceInputFormat => BuildDecimalInputFormat(QuotePriceDecimals);
        private string QuoteVolumeInputFormat => BuildDecimalInputFormat(QuoteVolumeDecimals);

        private Task ReloadConfigAsync()
            => EnsureConfigLoadedAsync(force: true);

        /// <summary>
        /// Skips when there is no id, or, unless forced, when the same id (ignoring case) is
        /// already loaded with at least one parameter; a loaded config with no parameters is
        /// fetched again. On failure a blank config with the id replaces the old one and a warning
        /// is shown, and the id is still recorded as loaded.
        /// </summary>
        private async Task EnsureConfigLoadedAsync(bool force = false)
        {
            if (string.IsNullOrWhiteSpace(ResolvedStrategyId))
                return;

            if (!force && _loadedConfigStrategyId.Equals(ResolvedStrategyId, StringComparison.OrdinalIgnoreCase) && _editableConfig?.Parameters?.Count > 0)
                return;

            _isConfigLoading = true;
            ClearConfigStatus();
            // Renders before the await so the loading state is visible while the request runs.
            await InvokeAsync(StateHasChanged);

            var response = await StrategyEngine!.GetConfig(ResolvedStrategyId);
            if (response.Success && response.Data is not null)
            {
                _editableConfig = response.Data;
            }
            else
            {
                _editableConfig = new StrategyConfig { Id = ResolvedStrategyId };
                SetConfigStatus(Severity.Warning, string.IsNullOrWhiteSpace(response?.Error) ? "Unable to load strategy parameters." : response.Error, true);
            }

            _loadedConfigStrategyId = ResolvedStrategyId;
            _isConfigLoading = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Needs a loaded config with parameters. It sends the whole config through QuickUpdate; on
        /// success it pushes quote-like parameters inline, refreshes the strategy and force-reloads
        /// the config so the editor shows the stored values.
        /// </summary>
        private async Task ApplyParametersAsync()
        {
            if (_editableConfig is null || _editableConfig.Parameters.Count == 0 || _isConfigSaving)
                return;

            _isConfigSaving = true;
            ClearConfigStatus();
            await InvokeAsync(StateHasChanged);

            var response = await StrategyEngine!.QuickUpdate(_editableConfig);
            // Cleared as soon as the engine answers, before the follow-up inline update, refresh
            // and reload run.
            _isConfigSaving = false;

            if (response.Success)
            {
                await ApplyInlineQuoteParametersAsync();
                SetConfigStatus(Severity.Success, "Strategy parameters updated.", true);
                await RefreshStrategyAsync(force: true);
                await EnsureConfigLoadedAsync(force: true);
            }
            else
            {
                SetConfigStatus(Severity.Error, string.IsNullOrWhiteSpace(response?.Error) ? "Failed to apply strategy parameters." : response.Error, true);
            }

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Maps parameters to inline quote fields by name tokens: buy price needs both "buy" and
        /// "price", or both "bid" and "price", in the parameter Name and Key, and the other fields
        /// follow the same pattern. Each field found is set; nothing is sent when none match or the
        /// engine is not a stream engine.
        /// </summary>
        private async Task ApplyInlineQuoteParametersAsync()
        {
            if (CurrentStrategy is null || string.IsNullOrWhiteSpace(CurrentStrategy.Id))
                return;

            if (_editableConfig?.Parameters is null || _editableConfig.Parameters.Count == 0)
                return;

            if (StrategyEngine is not IStreamStrategyEngine streamEngine)
                return;

            EditRequest request = new()
            {
                RecId = CurrentStrategy.Id
            };

            bool hasUpdate = false;
            if (TryGetParameterDouble(out double buyPrice, new[] { "buy", "price" }, new[] { "bid", "price" }))
            {
                request.FieldDatas["BuyPrice"] = buyPrice;
                hasUpdate = true;
            }

            if (TryGetParameterDouble(out double sellPrice, new[] { "sell", "price" }, new[] { "ask", "price" }))
            {
                request.FieldDatas["SellPrice"] = sellPrice;
                hasUpdate = true;
            }

            // Token sets are tried in order, so a parameter matching "buy" and "volume" is
            // preferred over one matching only "bid" and "vol".
            if (TryGetParameterDouble(out double buyVolume, new[] { "buy", "volume" }, new[] { "buy", "vol" }, new[] { "bid", "volume" }, new[] { "bid", "vol" }))
            {
                request.FieldDatas["BuyVolume"] = buyVolume;
                hasUpdate = true;
            }

            if (TryGetParameterDouble(out double sellVolume, new[] { "sell", "volume" }, new[] { "sell", "vol" }, new[] { "ask", "volume" }, new[] { "ask", "vol" }))
            {
                request.FieldDatas["SellVolume"] = sellVolume;
                hasUpdate = true;
            }

            if (!hasUpdate)
                return;

            await streamEngine.InlineUpdate(request);
        }

        /// <summary>
        /// Seeds the editor from the container's live price and volume for the chosen side, 0 when
        /// there is no container, normalized to the tick grid.
        /// </summary>
        private void OpenQuoteEditor(Side side)
        {
            _quoteEditSide = side;
            double rawPrice = side != Side.Buy ? CurrentContainer?.SellPrice ?? 0 : CurrentContainer?.BuyPrice ?? 0;
            double rawVolume = side != Side.Buy ? CurrentContainer?.SellVolume ?? 0 : CurrentContainer?.BuyVolume ?? 0;
            _quoteEditPrice = NormalizeQuotePrice((decimal)rawPrice);
            _quoteEditVolume = NormalizeQuoteVolume((decimal)rawVolume);
            _showQuoteEditor = true;

            if (_editableConfig?.Parameters is null || _editableConfig.Parameters.Count == 0)
                _ = EnsureConfigLoadedAsync();
        }

        private void CloseQuoteEditor()
        {
            if (_isQuoteSaving)
                return;

            _showQuoteEditor = false;
        }

        /// <summary>
        /// Sends only the chosen side's price and volume, normalized again because typed values may
        /// be off the tick grid. An updated strategy returned by the engine is added back to it
        /// before the status is set, the editor is closed and a refresh is forced. The finally
        /// block clears the saving flag even when a call throws.
        /// </summary>
        private async Task ApplyQuoteEditorAsync()
        {
            if (CurrentStrategy is null || string.IsNullOrWhiteSpace(CurrentStrategy.Id) || _isQuoteSaving)
                return;

            if (StrategyEngine is not IStreamStrategyEngine streamEngine)
                return;

            _isQuoteSaving = true;
            try
            {
                EditRequest request = new()
                {
                    RecId = CurrentStrategy.Id
                };

                decimal safePrice = NormalizeQuotePrice(_quoteEditPrice);
                decimal safeVolume = NormalizeQuoteVolume(_quoteEditVolume);

                if (_quoteEditSide == Side.Buy)
                {
                    request.FieldDatas["BuyPrice"] = (double)safePrice;
                    request.FieldDatas["BuyVolume"] = (double)safeVolume;
                }
                else
                {
                    request.FieldDatas["SellPrice"] = (double)safePrice;
                    request.FieldDatas["SellVolume"] = (double)safeVolume;
                }

                var updatedStrategy = await streamEngine.InlineUpdate(request);
                if (updatedStrategy is not null)
                    await StrategyEngine.AddUpdateStrategy(updatedStrategy);

                SetOrderStatus(Severity.Success, $"{CurrentStrategy.Name}: {(_quoteEditSide == Side.Buy ? "BUY" : "SELL")} quote updated.", true);
                _showQuoteEditor = false;
                await RefreshStrategyAsync(force: true);
                await InvokeAsync(StateHasChanged);
            }
            finally
            {
                _isQuoteSaving = false;
            }
        }

        /// <summary>
        /// Returns the value of the first parameter matching the first token set that finds any
        /// match, even if that value is zero or negative; later sets are not tried once a match is
        /// found.
        /// </summary>
        private bool TryGetParameterDouble(out double value, params string[][] tokenSets)
        {
            value = 0;
            if (_editableConfig?.Parameters is null || _editableConfig.Parameters.Count == 0)
                return false;

            foreach (var tokenSet in tokenSets)
            {
                var parameter = _editableConfig.Parameters.FirstOrDefault(p => IsParameterMatch(p, tokenSet));
                if (parameter is null)
                    continue;

                value = ReadParameterAsDouble(parameter);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike TryGetParameterDouble, a match that reads as zero or negative is skipped and the
        /// next token set is tried, so the method returns true only with a positive value.
        /// </summary>
        private bool TryGetPositiveParameterDouble(out double value, params string[][] tokenSets)
        {
            value = 0;
            if (_editableConfig?.Parameters is null || _editableConfig.Parameters.Count == 0)
                return false;

            foreach (var tokens in tokenSets)
            {
                var parameter = _editableConfig.Parameters.FirstOrDefault(p => IsParameterMatch(p, tokens));
                if (parameter is null)
                    continue;

                double candidate = ReadParameterAsDouble(parameter);
                if (candidate <= 0)
                    continue;

                value = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Joins Name and Key with a space and requires every token to appear in that text as a
        /// substring, ignoring case and order. For example, {"buy","price"} matches Name
        /// "BuyPrice", or Name "Price" with Key "buy_limit". A blank token fails the whole set, and
        /// a short token such as "vol" matches any longer word that contains it.
        /// </summary>
        private static bool IsParameterMatch(StrategyParameter parameter, IReadOnlyList<string> tokens)
        {
            if (parameter is null || tokens is null || tokens.Count == 0)
                return false;

            string source = $"{parameter.Name} {parameter.Key}";
            return tokens.All(t => !string.IsNullOrWhiteSpace(t) && source.Contains(t, StringComparison.OrdinalIgnoreCase));
        }
    }
}
