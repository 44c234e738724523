// Part of the trading-server stand-in, see Program.cs.
using System.Collections.Concurrent;
using System.Text.Json;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.SignalR;

namespace NodeServer;

/// <summary>The user's strategies as the UI sent them, by id, with what the node does with each.</summary>
public partial class NodeUser
{
    public readonly Dictionary<string, UserStrategy> Strategies = [];
}

/// <summary>
/// A stored strategy. No strategy logic runs here: registering, starting and stopping only change
/// these flags, and its figures are computed from the user's trades made under its name or id.
/// </summary>
public class UserStrategy
{
    public StrategyConfig Config { get; set; }
    public bool Registered { get; set; }
    public bool BuyActive { get; set; }
    public bool SellActive { get; set; }
    public bool IsRunning => Registered && (BuyActive || SellActive);
    /// <summary>Trades before this time are left out of the figures (ResetStrategy).</summary>
    public DateTime ResetOn { get; set; }
}

/// <summary>A strategy template of strategies.json; BaseType names the base class it derives from (for example BaseVirtualStrategy).</summary>
public class StrategyTemplate : StrategyConfig
{
    public string BaseType { get; set; }
}

/// <summary>The strategy row as the UI's grids read it (SeldaTia.Component.Containers.StrategyContainer).</summary>
public class StrategyRow
{
    public string Id { get; set; }
    public string Name { get; set; }
    public double TotalProfit { get; set; }
    public double Profit { get; set; }
    public string Instruments { get; set; }
    public string StrategyType { get; set; }
    public bool SyntheticStrategy { get; set; }
    public bool BasketStrategy { get; set; }
    public bool VirtualStrategy { get; set; }
    public bool PortfolioStrategy { get; set; }
    public double Position { get; set; }
    public Side Side { get; set; }
    public bool BuyActive { get; set; }
    public bool SellActive { get; set; }
    public bool IsRunning { get; set; }
    public string Node { get; set; }
    public string Ask { get; set; }
    public string Bid { get; set; }
    public double AskVolume { get; set; }
    public double BidVolume { get; set; }
    public double BuyTradeFill { get; set; }
    public double SellTradeFill { get; set; }
    public StrategyState BuyState { get; set; }
    public StrategyState SellState { get; set; }
    public double MaxTrade { get; set; }
    public double Ratio { get; set; }
    public string ToolTipData { get; set; }
    public double PriceTickSize { get; set; }
    public int PriceTickLength { get; set; }
    public double StepVolume { get; set; }
    public double BuyVolume { get; set; }
    public double SellVolume { get; set; }
    public double BuyPrice { get; set; }
    public double SellPrice { get; set; }
    public double Vwap { get; set; }
    public double Progress { get; set; }
    public string Symbols { get; set; }
    public string SourceName { get; set; }
}

/// <summary>An inline grid edit (SeldaTia.Component.Pages.Shared.EditRequest): the edited fields of one row.</summary>
public class InlineEdit
{
    public string RecId { get; set; }
    public string AccountNumber { get; set; }
    public Dictionary<string, double> FieldDatas { get; set; } = [];
}

/// <summary>What one hub connection streams of strategies and portfolios, and what was last sent.</summary>
public class StrategyStream : PushStream
{
    public readonly ConcurrentDictionary<string, bool> Strategies = new();
    public readonly ConcurrentDictionary<string, bool> Portfolios = new();
}

/// <summary>
/// Strategy templates (data/strategies.json) and the figures of the users' strategies: positions and
/// PnL at average cost from the trades booked under a strategy, valued at the instrument's quote.
/// </summary>
public partial class NodeState
{
    public readonly List<StrategyTemplate> StrategyTemplates = [];
    public readonly ConcurrentDictionary<string, StrategyStream> StrategyStreams = new();

