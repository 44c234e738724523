// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace NodeServer.Controllers;

/// <summary>
/// IStrategyEngine: the caller's strategies, stored as sent. Registering, unregistering and
/// resetting only change the stored state (no strategy runs here); each change is told to the
/// caller's connections as OnQuickStrategyUpdate. Templates come from strategies.json.
/// </summary>
public class StrategyController(NodeState state, IHubContext<NodeHub> hub) : NodeController(state)
{
    [HttpGet]
    public ActionResponse<StrategyConfig[]> GetDefaultConfigs() => new(State.StrategyTemplates.ToArray<StrategyConfig>());

    /// <summary>The templates of a strategy type, or of the types deriving from it.</summary>
    [HttpPost]
    public ActionResponse<StrategyConfig[]> GetDefaultConfigsByStrategyType([FromBody] string typeName) =>
        new(State.StrategyTemplates.Where(x => x.StrategyTypeName == typeName || x.BaseType == typeName).ToArray<StrategyConfig>());

    [HttpGet]
    public ActionResponse<StrategyRow[]> ListStrategy() => new(Rows(_ => true));

    [HttpPost]
    public ActionResponse<StrategyRow[]> Search([FromBody] string search) =>
        new(Rows(x => x.Config.Name.Contains(search ?? "", StringComparison.OrdinalIgnoreCase)));

    [HttpGet]
    public ActionResponse<StrategyConfig[]> GetVirtaulStrategiesHistory() => new(Configs(x => x.Config.IsVirtual));

    [HttpPost]
    public ActionResponse<StrategyConfig[]> GetConfigsByStrategyType([FromBody] string typeName) => new(Configs(x => x.Config.StrategyTypeName == typeName));

    [HttpPost]
    public ActionResponse<StrategyConfig> GetConfig([FromBody] string id)
    {
        lock (Caller) return Caller.Strategies.TryGetValue(id ?? "", out var s) ? new(s.Config) : new("No such strategy");
    }

    /// <summary>Stores a new or changed strategy (a new one gets an id); its running state is kept.</summary>
    [HttpPost]
    public async Task<ActionResponse<StrategyInfo>> AddUpdateStrategy([FromBody] StrategyConfig strategy)
    {
        var error = Store(strategy);
        if (error != null) return new(error);
        await State.StrategyChanged(hub.Clients, Caller, strategy.Id);
        return new(strategy);
    }

    /// <summary>Quick updates change the stored config too; nothing restarts here.</summary>
    [HttpPost]
    public Task<ActionResponse<StrategyInfo>> QuickUpdate([FromBody] StrategyConfig strategy) => AddUpdateStrategy(strategy);

    /// <summary>Hands the strategy to the node (a virtual one arrives here first and starts on its side at once).</summary>
    [HttpPost]
    public async Task<ActionResponse<bool>> RegisterStrategy([FromBody] StrategyConfig strategy)
    {
        lock (Caller)
        {
            if (!Caller.Strategies.ContainsKey(strategy.Id ?? "") && Store(strategy) is { } error) return new(error);
            var stored = Caller.Strategies[strategy.Id];
            stored.Registered = true;
            if (stored.Config.IsVirtual) (stored.BuyActive, stored.SellActive) = (strategy.Side != Side.Sell, strategy.Side != Side.Buy);
        }
        await State.StrategyChanged(hub.Clients, Caller, strategy.Id);
        return new(true);
    }

    [HttpPost]
    public Task<ActionResponse<bool>> UnregisterStrategy([FromBody] string id) => Change(id, x => x.Registered = x.BuyActive = x.SellActive = false);

    [HttpPost]
    public async Task<ActionResponse<bool>> DeleteStrategy([FromBody] string id)
    {
        lock (Caller)
            if (!Caller.Strategies.Remove(id ?? "")) return new("No such strategy");
        await State.StrategyChanged(hub.Clients, Caller, id);
        return new(true);
    }

    /// <summary>Its figures start again from now.</summary>
    [HttpPost]
    public Task<ActionResponse<bool>> ResetStrategy([FromBody] string id) => Change(id, x => x.ResetOn = DateTime.UtcNow);

    /// <summary>No indicators or history are held for a strategy here, so there is nothing more to reset.</summary>
    [HttpPost]
    public Task<ActionResponse<bool>> PartialResetStrategy([FromBody] string id) => Change(id, _ => { });

