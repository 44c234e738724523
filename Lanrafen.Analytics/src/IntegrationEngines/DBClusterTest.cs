/*
 * Groups the instruments of a MatrixTable into clusters with one of five algorithms and returns a
 * map from a cluster label to the sorted, distinct symbols in that cluster. DBSCAN and HDBSCAN
 * work on two-value feature vectors, the annualized mean and volatility of log returns, each
 * z-scored across instruments. K-Shape, DTW and k-means work on per-instrument log-return series
 * that are downsampled, z-scored and, above a cap, cut to the most volatile instruments. Symbols
 * come from the config whose Identifier matches the column key, or the key itself when none
 * matches. Each entry point returns an empty dictionary when fewer than two inputs remain.
 */
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using Dbscan;
using HdbscanSharp.Distance;
using HdbscanSharp.Runner;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Analytics.IntegrationEngines;

public static class DBClusterTest
{
    /// <summary>
    /// Epsilon is compared against z-scored features, so it is measured in cross-instrument
    /// standard deviations rather than raw return units. Only result.Clusters is read, so points
    /// the library leaves outside every cluster do not appear in the output.
    /// </summary>
    public static Dictionary<string, string[]> RunDBTest(
        MatrixTable table,
        CointegrationRequest request,
        InstrumentConfig[] configs)
    {
        var vectors = BuildFeatureVectors(table, 365);

        if (vectors.Count < 2)
            return new Dictionary<string, string[]>();

        // BuildSymbols walks table.Columns.Keys in the same order that BuildFeatureVectors walks
        // table.Columns, so the i-th symbol belongs to the i-th vector.
        var symbols = BuildSymbols(table, configs);
        var points = DBClusterPoint.Create(symbols, vectors);

        var result = Dbscan.Dbscan.CalculateClusters(
            points,
            epsilon: request.Epsilon,
            minimumPointsPerCluster: request.MinPoints);

        // Clusters are numbered from 1 in the order the library returns them. The count in the key
        // is taken before symbols are deduplicated, so two columns that map to the same symbol
        // give "(2)" but a one-element array.
        return result.Clusters
            .Select((cluster, idx) => new
            {
                Key = $"Cluster {idx + 1} ({cluster.Objects.Count})",
                Symbols = cluster.Objects
                    .Select(x => x.Name)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x)
                    .ToArray()
            })
            .ToDictionary(
                x => x.Key,
                x => x.Symbols,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Negative labels are grouped under a "Noise" key. Cluster keys use the raw label, not label +
    /// 1 as the other entry points do.
    /// </summary>
    public static Dictionary<string, string[]> RunHDBTest(
        MatrixTable table,
        CointegrationRequest request,
        InstrumentConfig[] configs)
    {
        var vectors = BuildFeatureVectors(table, 365);

        if (vectors.Count < 2)
            return new Dictionary<string, string[]>();

        var symbols = BuildSymbols(table, configs);

        // Parallelism leaves one core free but never drops below one: 8 processors give 7, and 1
        // processor gives 1.
        var parameters = new HdbscanParameters<double[]>
        {
            DataSet = vectors.ToArray(),
            MinPoints = request.MinPoints,
            MinClusterSize = request.MinClusterSize,
            CacheDistance = true,
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
            DistanceFunction = new CosineSimilarity(false, false)
        };

        var labels = HdbscanRunner.Run(parameters).Labels;

        // Zip pairs labels with symbols by position, so it depends on both lists keeping column
        // order. Ordering by key puts the noise group first.
        return labels
            .Zip(symbols, (label, symbol) => new { label, symbol })
            .GroupBy(x => x.label)
            .OrderBy(x => x.Key)
            .ToDictionary(
                g => g.Key < 0 ? $"Noise ({g.Count()})" : $"Cluster {g.Key} ({g.Count()})",
                g => g.Select(x => x.symbol).Distinct(StringComparer.Ordinal).OrderBy(x => x).ToArray(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// The inputs are capped at 36 instruments of at most 320 returns each. The cluster count is
    /// clamped to the number of series: NumberOfClusters 10 with 5 series gives k = 5, and 0 gives
    /// k = 2.
    /// </summary>
    public static Dictionary<string, string[]> RunKShapeTest(
        MatrixTable table,
        CointegrationRequest request,
        InstrumentConfig[] configs,
        Random? random = null)
    {
        var (symbols, series) = BuildAlignedReturnSeriesWithSymbols(
            table,
            configs,
            maxInstruments: 36,
            maxPoints: 320);

        if (series.Count < 2)
        {
            return new Dictionary<string, string[]>();
        }

        var k = Math.Clamp(request.NumberOfClusters, 2, series.Count);
        var kShape = new KShape(series, k, random);
        kShape.NormalizeAllTimeSeries();

        // Only the per-series assignments are used. The first tuple element is discarded, and
        // cluster indices are shown from 1.
        var (_, assignments) = kShape.RunKShape(maxIterations: 100, tolerance: 0.0001);

        return assignments
            .Zip(symbols, (clusterIdx, symbol) => new { clusterIdx, symbol })
            .GroupBy(x => x.clusterIdx)
            .OrderBy(x => x.Key)
            .ToDictionary(
                g => $"Cluster {g.Key + 1} ({g.Count()})",
                g => g.Select(x => x.symbol)
                      .Distinct(StringComparer.Ordinal)
                      .OrderBy(x => x)
                      .ToArray(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// The caps are tighter here, 28 instruments and 260 points. Unlike the K-Shape and k-means
    /// paths, NormalizeAllTimeSeries is not called before clustering.
    /// </summary>
    public static Dictionary<string, string[]> RunDTWTest(
        MatrixTable table,
        CointegrationRequest request,
        InstrumentConfig[] configs,
        Random? random = null)
    {
        var (symbols, series) = BuildAlignedReturnSeriesWithSymbols(
            table,
            configs,
            maxInstruments: 28,
            maxPoints: 260);

        if (series.Count < 2)
        {
            return new Dictionary<string, string[]>();
        }

        var k = Math.Clamp(request.NumberOfClusters, 2, series.Count);
        var dtw = new DTWClustering(series, k, random);
        var (_, assignments) = dtw.RunDTWClustering(maxIterations: 100, tolerance: 0.0001);

        return assignments
            .Zip(symbols, (clusterIdx, symbol) => new { clusterIdx, symbol })
            .GroupBy(x => x.clusterIdx)
            .OrderBy(x => x.Key)
            .ToDictionary(
                g => $"Cluster {g.Key + 1} ({g.Count()})",
                g => g.Select(x => x.symbol)
                      .Distinct(StringComparer.Ordinal)
                      .OrderBy(x => x)
                      .ToArray(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// This path has the largest caps, 80 instruments and 500 points, and calls
    /// NormalizeAllTimeSeries before RunKMeans.
    /// </summary>
    public static Dictionary<string, string[]> RunKMeansTest(
        MatrixTable table,
        CointegrationRequest request,
        InstrumentConfig[] configs,
        Random? random = null)
    {
        var (symbols, series) = BuildAlignedReturnSeriesWithSymbols(
            table,
            configs,
            maxInstruments: 80,
            maxPoints: 500);

        if (series.Count < 2)
        {
            return new Dictionary<string, string[]>();
        }

        var k = Math.Clamp(request.NumberOfClusters, 2, series.Count);
        var kmeans = new KMeansClustering(series, k, random);
        kmeans.NormalizeAllTimeSeries();

        var (_, assignments) = kmeans.RunKMeans(maxIterations: 100, tolerance: 0.0001);

        return assignments
            .Zip(symbols, (clusterIdx, symbol) => new { clusterIdx, symbol })
            .GroupBy(x => x.clusterIdx)
            .OrderBy(x => x.Key)
            .ToDictionary(
                g => $"Cluster {g.Key + 1} ({g.Count()})",
                g => g.Select(x => x.symbol)
                      .Distinct(StringComparer.Ordinal)
                      .OrderBy(x => x)
                      .ToArray(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Searches configs linearly for each column and falls back to the column key when no
    /// Identifier matches.
    /// </summary>
    private static List<string> BuildSymbols(MatrixTable table, InstrumentConfig[] configs)
    {
        return table.Columns.Keys
            .Select(id => configs.FirstOrDefault(c => c.Identifier == id)?.Symbol ?? id)
            .ToList();
    }

    /// <summary>
    /// Series are aligned by position only: each close-to-close step yields one value, and a step
    /// with a non-positive or non-finite price contributes 0 rather than being dropped. Columns
    /// with fewer than 8 returns, meaning fewer than 9 closes, are skipped. Series can still differ
    /// in length when columns are shorter than maxPoints.
    /// </summary>
    private static (List<string> Symbols, List<List<double>> Series) BuildAlignedReturnSeriesWithSymbols(
        MatrixTable table,
        InstrumentConfig[] configs,
        int maxInstruments,
        int maxPoints)
    {
        // Enforces floors on the caps: at least 2 instruments and at least 32 points.
        maxInstruments = Math.Max(2, maxInstruments);
        maxPoints = Math.Max(32, maxPoints);

        var candidates = new List<(string Symbol, List<double> ReturnSeries, double Volatility)>(table.Columns.Count);

        foreach (var col in table.Columns)
        {
            var closeSeries = col.Value;
            if (closeSeries == null || closeSeries.Count < 2)
            {
                continue;
            }

            var returns = new List<double>(closeSeries.Count - 1);
            for (var i = 1; i < closeSeries.Count; i++)
            {
                var prev = closeSeries[i - 1].Close;
                var curr = closeSeries[i].Close;
                if (prev > 0 && curr > 0 && double.IsFinite(prev) && double.IsFinite(curr))
                {
                    returns.Add(Math.Log(curr / prev));
                }
                else
                {
                    returns.Add(0d);
                }
            }

            if (returns.Count < 8)
            {
                continue;
            }

            var reduced = Downsample(returns, maxPoints);
            // The standard deviation is taken from the downsampled raw returns, before z-scoring,
            // and is kept as the volatility used for selection below.
            var std = MathNet.Numerics.Statistics.Statistics.StandardDeviation(reduced);
            var mean = MathNet.Numerics.Statistics.Statistics.Mean(reduced);

            if (std > 1e-12 && double.IsFinite(std))
            {
                for (var i = 0; i < reduced.Count; i++)
                {
                    reduced[i] = (reduced[i] - mean) / std;
                }
            }
            else
            {
                // A flat or degenerate series becomes all zeros instead of dividing by a near-zero
                // deviation.
                for (var i = 0; i < reduced.Count; i++)
                {
                    reduced[i] = 0d;
                }
            }

            var symbol = configs.FirstOrDefault(x => x.Identifier == col.Key)?.Symbol ?? col.Key;
            candidates.Add((symbol, reduced, std));
        }

        // Under the cap, instruments keep table column order. Over it, the most volatile are kept
        // and then re-sorted by ordinal symbol, so the output order does not depend on the
        // volatility ranking.
        if (candidates.Count <= maxInstruments)
        {
            return (
                candidates.Select(x => x.Symbol).ToList(),
                candidates.Select(x => x.ReturnSeries).ToList()
            );
        }

        var selected = candidates
            .OrderByDescending(x => x.Volatility)
            .Take(maxInstruments)
            .OrderBy(x => x.Symbol, StringComparer.Ordinal)
            .ToList();

        return (
            selected.Select(x => x.Symbol).ToList(),
            selected.Select(x => x.ReturnSeries).ToList()
        );
    }

    /// <summary>
    /// Keeps the first and last values and picks evenly spaced interior points by rounding. With 11
    /// values and maxPoints 6, step = 10 / 5 = 2, giving indices 0, 2, 4, 6, 8 and 10. When no
    /// reduction is needed, the same list instance is returned, so the caller's in-place z-scoring
    /// writes into it.
    /// </summary>
    private static List<double> Downsample(List<double> source, int maxPoints)
    {
        if (source == null || source.Count <= maxPoints || maxPoints < 3)
        {
            return source ?? new List<double>();
        }

        var sampled = new List<double>(maxPoints) { source[0] };
        var step = (source.Count - 1d) / (maxPoints - 1d);

        for (var i = 1; i < maxPoints - 1; i++)
        {
            var idx = (int)Math.Round(i * step);
            // The clamp stops an interior pick from repeating the first or last element.
            idx = Math.Clamp(idx, 1, source.Count - 2);
            sampled.Add(source[idx]);
        }

        sampled.Add(source[^1]);
        return sampled;
    }

    /// <summary>
    /// Every column yields exactly one vector, even one with no usable returns (mean 0, volatility
    /// 0), so vectors stay aligned with the symbols. As an example, a daily mean of 0.001
    /// annualizes to 0.365, and a daily deviation of 0.02 annualizes to 0.02 × √365 ≈ 0.382.
    /// </summary>
    private static List<double[]> BuildFeatureVectors(MatrixTable table, int annualizationFactor = 365)
    {
        var vectors = new List<double[]>();

        var raw = new List<double[]>();
        foreach (var col in table.Columns)
        {
            // The filter drops non-positive and NaN closes. Infinite closes pass here but are
            // skipped by LogReturns.
            var closeSeries = col.Value
                .Select(x => x.Close)
                .Where(p => p > 0)
                .ToList();

            var ret = LogReturns(closeSeries);

            var mean = ret.Any() ? Statistics.Mean(ret) : 0d;
            var std = ret.Any() ? Statistics.StandardDeviation(ret) : 0d;

            var annualizedMean = mean * annualizationFactor;
            var annualizedStd = std * Math.Sqrt(annualizationFactor);

            raw.Add(new[] { annualizedMean, annualizedStd });
        }

        var meanOfMeans = Statistics.Mean(raw.Select(x => x[0]));
        var stdOfMeans = Statistics.StandardDeviation(raw.Select(x => x[0]));
        var meanOfVols = Statistics.Mean(raw.Select(x => x[1]));
        var stdOfVols = Statistics.StandardDeviation(raw.Select(x => x[1]));

        for (var i = 0; i < raw.Count; i++)
        {
            // When the spread across instruments is not positive, including NaN, the z-score is 0,
            // because the comparison fails.
            var z1 = stdOfMeans > 0 ? (raw[i][0] - meanOfMeans) / stdOfMeans : 0d;
            var z2 = stdOfVols > 0 ? (raw[i][1] - meanOfVols) / stdOfVols : 0d;

            vectors.Add(new[] { z1, z2 });
        }

        return vectors;
    }

    /// <summary>
    /// Invalid prices are skipped entirely, so the next return spans the gap: the sequence 100, 0,
    /// 110 gives the single return ln(1.1). This differs from BuildAlignedReturnSeriesWithSymbols,
    /// which inserts 0 for such steps.
    /// </summary>
    private static List<double> LogReturns(IEnumerable<double> data)
    {
        var ret = new List<double>();
        double? prev = null;

        foreach (var p in data)
        {
            if (p <= 0 || !double.IsFinite(p))
                continue;

            if (prev is > 0)
                ret.Add(Math.Log(p / prev.Value));

            prev = p;
        }

        return ret;
    }
}
