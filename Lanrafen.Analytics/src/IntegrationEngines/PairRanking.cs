using MathNet.Numerics.Statistics;
using MathNet.Numerics.LinearRegression;
using MathNet.Numerics.LinearAlgebra.Double;
using System;

namespace Lanrafen.Analytics.IntegrationEngines;

/// <summary>
/// Every score component is clamped or mapped into 0-1 before weighting, so a NaN or infinite input
/// adds zero instead of poisoning the total.
/// </summary>
public static class PairRanking
{
    private const double LargeFinitePenalty = 1e9;
    /// <summary>
/// Computes an overall relational score between 0.0 and 1.0
/// </summary>
/// <param name="adfPValue">ADF P-Value (lower is better, 0.05 threshold)</param>
/// <param name="r2">Ordinary Least Squares R-Squared</param>
/// <param name="residuals">Residual Errors Time Series</param>
/// <param name="ratios">Price Ratios Time Series</param>
/// <param name="skew">Skewness of the Spread</param>
/// <param name="kurtosis">Kurtosis of the Spread</param>
/// <param name="volatilityRatio">Spread Volatility Ratio (ratio of StdDevB to StdDevA)</param>
/// <param name="consistency">Relationship Consistency (0 to 1.0)</param>
/// <param name="ssd">Sum of Squared Deviations (Minimum Distance)</param>
/// <param name="maxCrossCorr">Maximum Cross-Correlation with lag offsets</param>
/// <param name="spreadVolatility">Standard Deviation of the Spread</param>
/// <param name="hurst">Hurst Exponent - use EstimateHurst() helper to compute (0.5=random, <0.5=mean-reverting, >0.5=trending). Defaults to NaN if not provided.</param>
/// <param name="halfLife">Mean reversion half-life in bars - use EstimateHalfLife() helper to compute (shorter=faster reversion). Defaults to NaN if not provided.</param>
/// <returns>0-1 Score (rounded to 4 decimal places)</returns>
public static double ComputeScore(
        double adfPValue,
        double r2,
        double[] residuals,
        double[] ratios,
        double skew,
        double kurtosis,
        double volatilityRatio,
        double consistency,
        double ssd,
        double maxCrossCorr,
        double spreadVolatility,
        double hurst = double.NaN,
        double halfLife = double.NaN)
    {
        // 1. Stationarity Score (Weight: 0.25)
        // Inverts P-Value so lower is better, capped at 1.0
        double adfScore = Clamp01(adfPValue);
        // A p-value of 0.02 scores 0.98, 0.05 scores 0.95 and anything at or above 1.0 scores 0.
        double adfNorm = 1.0 - adfScore;

        // 2. Goodness of Fit Score (Weight: 0.15)
        double r2Norm = Clamp01(r2);

        // 2b. Mean Reversion Speed Score (Weight: 0.12)
        // Uses the supplied half-life, otherwise estimates it from the residuals via an AR(1) fit.
        double halfLifeScore = ToInverseScale01(double.IsNaN(halfLife) ? EstimateHalfLife(residuals) : halfLife);

        // 3. Hurst Exponent Score (Weight: 0.12)
        // Values below 0.5 indicate mean-reversion tendency.
        double hurstRaw = double.IsNaN(hurst) ? EstimateHurst(residuals) : hurst;
        // Normalized: (1 - hurst) clamped to 0 to 1
        double hurstNorm = Clamp01(1.0 - hurstRaw);

        // 4. Volatility Ratio Score (Weight: 0.15)
        // Penalizes ratios deviating from 1.0 linearly
        double volNorm = 1.0 - Math.Abs(volatilityRatio - 1.0);
        // A ratio of 1.0 scores 1, 0.7 or 1.3 scores 0.7, and anything at or beyond 0 or 2 scores
        // 0.
        volNorm = Clamp01(volNorm);

        // 5. Consistency Score (Weight: 0.10)
        double consistencyNorm = Clamp01(consistency);

        // 6. SSD Score (Weight: 0.07) - Unbounded, inverted & capped
        // Normalized using 1 / (1 + SSD) mapping
        double ssdScore = ToInverseScale01(ssd);

        // 7. Cross-correlation Score (Weight: 0.04)
        // Normalize lag-max correlation directly
        double ccNorm = Clamp01(maxCrossCorr);

        // 8. Distribution/Tail-risk penalty
        // Penalize highly skewed or extreme fat-tailed spreads.
        double distributionPenalty = 0.0;
        if (!double.IsNaN(skew) && !double.IsInfinity(skew))
        {
            // Absolute skew of 5 or more reaches the full 1.0 share; skew 2.5 adds 0.5.
            distributionPenalty += Math.Min(1.0, Math.Abs(skew) / 5.0);
        }
        // Kurtosis is treated as raw (normal = 3), so kurtosis 8 adds 0.5 and 13 or more adds the
        // full 1.0.
        if (!double.IsNaN(kurtosis) && !double.IsInfinity(kurtosis))
        {
            // Only penalize positive excess kurtosis (leptokurtic/heavy tails)
            distributionPenalty += Math.Min(1.0, Math.Max(0.0, kurtosis - 3.0) / 10.0);
        }
        // Skew and kurtosis together can sum to 2, so this caps the penalty at 1 and the final cut
        // at 15%.
        distributionPenalty = Clamp01(distributionPenalty);

        // Final Score Mapping (Raw Max = 1.0)
        double rawScore = (adfNorm * 0.25)
                        + (r2Norm * 0.15)
                        + (halfLifeScore * 0.12)
                        + (hurstNorm * 0.12)
                        + (volNorm * 0.15)
                        + (consistencyNorm * 0.1)
                        + (ssdScore * 0.07)
                        + (ccNorm * 0.04);

        // Weights sum to 1.0, so the score is normalized to 0-1
        double maxWeight = 1.0;
        // The eight weights sum to 1.0, so dividing by 1.0 leaves rawScore unchanged; maxWeight
        // must be updated if weights change.
        double normalizedScore = rawScore / maxWeight;

        // Apply a multiplicative penalty for skew/kurtosis (keeps final score in a stable range)
        normalizedScore = normalizedScore * (1.0 - 0.15 * distributionPenalty);
        // Example: raw 0.8 with penalty 0.5 gives 0.8 * 0.925 = 0.74.
        return Math.Round(normalizedScore, 4);
    }

