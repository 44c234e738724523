/*
 * Keeps the live ask and bid ladders and quote fields for one instrument, and produces a trimmed
 * OrderbookHistory snapshot of it. Update swaps in new ladders, UpdateBest replaces the current
 * orders, and GetOrderbookHistory copies the top levels into parallel price and volume arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Model.App;

namespace Lanrafen.Model.Core;

public class OrderBookData
{
    public List<Amount> BidDatas { get; set; } = new();
    public List<Amount> AskDatas { get; set; } = new();
    public OrderData[] CurrentOrders { get; set; } = Array.Empty<OrderData>();

    public string Symbol { get; set; }
    public string Identifier { get; set; }
    public DateTime TransactionTime { get; set; }
    public string ContainerName { get; set; }
    public double Ask { get; set; }
    public double Bid { get; set; }
    public double PriceTick { get; set; }
    public double AskVolume { get; set; }
    public double BidVolume { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public string DailyTurnover { get; set; }
    public double LastPrice { get; set; }
    public double DailyChange { get; set; }
    public string SourceName { get; set; }
    public bool Auction { get; set; }
    public double LastVolume { get; set; }

    /// <summary>
    /// A null or empty list keeps the previous ladder on that side, yet TransactionTime is
    /// refreshed either way. Non-empty lists are stored by reference.
    /// </summary>
    public void Update(List<Amount> asks, List<Amount> bids)
    {
        TransactionTime = DateTime.UtcNow;
        if (asks is not null && asks.Count > 0)
        {
            AskDatas = asks;
        }

        if (bids is not null && bids.Count > 0)
        {
            BidDatas = bids;
        }
    }

    public OrderbookHistory GetOrderbookHistory()
    {
        // Both sides are cut to the same configured depth; prices and volumes are read from the
        // same levels, so Asks[i] pairs with AskVolumes[i].
        var topAsks = AskDatas.Take(AppConstants.MaxOrderbookLevelSave);
        var topBids = BidDatas.Take(AppConstants.MaxOrderbookLevelSave);
        return new OrderbookHistory
        {
            Identifier = Identifier,
            Symbol = Symbol,
            SourceName = SourceName,
            Date = DateTime.UtcNow,
            BestAsk = Ask,
            BestBid = Bid,
            Asks = topAsks.Select(x => x.Price).ToArray(),
            Bids = topBids.Select(x => x.Price).ToArray(),
            AskVolumes = topAsks.Select(x => x.Volume).ToArray(),
            BidVolumes = topBids.Select(x => x.Volume).ToArray(),
            LastVolume = LastVolume,
            LastPrice = LastPrice
        };
    }

    public void UpdateBest(ICollection<OrderData> values)
    {
        // Copies the given collection into a new array.
        CurrentOrders = values.ToArray();
    }
}

public class OrderbookHistory
{
    public string Identifier { get; set; }
    public DateTime Date { get; set; }
    public double BestBid { get; set; }
    public double BestAsk { get; set; }
    public double LastPrice { get; set; }
    public double LastVolume { get; set; }
    public double[] Asks { get; set; }
    public double[] Bids { get; set; }
    public double[] AskVolumes { get; set; }
    public double[] BidVolumes { get; set; }
    public string SourceName { get; set; }
    public string Symbol { get; set; }

    /// <summary>
    /// The first level's volume, or 0 when the array is null or empty.
    /// </summary>
    public double BidVolume => BidVolumes is { Length: > 0 } ? BidVolumes[0] : 0d;

    public double AskVolume => AskVolumes is { Length: > 0 } ? AskVolumes[0] : 0d;
}
