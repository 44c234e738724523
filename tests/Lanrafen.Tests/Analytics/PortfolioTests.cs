/*
 * Tests portfolio analytics on price series whose structure is known in advance: one-unit round
 * trips on a random walk, a target built from a fixed mix of four other walks, a series
 * cointegrated with the first, and a series with autocorrelated returns. Every series comes from
 * Series helpers with fixed seeds, so each expected figure is computed from the same arrays the
 * code under test reads. The metrics test reuses one PortfolioMetrics instance and calls Init
 * again before its second scenario.
 */
using Lanrafen.Analytics.Helpers;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Core;

namespace Lanrafen.Tests.Analytics;

public class PortfolioTests
{
    private static readonly double[] A = Series.RandomWalk(1, 1000);

    // Round trips of one unit on A: buy at bar 20i, sell at bar 20i + 10, alternating two strategies.
    private static TradeInformation[] RoundTrips() => Enumerable.Range(0, 40).SelectMany(i => new[] { 0, 10 }.Select(o => new TradeInformation
    {
        Symbol = "A", Identifier = "A", StrategyName = i % 2 == 0 ? "even" : "odd", Reference = $"{i}-{o}",
        Side = o == 0 ? Side.Buy : Side.Sell, TradePrice = A[20 * i + o], TradeVolume = 1,
        TradeTime = Series.Start.AddHours(20 * i + o), Liquidity = o == 0 ? "taker" : "maker",
    })).ToArray();

    /// <summary>
    /// The profit of round trip i on one unit is its sell price minus its buy price; for i = 3 that
    /// is A[70] - A[60].
    /// </summary>
    private static double Gain(int i) => A[20 * i + 10] - A[20 * i];

    [Fact]
    public void PortfolioMetrics_SumsRoundTripsPerStrategyAndCountsWins()
    {
        var metrics = new PortfolioMetrics();
        metrics.Init(RoundTrips());

        metrics.ComputeMetrics(null);
        var total = Enumerable.Range(0, 40).Sum(Gain);
        // TotalReturn is compared with the total rounded to a whole number, while the per-strategy
        // figure below is compared to 6 digits.
        Assert.Equal(Math.Round(total), metrics.TotalReturn);
        Assert.Equal(Enumerable.Range(0, 40).Count(i => Gain(i) > 0), metrics.WinCount);
        // The 40 buys are marked taker and the 40 sells maker, so the expected aggressive ratio is
        // 40 / 80 = 0.5.
        Assert.Equal(0.5, metrics.AggressiveRatio);
        Assert.True(metrics.MaxDrawdown > 0);

        // A strategy name in place of null is expected to switch the metrics to that strategy only
        // and to leave the other strategy out of StrategyPnl.
        metrics.ComputeMetrics("odd");
        Assert.Equal(MetricsType.Strategy, metrics.MetricsType);
        Assert.Equal(Enumerable.Range(0, 40).Where(i => i % 2 == 1).Sum(Gain), metrics.StrategyPnl["odd"], 6);
        Assert.False(metrics.StrategyPnl.ContainsKey("even"));

        // The drawdown percentage is taken from the peak it fell from: round trips of 10, -8 and 100
        // fall 8 from 10, not from the final 102.
        metrics.Init([.. new[] { (100.0, 110.0), (110.0, 102.0), (100.0, 200.0) }.SelectMany((trip, i) => new[] { trip.Item1, trip.Item2 }.Select((price, o) => new TradeInformation
        {
            Symbol = "A", Identifier = "A", StrategyName = "even", Reference = $"{i}-{o}", Side = o == 0 ? Side.Buy : Side.Sell,
            TradePrice = price, TradeVolume = 1, TradeTime = Series.Start.AddHours(2 * i + o), Liquidity = "maker",
        }))]);
        metrics.ComputeMetrics(null);
        // The cumulative PnL runs 10, 2 and then 102, so the fall from the peak of 10 is 8, and 8
        // / 10 gives 80 percent.
        Assert.Equal((8, 80), (metrics.MaxDrawdown, metrics.DrawDown));
        // All three fall on one day: the annual figure is that day's PnL times 252 days.
        Assert.Equal(102 * 252, metrics.AnnualizedReturn);
    }

