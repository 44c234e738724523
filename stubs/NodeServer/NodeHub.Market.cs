// Part of the trading-server stand-in, see Program.cs.
using System.Text.Json;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.SignalR;

namespace NodeServer;

/// <summary>IInstrumentStreamEngine: quotes, books, current bars and the grid streams.</summary>
public partial class NodeHub
{
    private MarketStream Stream => state.Streams.GetOrAdd(Context.ConnectionId, _ => new MarketStream());

    public InstrumentRow GetInstrumentContainer(string identifier) => state.Row(identifier, DateTime.UtcNow);

    public InstrumentRow[] GetInstrumentContainers(string[] identifiers) =>
        (identifiers ?? []).Select(x => state.Row(x, DateTime.UtcNow)).Where(x => x != null).ToArray();

    public OrderBookData GetOrderbookData(InstrumentRow container) => state.Book(User, container?.Identifier, DateTime.UtcNow);

    /// <summary>The bar each quote is taken from.</summary>
    public Bucket[] GetCurrentBucket(List<InstrumentConfig> configs)
    {
        var now = DateTime.UtcNow;
        return configs.Select(x => state.Bars(x.Identifier)).Where(x => x.Count > 0)
            .Select(bars => bars.LastOrDefault(b => b.DateTime <= now) ?? bars[^1]).ToArray();
    }

    /// <summary>Streams OnInstrumentUpdate rows of these instruments to this connection; answers the known ones.</summary>
    public string[] SubscribeInstruments(string[] identifiers)
    {
        var known = (identifiers ?? []).Where(x => state.Instrument(x) != null).ToArray();
        foreach (var id in known) Stream.Instruments[id] = true;
        return known;
    }

    /// <summary>One row for a group of instruments: summed volumes, best bid and ask, the group's identifier.</summary>
    public InstrumentRow SubscribeInstrumentsAggregated(AggreatedInstrumentConfig data)
    {
        var rows = GetInstrumentContainers(data.Containers);
        if (rows.Length == 0) return null;
        foreach (var row in rows) Stream.Instruments[row.Identifier] = true;
        var first = rows[0];
        first.Identifier = data.Identifier;
        first.Symbol = data.Symbol ?? first.BaseSymbol;
        first.BidPrice = rows.Max(x => x.BidPrice);
        first.AskPrice = rows.Min(x => x.AskPrice);
        first.BidVolume = rows.Where(x => x.BidPrice == first.BidPrice).Sum(x => x.BidVolume);
        first.AskVolume = rows.Where(x => x.AskPrice == first.AskPrice).Sum(x => x.AskVolume);
        return first;
    }

    /// <summary>Streams OnTickerUpdate rows of the instrument to this connection.</summary>
    public bool SubscribeTicker(PriceInfo priceInfo)
    {
        if (state.Instrument(priceInfo?.Identifier) == null) return false;
        Stream.Tickers[priceInfo.Identifier] = true;
        return true;
    }

    /// <summary>No digital contracts are listed in the data folder.</summary>
    public DigitalMarketContainer[] GetDigitalMarkets(string[] identifiers) => [];

    public DigitalStrategyStatus ActivateDigitalStrategy(DigitalStrategyRequest request)
    {
        var status = new DigitalStrategyStatus
        {
            Id = $"{request.Underlying}-{request.Tenor}", Underlying = request.Underlying, Tenor = request.Tenor,
            MinNetEdge = request.MinEdge, TradeVolume = request.Volume, IsRunning = true,
        };
        lock (User) User.DigitalStrategies[status.Id] = status;
        return status;
    }

    public DigitalStrategyStatus DeactivateDigitalStrategy(string strategyId)
    {
        lock (User)
        {
            if (!User.DigitalStrategies.TryGetValue(strategyId ?? "", out var status)) return null;
            status.IsRunning = false;
            return status;
        }
    }

    public DigitalStrategyStatus[] GetDigitalStrategyStatuses()
    {
        lock (User) return User.DigitalStrategies.Values.ToArray();
    }
}

/// <summary>
/// Sends news as it comes due (OnNewsDatas to all), and each connection, at its stream delay, the instrument and ticker rows it streams that
/// changed since the last send, and fills resting orders that the bars traded through
/// (OnOrderData, OnTradeOrderData to the user's connections).
/// </summary>
public class MarketPusher(NodeState state, IHubContext<NodeHub> hub) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            foreach (var user in state.Users.Values)
            {
                var (orders, trades) = state.Fill(user, now);
                if (orders.Length == 0) continue;
                await Push(state, hub, user, "OnOrderData", orders);
                await Push(state, hub, user, "OnTradeOrderData", trades);
            }
            var news = state.DueNews(now);
            if (news.Length > 0) await hub.Clients.All.SendAsync("OnNewsDatas", news, stoppingToken);
            foreach (var (id, stream) in state.Streams)
            {
                if (!state.Connections.TryGetValue(id, out var client)) { state.Streams.TryRemove(id, out _); continue; }
                if ((now - stream.LastPush).TotalMilliseconds < client.Delay) continue;
                stream.LastPush = now;
                var rows = stream.Instruments.Keys.Select(x => state.Row(x, now)).Where(x => x != null && stream.Changed("I" + x.Identifier, x)).ToArray();
                if (rows.Length > 0) await hub.Clients.Client(id).SendAsync("OnInstrumentUpdate", rows, stoppingToken);
                foreach (var ticker in stream.Tickers.Keys)
                {
                    var price = state.Prices(ticker, now.AddDays(-30), now).LastOrDefault();
                    if (price == null || !stream.Changed("T" + ticker, price)) continue;
                    var info = new PriceInfo { Identifier = ticker, Date = price.CreatedOn.ToString("yyyy-MM-dd") };
                    info.Push(price);
                    info.UpdateStyle();
                    await hub.Clients.Client(id).SendAsync("OnTickerUpdate", new[] { info }, stoppingToken);
                }
            }
            await Task.Delay(250, stoppingToken).ContinueWith(_ => { });
        }
    }

    /// <summary>Sends a push to every hub connection of the user.</summary>
    public static async Task Push(NodeState state, IHubContext<NodeHub> hub, NodeUser user, string method, object data)
    {
        foreach (var (id, _) in state.Connections.Where(x => x.Value.UserId == user.UserId))
            await hub.Clients.Client(id).SendAsync(method, data);
    }
}
