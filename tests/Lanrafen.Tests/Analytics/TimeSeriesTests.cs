/*
 * Checks the ARIMA fit and its train-then-forecast harness, fractional differencing and the
 * directional-change scanner. Each series is built so that the expected answer follows from its
 * construction. Every test makes its own seeded data.
 */
using Lanrafen.Analytics.IntegrationEngines;

namespace Lanrafen.Tests.Analytics;

public class TimeSeriesTests
{
    [Fact]
    public void Arima_FitsTheArCoefficientAndArimaTestForecastsEachTestBar()
    {
        // Adding 3 + 0.7 x the previous value to the noise gives an AR(1) process with mean 3 / (1
        // - 0.7) = 10, the value it starts at. Coefficient 0 is the intercept and coefficient 1 is
        // the lag weight.
        var ar = Series.Noise(21, 3000, 1);
        ar[0] = 10;
        for (int i = 1; i < ar.Length; i++) ar[i] += 3 + 0.7 * ar[i - 1];
        var coefficients = ARIMA.EstimateCoefficients(ar, 1, 0);
        Assert.InRange(coefficients[0], 2.7, 3.3);
        Assert.InRange(coefficients[1], 0.67, 0.73);

        // Hourly bars over 5 days: the first 2 days train, later bars are forecast.
        var buckets = Series.Buckets("A", Series.RandomWalk(22, 120), 60).ToArray();
        var charts = ArimaTest.ComputeArimaModel(buckets, 2, 2, 1, 0);

        var testBars = buckets.Where(b => b.DateTime > Series.Start.AddDays(2)).ToArray();
        // Main repeats the test bars' closes rounded to 7 decimals, and Predicted has one point at
        // each test bar's time.
        Assert.Equal(testBars.Select(b => Math.Round(b.Close, 7)), charts["Main"].Select(c => c.Value));
        Assert.Equal(testBars.Select(b => b.DateTime), charts["Predicted"].Select(c => c.Id));

        // Undifferenced AR(1): the first forecast follows from the last training close.
        var train = buckets.Where(b => b.DateTime < Series.Start.AddDays(2)).Select(b => b.Close).ToArray();
        var fit = ARIMA.EstimateCoefficients(train, 1, 0);
        // With orders 1, 0, 0 the first forecast is the intercept plus the lag weight times the
        // last training close, checked to 5 decimals.
        Assert.Equal(fit[0] + fit[1] * train[^1], ArimaTest.ComputeArimaModel(buckets, 2, 1, 0, 0)["Predicted"][0].Value, 5);
    }

    [Fact]
    public void FastFractionalDifferencing_OfOrderOneGivesTheIncrementsAndOfOrderHalfKeepsMemory()
    {
        var walk = Series.RandomWalk(23, 300);

        var first = new FastFractionalDifferencing(1).ApplyFractionalDifferencing(walk);
        var half = new FastFractionalDifferencing(0.5, 1e-4).ApplyFractionalDifferencing(walk);

        // Order 1 reduces to plain differences from index 1 onward.
        for (int t = 1; t < walk.Length; t++) Assert.Equal(walk[t] - walk[t - 1], first[t], 9);
        Assert.Equal(walk[0], half[0]);
        // For order 0.5, w1 = -0.5 and w2 = -w1 x (0.5 - 1) / 2 = -0.125, so walk[0] still counts
        // at index 2.
        Assert.Equal(walk[1] - 0.5 * walk[0], half[1], 9);
        Assert.Equal(walk[2] - 0.5 * walk[1] - 0.125 * walk[0], half[2], 9);
    }

    [Fact]
    public void DirectionalChangeScanner_CountsTheTurnsOfAZigzag()
    {
        // Up 10 over 10 bars, down 10 over 10 bars, twenty times.
        var zigzag = Enumerable.Range(0, 400).Select(i => 100.0 + (i % 20 < 10 ? i % 20 : 20 - i % 20)).ToArray();
        var buckets = new Dictionary<string, List<Lanrafen.Model.App.Bucket>> { ["Z"] = Series.Buckets("Z", zigzag) };

        // The zigzag swings between 100 and 110 with period 20 over 400 bars. Two turns per cycle
        // gives about 40 changes, fewer at the start, hence the range 37 to 39.
        var results = DirectionalChangeScanner.Scan(buckets, [3, 20]);

        // Threshold 3: turns at 107 and 103, each leg running 7 from its turn to the extreme.
        var three = results.Single(r => r.Threshold == 3);
        Assert.InRange(three.DcCount, 37, 39);
        // Each leg runs 7 past its confirmation, an overshoot of 7 - 3 = 4, which is 4/3
        // thresholds. The coastline adds 4 per change.
        Assert.Equal(4.0 / 3, three.OvershootP50InThresholds, 9);
        Assert.Equal(4.0 * three.DcCount, three.Coastline, 1e-9);
        // A threshold of 20 is larger than the 10-point swing, so no change is ever confirmed.
        Assert.Equal(0, results.Single(r => r.Threshold == 20).DcCount);
    }
}
