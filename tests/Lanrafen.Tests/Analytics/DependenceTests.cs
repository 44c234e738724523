/*
 * Checks three dependence measures on seeded series: a random walk A, a series B that tracks A
 * plus stationary noise, and an independent walk C. The rank-correlation run over look-back
 * windows must put the A–B pair far above A–C, and its average row must equal the mean of the four
 * windows. The cross-correlation must peak at a known shift, and copula signals must follow the
 * sign of co-movement.
 */
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;

namespace Lanrafen.Tests.Analytics;

public class DependenceTests
{
    private static readonly double[] A = Series.RandomWalk(1, 1000);
    /// <summary>
    /// Beta 1 and noise scale 0.3, so B moves one for one with A.
    /// </summary>
    private static readonly double[] B = Series.Cointegrated(A, 101, 1, 0.3);
    private static readonly double[] C = Series.RandomWalk(201, 1000);

    [Fact]
    public async Task CoRelationTest_RanksTheReturnsOfTheTiedPairAboveTheIndependentOne()
    {
        // Hourly bars over about 41 days, so each look-back window has its own slice.
        var table = new MatrixTable([.. Series.Buckets("A", A, 60), .. Series.Buckets("B", B, 60), .. Series.Buckets("C", C, 60)]);
        var configs = new[] { "A", "B", "C" }.Select(Series.Config).ToList();

        var response = await CoRelationTest.Run(table, configs, CoRelationInputMode.Returns, CoRelationMethod.Kendall);

        Assert.Null(response.Message);
        // Picks the one row pairing A with the given symbol; Single fails the test if that row is
        // missing or doubled.
        double Get(Lanrafen.Model.App.ADFResult[] rows, string b) => rows.Single(r => r.SymbolA == "A" && r.SymbolB == b).CoRelationValue;
        Assert.InRange(Get(response.Days30, "B"), 0.5, 1);
        Assert.InRange(Get(response.Days30, "C"), -0.1, 0.1);
        Assert.Equal((Get(response.Days1, "B") + Get(response.Days3, "B") + Get(response.Days7, "B") + Get(response.Days30, "B")) / 4, Get(response.Average, "B"), 9);
    }

    [Fact]
    public void CrossCorrelationFunction_PeaksAtTheLagByWhichOneSeriesFollowsTheOther()
    {
        var x = Series.Noise(11, 500, 1);
        var y = x.Select((_, i) => i >= 3 ? x[i - 3] : 0).ToArray();

        var ccf = new CrossCorrelationFunction(5).ComputeCCF(x, y);

        Assert.Equal(11, ccf.Length);
        // Five lags each way give 11 values, with lag zero at index 5; y repeats x three bars
        // late, so the peak is expected at index 8.
        Assert.Equal(5 + 3, Array.IndexOf(ccf, ccf.Max()));
    }

    [Fact]
    public void CopulaModelEngine_SignalsLongForComovingAndShortForOpposedAssets()
    {
        // Reflecting A about 150 gives a series that moves exactly against it.
        var mirror = A.Select(a => 300 - a).ToArray();

        Assert.All(CopulaModelEngine.GenerateTradingSignals(A, B), s => Assert.Equal(1, s));
        Assert.All(CopulaModelEngine.GenerateTradingSignals(A, mirror), s => Assert.Equal(-1, s));
        var rho = CopulaModelEngine.EstimateCopulaParameters(CopulaModelEngine.TransformToUniformMarginals(A), CopulaModelEngine.TransformToUniformMarginals(B))[0];
        Assert.InRange(rho, 0.9, 1);
    }
}
