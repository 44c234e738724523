/*
 * Drives the actions and display helpers of a mobile page for one strategy, identified by
 * StrategyId. On init it loads state and orders, then listens to dispatcher and container-status
 * events; it ignores events for other strategies and reloads on the component's dispatcher for
 * matching ones. User commands (run state, offer sides, quote edits, parameter pushes, order
 * cancels) go through StateService, addressed by the container's SenderName, Id and Name. Outcomes
 * show up in _orderStatus or _configStatus with a MudBlazor severity. Config editing reads JSON
 * from a file path supplied by FileService and falls back to built-in defaults on any failure. The
 * remaining helpers turn regime, risk, run state and orders into labels, colors and formatted
 * text.
 */
using Lanrafen.Model.Auction.OrderType;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Core.Execution;
using Lanrafen.Model.Core.Fair;
using Lanrafen.Model.Core.Fair.Operators;
using Lanrafen.Model.Databank;
using SeldaTia.Component.Pages.Shared;
using SeldaTia.Component.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using SeldaTia.Component.Types.StatusReports.LiveData.Container;
using SeldaTia.Component.Types.StatusReports.LiveData.RunningProcess.StrategyStatus;
using SeldaTia.Component.Types.StatusReports.LiveData.RunningProcess.StrategyStatus.ExhaustiveStrategyHandler.Strategy.StrategyValues;
using ExecutionSummaryEntity = Lanrafen.Model.Core.Execution.ExecutionSummary;
using Container = SeldaTia.Component.Types.StatusReports.LiveData.Container.Container;

namespace SeldaTia.Component.Pages.MobileSupervision;


public partial class StrategyDetailPage
{
    /// <summary>
    /// Immutable row for a position snapshot; every member is required and init-only, so a row can
    /// only be built with all five values set.
    /// </summary>
    private sealed class PositionSnapshotRow
    {
        public required string Key { get; init; }
        public required string DisplaySymbol { get; init; }
        public required double Position { get; init; }
        public required double Pnl { get; init; }
        public required double MarketValue { get; init; }
    }

    /// <summary>
    /// Input steps and formats for the quote editor: volume moves in whole units and shows two
    /// decimals, while price moves by 0.00001 and F5 shows exactly that many decimals.
    /// </summary>
    private const decimal QuoteVolumeStep = 1m;
    private const decimal QuotePriceStep = 0.00001m;
    private const string QuoteVolumeInputFormat = "N2";
    private const string QuotePriceInputFormat = "F5";

    /// <summary>
    /// Stays null until a chart instance is assigned; RefreshStrategyChartAsync does nothing while
    /// it is null.
    /// </summary>
    private TradingViewChart? _strategyChart;
    /// <summary>
    /// Preferred over CurrentStrategy in most actions, but CancelOrder and OpenQuoteEditor read
    /// only this field.
    /// </summary>
    private Card? CurrentContainer;
    private string? CurrentSymbol;
    /// <summary>
    /// Replaced as a whole list, never mutated, by LoadCurrentOrdersForStrategyAsync; it starts
    /// empty so Count checks work before the first load.
    /// </summary>
    private List<OrderData> ActiveOrders = [];

    [Inject] private ILogger<StrategyDetailPage> Logger { get; set; } = null!;
    [Inject] private FileService FileService { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // State is loaded before orders, and both loads finish before the event handlers that
        // repeat them are attached.
        await GetStateAsync();
        await LoadCurrentOrdersForStrategyAsync();

        DispatcherService.Information += OnDispatcherInformation;
        NotificationManager.ContainerStatusUpdated += OnContainerStatusUpdated;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The chart can only be refreshed after rendering, so this work runs once, on the first
        // render.
        if (!firstRender)
        {
            return;
        }

        try
        {
            await RefreshStrategyChartAsync();
            await LoadCurrentOrdersForStrategyAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Unable to initialize strategy chart or orders for mobile strategy {StrategyId}", StrategyId);
        }
    }

    private Task GoBack()
    {
        NavigationManager.NavigateTo("/home");
        return Task.CompletedTask;
    }

    private async Task ToggleRunState()
    {
        // Needs both Container and CurrentStrategy, unlike the side and parameter actions, which
        // accept either one.
        if (Container == null || CurrentStrategy == null)
        {
            return;
        }

        var newStatus = new StrategyStatus
        {
            RunStatus = GetCurrentRunState()
        };

        await StateService.TrySendContainerControl(
            Container.SenderName,
            Container.Id,
            Container.Name,
            newStatus);
        // Runs after the control message is awaited, so the chart reloads once the command has
        // been sent.
        await RefreshStrategyChartAsync();
    }

