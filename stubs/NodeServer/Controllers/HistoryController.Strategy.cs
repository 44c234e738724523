// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Mvc;

namespace NodeServer.Controllers;

/// <summary>
/// IHistoryEngine, the strategy and chart parts: the chart handlers of the instruments (their close)
/// and of the caller's strategies (their PnL), the handlers' points, and a strategy's orders.
/// </summary>
public partial class HistoryController
{
    [HttpPost]
    public ActionResponse<ChartHandler[]> SearchChartHandler([FromBody] string searchText) =>
        new(State.ChartHandlers(Caller).Where(x => x.DisplayName.Contains(searchText ?? "", StringComparison.OrdinalIgnoreCase)).ToArray());

    /// <summary>The handlers of these display names.</summary>
    [HttpPost]
    public ActionResponse<ChartHandler[]> GetChartHandler([FromBody] ChartHandler[] names) =>
        new(State.ChartHandlers(Caller).Where(x => names.Any(n => n.DisplayName == x.DisplayName)).ToArray());

    [HttpPost]
    public ActionResponse<ChartHandler[]> GetInstrumentHandlers([FromBody] string identifier) =>
        new(State.ChartHandlers(Caller).Where(x => x.ChartType == ChartHandlerType.Instrument && x.Identifier == identifier).ToArray());

    /// <summary>The strategy's PnL, first, and its instruments' closes.</summary>
    [HttpPost]
    public ActionResponse<ChartHandler[]> GetStrategyHandlers([FromBody] string strategyId)
    {
        StrategyConfig config;
        lock (Caller)
            if (!Caller.Strategies.TryGetValue(strategyId ?? "", out var strategy)) return new("No such strategy");
            else config = strategy.Config;
        return new(State.ChartHandlers(Caller).Where(x => x.Identifier == strategyId || config.Legs.Any(l => l.Identifier == x.Identifier))
            .OrderByDescending(x => x.Identifier == strategyId).ToArray());
    }

    /// <summary>One point a bar between the handler's Start and End (the last day up to now when not given); refused for a handler naming no instrument or strategy with bars.</summary>
    [HttpPost]
    public ActionResponse<ChartContent[]> GetHistoryDatas([FromBody] ChartHandler handler)
    {
        var end = handler.End == default || handler.End > DateTime.UtcNow ? DateTime.UtcNow : handler.End;
        var start = handler.Start == default ? end.AddDays(-1) : handler.Start;
        var leg = handler.ChartType == ChartHandlerType.Strategy ? State.ChartLeg(Caller, handler.Identifier) : handler.Identifier;
        if (leg == null || State.Bars(leg).Count == 0) return new("No such chart handler");
        return new(State.Bars(leg).Where(x => x.DateTime >= start && x.DateTime <= end)
            .Select(x => State.ChartPoint(Caller, handler, x.DateTime)).Where(x => x != null).ToArray());
    }

    /// <summary>The orders placed under the strategy's name or id.</summary>
    [HttpPost]
    public ActionResponse<OrderData[]> GetStrategyOrderDatas([FromBody] StrategyInfo info)
    {
        lock (Caller)
            return new(Caller.Orders.Values.Where(x => x.StrategyName != null && (x.StrategyName == info.Name || x.StrategyName == info.Id)).OrderBy(x => x.CreatedOn).ToArray());
    }
}
