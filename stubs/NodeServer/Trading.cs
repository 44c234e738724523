// Part of the trading-server stand-in, see Program.cs.
using System.Collections.Concurrent;
using System.Text.Json;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;

namespace NodeServer;

/// <summary>What the UI stores per user for its instruments, orders and trades.</summary>
public partial class NodeUser
{
    /// <summary>The user's instrument configs by identifier (InstrumentPanel saves them under "User").</summary>
    public readonly Dictionary<string, InstrumentConfig> InstrumentConfigs = [];
    public readonly Dictionary<string, InstrumentGroup> InstrumentGroups = [];
    /// <summary>All orders by reference, deleted ones included (the order history).</summary>
    public readonly Dictionary<string, OrderData> Orders = [];
    /// <summary>Filled trades, oldest first; seeded from trades.json in the data folder.</summary>
    public readonly List<TradeOrderData> Trades = [];
    public readonly Dictionary<string, DigitalStrategyStatus> DigitalStrategies = [];
}

/// <summary>
/// The quote row of one instrument as the UI's grids read it (SeldaTia.Component.Containers.InstrumentContainer).
/// </summary>
public class InstrumentRow
{
    public DateTime LastPriceUpdate { get; set; }
    public string Symbol { get; set; }
    public string BaseSymbol { get; set; }
    public string SymbolToolTip { get; set; }
    public string Identifier { get; set; }
    public string Market { get; set; }
    public string SourceName { get; set; }
    public string FlagImage { get; set; }
    public double BidPrice { get; set; }
    public double AskPrice { get; set; }
    public double LastPrice { get; set; }
    public double LastVolume { get; set; }
    public double BidVolume { get; set; }
    public double AskVolume { get; set; }
    public double DailyChange { get; set; }
    public double VolumeTick { get; set; }
    public double PriceTick { get; set; }
    public int PriceTickLength { get; set; }
    public int VolumeTickLength { get; set; }
    public string DailyVolume { get; set; }
    public string DailyTurnOver { get; set; }
    public double Vwap { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public bool HasNews { get; set; }
}

/// <summary>
/// Quotes, order books, orders, trades and positions, all computed from the data folder's bars.
/// The quote of an instrument comes from its latest bar at or before now (else its last bar): the
/// bar's close is the last price, bid and ask are the ticks around it, and the day's bars up to it
/// give the day's figures and the book's depth. Orders rest ON_MARKET; a later bar that trades
/// through an order's price fills it, and the next bar fills a market order at its open.
/// </summary>
public partial class NodeState
{
    /// <summary>Hub connection id to the instrument and ticker identifiers it streams.</summary>
    public readonly ConcurrentDictionary<string, MarketStream> Streams = new();

    private int _orderIds;

    public InstrumentConfig Instrument(string identifier) => Instruments.FirstOrDefault(x => x.Identifier == identifier);

    /// <summary>The user's stored configs over the source's instruments.</summary>
    public IEnumerable<InstrumentConfig> KnownConfigs(NodeUser user)
    {
        lock (user)
            return Instruments.Where(x => !user.InstrumentConfigs.ContainsKey(x.Identifier)).Concat(user.InstrumentConfigs.Values).ToList();
    }

    /// <summary>The bars of the quote's day up to the quote's bar; empty for an instrument without bars.</summary>
    private List<Bucket> Day(string identifier, DateTime now)
    {
        var bars = Bars(identifier);
        if (bars.Count == 0) return [];
        var last = bars.LastOrDefault(x => x.DateTime <= now) ?? bars[^1];
        return bars.Where(x => x.DateTime.Date == last.DateTime.Date && x.DateTime <= last.DateTime).ToList();
    }

    private static int Digits(double tick) => tick <= 0 ? 0 : Math.Max(0, (int)Math.Ceiling(-Math.Log10(tick) - 1e-9));

    /// <summary>A volume rounded to the digits of the instrument's volume tick, unrounded when it has none.</summary>
    public double RoundVolume(string identifier, double volume) =>
        Instrument(identifier)?.VolumeTick is > 0 and var tick ? Math.Round(volume, Digits(tick)) : volume;

    private static (double Bid, double Ask) Spread(double close, double tick)
    {
        var bid = Math.Round(Math.Floor(close / tick + 1e-9) * tick, Digits(tick));
        return (bid, Math.Round(bid + tick, Digits(tick)));
    }