    private async Task OnViewModeChanged(StrategyViewMode mode)
    {
        // Selecting the current mode again does nothing, which avoids a reload or an editor reset.
        if (_viewMode == mode)
        {
            return;
        }

        _viewMode = mode;
        // The config is loaded lazily, only the first time Parameters opens while no editable
        // config exists.
        if (mode == StrategyViewMode.Parameters && _editableConfig == null)
        {
            await LoadCurrentStrategyConfigAsync();
        }
        // Any mode other than Execution clears the quote editor state, so it is closed when the
        // user returns.
        if (mode != StrategyViewMode.Execution)
        {
            _showQuoteEditor = false;
            _quoteEditSideLabel = string.Empty;
            _quoteEditSide = null;
        }

        if (mode == StrategyViewMode.Overview)
        {
            await RefreshStrategyChartAsync();
        }
    }

    private async Task OnContainerStatusUpdated(Shared.UpdateContainerStatusMessage msg)
    {
        // Uses exact, case-sensitive equality, while OnDispatcherInformation compares strategy ids
        // without regard to case.
        if (msg.ContainerId != StrategyId)
        {
            return;
        }

        // The task is discarded so the event raiser does not wait; InvokeAsync moves the reloads
        // onto the component's dispatcher.
        _ = InvokeAsync(async () =>
        {
            await GetStateAsync();
            await RefreshStrategyChartAsync();
            await LoadCurrentOrdersForStrategyAsync();
        });
    }