    private void LoadStrategies(string folder)
    {
        var file = Path.Combine(folder, "strategies.json");
        if (File.Exists(file))
            StrategyTemplates.AddRange(JsonSerializer.Deserialize<List<StrategyTemplate>>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    }

    /// <summary>Why a config cannot be stored, or null: every strategy but a portfolio needs known instruments as legs.</summary>
    public string CheckStrategy(StrategyConfig config)
    {
        if (string.IsNullOrWhiteSpace(config?.Name)) return "Strategy needs a name";
        if (config.IsPortfolio) return null;
        if (config.Legs.Count == 0) return "Strategy has no instrument";
        var unknown = config.Legs.FirstOrDefault(x => Instrument(x.Identifier) == null);
        return unknown == null ? null : $"Unknown instrument {unknown.Identifier}";
    }

    /// <summary>The member ids of a portfolio (its StrategyIds parameter), else the strategy itself.</summary>
    public string[] Members(StrategyConfig config) => config.IsPortfolio
        ? (config.Parameters.FirstOrDefault(x => x.Key == "StrategyIds")?.StringData ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
        : [config.Id];

    /// <summary>The strategy's positions per instrument from its trades up to a time, valued at the bar's close then.</summary>
    public List<PositionData> StrategyPositions(NodeUser user, UserStrategy strategy, DateTime now)
    {
        List<PositionData> positions = [];
        var config = strategy.Config;
        foreach (var trades in user.Trades.Where(x => (x.StrategyName == config.Name || x.StrategyName == config.Id)
            && x.CreatedOn >= strategy.ResetOn && x.CreatedOn <= now).GroupBy(x => x.Identifier))
        {
            var (quantity, average, realized) = AverageCost(trades);
            var last = (Bars(trades.Key).LastOrDefault(x => x.DateTime <= now) ?? Bars(trades.Key).FirstOrDefault())?.Close ?? average;
            var unrealized = quantity * (last - average);
            positions.Add(new PositionData
            {
                Id = config.Id + "_" + trades.Key, StrategyId = config.Id, StrategyName = config.Name, IsStrategy = true, IsRunning = strategy.IsRunning,
                Symbol = trades.First().Symbol, Identifier = trades.Key, AccountNo = trades.Last().AccountNo, SourceName = trades.First().SourceName,
                Quantity = quantity, Side = quantity >= 0 ? Side.Buy : Side.Sell, EntryPrice = average, MarketValue = quantity * last,
                BuyVol = trades.Where(x => x.Side == Side.Buy).Sum(x => x.Volume), SellVol = trades.Where(x => x.Side == Side.Sell).Sum(x => x.Volume),
                RealizedPNL = realized, UnrealizedPNL = unrealized, Pnl = realized + unrealized, TotalPnl = realized + unrealized,
                Invest = quantity * average, GrossExposure = Math.Abs(quantity * last), OpenTime = trades.Min(x => x.CreatedOn), LastUpdate = now,
            });
        }
        return positions;
    }

    /// <summary>The positions of a portfolio's members, else the strategy's own.</summary>
    private IEnumerable<PositionData> MemberPositions(NodeUser user, StrategyConfig config, DateTime now) =>
        Members(config).Where(user.Strategies.ContainsKey).SelectMany(x => StrategyPositions(user, user.Strategies[x], now));

    /// <summary>The head row (Id = StrategyId = the strategy's id) and one row a member strategy and instrument.</summary>
    public PositionData[] PositionRows(NodeUser user, string id, DateTime now)
    {
        lock (user)
        {
            if (!user.Strategies.TryGetValue(id ?? "", out var strategy)) return [];
            var legs = MemberPositions(user, strategy.Config, now).ToArray();
            foreach (var leg in legs) leg.StrategyId = id;
            return [new PositionData
            {
                Id = id, StrategyId = id, StrategyName = strategy.Config.Name, Symbol = strategy.Config.Name, IsStrategy = true,
                IsRunning = strategy.IsRunning, Quantity = legs.Sum(x => x.Quantity), MarketValue = legs.Sum(x => x.MarketValue),
                GrossExposure = legs.Sum(x => x.GrossExposure), RealizedPNL = legs.Sum(x => x.RealizedPNL), UnrealizedPNL = legs.Sum(x => x.UnrealizedPNL),
                Pnl = legs.Sum(x => x.Pnl), TotalPnl = legs.Sum(x => x.TotalPnl), Invest = legs.Sum(x => x.Invest),
                LastUpdate = legs.Select(x => x.OpenTime).DefaultIfEmpty().Max(),
            }, .. legs];
        }
    }

    public static PNL Pnl(PositionData x) => new()
    {
        Symbol = x.Symbol, Identifier = x.Identifier, EntryPrice = x.EntryPrice, Position = x.Quantity, Invest = x.Invest, Pnl = x.Pnl,
        Market = x.MarketValue, UnRealizedPnl = x.UnrealizedPNL, RealizedPnl = x.RealizedPNL,
    };

    /// <summary>A tree of portfolios, their member strategies and, as leaves, their instruments.</summary>
    public TreePnl PnlTree(NodeUser user, string[] ids, DateTime now)
    {
        var root = new TreePnl { Symbol = "Portfolio" };
        lock (user)
            foreach (var id in ids.Where(user.Strategies.ContainsKey))
            {
                var portfolio = new TreePnl { Symbol = user.Strategies[id].Config.Name };
                foreach (var member in Members(user.Strategies[id].Config).Where(user.Strategies.ContainsKey).Select(x => user.Strategies[x]))
                {
                    var node = new TreePnl { Symbol = member.Config.Name };
                    foreach (var position in StrategyPositions(user, member, now))
                    {
                        var leaf = new TreePnl();
                        leaf.Load(Pnl(position));
                        node.SubPnls[position.Identifier] = leaf;
                    }
                    node.SumUpdate();
                    portfolio.SubPnls[member.Config.Id] = node;
                }
                portfolio.SumUpdate();
                root.SubPnls[id] = portfolio;
            }
        root.SumUpdate();
        return root;
    }

    /// <summary>The strategy's grid row: its state, the first leg's quote, its fills and PnL, and the parameters the grid edits.</summary>
    public StrategyRow StrategyRow(NodeUser user, string id, DateTime now)
    {
        lock (user)
        {
            if (!user.Strategies.TryGetValue(id ?? "", out var strategy)) return null;
            var config = strategy.Config;
            var positions = MemberPositions(user, config, now).ToList();
            var leg = config.Legs.FirstOrDefault();
            var quote = leg == null ? null : Row(leg.Identifier, now);
            double Parameter(string key) => config.Parameters.FirstOrDefault(x => x.Key == key)?.DoubleData ?? 0;
            var volume = Parameter("Volume");
            return new StrategyRow
            {
                Id = config.Id, Name = config.Name, StrategyType = config.StrategyTypeName, Node = Settings.NodeName,
                Instruments = string.Join(",", config.Legs.Select(x => x.Identifier)), Symbols = string.Join(",", config.Legs.Select(x => x.Symbol)),
                SyntheticStrategy = config.StrategyTypeName.Contains("Synthetic"), BasketStrategy = config.IsBasket,
                VirtualStrategy = config.IsVirtual, PortfolioStrategy = config.IsPortfolio, Side = config.Side,
                BuyActive = strategy.BuyActive, SellActive = strategy.SellActive, IsRunning = strategy.IsRunning,
                BuyState = strategy.Registered && strategy.BuyActive ? StrategyState.Streaming : StrategyState.Idle,
                SellState = strategy.Registered && strategy.SellActive ? StrategyState.Streaming : StrategyState.Idle,
                Bid = quote?.BidPrice.ToString(System.Globalization.CultureInfo.InvariantCulture), Ask = quote?.AskPrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
                BidVolume = quote?.BidVolume ?? 0, AskVolume = quote?.AskVolume ?? 0, Vwap = quote?.Vwap ?? 0, SourceName = leg?.SourceName,
                Position = positions.Sum(x => x.Quantity), Profit = positions.Sum(x => x.Pnl), TotalProfit = positions.Sum(x => x.Pnl) + config.CumulativeProfit,
                BuyTradeFill = positions.Sum(x => x.BuyVol), SellTradeFill = positions.Sum(x => x.SellVol),
                Progress = volume > 0 ? Math.Min(100, positions.Sum(x => x.BuyVol + x.SellVol) / volume * 100) : 0,
                MaxTrade = config.MaxTrade, Ratio = config.LastRatio, PriceTickSize = config.PriceTickSize, PriceTickLength = Digits(config.PriceTickSize),
                StepVolume = Parameter("StepVolume"), BuyVolume = Parameter("BuyVolume"), SellVolume = Parameter("SellVolume"),
                BuyPrice = Parameter("BuyPrice"), SellPrice = Parameter("SellPrice"),
                ToolTipData = string.Join("\n", config.Parameters.Where(x => !x.Hidden).Select(x => $"{x.Name} : {Value(x)}")),
            };
        }
    }

    private static string Value(StrategyParameter x) => x.DataTypeName switch
    {
        "Int32" => x.IntData.ToString(), "Double" => x.DoubleData.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "Boolean" => x.BoolData.ToString(), _ => x.StringData,
    };

    /// <summary>Tells the user's connections that a strategy changed (OnQuickStrategyUpdate).</summary>
    public Task StrategyChanged(IHubClients<IClientProxy> clients, NodeUser user, string id) =>
        clients.Clients(Connections.Where(x => x.Value.UserId == user.UserId).Select(x => x.Key).ToList()).SendAsync("OnQuickStrategyUpdate", id);
}

/// <summary>Sends each connection, at its stream delay, the rows of the strategies (OnStrategyUpdate) and portfolios (OnPortfolioUpdate, heads with their legs) it streams that changed.</summary>
public class StrategyPusher(NodeState state, IHubContext<NodeHub> hub) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            foreach (var (id, stream) in state.StrategyStreams)
            {
                if (!state.Connections.TryGetValue(id, out var client) || !state.Users.TryGetValue(client.UserId, out var user)) { state.StrategyStreams.TryRemove(id, out _); continue; }
                if ((now - stream.LastPush).TotalMilliseconds < client.Delay) continue;
                stream.LastPush = now;
                var rows = stream.Strategies.Keys.Select(x => state.StrategyRow(user, x, now)).Where(x => x != null && stream.Changed("S" + x.Id, x)).ToArray();
                if (rows.Length > 0) await hub.Clients.Client(id).SendAsync("OnStrategyUpdate", rows, stoppingToken);
                // A head goes with its legs under w2ui "children", as the portfolio grid holds them; legs are valued at now
                // (LastUpdate), so it is sent when the head or its legs' figures changed.
                var heads = stream.Portfolios.Keys.Select(x => state.PositionRows(user, x, now))
                    .Where(x => x.Length > 0 && stream.Changed("P" + x[0].Id, x.Skip(1).Select(NodeState.Pnl).Prepend<object>(x[0])))
                    .Select(x => { x[0].StyleData = new Dictionary<string, object> { ["children"] = x[1..] }; return x[0]; }).ToArray();
                if (heads.Length > 0) await hub.Clients.Client(id).SendAsync("OnPortfolioUpdate", heads, stoppingToken);
            }
            await Task.Delay(250, stoppingToken).ContinueWith(_ => { });
        }
    }
}