    public InstrumentRow Row(string identifier, DateTime now)
    {
        var config = Instrument(identifier);
        var day = Day(identifier, now);
        if (config == null || day.Count == 0) return null;
        var bar = day[^1];
        var tick = config.PriceTick > 0 ? config.PriceTick : 0.01;
        var (bid, ask) = Spread(bar.Close, tick);
        var book = Depth(day, bid, ask, tick, config.VolumeTick, 1);
        var volume = day.Sum(x => x.Volume);
        bool hasNews;
        lock (News) hasNews = News.Any(x => x.Identifier.Contains(identifier) || x.Symbols.Contains(config.Symbol));
        return new InstrumentRow
        {
            LastPriceUpdate = bar.DateTime, Symbol = config.Symbol, BaseSymbol = config.BaseSymbol, SymbolToolTip = config.Name ?? config.Symbol,
            Identifier = identifier, Market = config.Market, SourceName = config.SourceName, FlagImage = config.CountryFlag,
            BidPrice = bid, AskPrice = ask, BidVolume = book.Bids[0].Volume, AskVolume = book.Asks[0].Volume,
            LastPrice = bar.Close, LastVolume = bar.Volume, Close = bar.Close, High = day.Max(x => x.High), Low = day.Min(x => x.Low),
            DailyChange = Math.Round((bar.Close - day[0].Open) / day[0].Open * 100, 4),
            PriceTick = tick, VolumeTick = config.VolumeTick, PriceTickLength = Digits(tick), VolumeTickLength = Digits(config.VolumeTick),
            DailyVolume = volume.ToString("N0"), DailyTurnOver = day.Sum(x => x.Volume * x.Close).ToString("N0"),
            Vwap = volume > 0 ? Math.Round(day.Sum(x => x.Volume * x.Close) / volume, Digits(tick)) : bar.Close, HasNews = hasNews,
        };
    }

    /// <summary>
    /// Depth of the given number of levels a side: the volume at a price is the day's volume traded
    /// in bars whose range holds it, each bar's volume spread evenly over the ticks of its range.
    /// </summary>
    private static (List<Amount> Bids, List<Amount> Asks) Depth(List<Bucket> day, double bid, double ask, double tick, double volumeTick, int levels)
    {
        double At(double price) => day.Where(x => x.Low <= price && price <= x.High)
            .Sum(x => x.Volume / (Math.Floor((x.High - x.Low) / tick) + 1));
        double Round(double v) => volumeTick > 0 ? Math.Max(volumeTick, Math.Round(Math.Round(v / volumeTick) * volumeTick, Digits(volumeTick))) : v;
        var digits = Digits(tick);
        return (Enumerable.Range(0, levels).Select(i => Math.Round(bid - i * tick, digits)).Select(p => new Amount(p, Round(At(p)))).ToList(),
            Enumerable.Range(0, levels).Select(i => Math.Round(ask + i * tick, digits)).Select(p => new Amount(p, Round(At(p)))).ToList());
    }

    public OrderBookData Book(NodeUser user, string identifier, DateTime now)
    {
        var row = Row(identifier, now);
        if (row == null) return null;
        var (bids, asks) = Depth(Day(identifier, now), row.BidPrice, row.AskPrice, row.PriceTick, row.VolumeTick, 10);
        lock (user)
            return new OrderBookData
            {
                BidDatas = bids, AskDatas = asks, Symbol = row.Symbol, Identifier = identifier, TransactionTime = row.LastPriceUpdate,
                ContainerName = user.UserId, Ask = row.AskPrice, Bid = row.BidPrice, PriceTick = row.PriceTick, AskVolume = row.AskVolume,
                BidVolume = row.BidVolume, High = row.High, Low = row.Low, DailyTurnover = row.DailyTurnOver, LastPrice = row.LastPrice,
                DailyChange = row.DailyChange, SourceName = row.SourceName, LastVolume = row.LastVolume,
                CurrentOrders = user.Orders.Values.Where(x => x.Identifier == identifier && x.OrderState == "ON_MARKET").ToArray(),
            };
    }

    /// <summary>One price row a bar, between start and end, as the ticker and history read them.</summary>
    public IEnumerable<PriceData> Prices(string identifier, DateTime start, DateTime end)
    {
        var config = Instrument(identifier);
        if (config == null) yield break;
        var tick = config.PriceTick > 0 ? config.PriceTick : 0.01;
        foreach (var bar in Bars(identifier).Where(x => x.DateTime >= start && x.DateTime <= end))
        {
            var (bid, ask) = Spread(bar.Close, tick);
            yield return new PriceData(bar.DateTime)
            {
                Identifier = identifier, Symbol = config.Symbol, SourceName = config.SourceName, Bid = bid, Ask = ask,
                Last = bar.Close, LastVolume = bar.Volume, Close = bar.Close, PriceChange = bar.Close - bar.Open,
            };
        }
    }

