// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace NodeServer;

/// <summary>IStreamStrategyEngine and IStreamHistoryEngine: strategy rows, positions and PnL, start and stop, chart points.</summary>
public partial class NodeHub
{
    private StrategyStream StrategyStream => state.StrategyStreams.GetOrAdd(Context.ConnectionId, _ => new StrategyStream());

    /// <summary>
    /// Turns on the sides the row asks for (both when it names none) and answers the config.
    /// </summary>
    public async Task<StrategyConfig> StartStrategy(StrategyRow container)
    {
        StrategyConfig config;
        lock (User)
        {
            if (!User.Strategies.TryGetValue(container?.Id ?? "", out var strategy)) return null;
            var both = !container.BuyActive && !container.SellActive;
            strategy.Registered = true;
            (strategy.BuyActive, strategy.SellActive) = (both || container.BuyActive, both || container.SellActive);
            strategy.Config.Side = both ? Side.Both : container.Side;
            config = strategy.Config;
        }
        await state.StrategyChanged(Clients, User, config.Id);
        return config;
    }

    public async Task<StrategyConfig> StopStrategy(string id)
    {
        StrategyConfig config;
        lock (User)
        {
            if (!User.Strategies.TryGetValue(id ?? "", out var strategy)) return null;
            strategy.BuyActive = strategy.SellActive = false;
            config = strategy.Config;
        }
        await state.StrategyChanged(Clients, User, id);
        return config;
    }

    /// <summary>An edited grid field sets the strategy's parameter of that key, or MaxTrade.</summary>
    public StrategyConfig InlineUpdate(InlineEdit request)
    {
        lock (User)
        {
            if (!User.Strategies.TryGetValue(request?.RecId ?? "", out var strategy)) return null;
            foreach (var (field, value) in request.FieldDatas)
            {
                var parameter = strategy.Config.Parameters.FirstOrDefault(x => x.Key == field);
                if (parameter?.DataTypeName == "Int32") parameter.IntData = (int)value;
                else if (parameter != null) parameter.DoubleData = value;
                else if (field == nameof(StrategyConfig.MaxTrade)) strategy.Config.MaxTrade = value;
            }
            return strategy.Config;
        }
    }

    public StrategyRow[] GetStrategyDatas(string[] ids) => GetStrategyContainers(ids);

    public StrategyRow[] GetStrategyContainerViaType(string strategyType)
    {
        lock (User) return GetStrategyContainers(User.Strategies.Values.Where(x => x.Config.StrategyTypeName == strategyType).Select(x => x.Config.Id).ToArray());
    }

    public StrategyRow[] GetRunningStrategyContainers(int maxCount)
    {
        lock (User) return GetStrategyContainers(User.Strategies.Values.Where(x => x.IsRunning).Select(x => x.Config.Id).Take(maxCount).ToArray());
    }

    public StrategyRow[] GetVirtualStrategies()
    {
        lock (User) return GetStrategyContainers(User.Strategies.Values.Where(x => x.Config.IsVirtual && x.Registered).Select(x => x.Config.Id).ToArray());
    }

    public StrategyRow GetStrategyContainer(string id) => state.StrategyRow(User, id, DateTime.UtcNow);

    public StrategyRow[] GetStrategyContainers(string[] ids) =>
        (ids ?? []).Select(x => state.StrategyRow(User, x, DateTime.UtcNow)).Where(x => x != null).ToArray();

    public PNL[] GetPnlDatas(string id) => state.PositionRows(User, id, DateTime.UtcNow).Skip(1).Select(NodeState.Pnl).ToArray();

    public PositionData GetTotalPortfolioPosition(string id) => state.PositionRows(User, id, DateTime.UtcNow).FirstOrDefault();

    public PositionData[] GetPositionDatas(string id) => state.PositionRows(User, id, DateTime.UtcNow);

    public TreePnl GetTotalPortfolioPnlTree(string[] ids) => state.PnlTree(User, ids ?? [], DateTime.UtcNow);

    /// <summary>Streams OnStrategyUpdate rows of these strategies to this connection; answers the known ones.</summary>
    public string[] SubscribeStrategies(string[] ids)
    {
        string[] known;
        lock (User) known = (ids ?? []).Where(User.Strategies.ContainsKey).ToArray();
        foreach (var id in known) StrategyStream.Strategies[id] = true;
        return known;
    }

    /// <summary>Streams OnPortfolioUpdate head rows of these strategies, with their legs, to this connection.</summary>
    public string[] SubscribePortfolios(string[] ids)
    {
        string[] known;
        lock (User) known = (ids ?? []).Where(User.Strategies.ContainsKey).ToArray();
        foreach (var id in known) StrategyStream.Portfolios[id] = true;
        return known;
    }

    /// <summary>The handler's point now (IStreamHistoryEngine).</summary>
    public ChartContent GetCurrentData(ChartHandler handler) => state.ChartPoint(User, handler, DateTime.UtcNow);
}