/// <summary>Chart handlers: an instrument's close and a strategy's PnL, one point a bar.</summary>
public partial class NodeState
{
    public List<ChartHandler> ChartHandlers(NodeUser user)
    {
        var handlers = Instruments.Where(x => Bars(x.Identifier).Count > 0).Select(x => new ChartHandler
        {
            DisplayName = x.Symbol, Identifier = x.Identifier, NodeName = Settings.NodeName, GroupName = "Instrument",
            ProviderName = "Close", ChartType = ChartHandlerType.Instrument, BucketSize = 300, Precision = Digits(x.PriceTick),
        }).ToList();
        lock (user)
            handlers.AddRange(user.Strategies.Values.Select(x => new ChartHandler
            {
                DisplayName = x.Config.Name + " Pnl", Identifier = x.Config.Id, NodeName = Settings.NodeName, GroupName = x.Config.Name,
                ProviderName = "Pnl", ChartType = ChartHandlerType.Strategy, BucketSize = 300,
            }));
        return handlers;
    }

    /// <summary>The instrument whose bars time a strategy's chart: its first leg (a portfolio's first member's).</summary>
    public string ChartLeg(NodeUser user, string strategyId)
    {
        lock (user)
        {
            if (!user.Strategies.TryGetValue(strategyId ?? "", out var strategy)) return null;
            var member = Members(strategy.Config).Where(user.Strategies.ContainsKey).Select(x => user.Strategies[x]).FirstOrDefault();
            return member?.Config.Legs.FirstOrDefault()?.Identifier;
        }
    }

    /// <summary>The handler's value at a time: the strategy's PnL then, or the close of the bar at or before it.</summary>
    public ChartContent ChartPoint(NodeUser user, ChartHandler handler, DateTime time)
    {
        if (handler?.ChartType == ChartHandlerType.Strategy)
        {
            var heads = PositionRows(user, handler.Identifier, time);
            return heads.Length == 0 ? null : new ChartContent(handler.DisplayName, heads[0].Pnl, time);
        }
        var bar = Bars(handler?.Identifier).LastOrDefault(x => x.DateTime <= time);
        return bar == null ? null : new ChartContent(handler.DisplayName, bar.Close, time);
    }
}