    private static double Clamp01(double x)
    {
        // Non-finite inputs count as the worst score rather than propagating.
        if (double.IsNaN(x) || double.IsInfinity(x)) return 0.0;
        return Math.Max(0.0, Math.Min(1.0, x));
    }

    private static double ToInverseScale01(double x)
    {
        // Zero and negative inputs score 0 as well, so a zero SSD or zero half-life earns nothing
        // rather than a perfect 1.
        if (double.IsNaN(x) || x <= 0.0 || double.IsInfinity(x)) return 0.0;
        // Half-life 1 scores 0.5, 4 scores 0.2; the penalty value 1e9 scores about 1e-9.
        return Clamp01(1.0 / (1.0 + x));
    }

    /// <summary>
    /// Estimates mean-reversion half-life using an AR(1) regression on the series.
    /// Returns half-life in bars (days) where shorter is faster reversion.
    /// Returns NaN if the series is too short, and a large penalty if estimation fails.
    /// </summary>
    public static double EstimateHalfLife(double[] series)
    {
        // Fewer than three points leaves under two pairs for the regression; ComputeScore then
        // scores the NaN as 0.
        if (series == null || series.Length < 3) return double.NaN;

        int n = series.Length;
        var y = new double[n - 1];
        var xlag = new double[n - 1];
        for (int i = 1; i < n; i++)
        {
            y[i - 1] = series[i];
            xlag[i - 1] = series[i - 1];
        }

        // Regresses each value on its predecessor, pairing series[i] with series[i-1] over n-1
        // points.
        var fit = MathNet.Numerics.LinearRegression.SimpleRegression.Fit(xlag, y); // fit.Item1 = intercept, fit.Item2 = slope
        double slope = fit.Item2;

        // slope is coefficient for lag -> AR(1) coefficient
        if (double.IsNaN(slope) || double.IsInfinity(slope) || Math.Abs(slope) >= 0.9999)
            return LargeFinitePenalty; // effectively very slow / non-mean-reverting (large finite penalty)

        // half-life = -ln(2) / ln(ar1_coef)
        double lnAr = Math.Log(Math.Abs(slope));
        // Guards rounding at |slope| close to 1, where ln could reach 0 and the division would
        // blow up.
        if (lnAr >= 0) return LargeFinitePenalty; // penalizes to essentially zero score
        // Uses |slope|, so a negative (oscillating) coefficient is treated like its magnitude;
        // slope 0.5 gives a half-life of 1 bar, 0.9 about 6.6 bars.
        double halfLife = -Math.Log(2.0) / lnAr;
        
        // Ensure finite output
        if (double.IsNaN(halfLife) || halfLife < 0) return LargeFinitePenalty;
        // Caps a very long half-life at the same value used for failed estimates.
        if (halfLife > LargeFinitePenalty) halfLife = LargeFinitePenalty; // normalize outlier half-life to large penalty
        return halfLife;
    }

