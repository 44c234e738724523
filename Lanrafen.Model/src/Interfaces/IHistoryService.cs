/*
 * Declares queries for stored market history per instrument: raw price and trade records,
 * aggregated price and trade buckets, order book histories and ticker info.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Interfaces;

public interface IHistoryService
{
    /// <summary>
    /// The end time is nullable here, while the trade bucket overload that takes a start time has
    /// no end at all.
    /// </summary>
    Task<List<Lanrafen.Model.App.Bucket>> GetPriceBucketsAsync(DateTime startTime, DateTime? end, int bucketLength, params InstrumentConfig[] configs);
    Task<List<Lanrafen.Model.App.Bucket>> GetTradeBucketsAsync(DateTime startTime, int bucketLength, params InstrumentConfig[] configs);
    /// <summary>
    /// These overloads take a bucket length and a period in place of explicit times.
    /// </summary>
    Task<List<Lanrafen.Model.App.Bucket>> GetTradeBucketsAsync(int bucketLength, int period, params InstrumentConfig[] configs);
    Task<List<Lanrafen.Model.App.Bucket>> GetPriceBucketsAsync(int bucketLength, int period, params InstrumentConfig[] configs);
    Task<List<PriceData>> GetPriceDatas(DateTime startTime, DateTime? end, params InstrumentConfig[] configs);
    Task<List<TradeData>> GetTradeDatas(DateTime startTime, DateTime? end, params InstrumentConfig[] configs);
    Task<List<OrderbookHistory>> GetOrderbookHistoriesAsync(InstrumentConfig config, DateTime start, DateTime end);
    Task<TickerInfo[]> GetTickerInfosAsync(InstrumentConfig config, DateTime start, DateTime end);
    /// <summary>
    /// This is the only synchronous member and returns a single TickerInfo, not a task.
    /// </summary>
    TickerInfo GetTickerInfo(InstrumentConfig config);
}
