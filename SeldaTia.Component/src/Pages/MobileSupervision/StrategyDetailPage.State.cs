/*
 * Holds the state of the mobile strategy detail page: its injected services, the three view modes,
 * the row and sample records, and the fields that record when strategy, order and PnL data were
 * last synced. It also tracks which chart was last loaded and its signature, the config being
 * edited, and the order and config status messages with their expiry times. Two static helpers
 * test a chart handler's display name against a set of keys.
 */
using Lanrafen.Analytics;
using Lanrafen.Model;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.MobileSupervision.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using System.Linq;
using System.Text.Json;

namespace SeldaTia.Component.Pages.MobileSupervision;

public partial class StrategyDetailPage : SeldaTia.Component.Pages.Shared.MobilePage
{
    [Inject]
    private CacheState Cache { get; set; } = null!;
    [Inject]
    private IHistoryEngine HistoryEngine { get; set; } = null!;
    [Inject]
    private IOrderEngine OrderEngine { get; set; } = null!;
    [Inject]
    private IStrategyEngine StrategyEngine { get; set; } = null!;
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    private enum StrategyViewMode
    {
        Overview,
        Execution,
        Parameters
    }

    private readonly record struct SignalSample(
        DateTime Time,
        double Spread,
        double Price);

    private sealed record PositionSnapshotRow(
        string Key,
        string DisplaySymbol,
        double Position,
        double Pnl,
        double MarketValue);

    private DateTime _lastPnlSyncUtc = DateTime.MinValue;
    private bool _forceChartRefresh = true;
    private string _lastChartSignature = string.Empty;
    private DateTime _lastChartLoadUtc = DateTime.MinValue;
    private string _activeChartLine = string.Empty;
    private ChartHandler[] _strategyHandlers = Array.Empty<ChartHandler>();
    private readonly List<SignalSample> _signalSamples = new();
    private PNL[] _strategyPnls = Array.Empty<PNL>();
    private string _loadedConfigStrategyId = string.Empty;
    private StrategyConfig _editableConfig = new();
    private string _configStatus = string.Empty;
    private Severity _configStatusSeverity = Severity.Info;
    private DateTime _configStatusExpiresUtc = DateTime.MinValue;

    [Parameter]
    public string StrategyId { get; set; } = string.Empty;

    private DateTime _lastRefreshUtc = DateTime.MinValue;
    private DateTime _lastStrategySyncUtc = DateTime.MinValue;
    private DateTime _lastOrderSyncUtc = DateTime.MinValue;
    private string _activeStrategyId = string.Empty;
    private string _orderStatus = string.Empty;
    private Severity _orderStatusSeverity = Severity.Info;
    private DateTime _orderStatusExpiresUtc = DateTime.MinValue;

    internal static bool HandlerNameContainsAny(ChartHandler h, params string[] keys)
    {
        // A null handler or a null DisplayName is read as an empty name rather than throwing.
        var name = h?.DisplayName ?? string.Empty;
        // Case-insensitive substring test that returns true as soon as any key occurs anywhere in
        // the name, and false when no keys are passed. For example, key "pnl" matches "Strategy
        // PnL".
        return keys.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool HandlerNameMatchesAny(ChartHandler h, params string[] keys)
    {
        var name = h?.DisplayName ?? string.Empty;
        // Also matches on substrings rather than whole names, exactly as HandlerNameContainsAny
        // does, so key "spread" matches "Spread Z".
        return keys.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
}
