/*
 * Screens pairs of instruments for mean-reverting spreads by scoring price columns of a
 * MatrixTable against each other. Test extracts each column's closing prices once, forms every
 * unordered pair, and in parallel computes a cointegration p-value, a least-squares spread,
 * residual distribution statistics, an oscillation measure and PairRanking inputs, which it
 * combines into one score per pair. RunAdvanced repeats the same spread and oscillation arithmetic
 * for one chosen pair and returns the figures as a labelled dictionary, while RunCurveFit returns
 * only the spread. CalculateVolatilityRatio and CalculateHurstExponent are standalone helpers that
 * the pair routines also call.
 */
using System.Collections.Concurrent;
using MathNet.Numerics;
using MathNet.Numerics.Statistics;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

namespace Lanrafen.Analytics.IntegrationEngines;

public static class PValueTest
{
    /// <summary>
    /// Returns at most n(n-1)/2 results for n columns, in no fixed order because they are gathered
    /// from parallel workers. A pair is silently left out when either identifier has no config, the
    /// series fail validation, or any statistic needed for the score is not finite.
    /// </summary>
    public static List<ADFResult> Test(MatrixTable table, IEnumerable<InstrumentConfig> configs)
    {
        var adfs = new ConcurrentBag<ADFResult>();
        var keys = table.Columns.Keys.ToArray();
        // Closing prices are extracted once before the parallel loop, so the workers only read
        // this dictionary and never enumerate the table themselves.
        var priceDict = new Dictionary<string, double[]>();
        foreach (var k in keys)
            priceDict[k] = table.Columns[k].Select(x => x.Close).ToArray();

        // Each unordered pair appears once, with the lower column index as source; for example, 4
        // columns give the 6 pairs (0,1), (0,2), (0,3), (1,2), (1,3) and (2,3).
        var pairs = new List<(int xIdx, int yIdx)>();
        for (int x = 0; x < keys.Length - 1; x++)
            for (int y = x + 1; y < keys.Length; y++)
                pairs.Add((x, y));

        // ToDictionary throws if two configs share an Identifier; the lookup is only read inside
        // the parallel loop.
        var configLookup = configs.ToDictionary(x => x.Identifier);
        // Each return inside this lambda skips only the current pair; accepted results go into the
        // ConcurrentBag, which tolerates concurrent adds.
        Parallel.ForEach(pairs, pair =>
        {
            int xIdx = pair.xIdx;
            int yIdx = pair.yIdx;
            var symSource = keys[xIdx];
            if (!configLookup.TryGetValue(symSource, out var cSource)) return;
            var symTarget = keys[yIdx];
            if (!configLookup.TryGetValue(symTarget, out var cTarget)) return;
            var source = priceDict[symSource];
            var target = priceDict[symTarget];
            if (!IsValidSeriesPair(source, target)) return;
            // Mean-reverting co-integration statistics
            double pValue = ADFTest.GetCointegrationResult(source, target);
            double rSquared = GoodnessOfFit.RSquared(source, target);
            // A non-finite p-value or R² is replaced by its least favourable value (1.0 and 0.0)
            // so the pair is still scored rather than dropped.
            pValue = double.IsFinite(pValue) ? pValue : 1.0;
            rSquared = double.IsFinite(rSquared) ? rSquared : 0.0;
            // Fit.Line(x, y) fits y = alpha + beta·x, so this regresses source on target, and the
            // residuals below are the hedged spread source − (alpha + beta·target).
            var (alpha, beta) = Fit.Line(target, source);
            if (!double.IsFinite(alpha) || !double.IsFinite(beta)) return;
            var residuals = new double[source.Length];
            var ratios = new double[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                residuals[i] = source[i] - (alpha + beta * target[i]);
                // A zero target price yields a ratio of 0 instead of an infinite value, which
                // would otherwise make the pair fail the finiteness check.
                ratios[i] = target[i] != 0.0 ? source[i] / target[i] : 0.0;
            }
            if (!IsFiniteArray(residuals) || !IsFiniteArray(ratios)) return;
            double volatility = CalculateVolatilityRatio(source, target);
            double stdDev = Statistics.StandardDeviation(residuals);
            double skewness = Statistics.Skewness(residuals);
            double kurtosis = Statistics.Kurtosis(residuals);
            if (!AreFinite(volatility, stdDev, skewness, kurtosis)) return;
            double mean = Statistics.Mean(residuals);
            var z = new double[residuals.Length];
            // A zero standard deviation means constant residuals, so every z-score is 0; with no
            // sign changes, the crossing rate and the oscillation then both come out as 0.
            if (stdDev > 0)
            {
                for (int i = 0; i < residuals.Length; i++) 
                    z[i] = (residuals[i] - mean) / stdDev;
            } 
            else
            {
                Array.Fill(z, 0.0);
            }
            int zeroCrossings = 0;
            for (int i = 1; i < z.Length; i++)
            {
                // Math.Sign gives 0 for an exact zero, so a step from 0 to any nonzero value also
                // counts as a crossing; for example, 30 sign changes across 100 points give a
                // crossing rate of 30/99 ≈ 0.303.
                if (Math.Sign(z[i]) != Math.Sign(z[i - 1]))
                {
                    zeroCrossings++;
                }
            }
            double crossingRate = z.Length > 1 ? (double)zeroCrossings / (z.Length - 1) : 0.0;
            double runMean = 0.0;
            double runM2 = 0.0;
            // Welford's single-pass update keeps a running mean and sum of squared deviations of
            // |z|; runM2/(n−1) is then the sample variance of the absolute z-scores.
            for (int i = 0; i < z.Length; i++)
            {
                double x = Math.Abs(z[i]);
                double d = x - runMean;
                runMean += d / (i + 1);
                runM2 += d * (x - runMean);
            }
            double runVariance = z.Length > 1 ? runM2 / (z.Length - 1) : 0.0;
            // Stability falls linearly from 1 to 0 as the variance of |z| goes from 0 to 1; for
            // example, a variance of 0.25 gives 0.75, and with a crossing rate of 0.303 the
            // oscillation is about 0.227.
            double stability = 1.0 - Math.Min(1.0, runVariance / 1.0);
            double oscillation = crossingRate * stability;
            double ssd = PairRanking.CalculateSsd(source, target);
            double crossCorr = PairRanking.MaxCrossCorrelation(source, target, 5);
            double pearsonr = Correlation.Pearson(source, target);
            double hurst = PairRanking.EstimateHurst(residuals);
            double halfLife = PairRanking.EstimateHalfLife(residuals);
            if (!AreFinite(ssd, crossCorr, pearsonr, hurst, halfLife)) return;
            double score = PairRanking.ComputeScore(
                pValue,
                rSquared,
                residuals,
                ratios,
                skewness,
                kurtosis,
                volatility,
                oscillation,
                ssd,
                crossCorr,
                stdDev,
                hurst,
                halfLife);
            if (!double.IsFinite(score)) return;
            adfs.Add(new ADFResult(
                cSource.Identifier,
                cTarget.Identifier,
                cSource.Symbol,
                cTarget.Symbol,
                pValue,
                rSquared,
                score,
                hurst,
                halfLife,
                ssd
            )
            { CoRelationValue = pearsonr });
        });
        // The collection expression copies the bag's contents into a new List.
        return [.. adfs];
    }

