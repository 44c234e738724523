/*
 * Builds deterministic data for the analytics tests: seeded Gaussian noise, random walks and
 * cointegrated series made from it, and lists with one bucket per sample that start at a fixed UTC
 * time. BucketHistory serves such lists to job code through IHistoryService, filtering by
 * instrument identifier and throwing NotSupportedException from every other member.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Interfaces;
using Lanrafen.Model.Core;

namespace Lanrafen.Tests.Analytics;

/// <summary>Seeded price series and bucket lists for the analytics tests.</summary>
public static class Series
{
    /// <summary>
    /// A fixed start keeps bucket times, and any window cut from them, the same between runs.
    /// </summary>
    public static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static double[] Noise(int seed, int n, double scale)
    {
        // A seeded generator gives the same series for the same seed; each sample draws two
        // values, and 1 − NextDouble lies in (0, 1], so the log never sees zero.
        var random = new Random(seed);
        // Box-Muller, so the noise is Gaussian.
        return Enumerable.Range(0, n)
            .Select(_ => scale * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble()))
            .ToArray();
    }

    public static double[] RandomWalk(int seed, int n, double start = 100, double step = 1)
    {
        // Noise is drawn for every index, but noise[0] goes unused because the walk begins at
        // start.
        var noise = Noise(seed, n, step);
        var walk = new double[n];
        walk[0] = start;
        for (int i = 1; i < n; i++) walk[i] = walk[i - 1] + noise[i];
        return walk;
    }

    /// <summary>y = beta·x + stationary noise, so x and y are cointegrated.</summary>
    public static double[] Cointegrated(double[] x, int seed, double beta = 2, double noise = 0.5)
    {
        // Same length as x; with the defaults, y = 2x plus noise of scale 0.5.
        var e = Noise(seed, x.Length, noise);
        return x.Select((v, i) => beta * v + e[i]).ToArray();
    }

    /// <summary>
    /// Each close is passed for all four price arguments; bar i starts i × minutes after Start, so
    /// 1000 closes at 60 minutes span about 41.6 days.
    /// </summary>
    public static List<Bucket> Buckets(string id, double[] closes, int minutes = 1)
        => closes.Select((c, i) => new Bucket(Start.AddMinutes(i * minutes), c, c, c, c, 1, id) { Symbol = id }).ToList();

    public static InstrumentConfig Config(string id) => new() { Id = id, Identifier = id, Symbol = id, SourceName = "Test" };
}

/// <summary>History handed to the SpreadLab jobs: serves the buckets it was given.</summary>
public class BucketHistory(List<Bucket> buckets) : IHistoryService
{
    public Task<List<Bucket>> GetPriceBucketsAsync(DateTime startTime, DateTime? end, int bucketLength, params InstrumentConfig[] configs)
        => Task.FromResult(buckets.Where(b => configs.Any(c => c.Identifier == b.Identifier)).ToList());
    /// <summary>
    /// Only the overload above is served.
    /// </summary>
    public Task<List<Bucket>> GetTradeBucketsAsync(DateTime startTime, int bucketLength, params InstrumentConfig[] configs) => throw new NotSupportedException();
    public Task<List<Bucket>> GetTradeBucketsAsync(int bucketLength, int period, params InstrumentConfig[] configs) => throw new NotSupportedException();
    public Task<List<Bucket>> GetPriceBucketsAsync(int bucketLength, int period, params InstrumentConfig[] configs) => throw new NotSupportedException();
    public Task<List<PriceData>> GetPriceDatas(DateTime startTime, DateTime? end, params InstrumentConfig[] configs) => throw new NotSupportedException();
    public Task<List<TradeData>> GetTradeDatas(DateTime startTime, DateTime? end, params InstrumentConfig[] configs) => throw new NotSupportedException();
    public Task<List<OrderbookHistory>> GetOrderbookHistoriesAsync(InstrumentConfig config, DateTime start, DateTime end) => throw new NotSupportedException();
    public Task<TickerInfo[]> GetTickerInfosAsync(InstrumentConfig config, DateTime start, DateTime end) => throw new NotSupportedException();
    public TickerInfo GetTickerInfo(InstrumentConfig config) => throw new NotSupportedException();
}