    /// <summary>
    /// Only strategyId is inspected; the summary and ticker are ignored and fresh state and orders
    /// are fetched instead.
    /// </summary>
    private void OnDispatcherInformation(ExecutionSummaryEntity executionSummary, string strategyId, string ticker)
    {
        if (!string.Equals(strategyId, StrategyId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _ = InvokeAsync(async () =>
        {
            await GetStateAsync();
            await LoadCurrentOrdersForStrategyAsync();
        });
    }

    private Task JumpToParameters()
    {
        // Sets the mode directly, without OnViewModeChanged, so no lazy config load or
        // quote-editor reset happens here.
        _viewMode = StrategyViewMode.Parameters;
        return Task.CompletedTask;
    }

    private async Task ToggleParameterPanel()
    {
        _showParameterEditor = !_showParameterEditor;

        // The config is loaded only when the panel opens and nothing has been loaded yet.
        if (_showParameterEditor && _editableConfig == null)
        {
            await LoadCurrentStrategyConfigAsync();
        }
    }

    /// <summary>
    /// Always sends both sides: the chosen side gets enabled and the other keeps its current
    /// GetSideState value. For example, Sell with false while buy is true sends BuyOffer true and
    /// SellOffer false. Exceptions from the send are not caught here.
    /// </summary>
    private async Task SetSideStateAsync(Side side, bool enabled)
    {
        var container = CurrentContainer ?? CurrentStrategy;
        if (container == null)
        {
            _orderStatus = "Strategy container is unavailable.";
            _orderStatusSeverity = Severity.Warning;
            return;
        }

        var currentBuy = GetSideState(Side.Buy);
        var currentSell = GetSideState(Side.Sell);

        // Any side other than Buy is treated as Sell.
        var targetSide = side == Side.Buy ? Side.Buy : Side.Sell;
        var updatedSideState = enabled;

        bool? buyOffer = targetSide == Side.Buy ? updatedSideState : currentBuy;
        bool? sellOffer = targetSide == Side.Sell ? updatedSideState : currentSell;

        var sideState = new OfferSideState
        {
            BuyOffer = buyOffer,
            SellOffer = sellOffer,
        };

        await StateService.TrySendOfferSideOverride(
            container.Container.SenderName,
            container.Container.Id,
            container.Container.Name,
            sideState);

        _orderStatus = $"Updated {side} side to {updatedSideState}.";
        _orderStatusSeverity = Severity.Info;
    }

    /// <summary>
    /// Prefills the editor from the container's custom bid or ask. A null, zero, negative or NaN
    /// value fails the "&gt; 0" pattern and becomes 0m. For example, an ask price of 1.23456
    /// prefills 1.23456m.
    /// </summary>
    private void OpenQuoteEditor(Side side)
    {
        var price = side == Side.Buy
            ? CurrentContainer?.Status?.CustomBidPrice
            : CurrentContainer?.Status?.CustomAskPrice;
        var volume = side == Side.Buy
            ? CurrentContainer?.Status?.CustomBidVolume
            : CurrentContainer?.Status?.CustomAskVolume;

        _quoteEditSide = side;
        _quoteEditSideLabel = side == Side.Buy ? "BID" : "ASK";
        _quoteEditPrice = price is > 0 ? (decimal)price.Value : 0m;
        _quoteEditVolume = volume is > 0 ? (decimal)volume.Value : 0m;
        _showQuoteEditor = true;
    }

    private void CloseQuoteEditor()
    {
        _showQuoteEditor = false;
    }

    private async Task RefreshStrategyChartAsync()
    {
        if (_strategyChart == null)
        {
            return;
        }

        // Waits 100 ms before asking the chart to reload its data.
        await Task.Delay(100);
        await _strategyChart.RefreshChartDataAsync();
    }

    /// <summary>
    /// Fetches every server order and keeps only confirmed ones whose ContainerId matches
    /// StrategyId, ignoring case; blank ids are dropped. A null result counts as empty. The result
    /// is sorted newest LastUsedTimestamp first.
    /// </summary>
    private async Task LoadCurrentOrdersForStrategyAsync()
    {
        try
        {
            var all = await DispatcherService.GetServerOrders();
            var filtered = (all ?? [])
                .Where(o => !string.IsNullOrWhiteSpace(o.ContainerId) &&
                            string.Equals(o.ContainerId, StrategyId, StringComparison.OrdinalIgnoreCase))
                .Where(o => o.Confirmed)
                .OrderByDescending(o => o.LastUsedTimestamp)
                .ToList();

            // The assignment and re-render run through InvokeAsync because this method is also
            // called from event handlers.
            await InvokeAsync(() =>
            {
                ActiveOrders = filtered;
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load active orders for strategy {StrategyId}", StrategyId);
        }
    }

    private async Task LoadCurrentStrategyConfigAsync()
    {
        // Guards against overlapping loads; a second call made during a load returns at once with
        // no status change.
        if (_isConfigLoading)
        {
            return;
        }

        var container = CurrentContainer ?? CurrentStrategy;
        if (container == null)
        {
            _configStatus = "Strategy container is unavailable.";
            _configStatusSeverity = Severity.Warning;
            return;
        }

        _isConfigLoading = true;
        _configStatus = string.Empty;

        try
        {
            // The file path depends on the container's StrategyType, and its text is parsed as
            // JSON into the editable config.
            var tempPath = await FileService.GetConfigFileAsync(container.StrategyType);
            var raw = await File.ReadAllTextAsync(tempPath);
            _editableConfig = _strategyConfigMapper.MapStrategyConfigFromJson(raw);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load strategy config for {StrategyId}", StrategyId);

            // Any read or parse failure replaces the editable config with defaults, so the
            // parameter view always has something to show.
            ForceFallbackConfig();

            _configStatus = $"Load failed, using fallback defaults: {ex.Message}";
            _configStatusSeverity = Severity.Warning;
        }
        finally
        {
            // The flag reset and re-render run on both success and failure.
            _isConfigLoading = false;
            StateHasChanged();
        }
    }

    private async Task ApplyParametersAsync()
    {
        var container = CurrentContainer ?? CurrentStrategy;
        // Returns silently, with no status message, when there is no container or config, or while
        // a push is still running.
        if (container == null || _editableConfig == null || _isConfigSaving)
        {
            return;
        }
        
        _isConfigSaving = true;
        _configStatus = string.Empty;

        try
        {
            var params2 = _editableConfig.Parameters;
            // Logs each parameter as an "(Id, Name, Value)" tuple, joined by commas.
            var paramsStr = string.Join(", ", params2.Select(p => $"({p.Id}, {p.Name}, {p.Value})"));
            Logger.LogWarning("Attempting to push parameters {0} to container {1} - {2}", paramsStr, container.Name, container.Id);
            // Sends the config's Id together with its parameter list; the success status is set
            // only after this send completes without throwing.
            await StateService.TrySendContainerParameters(
                container.Container.SenderName,
                container.Container.Id,
                container.Container.Name,
                _editableConfig.Id,
                params2);

            _configStatus = "Parameters pushed to runner node.";
            _configStatusSeverity = Severity.Success;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to apply parameters for {StrategyId}", StrategyId);
            _configStatus = $"Parameter apply failed: {ex.Message}";
            _configStatusSeverity = Severity.Error;
        }
        finally
        {
            _isConfigSaving = false;
        }
    }

    private async Task ReloadConfigAsync()
    {
        await LoadCurrentStrategyConfigAsync();
    }

    private async Task ApplyQuoteEditorAsync()
    {
        var container = CurrentContainer ?? CurrentStrategy;
        // A missing side or a save already in progress also ends here, and reports the same
        // unavailable message.
        if (container == null || _quoteEditSide == null || _isQuoteSaving)
        {
            _orderStatus = "Strategy container is unavailable.";
            _orderStatusSeverity = Severity.Warning;
            return;
        }

        // Zero is accepted for both volume and price; only negative values are rejected.
        if (_quoteEditVolume < 0)
        {
            _orderStatus = "Quote edit was rejected because volume must be zero or positive.";
            _orderStatusSeverity = Severity.Error;
            return;
        }

        if (_quoteEditPrice < 0)
        {
            _orderStatus = "Quote edit was rejected because price must be zero or positive.";
            _orderStatusSeverity = Severity.Error;
            return;
        }

        var side = _quoteEditSide.Value;
        _isQuoteSaving = true;

        try
        {
            // Holds exactly two keys for the edited side: "bid_price" and "bid_volume" for Buy,
            // "ask_price" and "ask_volume" otherwise.
            var sgModelParams = new Dictionary<string, decimal>
            {
                [side == Side.Buy ? "bid_price" : "ask_price"] = _quoteEditPrice,
                [side == Side.Buy ? "bid_volume" : "ask_volume"] = _quoteEditVolume
            };

            await StateService.TrySendContainerSgModelParamUpdate(
                container.Container.SenderName,
                container.Container.Id,
                container.Container.Name,
                sgModelParams);

            _orderStatus = $"{_quoteEditSideLabel} staged moved to SgModelParams.";
            _orderStatusSeverity = Severity.Success;
            // The editor closes only on success; after a failure it stays open with the entered
            // values.
            CloseQuoteEditor();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to apply quote controls for {StrategyId}", StrategyId);
            _orderStatus = $"Quote edit failed: {ex.Message}";
            _orderStatusSeverity = Severity.Error;
        }
        finally
        {
            _isQuoteSaving = false;
        }
    }

    private async Task CancelOrder(OrderData order)
    {
        try
        {
            // Uses CurrentContainer alone, with no fallback to CurrentStrategy, because the cancel
            // needs its SenderName and StrategyType.
            if (CurrentContainer == null)
            {
                _orderStatus = "Cannot cancel, strategy container is unavailable.";
                _orderStatusSeverity = Severity.Warning;
                return;
            }

            await StateService.TrySendOrderCancel(
                CurrentContainer.Container.SenderName,
                order,
                CurrentContainer.StrategyType);

            _orderStatus = $"Cancel request queued for {order.Symbol} ({order.Direction}).";
            _orderStatusSeverity = Severity.Info;

            // Reloads orders once the cancel is queued, so the list reflects what the server now
            // reports.
            await LoadCurrentOrdersForStrategyAsync();
        }
        catch (Exception ex)
        {
            // The compact log form is used so a formatting failure cannot mask the original error.
            Logger.LogError(ex, "Failed to cancel order {Order}", FormatOrderForLog(order));
            _orderStatus = $"Cancel failed: {ex.Message}";
            _orderStatusSeverity = Severity.Error;
        }
    }

    private async Task CancelAllOrdersAsync()
    {
        if (ActiveOrders.Count == 0)
        {
            _orderStatus = "No active orders to cancel.";
            _orderStatusSeverity = Severity.Info;
            return;
        }

        // Iterates over a copy, since each CancelOrder reassigns ActiveOrders. Cancels run one
        // after another, and the status ends up showing the last cancel's result.
        foreach (var order in ActiveOrders.ToList())
        {
            await CancelOrder(order);
        }
    }

    /// <summary>
    /// Only sets an informational status; no request is sent.
    /// </summary>
    private async Task QuickModifyOrderAsync(OrderData order)
    {
        _orderStatus = "Modify request is unavailable on this mobile build.";
        _orderStatusSeverity = Severity.Info;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds a config with an empty Id, whose parameter values come from ContainerDefaults.
    /// </summary>
    private void ForceFallbackConfig()
    {
        _editableConfig = new StrategyConfig
        {
            Id = "",
            Name = "Fallback_Config",
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    Id = ContainerDefaults.HedgeRound.Id,
                    Name = ContainerDefaults.HedgeRound.Name,
                    Value = ContainerDefaults.HedgeRound.DefaultValue
                },
                new()
                {
                    Id = ContainerDefaults.HedgeRound.Id,
                    Name = ContainerDefaults.HedgeRound.Name,
                    Value = ContainerDefaults.HedgeRound.DefaultValue
                },
                new()
                {
                    Id = ContainerDefaults.BidModify.Id,
                    Name = ContainerDefaults.BidModify.Name,
                    Value = ContainerDefaults.BidModify.DefaultValue
                },
                new()
                {
                    Id = ContainerDefaults.AskModify.Id,
                    Name = ContainerDefaults.AskModify.Name,
                    Value = ContainerDefaults.AskModify.DefaultValue
                },
                new()
                {
                    Id = ContainerDefaults.BidVolume.Id,
                    Name = ContainerDefaults.BidVolume.Name,
                    Value = ContainerDefaults.BidVolume.DefaultValue
                },
                new()
                {
                    Id = ContainerDefaults.AskVolume.Id,
                    Name = ContainerDefaults.AskVolume.Name,
                    Value = ContainerDefaults.AskVolume.DefaultValue
                }
            }
        };
    }

    /// <summary>
    /// Returns the first parameter where every token is a substring of the lowercased Id or Name.
    /// Tokens are not lowercased themselves, so they must be passed in lowercase. For example,
    /// "bid" and "volume" match an Id "BidVolume". An empty token array matches the first
    /// parameter.
    /// </summary>
    private StrategyParameter? FindParameter(params string[] tokens)
    {
        if (_editableConfig?.Parameters == null)
        {
            return null;
        }

        return _editableConfig.Parameters.FirstOrDefault(p =>
        {
            var id = p.Id.ToLowerInvariant();
            var name = p.Name.ToLowerInvariant();
            return tokens.All(t => id.Contains(t) || name.Contains(t));
        });
    }

    /// <summary>
    /// Despite the parameter name, matching is substring-based through FindParameter; the fallback
    /// is returned when no parameter matches.
    /// </summary>
    private decimal GetParameterValue(string[] exactTokens, decimal fallback)
    {
        var parameter = FindParameter(exactTokens);
        return parameter?.Value ?? fallback;
    }

    /// <summary>
    /// Maps the global fair regime to a short label; a missing status or fair gives "Unknown".
    /// </summary>
    private string GetRegimeLabel()
    {
        var globalFair = CurrentContainer?.Status?.GlobalFair;
        if (globalFair == null)
        {
            return "Unknown";
        }

        return globalFair.Regime switch
        {
            FairRegime.TrendingFair => "Trending",
            FairRegime.MeanRevertingFair => "Mean-Rev",
            FairRegime.LowVolFair => "Low Vol",
            FairRegime.HighVolFair => "High Vol",
            FairRegime.StaleFair => "Stale",
            FairRegime.IllegalFair => "Invalid",
            FairRegime.NormalFair => "Normal",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// NormalFair and any unlisted regime fall through to Primary.
    /// </summary>
    private MudBlazor.Color GetRegimeColor()
    {
        var globalFair = CurrentContainer?.Status?.GlobalFair;
        if (globalFair == null)
        {
            return MudBlazor.Color.Default;
        }

        return globalFair.Regime switch
        {
            FairRegime.TrendingFair => MudBlazor.Color.Success,
            FairRegime.MeanRevertingFair => MudBlazor.Color.Warning,
            FairRegime.HighVolFair => MudBlazor.Color.Error,
            FairRegime.LowVolFair => MudBlazor.Color.Info,
            FairRegime.StaleFair => MudBlazor.Color.Default,
            FairRegime.IllegalFair => MudBlazor.Color.Error,
            _ => MudBlazor.Color.Primary
        };
    }

    /// <summary>
    /// Compares the absolute net position with HardPositionCap. With a cap of 100, a position of
    /// -74 gives OK, -80 gives Warning (at least 75), and 100 gives Blocked. A cap of zero or less
    /// always reports OK.
    /// </summary>
    private string GetRiskLabel()
    {
        var accumulator = CurrentAccumulator ?? GetPrimaryAccumulator();
        var container = CurrentContainer ?? CurrentStrategy;
        if (accumulator == null || container?.RiskGuard?.Config == null)
        {
            return "Unknown";
        }

        var limit = container.RiskGuard.Config.HardPositionCap;
        var position = Math.Abs(accumulator.StrategyNetPosition);
        if (limit <= 0 || position < limit * 0.75)
        {
            return "OK";
        }

        return position >= limit ? "Blocked" : "Warning";
    }

    /// <summary>
    /// Derived from the label text, so the two methods must keep the same strings.
    /// </summary>
    private MudBlazor.Color GetRiskColor()
    {
        var risk = GetRiskLabel();
        return risk switch
        {
            "OK" => MudBlazor.Color.Success,
            "Warning" => MudBlazor.Color.Warning,
            "Blocked" => MudBlazor.Color.Error,
            _ => MudBlazor.Color.Default
        };
    }

    /// <summary>
    /// Only positive values get an explicit "+"; zero has no sign and negatives keep their minus.
    /// For example, 1234.56 gives "+1,234.6" in an en-US culture.
    /// </summary>
    private string FormatSigned(decimal value)
    {
        return value > 0 ? $"+{value:N1}" : $"{value:N1}";
    }

    /// <summary>
    /// Same sign rule as FormatSigned, but with no decimals and with group separators.
    /// </summary>
    private string FormatPositionSize(double value)
    {
        return value > 0 ? $"+{value:N0}" : $"{value:N0}";
    }

    private string GetStrategyBidAskText()
    {
        var bid = GetStrategyBidPrice();
        var ask = GetStrategyAskPrice();
        return $"{FormatDisplayPrice(bid)} / {FormatDisplayPrice(ask)}";
    }

    private static string FormatValue(decimal value)
    {
        return value.ToString("N4");
    }

    /// <summary>
    /// Any exception while building the text is swallowed; the method then returns false with an
    /// empty summary.
    /// </summary>
    private bool TryGetOrderSummary(OrderData order, out string summary)
    {
        summary = string.Empty;

        try
        {
            summary = $"{order.OrderSide} {ResolveOrderType(order)} {FormatPrice(order.Price)}";

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Passive orders are labelled by side (BID or ASK), Aggressive and Recovery get short codes,
    /// and any other type falls back to its enum name.
    /// </summary>
    private string ResolveOrderType(OrderData order)
    {
        if (order.OrderType == OrderType.Passive)
        {
            if (order.OrderSide == Side.Buy)
            {
                return "BID";
            }
            return "ASK";
        }

        if (order.OrderType == OrderType.Aggressive)
        {
            return "AGG";
        }

        if (order.OrderType == OrderType.Recovery)
        {
            return "REC";
        }

        // fallback to string
        return order.OrderType.ToString();
    }

    private static string ResolveBudgetImpactLabel(OrderData order)
    {
        // Gives the signed distance in ticks between the order price and its covering fill price,
        // negated for sells so a positive value always means more aggressive. For example, a buy
        // two ticks above gives +2 (Aggressive), while a sell two ticks above gives -2 (Passive).
        var ticks = (order.OrderSide == Side.Buy ? 1 : -1) * (order.Price - order.CurrentCoveringFill.CoveringPrice) / Tick;
        // Distances within 0.00001 of a tick on either side count as Near-touch.
        const decimal epsilon = 0.00001m;

        if (ticks < -epsilon)
        {
            return "Passive";
        }

        if (ticks > epsilon)
        {
            return "Aggressive";
        }

        return "Near-touch";
    }

    /// <summary>
    /// Since ActiveOrders is sorted newest first, this labels the most recently used order.
    /// </summary>
    private string GetOrderTypeLabel()
    {
        if (ActiveOrders.Count == 0)
        {
            return "n/a";
        }

        return ResolveOrderType(ActiveOrders[0]);
    }

    private MudBlazor.Color GetRunColor(Card? container)
    {
        // A null container makes the switch input null, which falls to Default.
        return container?.Runner.RunState switch
        {
            Run.Running => MudBlazor.Color.Success,
            Run.Queued => MudBlazor.Color.Info,
            Run.Stop => MudBlazor.Color.Warning,
            Run.Offline => MudBlazor.Color.Default,
            Run.Error => MudBlazor.Color.Error,
            Run.Other => MudBlazor.Color.Secondary,
            _ => MudBlazor.Color.Default
        };
    }

    /// <summary>
    /// Gives a compact "Side:Type@price" form; if that throws, only the symbol is returned.
    /// </summary>
    private string FormatOrderForLog(OrderData order)
    {
        try
        {
            return $"{order.OrderSide}:{order.OrderType}@{FormatPrice(order.Price)}";
        }
        catch
        {
            return order.Symbol;
        }
    }
}