    /// <summary>Trades the strategy's positions out at the bid or ask, under its name (pushed as OnTradeOrderData).</summary>
    [HttpPost]
    public async Task<ActionResponse<bool>> CloseStrategyPosition([FromBody] StrategyRow container)
    {
        var now = DateTime.UtcNow;
        List<TradeOrderData> trades = [];
        lock (Caller)
        {
            if (!Caller.Strategies.TryGetValue(container?.Id ?? "", out var strategy)) return new("No such strategy");
            foreach (var member in State.Members(strategy.Config).Where(Caller.Strategies.ContainsKey).Select(x => Caller.Strategies[x]))
                foreach (var p in State.StrategyPositions(Caller, member, now).Where(x => x.Quantity != 0))
                {
                    var row = State.Row(p.Identifier, now);
                    trades.Add(State.Trade(Caller, p.AccountNo, p.Identifier, p.Quantity > 0 ? Side.Sell : Side.Buy, p.Quantity > 0 ? row.BidPrice : row.AskPrice,
                        Math.Abs(p.Quantity), new OrderData { StrategyName = member.Config.Name }));
                }
        }
        if (trades.Count > 0) await MarketPusher.Push(State, hub, Caller, "OnTradeOrderData", trades.ToArray());
        await State.StrategyChanged(hub.Clients, Caller, container.Id);
        return new(true);
    }

    /// <summary>
    /// Brings the strategy's position in the instrument to request.Volume at request.Price: booked
    /// as a trade (book keeping, pushed as OnTradeOrderData), else placed as an order (under the
    /// strategy's name when asked).
    /// </summary>
    [HttpPost]
    public async Task<ActionResponse<bool>> PositionModRequest([FromBody] PositionRequest request)
    {
        OrderData order;
        TradeOrderData trade = null;
        lock (Caller)
        {
            if (!Caller.Strategies.TryGetValue(request.StrategyId ?? "", out var strategy)) return new("No such strategy");
            var current = State.StrategyPositions(Caller, strategy, DateTime.UtcNow).FirstOrDefault(x => x.Identifier == request.Identifier);
            var change = State.RoundVolume(request.Identifier, request.Volume - (current?.Quantity ?? 0));
            var config = State.Instrument(request.Identifier);
            if (change == 0 || config == null) return new("Nothing to change");
            var account = current?.AccountNo ?? strategy.Config.Legs.FirstOrDefault(x => x.Identifier == request.Identifier)?.AccountNumber
                ?? Caller.Accounts.FirstOrDefault(x => x.SourceName == config.SourceName)?.AccountNumber;
            order = new OrderData
            {
                Identifier = request.Identifier, AccountNo = account, Side = change > 0 ? Side.Buy : Side.Sell, Price = request.Price, Volume = Math.Abs(change),
                StrategyName = request.PlaceUnderStrategy || request.IsBookKeeping ? strategy.Config.Name : null, OrderType = "Limit",
            };
            if (request.IsBookKeeping)
            {
                trade = State.Trade(Caller, account, request.Identifier, order.Side, request.Price, order.Volume, order);
                order = null;
            }
        }
        if (order != null && State.Place(Caller, order) is { } error) return new(error);
        if (order != null) await MarketPusher.Push(State, hub, Caller, "OnOrderData", new[] { order });
        if (trade != null) await MarketPusher.Push(State, hub, Caller, "OnTradeOrderData", new[] { trade });
        await State.StrategyChanged(hub.Clients, Caller, request.StrategyId);
        return new(true);
    }

    private string Store(StrategyConfig strategy)
    {
        var error = State.CheckStrategy(strategy);
        if (error != null) return error;
        if (string.IsNullOrWhiteSpace(strategy.Id)) strategy.Id = Guid.NewGuid().ToString("N");
        strategy.Node = State.Settings.NodeName;
        strategy.ContainerName = Caller.UserId;
        strategy.LastSaved = DateTime.UtcNow;
        lock (Caller)
        {
            if (Caller.Strategies.TryGetValue(strategy.Id, out var stored)) stored.Config = strategy;
            else Caller.Strategies[strategy.Id] = new UserStrategy { Config = strategy };
        }
        return null;
    }

    private async Task<ActionResponse<bool>> Change(string id, Action<UserStrategy> change)
    {
        lock (Caller)
        {
            if (!Caller.Strategies.TryGetValue(id ?? "", out var strategy)) return new("No such strategy");
            change(strategy);
        }
        await State.StrategyChanged(hub.Clients, Caller, id);
        return new(true);
    }

    private StrategyRow[] Rows(Func<UserStrategy, bool> which)
    {
        lock (Caller)
            return Caller.Strategies.Values.Where(which).Select(x => State.StrategyRow(Caller, x.Config.Id, DateTime.UtcNow)).OrderBy(x => x.Name).ToArray();
    }

    private StrategyConfig[] Configs(Func<UserStrategy, bool> which)
    {
        lock (Caller) return Caller.Strategies.Values.Where(which).Select(x => x.Config).ToArray();
    }
}
