/*
 * Exercises the Kalman estimators on seeded data whose answers are known: a hedge ratio near 2
 * between the cointegrated walks, a flat level of 100 under unit noise, a slope of 0.5 on a linear
 * trend, and a regression of y on x with slope 3 and intercept 5. The last test checks the
 * Ljung–Box statistic and the half-life estimate from the diagnostics helper.
 */
using Lanrafen.Analytics.IntegrationEngines;

namespace Lanrafen.Tests.Analytics;

public class KalmanTests
{
    private static readonly double[] A = Series.RandomWalk(1, 1000);
    /// <summary>
    /// Uses the default beta of 2 and noise of 0.5 from Series.Cointegrated, so the estimated hedge
    /// ratio should settle near 2.
    /// </summary>
    private static readonly double[] B = Series.Cointegrated(A, 101);
    // A straight line rising 0.5 a bar under unit noise.
    private static readonly double[] Trend = Series.Noise(7, 400, 1).Select((e, i) => 100 + 0.5 * i + e).ToArray();

    [Fact]
    public void KalmanHedgeEstimator_TracksTheHedgeRatioOfACointegratedPair()
    {
        var estimator = new KalmanHedgeEstimator(new KalmanHedgeConfig { UseLogs = false, WarmupPeriod = 200 });
        // B is the target and A the hedge; the first residual is expected to be NaN.
        var (betas, residuals) = estimator.Run(B, A);
        var trace = estimator.RunTrace(B, A);

        Assert.InRange(betas[^1], 1.9, 2.1);
        Assert.True(double.IsNaN(residuals[0]));
        // Skipping 300 bars keeps the 200-bar warm-up and the early settling out of the average.
        Assert.InRange(residuals.Skip(300).Select(Math.Abs).Average(), 0, 1);
        // RunTrace on the same inputs must end on the same beta as Run, to nine decimal places.
        Assert.Equal(betas[^1], trace.Points[^1].Beta, 9);
    }

    [Fact]
    public void KalmanSingleEstimator_FindsTheLevelUnderNoise()
    {
        var trace = new KalmanSingleEstimator().RunTrace(Series.Noise(4, 500, 1).Select(e => 100 + e).ToArray());

        Assert.Equal(500, trace.Points.Count);
        Assert.InRange(trace.Points[^1].Level, 99.7, 100.3);
        Assert.True(trace.Points[^1].IsInitialized);
    }

    [Fact]
    public void KalmanLevelSlopeAndLevelVelocity_RecoverTheSlopeOfATrend()
    {
        var slope = new KalmanLevelSlopeEstimator();
        var velocity = new KalmanLevelVelocityEstimator();
        // Both estimators see every price in order; only the slope estimator hands back a result
        // from each update.
        KalmanLevelSlopeResult last = default;
        foreach (var price in Trend)
        {
            last = slope.Update(price);
            velocity.Update(price);
        }

        Assert.InRange(last.Slope, 0.4, 0.6);
        Assert.InRange(last.Level, Trend[^1] - 3, Trend[^1] + 3);
        Assert.True(velocity.IsReady);
        Assert.InRange(velocity.Velocity, 0.4, 0.6);
    }

    [Fact]
    public void KFTest_FitsTheRegressionCoefficientsOfYOnX()
    {
        var noise = Series.Noise(3, A.Length, 0.1);
        var y = A.Select((x, i) => 3 * x + 5 + noise[i]).ToArray();

        var data = KFTest.Test(A, yData: y);

        // The coefficient series is expected to be two shorter than the input, 998 values.
        Assert.Equal(A.Length - 2, data.Beta1.Length);
        Assert.InRange(data.Beta1[^1], 2.9, 3.1);
        Assert.InRange(data.Spread.Skip(100).Select(Math.Abs).Average(), 0, 1);
    }

    [Fact]
    public void KalmanDiagnostics_LjungBoxTellsWhiteNoiseFromAnAutocorrelatedSeries()
    {
        var white = KalmanDiagnostics.LjungBox(Series.Noise(5, 500, 1), 10);
        // 50,000 bars: n(n+2) is past int range, as on a month of 1-minute buckets.
        var walk = KalmanDiagnostics.LjungBox(Series.RandomWalk(6, 50_000), 10);

        Assert.InRange(white.PValue, 0.05, 1);
        Assert.True(walk.Q > 0 && walk.PValue < 0.01, $"Q = {walk.Q}, p = {walk.PValue}");
        var ar = Series.Noise(8, 2000, 1);
        // Turns the noise into an AR(1) with coefficient 0.5; the usual half-life −ln 2 / ln 0.5
        // is exactly 1 bar, which the bounds bracket, and ?? 0 makes a null estimate fail the
        // range.
        for (int i = 1; i < ar.Length; i++) ar[i] += 0.5 * ar[i - 1];
        Assert.InRange(KalmanDiagnostics.EstimateHalfLife(ar) ?? 0, 0.8, 1.25);
    }
}
