/*
 * Fits a discrete Ornstein–Uhlenbeck model to a spread series by regressing each step-ahead change
 * on the current level. The fitted slope b gives the per-step persistence 1 + b, from which the
 * mean-reversion speed, the long-run mean, the half-life, the noise level and a t-statistic are
 * derived. SpreadOuFitOptions sets the lag and the thresholds that decide IsMeanReverting. The
 * fitted model then projects the expected spread over a horizon.
 */
namespace Lanrafen.Analytics.IntegrationEngines;

public sealed class SpreadOuModel
{
    public double Mu { get; }
    public double Kappa { get; }
    public double SigmaDelta { get; }
    public double SigmaStationary { get; }
    public double HalfLife { get; }
    public double R2 { get; }
    public double TBeta { get; }
    public int RegressionStep { get; }
    public DateTime EstimatedAt { get; }
    public bool IsMeanReverting { get; }

    private SpreadOuModel(
        double mu,
        double kappa,
        double sigmaDelta,
        double sigmaStationary,
        double halfLife,
        double r2,
        double tBeta,
        int regressionStep,
        DateTime estimatedAt,
        bool isMeanReverting)
    {
        Mu = mu;
        Kappa = kappa;
        SigmaDelta = sigmaDelta;
        SigmaStationary = sigmaStationary;
        HalfLife = halfLife;
        R2 = r2;
        TBeta = tBeta;
        RegressionStep = regressionStep;
        EstimatedAt = estimatedAt;
        IsMeanReverting = isMeanReverting;
    }

    /// <summary>
    /// For example, with dt 1, step 1, b −0.1 and alpha 0.5, persistence is 0.9, kappa = −ln 0.9 ≈
    /// 0.105, the half-life is about 6.58 and mu = 0.5/0.1 = 5. Short or constant series and
    /// non-positive persistence return the all-NaN invalid model.
    /// </summary>
    public static SpreadOuModel Fit(
        double[] spreadSeries,
        double dt,
        SpreadOuFitOptions options,
        DateTime estimatedAt)
    {
        if (spreadSeries == null || spreadSeries.Length < 3) return Invalid(estimatedAt);
        // A null or too-short series returns an invalid model before dt is checked, so only a
        // usable series with dt ≤ 0 throws.
        if (dt <= 0) throw new ArgumentOutOfRangeException(nameof(dt), "dt must be > 0.");
        // A RegressionStep below 1 is treated as 1, and the model records the step actually used.
        int step = Math.Max(1, options.RegressionStep);
        if (spreadSeries.Length <= step + 1) return Invalid(estimatedAt);
        int m = spreadSeries.Length - step;
        var x = new double[m];
        var r = new double[m];

        // Pairs each level x[t−step] with its change over step observations, giving m = length −
        // step samples.
        for (int t = step; t < spreadSeries.Length; t++)
        {
            x[t - step] = spreadSeries[t - step];
            r[t - step] = spreadSeries[t] - spreadSeries[t - step];
        }

        double meanX = x.Average();
        double meanR = r.Average();
        double sxx = 0.0, sxr = 0.0;

        for (int i = 0; i < m; i++)
        {
            double dxI = x[i] - meanX;
            double drI = r[i] - meanR;
            sxx += dxI * dxI;
            sxr += dxI * drI;
        }

        // Zero variance in the levels means the slope cannot be estimated.
        if (sxx <= 0) return Invalid(estimatedAt);

        double b = sxr / sxx;
        double alpha = meanR - b * meanX;
        double onePlusB = 1.0 + b;
        // A persistence of zero or below has no real logarithm, so no reversion speed can be
        // derived.
        if (onePlusB <= 0) return Invalid(estimatedAt, alpha, b);

        double kappa = -Math.Log(onePlusB) / (dt * step);
        // mu equals −alpha/b; when b is almost zero the mean is undefined, and 0 is used instead.
        double mu = Math.Abs(1.0 - onePlusB) < 1e-12 ? 0.0 : alpha / (1.0 - onePlusB);

        double ssr = 0.0;
        double sst = 0.0;
        for (int i = 0; i < m; i++)
        {
            double reg = alpha + b * x[i];
            double e = r[i] - reg;
            ssr += e * e;
            double rm = r[i] - meanR;
            sst += rm * rm;
        }

        double r2 = sst > 0 ? Math.Max(0.0, 1.0 - (ssr / sst)) : 0.0;
        // The residual variance uses m − 2 degrees of freedom for the two fitted parameters, with
        // at least 1 as the divisor.
        double sigmaDelta2 = ssr / Math.Max(1, m - 2);
        double sigmaDelta = Math.Sqrt(sigmaDelta2);

        double seB = sxx > 0 ? Math.Sqrt(sigmaDelta2 / sxx) : double.NaN;
        double tBeta = double.IsNaN(seB) || seB == 0.0 ? 0.0 : b / seB;

        // The stationary spread is finite only when persistence is below 1; for example,
        // persistence 0.9 and sigmaDelta 1 give 1/√0.19 ≈ 2.29.
        double sigmaStationary = onePlusB < 1.0 ? sigmaDelta / Math.Sqrt(1.0 - onePlusB * onePlusB) : double.NaN;
        double halfLife = kappa > 0 ? Math.Log(2.0) / kappa : double.NaN;

        // A persistence of 1 or more gives kappa ≤ 0, so the model is still returned but marked as
        // not mean reverting.
        bool valid = kappa > 0
                     && !double.IsNaN(halfLife)
                     && halfLife >= options.MinHalfLife
                     && halfLife <= options.MaxHalfLife
                     && r2 >= options.MinR2
                     && Math.Abs(tBeta) >= options.MinTStat;

        return new SpreadOuModel(
            mu,
            kappa,
            sigmaDelta,
            sigmaStationary,
            halfLife,
            r2,
            tBeta,
            step,
            estimatedAt,
            valid);
    }

    /// <summary>
    /// The horizon is in the same units as dt. For example, mu 5, a spread of 7, kappa ≈ 0.105 and
    /// a horizon of 6.58 give 6. An invalid model has a NaN kappa and returns the current spread
    /// unchanged.
    /// </summary>
    public double ExpectedValue(double currentSpread, double horizon)
    {
        if (horizon <= 0 || !(Kappa > 0)) return currentSpread;
        return Mu + (currentSpread - Mu) * Math.Exp(-Kappa * horizon);
    }

    public double ExpectedReversion(double currentSpread, double horizon)
        => Math.Abs(currentSpread - ExpectedValue(currentSpread, horizon));

    /// <summary>
    /// Every estimate is NaN, R2 and TBeta are 0 and the step is 1, so an invalid model never
    /// counts as mean reverting.
    /// </summary>
    private static SpreadOuModel Invalid(DateTime estimatedAt, double a = double.NaN, double b = double.NaN)
        => new(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 0.0, 0.0, 1, estimatedAt, false);
}

/// <summary>
/// With the defaults, the half-life must lie between 1 and 10000 regression time units, and MinR2
/// and MinTStat of 0 accept any fit.
/// </summary>
public sealed class SpreadOuFitOptions
{
    public double MinHalfLife { get; init; } = 1.0;
    public double MaxHalfLife { get; init; } = 10000.0;
    public double MinR2 { get; init; }
    public double MinTStat { get; init; }
    public int RegressionStep { get; init; } = 1;
}
