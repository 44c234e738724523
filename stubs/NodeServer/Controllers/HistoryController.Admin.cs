// Part of the trading-server stand-in, see Program.cs.
using System.Collections.Concurrent;
using System.Globalization;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Mvc;

namespace NodeServer.Controllers;

/// <summary>
/// The history calls of the trades and funding pages and of the export dialog (Pages/Histories).
/// </summary>
public partial class HistoryController : NodeController
{
    /// <summary>Files made by CreateExportAction, by their id, until downloaded.</summary>
    private static readonly ConcurrentDictionary<string, (string Name, string Csv)> Exports = new();

    /// <summary>The caller's trades between start and end, oldest first.</summary>
    [HttpPost]
    public ActionResponse<TradeInformation[]> ExportTrades([FromBody] HistoryRequest request) =>
        new(Trades(request, null).Select(ToInformation).ToArray());

    /// <summary>The funding records of the asked instruments between start and end.</summary>
    [HttpPost]
    public ActionResponse<TickerInfo[]> GetTickerInfos([FromBody] HistoryRequest request) =>
        new(State.Funding((request.Configs ?? []).Select(x => x.Identifier), request.Start, request.End).ToArray());

    /// <summary>
    /// Writes the export the dialog names (price or trade; rows, buckets of request.Bucket seconds,
    /// an hour when not set, or a matrix of the buckets) for the asked instruments as CSV and
    /// answers the path it is downloaded from.
    /// </summary>
    [HttpPost]
    public ActionResponse<string> CreateExportAction([FromBody] HistoryRequest request)
    {
        var ids = (request.Configs ?? []).Select(x => x.Identifier).Distinct().ToArray();
        var seconds = request.Bucket > 0 ? request.Bucket : 3600;
        var trade = request.Name?.Contains("Trade") == true;
        var buckets = trade
            ? Trades(request, ids).GroupBy(x => (x.Identifier, Start: new DateTime(x.CreatedOn.Ticks / TimeSpan.TicksPerSecond / seconds * seconds * TimeSpan.TicksPerSecond, DateTimeKind.Utc)))
                .Select(g => new Bucket(g.Key.Start, g.First().Price, g.Last().Price, g.Max(x => x.Price), g.Min(x => x.Price), g.Sum(x => x.Volume), g.Key.Identifier) { Symbol = g.First().Symbol })
                .OrderBy(x => x.DateTime).ToList()
            : State.Buckets(ids, request.Start, request.End, seconds);
        IEnumerable<object[]> rows = request.Name switch
        {
            "Export Price" => ids.SelectMany(id => State.Bars(id)).Where(x => x.DateTime >= request.Start && x.DateTime <= request.End)
                .Select(x => new object[] { x.Identifier, x.DateTime, x.Open, x.High, x.Low, x.Close, x.Volume }).Prepend(["Identifier", "Time", "Open", "High", "Low", "Close", "Volume"]),
            "Export Trade" => Trades(request, ids).Select(x => new object[] { x.Identifier, x.CreatedOn, x.Side, x.Price, x.Volume, x.Reference, x.StrategyName })
                .Prepend(["Identifier", "Time", "Side", "Price", "Volume", "Reference", "Strategy"]),
            "Export Price Bucket" or "Export Trade Bucket" => buckets.Select(x => new object[] { x.Identifier, x.DateTime, x.Open, x.High, x.Low, x.Close, x.Volume })
                .Prepend(["Identifier", "Time", "Open", "High", "Low", "Close", "Volume"]),
            "Export Price Matrix" or "Export Trade Matrix" => buckets.GroupBy(x => x.DateTime).OrderBy(x => x.Key)
                .Select(g => ids.Select(id => (object)g.FirstOrDefault(x => x.Identifier == id)?.Close).Prepend(g.Key).ToArray())
                .Prepend(ids.Prepend("Time").ToArray()),
            _ => null,
        };
        if (rows == null) return new ActionResponse<string>("Unknown export " + request.Name);
        var id = Guid.NewGuid().ToString("N");
        Exports[id] = ($"{request.Name.Replace(' ', '_')}_{request.Start:yyyyMMdd}.csv", string.Join("\n", rows.Select(r => string.Join(",", r.Select(Field)))) + "\n");
        // The browser downloads it without the bearer header, so the path carries the caller's token.
        return new ActionResponse<string>($"/api/History/Download?id={id}&access_token={Token}", null);
    }

    [HttpGet]
    public IActionResult Download(string id) =>
        id != null && Exports.TryRemove(id, out var file) ? File(System.Text.Encoding.UTF8.GetBytes(file.Csv), "text/csv", file.Name) : NotFound();

    private IEnumerable<TradeOrderData> Trades(HistoryRequest request, string[] ids)
    {
        lock (Caller)
            return Caller.Trades.Where(x => x.CreatedOn >= request.Start && x.CreatedOn <= request.End && (ids == null || ids.Contains(x.Identifier)))
                .OrderBy(x => x.CreatedOn).ToList();
    }

    /// <summary>
    /// A trade as the trades page reads it. The order's open time is not kept with the trade here,
    /// so a trade opens at its own time and price extremes are those of the fill.
    /// </summary>
    private static TradeInformation ToInformation(TradeOrderData x) => new()
    {
        OpenTime = x.CreatedOn, TradeTime = x.CreatedOn, LastModified = x.CreatedOn, Symbol = x.Symbol, Identifier = x.Identifier,
        Reference = x.Reference, StrategyName = x.StrategyName, StrategyReference = x.StrategyReference, SourceName = x.SourceName,
        Side = x.Side, Liquidity = x.Liquidity, OpenPrice = x.OpenPrice, LastModifiedPrice = x.Price, TradePrice = x.Price,
        TradeVolume = x.Volume, OpenVolume = x.TotalVolume, HighestPrice = Math.Max(x.OpenPrice, x.Price), LowestPrice = Math.Min(x.OpenPrice, x.Price),
        Slippage = Math.Round((x.Side == Side.Buy ? x.OpenPrice - x.Price : x.Price - x.OpenPrice) * x.Volume, 2), OneMinFill = true, TenMinFill = true,
    };

    private static string Field(object value) => value switch
    {
        null => "",
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString().Contains(',') ? $"\"{value.ToString().Replace("\"", "\"\"")}\"" : value.ToString(),
    };
}
