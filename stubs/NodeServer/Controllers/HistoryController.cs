// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Mvc;

namespace NodeServer.Controllers;

/// <summary>
/// IHistoryEngine, the price and trade parts: prices and buckets from the bars, the caller's orders
/// and trades. Partial: the other parts live in files of their own.
/// </summary>
public partial class HistoryController(NodeState state) : NodeController(state)
{
    private static bool For(HistoryRequest request, string identifier) =>
        request.Configs == null || request.Configs.Length == 0 || request.Configs.Any(x => x.Identifier == identifier);

    /// <summary>One row a bar of the window, none later than now (the node replays the day up to now).</summary>
    [HttpPost]
    public ActionResponse<PriceData[]> GetPriceDatas([FromBody] HistoryRequest request) =>
        new(Identifiers(request).SelectMany(x => State.Prices(x, request.Start, request.End < DateTime.UtcNow ? request.End : DateTime.UtcNow)).ToArray());

    /// <summary>Buckets of request.Bucket seconds (one bar's length when none is given).</summary>
    [HttpPost]
    public ActionResponse<Bucket[]> GetPriceBuckets([FromBody] HistoryRequest request) =>
        new(State.Buckets(Identifiers(request), request.Start, request.End, request.Bucket > 0 ? request.Bucket : 300).ToArray());

    private string[] Identifiers(HistoryRequest request) => request.Configs is { Length: > 0 }
        ? request.Configs.Select(x => x.Identifier).ToArray() : State.Instruments.Select(x => x.Identifier).ToArray();

    /// <summary>The caller's orders in the window; a name asks for one order reference.</summary>
    [HttpPost]
    public ActionResponse<OrderData[]> GetOrderDatas([FromBody] HistoryRequest request)
    {
        lock (Caller)
            return new(Caller.Orders.Values.Where(x => x.CreatedOn >= request.Start && x.CreatedOn <= request.End && For(request, x.Identifier)
                && (string.IsNullOrEmpty(request.Name) || x.Reference == request.Name)).ToArray());
    }

    [HttpPost]
    public ActionResponse<TradeOrderData[]> GetTradeOrderDatas([FromBody] HistoryRequest request)
    {
        lock (Caller)
            return new(Caller.Trades.Where(x => x.CreatedOn >= request.Start && x.CreatedOn <= request.End && For(request, x.Identifier)).ToArray());
    }

    /// <summary>The caller's traded volume and average price a bucket, from its trades.</summary>
    [HttpPost]
    public ActionResponse<Bucket[]> GetTradeBuckets([FromBody] HistoryRequest request)
    {
        var length = TimeSpan.FromSeconds(request.Bucket > 0 ? request.Bucket : 300).Ticks;
        lock (Caller)
            return new(Caller.Trades.Where(x => x.CreatedOn >= request.Start && x.CreatedOn <= request.End && For(request, x.Identifier))
                .GroupBy(x => (x.Identifier, x.CreatedOn.Ticks / length)).Select(g => new Bucket(new DateTime(g.Key.Item2 * length, DateTimeKind.Utc),
                    g.First().Price, g.Last().Price, g.Max(x => x.Price), g.Min(x => x.Price), g.Sum(x => x.Volume), g.Key.Identifier)
                { Symbol = g.First().Symbol, Duration = request.Bucket }).ToArray());
    }

    /// <summary>No source on this node pays funding.</summary>
    [HttpPost]
    public ActionResponse<FundingPaymentData[]> GetFundingPaymentDatas([FromBody] HistoryRequest request) => new([]);
}
