/*
 * Computes time-series diagnostics from plain arrays: a mean-reversion half-life from a lag-one
 * least-squares slope, and a Ljung–Box autocorrelation test. LjungBox turns its statistic into a
 * p-value through ChiSquareCdf, which maps to the regularized lower incomplete gamma function.
 * That function picks a power series or a continued fraction by comparing x with a + 1, and both
 * scale their result by a prefactor built from LogGamma. Every method is static and keeps no
 * state, and degenerate input yields null or NaN.
 */
using System;

namespace Lanrafen.Analytics.IntegrationEngines;

public static class KalmanDiagnostics
{
    /// <summary>
    /// Regresses each value on its predecessor, using pairs 1..n−1 with separate means for current
    /// and lagged values, to get slope phi, then returns −ln 2 / ln phi, the number of steps for a
    /// deviation to halve. For example, phi = 0.9 gives 0.693 / 0.105 ≈ 6.6. Returns null for fewer
    /// than three points, a constant lagged series, or phi outside the open interval (0, 1).
    /// </summary>
    public static double? EstimateHalfLife(double[] series)
    {
        if (series == null || series.Length < 3)
        {
            return null;
        }

        int n = series.Length;
        double mean = 0d, lagMean = 0d;
        for (int i = 1; i < n; i++)
        {
            mean += series[i];
            lagMean += series[i - 1];
        }

        int m = n - 1;
        mean /= m;
        lagMean /= m;

        double numerator = 0d, denominator = 0d;
        for (int i = 1; i < n; i++)
        {
            double lag = series[i - 1] - lagMean;
            numerator += lag * (series[i] - mean);
            denominator += lag * lag;
        }

        if (denominator <= 0d)
        {
            return null;
        }

        double phi = numerator / denominator;
        if (!double.IsNormal(phi) || phi <= 0d || phi >= 1d)
        {
            return null;
        }

        double lnPhi = Math.Log(phi);
        if (lnPhi >= 0d)
        {
            return null;
        }

        return -Math.Log(2d) / lnPhi;
    }

    /// <summary>
    /// Computes Q = n(n+2) Σ ρ_k²/(n−k) over k = 1..L, and a p-value of 1 − χ²_L CDF(Q). L is
    /// min(lag, n−2), so lag 20 on 10 points tests 8 lags, and the ACF array holds ρ_1..ρ_L. A null
    /// or short series, or a non-positive lag, gives NaN with an empty array. A constant series
    /// gives NaN with an all-zero array of length L.
    /// </summary>
    public static LjungBoxResult LjungBox(double[] series, int lag)
    {
        if (series == null || series.Length < 3 || lag <= 0)
        {
            return new LjungBoxResult(double.NaN, double.NaN, lag, series?.Length ?? 0, Array.Empty<double>());
        }

        int n = series.Length;
        int effectiveLag = Math.Min(lag, n - 2);
        var acfs = new double[effectiveLag];

        double mean = 0d;
        for (int i = 0; i < n; i++)
        {
            mean += series[i];
        }
        mean /= n;

        double denominator = 0d;
        for (int i = 0; i < n; i++)
        {
            double centered = series[i] - mean;
            denominator += centered * centered;
        }

        if (denominator <= 0d)
        {
            return new LjungBoxResult(double.NaN, double.NaN, effectiveLag, n, acfs);
        }

        double q = 0d;
        for (int k = 1; k <= effectiveLag; k++)
        {
            double numerator = 0d;
            for (int i = k; i < n; i++)
            {
                numerator += (series[i] - mean) * (series[i - k] - mean);
            }

            // Every ρ_k divides by the full-series sum of squares, so lags with fewer overlapping
            // pairs are pulled toward zero.
            double rhoK = numerator / denominator;
            acfs[k - 1] = rhoK;
            q += rhoK * rhoK / (n - k);
        }

        double statistic = (double)n * (n + 2) * q;
        // A statistic of 0 makes ChiSquareCdf return 0, so the p-value is 1.
        double pValue = double.IsFinite(statistic) ? 1d - ChiSquareCdf(statistic, effectiveLag) : double.NaN;
        return new LjungBoxResult(statistic, pValue, effectiveLag, n, acfs);
    }