    /// <summary>Takes a new order: known instrument, the user's account, a volume above zero.</summary>
    public string Place(NodeUser user, OrderData order)
    {
        var config = Instrument(order.Identifier);
        if (config == null) return "Unknown instrument";
        if (order.Volume <= 0) return "Invalid volume";
        lock (user)
        {
            if (!user.Accounts.Any(x => x.SourceName == config.SourceName && x.AccountNumber == order.AccountNo)) return "Unknown account";
            order.Reference = Guid.NewGuid().ToString("N");
            order.OrderId = Interlocked.Increment(ref _orderIds).ToString();
            order.UserId = user.UserId;
            order.Symbol = config.Symbol;
            order.Market = config.Market;
            order.Currency = config.Currency;
            order.SourceName = config.SourceName;
            order.OrderState = "ON_MARKET";
            order.OpenPrice = order.Price;
            order.OpenVolume = order.Volume;
            order.TradedVolume = 0;
            order.CreatedOn = DateTime.UtcNow;
            user.Orders[order.Reference] = order;
        }
        return null;
    }

    /// <summary>
    /// Fills the user's resting orders that a bar after their placement traded through, at the
    /// order's price, and market orders at the next bar's open; answers the filled orders and their trades.
    /// </summary>
    public (OrderData[] Orders, TradeOrderData[] Trades) Fill(NodeUser user, DateTime now)
    {
        List<OrderData> orders = [];
        List<TradeOrderData> trades = [];
        lock (user)
        {
            foreach (var order in user.Orders.Values.Where(x => x.OrderState == "ON_MARKET"))
            {
                var market = string.Equals(order.OrderType, "Market", StringComparison.OrdinalIgnoreCase);
                var bar = Bars(order.Identifier).FirstOrDefault(x => x.DateTime > order.CreatedOn && x.DateTime <= now
                    && (market || (order.Side == Side.Buy ? x.Low <= order.Price : x.High >= order.Price)));
                if (bar == null) continue;
                order.TradedVolume = order.TotalTraded = order.Volume;
                order.TradePrice = market ? bar.Open : order.Price;
                order.OrderState = "DELETED";
                orders.Add(order);
                trades.Add(Trade(user, order.AccountNo, order.Identifier, order.Side, order.TradePrice, order.Volume, order));
            }
        }
        return (orders.ToArray(), trades.ToArray());
    }

    /// <summary>Books a filled trade for the user (the caller holds the user's lock); its open price is its order's, else the booked price.</summary>
    public TradeOrderData Trade(NodeUser user, string account, string identifier, Side side, double price, double volume, OrderData order = null)
    {
        var config = Instrument(identifier);
        var trade = new TradeOrderData
        {
            Id = user.Trades.Count + 1, TradeId = Guid.NewGuid().ToString("N"), AccountNo = account, Identifier = identifier,
            Symbol = config?.Symbol, Market = config?.Market, SourceName = config?.SourceName, Side = side, Price = price,
            OpenPrice = order?.OpenPrice > 0 ? order.OpenPrice : price, Volume = volume, TotalVolume = volume, UserId = user.UserId,
            OrderId = order?.OrderId, Reference = order?.Reference, OrderType = order?.OrderType, StrategyName = order?.StrategyName,
        };
        user.Trades.Add(trade);
        return trade;
    }

    /// <summary>
    /// An instrument's position from its trades in time order, at average cost: a trade against the
    /// position realizes (price - average) on the closed part; the quantity is rounded to the volume
    /// tick's digits at each step.
    /// </summary>
    private (double Quantity, double Average, double Realized) AverageCost(IGrouping<string, TradeOrderData> trades)
    {
        double quantity = 0, average = 0, realized = 0;
        foreach (var trade in trades.OrderBy(x => x.CreatedOn))
        {
            var signed = trade.Side == Side.Buy ? trade.Volume : -trade.Volume;
            if (quantity == 0 || Math.Sign(signed) == Math.Sign(quantity))
                average = (average * Math.Abs(quantity) + trade.Price * Math.Abs(signed)) / (Math.Abs(quantity) + Math.Abs(signed));
            else
            {
                realized += Math.Min(Math.Abs(signed), Math.Abs(quantity)) * (trade.Price - average) * Math.Sign(quantity);
                if (Math.Abs(signed) > Math.Abs(quantity)) average = trade.Price;
            }
            quantity = RoundVolume(trades.Key, quantity + signed);
            if (quantity == 0) average = 0;
        }
        return (quantity, average, realized);
    }