    /// <summary>
    /// Uses the same regression as Test, with symA as the source series, and returns its residuals
    /// without any length or finiteness checks.
    /// </summary>
    public static double[] RunCurveFit(MatrixTable table, string symA, string symB)
    {
        var valuesX = table.Columns[symA].Select(x => x.Close).ToArray();
        var valuesY = table.Columns[symB].Select(x => x.Close).ToArray();
        var (intercept, slope) = Fit.Line(valuesY, valuesX);
        var residuals = new double[valuesX.Length];
        for (int i = 0; i < valuesX.Length; i++)
            residuals[i] = valuesX[i] - (intercept + slope * valuesY[i]);
        return residuals;
    }

    /// <summary>
    /// Reuses the p-value, Ssd, Hurst and HalfLife from currentResult when given, so the score can
    /// match the ranked value; the score takes the ADF p-value as Test does, while the Engle
    /// Granger statistic is only reported.
    /// </summary>
    public static Dictionary<string, double> RunAdvanced(string symA, string symB, MatrixTable table, ADFResult? currentResult, out double[] residuals, out double[] ratios)
    {
        var valuesX = table.Columns[symA].Select(x => x.Close).ToArray();
        var valuesY = table.Columns[symB].Select(x => x.Close).ToArray();
        var result = new Dictionary<string, double>();
        var (intercept, slope) = Fit.Line(valuesY, valuesX);
        residuals = new double[valuesX.Length];
        ratios = new double[valuesX.Length];
        for (int i = 0; i < valuesX.Length; i++)
        {
            residuals[i] = valuesX[i] - (intercept + slope * valuesY[i]);
            // Residuals and ratios are built exactly as in Test, so the caller receives through
            // the out parameters the same series that Test scores.
            ratios[i] = valuesY[i] != 0.0 ? valuesX[i] / valuesY[i] : 0.0;
        }
        double pValue = EngleGranger.TestCointegration(valuesX, valuesY);
        double rSquared = GoodnessOfFit.RSquared(valuesX, valuesY);
        // Each metric is stored under a display label; Dictionary.Add throws on a repeated key, so
        // any new metric needs a label that is not already used.
        result.Add("Goodness Fit (R)", MathNet.Numerics.GoodnessOfFit.R(valuesX, valuesY));
        result.Add("Goodness Fit (RSqr)", rSquared);
        result.Add("Intercept", intercept);
        result.Add("Slope", slope);
        result.Add("CoVariance", Statistics.Covariance(valuesX, valuesY));
        // Beta here is whatever FinancialAnalytics.RunAnalysis returns as its first item, taken
        // separately from the Slope fitted above.
        double beta = FinancialAnalytics.RunAnalysis(table, symA, symB).Item1;
        result.Add("Beta", beta);
        result.Add("Engle Granger CI", pValue);
        result.Add("Hurst Component (Residual)", CalculateHurstExponent(residuals));
        result.Add("Hurst Component (Ratio)", CalculateHurstExponent(ratios));
        double volatility = CalculateVolatilityRatio(valuesX, valuesY);
        result.Add("Volatility", volatility);
        double skewness = Statistics.Skewness(residuals);
        double kurtosis = Statistics.Kurtosis(residuals);
        result.Add("Residuals Skewness", skewness);
        result.Add("Residuals Kurtosis", kurtosis);
        double mean = Statistics.Mean(residuals);
        double stdDev = Statistics.StandardDeviation(residuals);
        var z = new double[residuals.Length];
        // The z-score, crossing and stability steps repeat Test's arithmetic, but unlike Test,
        // non-finite values here are not replaced or filtered before they are stored or scored.
        if (stdDev > 0)
        {
            for (int i = 0; i < residuals.Length; i++) z[i] = (residuals[i] - mean) / stdDev;
        }
        else
        {
            Array.Fill(z, 0.0);
        }
        int zeroCrossings = 0;
        for (int i = 1; i < z.Length; i++)
        {
            if (Math.Sign(z[i]) != Math.Sign(z[i - 1]))
            {
                zeroCrossings++;
            }
        }
        double crossingRate = z.Length > 1 ? (double)zeroCrossings / (z.Length - 1) : 0.0;
        double runMean = 0.0;
        double runM2 = 0.0;
        for (int i = 0; i < z.Length; i++)
        {
            double x = Math.Abs(z[i]);
            double d = x - runMean;
            runMean += d / (i + 1);
            runM2 += d * (x - runMean);
        }
        double runVariance = z.Length > 1 ? runM2 / (z.Length - 1) : 0.0;
        double stability = 1.0 - Math.Min(1.0, runVariance / 1.0);
        double oscillation = crossingRate * stability;
        // Values taken from currentResult override the fresh estimates; the cross-correlation,
        // skewness, kurtosis and volatility are always recomputed.
        double ssd = currentResult?.Ssd ?? PairRanking.CalculateSsd(valuesX, valuesY);
        double crossCorr = PairRanking.MaxCrossCorrelation(valuesX, valuesY, 5);
        result.Add("SSD", ssd);
        result.Add("Max Cross Correlation", crossCorr);
        double hurst = currentResult?.Hurst ?? PairRanking.EstimateHurst(residuals);
        double halfLife = currentResult?.HalfLife ?? PairRanking.EstimateHalfLife(residuals);
        result.Add("Hurst", hurst);
        result.Add("HalfLife", halfLife);
        double score = PairRanking.ComputeScore(
            currentResult?.PValue ?? ADFTest.GetCointegrationResult(valuesX, valuesY), rSquared, residuals, ratios, skewness, kurtosis, volatility, oscillation, ssd, crossCorr, stdDev, hurst, halfLife);
        result.Add("Score", score);
        return result;
    }
    