    [Fact]
    public void PnlCalculatorHelper_ChartsTheCumulativePnlOfTheTrades()
    {
        var points = PnlCalculatorHelper.CreatePnls("pnl", RoundTrips());

        Assert.Equal(Enumerable.Range(0, 40).Sum(Gain), points[^1].Value, 6);
        Assert.True(points.Zip(points.Skip(1)).All(p => p.First.Time < p.Second.Time));
    }

    [Fact]
    public void PortfolioOptimization_RecoversTheWeightsOfABasketThatTracksTheTarget()
    {
        double[][] others = [.. Enumerable.Range(2, 4).Select(seed => Series.RandomWalk(seed, 300))];
        double[] mix = [0.4, 0.3, 0.2, 0.1];
        var target = new double[300];
        target[0] = 100;
        // Each target return is the mix-weighted sum of the four walks' returns at that step, so a
        // basket weighted 0.4, 0.3, 0.2 and 0.1 tracks it exactly. The optimizer must come within
        // 0.03 of each of these weights.
        for (int i = 1; i < 300; i++)
            target[i] = target[i - 1] * (1 + Enumerable.Range(0, 4).Sum(k => mix[k] * (others[k][i] / others[k][i - 1] - 1)));
        var table = new MatrixTable([.. Series.Buckets("T", target), .. others.SelectMany((o, k) => Series.Buckets($"X{k}", o))]);

        var weights = PortfolioOptimization.OptimizePortfolio(table, "T", 4);

        Assert.Equal(4, weights.Length);
        for (int k = 0; k < 4; k++) Assert.InRange(weights[k], mix[k] - 0.03, mix[k] + 0.03);

        // With one other instrument its weight is the whole basket.
        var pair = new MatrixTable([.. Series.Buckets("T", others[0]), .. Series.Buckets("X", others[0])]);
        Assert.InRange(PortfolioOptimization.OptimizePortfolio(pair, "T", 1).Single(), 0.95, 1.05);
    }

    [Fact]
    public void PairRanking_ScoresTheCointegratedPairAboveTheIndependentOne()
    {
        var b = Series.Cointegrated(A, 101);
        var c = Series.RandomWalk(201, 1000);
        var ranked = PValueTest.Test(new MatrixTable([.. Series.Buckets("A", A), .. Series.Buckets("B", b), .. Series.Buckets("C", c)]),
            new[] { "A", "B", "C" }.Select(Series.Config));

        // The cointegrated pair is expected to come out first when the results are sorted by
        // score, ahead of every pair that holds the independent walk C.
        Assert.Equal("A|B", ranked.OrderByDescending(r => r.Score).Select(r => r.SymbolA + "|" + r.SymbolB).First());
        Assert.InRange(PairRanking.EstimateHurst(Series.Noise(12, 1000, 1)), -0.1, 0.2);
        Assert.InRange(PairRanking.EstimateHurst(A), 0.4, 0.6);
    }

    [Fact]
    public async Task PairSelectionTest_GreedySearchKeepsTheCombinationWithTheLeastAutocorrelation()
    {
        // R's returns are AR(1) with phi 0.8, so any basket holding R is autocorrelated.
        var r = Series.Noise(14, 500, 0.01);
        for (int i = 1; i < r.Length; i++) r[i] += 0.8 * r[i - 1];
        var rPrices = new double[500];
        rPrices[0] = 100;
        // Prices compound R's returns from 100, so every basket holding R inherits their
        // autocorrelation.
        for (int i = 1; i < 500; i++) rPrices[i] = rPrices[i - 1] * (1 + r[i]);
        var buckets = new[] { ("P", Series.RandomWalk(15, 500)), ("Q", Series.RandomWalk(16, 500)), ("R", rPrices) }
            .SelectMany(s => Series.Buckets(s.Item1, s.Item2)).ToArray();
        var stocks = PairSelectionTest.CreateStockData(buckets, new[] { "P", "Q", "R" }.Select(Series.Config).ToArray());
        var table = new UIDataTable<string>("Score");

        var best = await PairSelectionTest.FindBestPortfolioGreedy(stocks, table, 2, 5);

        Assert.Equal(499, stocks["R"].Count);
        // The last row of the table is expected to hold P.Q, the only basket without R, with its
        // score matching the returned best value formatted to two decimals.
        Assert.Equal("P.Q", table.DataSet[^1].Key);
        Assert.Equal(best.ToString("N2"), table.DataSet[^1].Value[0]);
        Assert.True(best < 0.05, $"best = {best}");
    }
}