    /// <summary>
    /// The account's positions and figures from the user's trades on it, at average cost: a trade
    /// against the position realizes (price - average) on the closed part; the rest is valued at
    /// the instrument's last price.
    /// </summary>
    public Account Positions(NodeUser user, Account account, DateTime now)
    {
        List<PositionData> positions = [];
        foreach (var trades in user.Trades.Where(x => x.AccountNo == account.AccountNumber && x.SourceName == account.SourceName).GroupBy(x => x.Identifier))
        {
            var (quantity, average, realized) = AverageCost(trades);
            var last = Row(trades.Key, now)?.LastPrice ?? average;
            var unrealized = quantity * (last - average);
            positions.Add(new PositionData
            {
                Symbol = trades.First().Symbol, Identifier = trades.Key, AccountNo = account.AccountNumber, Quantity = quantity,
                Side = quantity >= 0 ? Side.Buy : Side.Sell, EntryPrice = average, MarketValue = quantity * last,
                BuyVol = trades.Where(x => x.Side == Side.Buy).Sum(x => x.Volume), SellVol = trades.Where(x => x.Side == Side.Sell).Sum(x => x.Volume),
                RealizedPNL = realized, UnrealizedPNL = unrealized, Pnl = realized + unrealized, TotalPnl = realized + unrealized,
                GrossExposure = Math.Abs(quantity * last), OpenTime = trades.Min(x => x.CreatedOn), LastUpdate = now,
            });
        }
        account.UpdatePosition(positions);
        account.UPnL = positions.Sum(x => x.UnrealizedPNL);
        account.NetExposure = positions.Sum(x => x.MarketValue);
        account.GrossExposure = account.TotalNotional = positions.Sum(x => x.GrossExposure);
        account.Equity = positions.Sum(x => x.Pnl);
        account.LastUpdate = now;
        return account;
    }

    private readonly List<NewsData> _comingNews = [];

    /// <summary>Holds back a news item until its CreatedOn (news.json items dated later are held back at start).</summary>
    public void Publish(NewsData news)
    {
        lock (News) _comingNews.Add(news);
    }

    /// <summary>The held-back news whose time has come, moved to the node's news.</summary>
    public NewsData[] DueNews(DateTime now)
    {
        lock (News)
        {
            var due = _comingNews.Where(x => x.CreatedOn <= now).OrderBy(x => x.CreatedOn).ToArray();
            _comingNews.RemoveAll(due.Contains);
            News.AddRange(due);
            return due;
        }
    }

    /// <summary>trades.json (optional): filled trades, each under its user's e-mail in UserId.</summary>
    private void LoadTrades(string folder)
    {
        _comingNews.AddRange(News.Where(x => x.CreatedOn > DateTime.UtcNow));
        News.RemoveAll(_comingNews.Contains);
        var file = Path.Combine(folder, "trades.json");
        if (!File.Exists(file)) return;
        foreach (var trade in JsonSerializer.Deserialize<List<TradeOrderData>>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web)))
        {
            var user = FindByEmail(trade.UserId);
            if (user == null) continue;
            trade.UserId = user.UserId;
            user.Trades.Add(trade);
        }
    }
}

/// <summary>What one hub connection streams, and the rows last sent to it.</summary>
public class MarketStream : PushStream
{
    public readonly ConcurrentDictionary<string, bool> Instruments = new();
    public readonly ConcurrentDictionary<string, bool> Tickers = new();
}

/// <summary>What one hub connection was last sent, so a pusher sends a row only when it changed.</summary>
public class PushStream
{
    public readonly ConcurrentDictionary<string, string> Sent = new();
    public DateTime LastPush;

    /// <summary>True, and remembered, when the row differs from the one last sent under the key.</summary>
    public bool Changed(string key, object row)
    {
        var json = JsonSerializer.Serialize(row);
        if (Sent.TryGetValue(key, out var sent) && sent == json) return false;
        Sent[key] = json;
        return true;
    }
}
