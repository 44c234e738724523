/*
 * Searches groups of instruments for cointegrated baskets and scores each basket that passes with
 * a simple mean-reversion backtest. Start loads price buckets for the requested period and can
 * hold back the last OffSampleDataDays as a test set. It then builds every PairLength-sized
 * combination of the configured instruments and hands them to RunParallelSearch. ComputeOnePair
 * estimates weights for each group on the training table and keeps the group only if its first
 * max-eigen statistic beats the 99% critical value. It then scores the spread from
 * JohansenHelper.GetPrice by crossings, PnL and SNR, and replays the same weights on the held-back
 * table. Passing rows are sorted by test statistic and serialized into the job result, with
 * progress moving from 5 to 90.
 */
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Interfaces;
using MathNet.Numerics.Statistics;
using System.Collections.Concurrent;
using System.Text.Json;
using Bucket = Lanrafen.Model.App.Bucket;

namespace Lanrafen.Analytics.SpreadLab;

public sealed class JohansonSearchJob : JobHandler
{
	/// <summary>
	/// Job input deserialized from the config's JSON parameters. Start overwrites three flags of
	/// JohansonParameter before any estimation, so values sent for them have no effect.
	/// </summary>
	private record JohansonSearchJobParams(
		InstrumentConfig[] Configs,
		int BucketSize,
		double OffsetMultiplier,
		int PairLength,
		int OffSampleDataDays,
		JohansonParameter JohansonParameter,
		DateTime Start,
		DateTime End);

	/// <summary>
	/// One passing group. Symbols are sorted. HalfLife, EigenValue and TestStat are rounded to 3
	/// places, while Crit99 is not. The off-sample fields stay 0 when no test set exists.
	/// </summary>
	private record JohansonSearchRow(
		string Name,
		string[] Identifiers,
		string[] Symbols,
		double HalfLife,
		double EigenValue,
		double TestStat,
		double Crit99,
		int Crossings,
		double Pnl,
		double Snr,
		double OffSampleCrossing,
		double OffSamplePnl);

	private record JohansonSearchJobResult(
		List<JohansonSearchRow> Rows,
		string Comment);

	/// <summary>
	/// Replaces positive infinity, and its negative replaces negative infinity, in SanitizeFinite
	/// so reported scores stay finite numbers.
	/// </summary>
	private const double LargeFinitePenalty = 1_000_000_000d;

	public JohansonSearchJob(JobConfig config, IHistoryService history) : base(config, history) { }

	protected override async Task Start(CancellationToken token)
	{
		var p = JsonSerializer.Deserialize<JohansonSearchJobParams>(this.Config.Parameters)!;
		this.Config.Progress = 5;

		// Estimation here always uses log prices, with the fast fraction and KF options off,
		// whatever the caller sent.
		p.JohansonParameter.UseLogPrices = true;
		p.JohansonParameter.UseFastFraction = false;
		p.JohansonParameter.UseKF = false;

		var buckets = await this.History.GetPriceBucketsAsync(p.Start, p.End, p.BucketSize, p.Configs);
		this.Config.Progress = 20;

		MatrixTable? offTable = null;
		MatrixTable matTable;

		// The split point is End minus OffSampleDataDays. Buckets at or before it train the
		// weights, and strictly later ones form the held-back table.
		if (p.OffSampleDataDays > 0)
		{
			var lastDate = p.End.AddDays(-p.OffSampleDataDays);
			var netTrain = buckets.Where(x => x.DateTime <= lastDate).ToArray();
			var netTest = buckets.Where(x => x.DateTime > lastDate).ToArray();
			matTable = new MatrixTable(netTrain);
			offTable = new MatrixTable(netTest);
		}
		else
		{
			matTable = new MatrixTable(buckets);
		}

		token.ThrowIfCancellationRequested();

        // The group count grows combinatorially: for example, 20 instruments taken 3 at a time
        // give 1140 groups.
        var groups = GetCombinations(p.Configs, p.PairLength).ToList();
        // The CPU-bound search runs off the caller's thread, and cancellation reaches it through
        // the ParallelOptions token.
        var result = await Task.Run(() => RunParallelSearch(groups, matTable, offTable, p, token), token);

        this.Config.Progress = 90;
        this.Config.Result = SpreadLabJson.Serialize(result);
    }