    /// <summary>
    /// The chi-square CDF with k degrees of freedom equals P(k/2, x/2).
    /// </summary>
    private static double ChiSquareCdf(double x, int k)
    {
        if (!double.IsFinite(x) || x <= 0d || k <= 0)
        {
            return 0d;
        }

        double a = 0.5 * k;
        double z = 0.5 * x;
        return GammaLowerRegularized(a, z);
    }

    /// <summary>
    /// For x &lt; a + 1 the series converges quickly. Otherwise the continued fraction gives the
    /// upper part Q, and P = 1 − Q.
    /// </summary>
    private static double GammaLowerRegularized(double a, double x)
    {
        if (x <= 0d)
        {
            return 0d;
        }

        if (x < a + 1d)
        {
            return GammaSeries(a, x);
        }

        return 1d - GammaContinuedFraction(a, x);
    }

    /// <summary>
    /// Sums x^i / (a(a+1)…(a+i)) until a term falls below 1e-12 of the running sum or 200 terms
    /// have been added. It then multiplies by e^(−x)·x^a/Γ(a), formed in log space so it does not
    /// overflow.
    /// </summary>
    private static double GammaSeries(double a, double x)
    {
        const int maxIterations = 200;
        const double epsilon = 1e-12;
        double gammaPrefix = 1d / a;
        double term = gammaPrefix;
        double n = a;

        for (int i = 0; i < maxIterations; i++)
        {
            n += 1d;
            term *= x / n;
            gammaPrefix += term;
            if (Math.Abs(term) < Math.Abs(gammaPrefix) * epsilon)
            {
                break;
            }
        }

        return Math.Exp(-x + a * Math.Log(x) - LogGamma(a)) * gammaPrefix;
    }

    /// <summary>
    /// Evaluates the continued fraction for Q(a, x) with Lentz's method. c and d carry the
    /// convergent ratios, and any magnitude below 1e-30 is replaced by 1e-30 so no division by zero
    /// occurs. It stops when a step changes h by less than 1e-12 relative, or after 200 steps.
    /// </summary>
    private static double GammaContinuedFraction(double a, double x)
    {
        const int maxIterations = 200;
        const double epsilon = 1e-12;
        const double fpMin = 1e-30;
        double b = x + 1d - a;
        double c = 1d / fpMin;
        double d = 1d / b;
        double h = d;

        for (int i = 1; i <= maxIterations; i++)
        {
            double an = -i * (i - a);
            b = 2d * i + 1d - a + x;

            d = b + an * d;
            if (Math.Abs(d) < fpMin)
            {
                d = fpMin;
            }

            c = b + an / c;
            if (Math.Abs(c) < fpMin)
            {
                c = fpMin;
            }

            d = 1d / d;
            double delta = c * d;
            h *= delta;

            if (Math.Abs(delta - 1d) < epsilon)
            {
                break;
            }
        }

        return Math.Exp(-x + a * Math.Log(x) - LogGamma(a)) * h;
    }

    /// <summary>
    /// Returns ln Γ(x). For x &lt; 0.5 it applies the reflection formula Γ(x)Γ(1−x) = π / sin(πx).
    /// Otherwise it evaluates a series over the coefficient table with shift g = 7. In this class
    /// it only receives a = k/2 with k &gt; 0.
    /// </summary>
    private static double LogGamma(double x)
    {
        double[] coefficients =
        {
            0.99999999999980993d,
            676.5203681218851d,
            -1259.1392167224028d,
            771.32342877765313d,
            -176.61502916214059d,
            12.507343278686905d,
            -0.13857109526572012d,
            9.9843695780195716e-6d,
            1.5056327351493116e-7d
        };

        if (x < 0.5)
        {
            return Math.Log(Math.PI) - Math.Log(Math.Sin(Math.PI * x)) - LogGamma(1d - x);
        }

        x -= 1d;
        double a = coefficients[0];
        for (int i = 1; i < coefficients.Length; i++)
        {
            a += coefficients[i] / (x + i);
        }

        double g = 7d;
        double t = x + g + 0.5;
        return 0.5 * Math.Log(2d * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(a);
    }
}