    /// <summary>
    /// Compares the spread of the difference in log returns with the average volatility of the two
    /// legs. For example, sigmaX 0.02, sigmaY 0.01 and sigmaDiff 0.015 give 0.015/0.015 = 1.0;
    /// identical return series give 0. It returns 1.0 when fewer than two prices are given, when
    /// any price is zero or negative, or when both legs have zero volatility, and it throws if the
    /// lengths differ.
    /// </summary>
    public static double CalculateVolatilityRatio(double[] symA, double[] symB)
    {
        if (symA.Length != symB.Length)
            throw new ArgumentException("Asset price arrays must have the same length.");
        int n = symA.Length;
        if (n < 2) return 1.0;
        var retX = new double[n - 1];
        var retY = new double[n - 1];
        for (int i = 1; i < n; i++)
        {
            if (symA[i] <= 0 || symA[i - 1] <= 0 || symB[i] <= 0 || symB[i - 1] <= 0)
                return 1.0;
            retX[i - 1] = Math.Log(symA[i] / symA[i - 1]);
            retY[i - 1] = Math.Log(symB[i] / symB[i - 1]);
        }
        double sigmaX = MathNet.Numerics.Statistics.ArrayStatistics.StandardDeviation(retX);
        double sigmaY = MathNet.Numerics.Statistics.ArrayStatistics.StandardDeviation(retY);
        double[] diff = new double[n - 1];
        for (int i = 0; i < n - 1; i++) diff[i] = retX[i] - retY[i];
        double sigmaDiff = MathNet.Numerics.Statistics.ArrayStatistics.StandardDeviation(diff);
        double sigmaAvg = (sigmaX + sigmaY) / 2.0;
        return sigmaAvg > 0 ? sigmaDiff / sigmaAvg : 1.0;
    }