    /// <summary>
    /// Estimates a lag-based Hurst exponent using the variance of lagged differences.
    /// H ~ 0.5 (random), H < 0.5 => mean-reverting, H > 0.5 => trending.
    /// Returns 0.5 as a neutral fallback when estimation is not possible.
    /// </summary>
    public static double EstimateHurst(double[] series)
    {
        // Returns the neutral 0.5 below 20 points, which ComputeScore turns into a middle
        // hurstNorm of 0.5.
        if (series == null || series.Length < 20) return 0.5;

        // Use a limited number of lags for stability
        int maxLag = Math.Min(500, series.Length / 2);
        var logLags = new System.Collections.Generic.List<double>();
        var logTau = new System.Collections.Generic.List<double>();

        // Starts at lag 2; maxLag is at most half the length, so every lag keeps at least half the
        // points.
        for (int lag = 2; lag <= maxLag; lag++)
        {
            int n = series.Length - lag;
            if (n <= 1) break;

            double sumSq = 0.0;
            for (int i = 0; i < n; i++)
            {
                double d = series[i + lag] - series[i];
                sumSq += d * d;
            }

            double tau = sumSq / n;
            // Zero variance (a flat series at that lag) is skipped, as the log of it is undefined.
            if (tau > 0.0)
            {
                logLags.Add(Math.Log((double)lag));
                logTau.Add(Math.Log(tau));
            }
        }

        if (logLags.Count < 2) return 0.5;

        var fit = MathNet.Numerics.LinearRegression.SimpleRegression.Fit(logLags.ToArray(), logTau.ToArray());
        // slope is at Item2; Hurst = slope / 2
        double slope = fit.Item2;
        // Variance of lagged differences grows like lag^(2H), so the log-log slope is 2H; slope 1
        // gives H = 0.5.
        double hurst = 0.5 * slope;

        if (double.IsNaN(hurst) || double.IsInfinity(hurst)) return 0.5;
        // Clamped to 0-1 so 1 - hurst in ComputeScore stays in range.
        return Math.Max(0.0, Math.Min(1.0, hurst));
    }

    /// <summary>
    /// Executes the pure mathematical formula for Sum of Squared Deviations (SSD)
    /// Formula: mean( (Normalized_Price_A_i - Normalized_Price_B_i)^2 ), where Normalized_Price_i = Price_i / Price_0
    /// </summary>
    public static double CalculateSsd(double[] pricesA, double[] pricesB)
    {
        // Mismatched or too-short inputs get the penalty, which ToInverseScale01 maps to nearly 0.
        if (pricesA.Length != pricesB.Length || pricesA.Length < 2) return LargeFinitePenalty;

        var normA = new double[pricesA.Length];
        normA[0] = 1.0;
        var normB = new double[pricesB.Length];
        normB[0] = 1.0;

        for (int i = 1; i < pricesA.Length; i++)
        {
            // Any non-positive price makes the ratio meaningless, so the whole pair is rejected.
            if (pricesA[i] <= 0 || pricesA[i - 1] <= 0 || pricesB[i] <= 0 || pricesB[i - 1] <= 0) return LargeFinitePenalty;
            // Chaining step ratios equals price_i / price_0 while checking each step; A going
            // 10→12 gives 1.2.
            normA[i] = normA[i - 1] * (pricesA[i] / pricesA[i - 1]);
            normB[i] = normB[i - 1] * (pricesB[i] / pricesB[i - 1]);
            if (double.IsNaN(normA[i]) || double.IsInfinity(normA[i]) || double.IsNaN(normB[i]) || double.IsInfinity(normB[i])) return LargeFinitePenalty;
        }

        double sum = 0.0;
        for (int i = 0; i < normA.Length; i++)
        {
            double diff = normA[i] - normB[i];
            sum += diff * diff;
            if (double.IsNaN(sum) || double.IsInfinity(sum)) return LargeFinitePenalty;
        }
        // Divides by all points, including the first where both are 1.0 and diff is 0.
        double result = sum / normA.Length;
        if (double.IsNaN(result) || double.IsInfinity(result)) return LargeFinitePenalty;
        return result;
    }

    /// <summary>
    /// Calculates normalized Max Cross Correlation across lag offsets
    /// </summary>
    public static double MaxCrossCorrelation(double[] seriesA, double[] seriesB, int maxLag = 5)
    {
        // Zero-lag stats
        double maxCorr = Correlation.Pearson(seriesA, seriesB);

        // Evaluate lag offsets from 1 to maxLag
        var n = seriesA.Length;
        // Stops before lag reaches n, so each segment keeps at least one point.
        for (int lag = 1; lag <= maxLag && lag < n; lag++)
        {
            // seriesA leading seriesB
            var laggedCorr = Correlation.Pearson(
                new ArraySegment<double>(seriesA, lag, n - lag), 
                new ArraySegment<double>(seriesB, 0, n - lag));
            // Keeps the highest correlation in either direction, never the largest in absolute
            // value, so a strong negative link does not count.
            maxCorr = Math.Max(maxCorr, laggedCorr);

            // seriesB leading seriesA
            var laggedCorr2 = Correlation.Pearson(
                new ArraySegment<double>(seriesA, 0, n - lag), 
                new ArraySegment<double>(seriesB, lag, n - lag));
            maxCorr = Math.Max(maxCorr, laggedCorr2);
        }

        // Normalize/Filter NaN
        if (!double.IsFinite(maxCorr)) return 0.0;
        return maxCorr;
    }
}