    private JohansonSearchJobResult RunParallelSearch(
        List<IEnumerable<InstrumentConfig>> groups,
        MatrixTable matTable,
        MatrixTable? offTable,
        JohansonSearchJobParams p,
        CancellationToken token)
    {
        var rows = new ConcurrentBag<JohansonSearchRow>();
        int processedCount = 0;
        int totalCount = Math.Max(1, groups.Count);

        // Uses half the logical processors, but at least one. Once the token is cancelled,
        // Parallel.ForEach stops starting groups and throws OperationCanceledException.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2),
            CancellationToken = token
        };

        Parallel.ForEach(groups, options, group =>
        {
            var row = ComputeOnePair(group, matTable, offTable, p);
            if (row is not null)
            {
                rows.Add(row);
            }

            // The interlocked counter stays exact across threads. Progress maps finished groups
            // linearly onto 20..90: for example, 50 of 200 done gives 20 + 17 = 37.
            var done = Interlocked.Increment(ref processedCount);
            this.Config.Progress = 20 + (int)(done * 70.0 / totalCount);
        });

        // The bag has no meaningful order, so rows are ranked with the strongest statistic first.
        var sorted = rows.OrderByDescending(x => x.TestStat).ToList();

        return new JohansonSearchJobResult(sorted, $"Total Combo {groups.Count} Total Pass {sorted.Count}");
    }

    /// <summary>
    /// Evaluates one group on the training table. It returns null on no usable series, a short
    /// series, no weights, non-finite diagnostics, a statistic not above the 99% value, or
    /// non-finite scores.
    /// </summary>
    private static JohansonSearchRow? ComputeOnePair(
        IEnumerable<InstrumentConfig> group,
        MatrixTable matTable,
        MatrixTable? offTable,
        JohansonSearchJobParams p)
    {
        var combos = new Dictionary<string, List<Bucket>>();
        var names = new List<string>();

        foreach (var cfg in group)
        {
            // An instrument with no column is dropped and the rest of the group is still tested. A
            // single series under 10 buckets discards the whole group.
            if (!matTable.Columns.TryGetValue(cfg.Identifier, out var series)) continue;
            if (series.Count < 10)
            {
                combos.Clear();
                break;
            }

            combos.Add(cfg.Identifier, series);
            names.Add(cfg.Symbol);
        }

        if (combos.Count == 0) return null;

        var name = string.Join(", ", names.OrderBy(x => x));
        // Rebuilds a table from only the kept buckets, so diagnostics and the spread see just this
        // group.
        var groupTable = new MatrixTable([.. combos.Values.SelectMany(x => x)]);
        var regime = JohansenHelper.EstimateRegime(p.JohansonParameter, groupTable);
        if (regime is null || regime.Weights.Length == 0) return null;

        var diagnostics = JohansenHelper.GetDiagnostics(p.JohansonParameter, groupTable);

        // Index 0 of each diagnostic array is read. Critical-value columns 0, 1 and 2 are used as
        // the 90%, 95% and 99% levels, and any missing array falls back to 0.
        double testStat = diagnostics?.MaxEigenStats?.Length > 0 ? diagnostics.MaxEigenStats[0] : 0.0;
        double cr99 = diagnostics?.MaxEigenCriticalValues != null && diagnostics.MaxEigenCriticalValues.GetLength(0) > 0
            ? diagnostics.MaxEigenCriticalValues[0, 2]
            : 0.0;

        double eigenValue = diagnostics?.EigenValues?.Length > 0 ? diagnostics.EigenValues[0] : 0.0;
        double cr90 = diagnostics?.MaxEigenCriticalValues != null && diagnostics.MaxEigenCriticalValues.GetLength(0) > 0
            ? diagnostics.MaxEigenCriticalValues[0, 0]
            : 0.0;
        double cr95 = diagnostics?.MaxEigenCriticalValues != null && diagnostics.MaxEigenCriticalValues.GetLength(0) > 0
            ? diagnostics.MaxEigenCriticalValues[0, 1]
            : 0.0;

        if (!AreFinite(testStat, cr99, eigenValue, cr90, cr95, regime.HalfLife))
            return null;

        var johansResult = new JohansonResult(name)
        {
            Name = name,
            EigenVector = regime.Weights,
            EigenValue = eigenValue,
            HalfLife = regime.HalfLife,
            TestStat = testStat,
            CriticalValue90 = cr90,
            CriticalValue95 = cr95,
            CriticalValue99 = cr99
        };

        // The comparison is strict, so a statistic exactly equal to the 99% value is rejected.
        if (!(johansResult.TestStat > johansResult.CriticalValue99)) return null;
		// A single non-finite spread value rejects the group.
		var priceData = JohansenHelper.GetPrice(groupTable, johansResult).Values.ToArray();
        if (!IsFiniteArray(priceData)) return null;
		var crossing = GetCrossings(johansResult.HalfLife, priceData);
        var pnl = CalculatePnL(johansResult.HalfLife, priceData, p.OffsetMultiplier);
        var snr = CalculateSNR(priceData);
        if (!AreFinite(crossing, pnl, snr)) return null;

        double offPnl = 0.0;
        double offCross = 0.0;
        // Held-back scores reuse the training weights and the training table's column keys.
        if (offTable is not null)
        {
            (offCross, offPnl) = CalculateOffSample(groupTable.Columns.Keys.ToArray(), offTable, johansResult, p.OffsetMultiplier);
        }
        if (!AreFinite(offCross, offPnl)) return null;

        // Identifiers lists the group as configured, including any instrument skipped above.
        // Symbols holds only the kept ones.
        return new JohansonSearchRow(
            name,
            group.Select(x => x.Identifier).ToArray(),
            names.OrderBy(x => x).ToArray(),
            Math.Round(johansResult.HalfLife, 3),
            Math.Round(eigenValue, 3),
            Math.Round(testStat, 3),
            cr99,
            crossing,
            pnl,
            snr,
            offCross,
            offPnl);
    }

    /// <summary>
    /// Replays trained weights on the held-back table using the same 10-bucket rule. It returns (0,
    /// 0) when nothing usable remains or the spread is not finite, so a short test period never
    /// rejects a group.
    /// </summary>
    private static (double Crossings, double PnL) CalculateOffSample(
        string[] keys,
        MatrixTable offTable,
        JohansonResult johansonResult,
        double offsetMultiplier)
    {
        var combos = new Dictionary<string, List<Bucket>>();

        foreach (var key in keys)
        {
            if (!offTable.Columns.TryGetValue(key, out var series)) continue;

            if (series.Count < 10)
            {
                combos.Clear();
                break;
            }

            combos.Add(key, series);
        }

        if (combos.Count == 0) return (0, 0);

		var data = new MatrixTable([.. combos.Values.SelectMany(x => x)]);
		var priceData = JohansenHelper.GetPrice(data, johansonResult).Values.ToArray();
        if (!IsFiniteArray(priceData)) return (0, 0);

		var crossings = GetCrossings(johansonResult.HalfLife, priceData);
        var pnl = CalculatePnL(johansonResult.HalfLife, priceData, offsetMultiplier);
        return (SanitizeFinite(crossings), SanitizeFinite(pnl));
    }

    /// <summary>
    /// Counts how often the spread switches sides of its average. The average covers every price
    /// seen so far, not a sliding window. Counting starts once at least halfLife prices are in: for
    /// example, halfLife 2.4 starts at the third price. The first price that differs from the
    /// average always counts, because direction starts at 0.
    /// </summary>
    private static int GetCrossings(double halfLife, double[] priceData)
    {
        if (!double.IsFinite(halfLife) || halfLife <= 0 || !IsFiniteArray(priceData)) return 0;

        int crossings = 0;
        int direction = 0;
        var window = new List<double>();

        foreach (var price in priceData)
        {
            window.Add(price);
            if (window.Count < halfLife) continue;

            var avg = window.Average();
            if (avg < price && direction <= 0)
            {
                direction = 1;
                crossings++;
            }
            else if (avg > price && direction >= 0)
            {
                direction = -1;
                crossings++;
            }
        }

        return crossings;
    }

    /// <summary>
    /// Backtests a one-position rule on the absolute spread over a rolling window of (int)halfLife
    /// prices, with at least one price. A price beyond offsetMultiplier standard deviations above
    /// the mean opens a short or closes a long, and one as far below opens a long or closes a
    /// short. Each entry is sized to 10,000 notional, and a position still open at the end adds
    /// nothing.
    /// </summary>
    private static double CalculatePnL(double halfLife, double[] priceData, double offsetMultiplier)
    {
        if (!double.IsFinite(halfLife) || halfLife <= 0 || !IsFiniteArray(priceData)) return 0;

        double pnl = 0;
        double buyPrice = 0;
        double sellPrice = 0;
        double buyQuantity = 0;
        double sellQuantity = 0;
        var side = Side.Undefined;
        var window = Math.Max(1, (int)halfLife);
        var queue = new Queue<double>(window + 1);
        double sum = 0;
        double sumSq = 0;

        foreach (var price in priceData)
        {
            var absPrice = Math.Abs(price);
            // Zero prices are skipped and never enter the window.
            if (!double.IsFinite(absPrice) || absPrice <= 0) continue;

            var quantity = 10_000 / absPrice;
            queue.Enqueue(absPrice);
            sum += absPrice;
            sumSq += absPrice * absPrice;

            if (queue.Count > window)
            {
                double dq = queue.Dequeue();
                sum -= dq;
                sumSq -= dq * dq;
            }

            if (queue.Count < window) continue;

            int n = queue.Count;
            double mean = sum / n;
            // Rounding in the running sums can push variance slightly negative, hence the clamp.
            // For example, a window of 3 holding 10, 10 and 13 gives mean 11, sumSq/n 123,
            // variance 2 and stdDev about 1.41.
            double variance = Math.Max(0, (sumSq / n) - (mean * mean));
            double stdDev = Math.Sqrt(variance);
            double boundary = offsetMultiplier * stdDev;

            if (mean < absPrice)
            {
                if (absPrice - mean > boundary)
                {
                    if (side == Side.Undefined)
                    {
                        sellPrice = absPrice;
                        side = Side.Sell;
                        sellQuantity = quantity;
                    }
                    else if (side == Side.Buy)
                    {
                        side = Side.Undefined;
                        pnl += (absPrice - buyPrice) * buyQuantity;
                    }
                }
            }
            else if (mean > absPrice)
            {
                if (mean - absPrice > boundary)
                {
                    if (side == Side.Undefined)
                    {
                        buyPrice = absPrice;
                        side = Side.Buy;
                        buyQuantity = quantity;
                    }
                    else if (side == Side.Sell)
                    {
                        side = Side.Undefined;
                        // For example, a short entered at 13 has quantity 10,000/13 ≈ 769.2, so
                        // closing it at 9 adds about 3,077.
                        pnl += (sellPrice - absPrice) * sellQuantity;
                    }
                }
            }
        }

        return SanitizeFinite(Math.Round(pnl));
    }

    /// <summary>
    /// Returns 10,000 × log10(mean of squares / sample variance), rounded to 7 places. For example,
    /// 1, 2, 3 gives mean of squares 14/3 and variance 1, so about 6690.1. A constant or empty
    /// series returns 0.
    /// </summary>
    private static double CalculateSNR(double[] priceData)
    {
        if (!IsFiniteArray(priceData) || priceData.Length == 0) return 0;

        double mean = priceData.Mean();
        double stdDev = priceData.StandardDeviation();
        if (!AreFinite(mean, stdDev) || stdDev <= 0) return 0;

        double signal = priceData.Select(val => Math.Pow(val, 2)).Sum() / priceData.Length;
        double noise = Math.Pow(stdDev, 2);
        if (!AreFinite(signal, noise) || signal <= 0 || noise <= 0) return 0;

        return SanitizeFinite(Math.Round(10_000 * Math.Log10(signal / noise), 7));
    }

    private static bool IsFiniteArray(double[] values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            if (!double.IsFinite(values[i])) return false;
        }

        return true;
    }

    private static bool AreFinite(params double[] values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            if (!double.IsFinite(values[i])) return false;
        }

        return true;
    }

    private static double SanitizeFinite(double value)
    {
        if (double.IsNaN(value)) return 0;
        if (double.IsPositiveInfinity(value)) return LargeFinitePenalty;
        if (double.IsNegativeInfinity(value)) return -LargeFinitePenalty;
        return value;
    }

    /// <summary>
    /// Yields combinations in input order, pairing each item only with items after it. For example,
    /// A, B, C with count 2 gives (A,B), (A,C), (B,C). A count below 1 or above the item count
    /// yields nothing.
    /// </summary>
    private static IEnumerable<IEnumerable<T>> GetCombinations<T>(IEnumerable<T> items, int count)
    {
        int i = 0;
        foreach (var item in items)
        {
            if (count == 1)
            {
                yield return new[] { item };
                continue;
            }

            foreach (var result in GetCombinations(items.Skip(i + 1), count - 1))
                yield return new[] { item }.Concat(result);

            i++;
        }
    }
}