    /// <summary>
    /// Requires equal lengths, at least three points and finite prices before any regression or
    /// statistic is run on the pair.
    /// </summary>
    private static bool IsValidSeriesPair(double[] source, double[] target)
        => source.Length == target.Length && source.Length >= 3 && IsFiniteArray(source) && IsFiniteArray(target);

    private static bool IsFiniteArray(double[] values)
    {
        for (int i = 0; i < values.Length; i++)
            if (!double.IsFinite(values[i])) return false;
        return true;
    }

    /// <summary>
    /// The params array lets one call check several scalar statistics at once.
    /// </summary>
    private static bool AreFinite(params double[] values)
    {
        for (int i = 0; i < values.Length; i++)
            if (!double.IsFinite(values[i])) return false;
        return true;
    }
    
    /// <summary>
    /// Estimates a Hurst exponent from a variogram. For each lag tau from 2 up to min(500, n/2), it
    /// computes the mean squared difference at that lag, then takes the slope of 0.5·log(msd)
    /// against log(tau). A random walk has msd proportional to tau, which gives a slope of 0.5. The
    /// result is clamped to [0, 1], and 0.5 is returned when there are fewer than 20 points, fewer
    /// than two usable lags, or a non-finite slope.
    /// </summary>
    public static double CalculateHurstExponent(double[] series)
    {
        int n = series.Length;
        if (n < 20) return 0.5;
        int maxScale = Math.Min(500, n / 2);
        var logTau = new List<double>(maxScale);
        var logVar = new List<double>(maxScale);
        for (int tau = 2; tau <= maxScale; tau++)
        {
            int nd = n - tau;
            if (nd <= 1) break;
            double sumSqDiff = 0.0;
            for (int i = 0; i < nd; i++)
            {
                double diff = series[i + tau] - series[i];
                sumSqDiff += diff * diff;
            }
            double msd = sumSqDiff / nd;
            // A lag with zero mean squared difference (a constant series at that spacing) is
            // skipped, because its logarithm would be −infinity.
            if (msd > 0)
            {
                logTau.Add(Math.Log(tau));
                logVar.Add(0.5 * Math.Log(msd));
            }
        }
        if (logTau.Count < 2) return 0.5;
        var x = logTau.ToArray();
        var y = logVar.ToArray();
        // SimpleRegression.Fit returns (intercept, slope), so Item2 is the slope.
        var fit = MathNet.Numerics.LinearRegression.SimpleRegression.Fit(x, y);
        double slope = fit.Item2;
        if (!double.IsFinite(slope)) return 0.5;
        return Math.Max(0.0, Math.Min(1.0, slope));
    }
}
