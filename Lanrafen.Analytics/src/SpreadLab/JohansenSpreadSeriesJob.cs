/*
 * Loads price buckets for a set of instruments over a time range, estimates a regime from them
 * through JohansenHelper, and turns that regime into a spread time series with its half-life, mean
 * and standard deviation. Start reads the job parameters as JSON, fetches history, runs the
 * calculation on the thread pool, and writes progress and the serialized result back onto the
 * shared Config.
 */
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Interfaces;
using System.Text.Json;

namespace Lanrafen.Analytics.SpreadLab;

public sealed class JohansenSpreadSeriesJob : JobHandler
{
    public JohansenSpreadSeriesJob(JobConfig config, IHistoryService history) : base(config, history)
    {
    }

    protected override async Task Start(CancellationToken token)
    {
        var p = JsonSerializer.Deserialize<JohansenSpreadSeriesParams>(Config.Parameters)!;

        // Progress moves through 10, 40 and 90; this method never sets it to 100.
        Config.Progress = 10;

        var buckets = await History.GetPriceBucketsAsync(p.Start, p.End, p.BucketSize, p.Configs).ConfigureAwait(false);

        Config.Progress = 40;
        // Cancellation is checked between loading and computing, so a job cancelled during the
        // load never starts the calculation.
        token.ThrowIfCancellationRequested();

        var result = await Task.Run(() => ComputeJohansenSpreadSeries(p, buckets), token);

        Config.Progress = 90;
        Config.Result = SpreadLabJson.Serialize(result);
    }

    private static JohansenSpreadSeriesResult ComputeJohansenSpreadSeries(
        JohansenSpreadSeriesParams p,
        List<Bucket> buckets)
    {
        // Sorting the names gives the same label whatever order the instruments arrive in, with
        // Symbol used before Identifier.
        string name = string.Join(", ",
            p.Configs.Select(x => x.Symbol ?? x.Identifier).OrderBy(x => x));

        // These settings override whatever the caller supplied, so every run uses log prices and
        // keeps the data.
        var jp = p.JohansonParameter ?? new JohansonParameter();
        jp.UseLogPrices = true;
        jp.UseFastFraction = false;
        jp.UseKF = false;
        jp.KeepData = true;

        var matrix = new MatrixTable(buckets);
        var regime = JohansenHelper.EstimateRegime(jp, matrix);
        if (regime is null || regime.Weights.Length == 0)
        {
            // With no usable weights the result carries zeros and an empty series instead of
            // failing.
            return new JohansenSpreadSeriesResult(name, 0, 0, 0, Array.Empty<SpreadPointDto>());
        }

        var jr = new JohansonResult(name)
        {
            Name = name,
            EigenVector = regime.Weights,
            HalfLife = double.IsFinite(regime.HalfLife) ? regime.HalfLife : 0
        };

        var points = JohansenHelper.GetPrice(matrix, jr)
            .Where(kvp => double.IsFinite(kvp.Value))
            .OrderBy(kvp => kvp.Key)
            .Select(kvp => new SpreadPointDto(new DateTimeOffset(kvp.Key, TimeSpan.Zero).ToUnixTimeSeconds(), kvp.Value))
            .ToArray();

        if (points.Length == 0)
        {
            return new JohansenSpreadSeriesResult(name, jr.HalfLife, 0, 0, Array.Empty<SpreadPointDto>());
        }

        double mean = points.Average(pt => pt.Value);
        // Sample variance divides by n−1, so values 1 and 3 give mean 2, variance 2 and stdDev
        // about 1.414; a single point gives 0.
        double variance = points.Length > 1
            ? points.Sum(pt => Math.Pow(pt.Value - mean, 2)) / (points.Length - 1)
            : 0;
        double stdDev = Math.Sqrt(Math.Max(variance, 0));

        return new JohansenSpreadSeriesResult(name, jr.HalfLife, mean, stdDev, points);
    }

    private record JohansenSpreadSeriesParams(
        InstrumentConfig[] Configs,
        DateTime Start,
        DateTime End,
        int BucketSize,
        JohansonParameter? JohansonParameter
    );

    private record SpreadPointDto(long Time, double Value);

    private record JohansenSpreadSeriesResult(
        string Name,
        double HalfLife,
        double Mean,
        double StdDev,
        SpreadPointDto[] Points
    );
}
