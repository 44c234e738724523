/*
 * Checks the price engines on small series whose answers can be worked out by hand. It covers bar
 * building and compression, a bucket matrix fed tick by tick, CUSUM, EMA, regression and PCA
 * basket weights, a rolling basket, order-book pressure measures and a digital's fair probability.
 * Seeded walks and bars come from the Series helpers, and a MatrixTable built from several bar
 * lists has one column per identifier. The only shared state is the field A, which the tests read
 * and never change.
 */
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Core;

namespace Lanrafen.Tests.Analytics;

public class PriceEngineTests
{
    /// <summary>
    /// Three hundred seeded random-walk closes, used by the compression test and by the PCA test.
    /// </summary>
    private static readonly double[] A = Series.RandomWalk(1, 300);

    [Fact]
    public void BucketEngine_BuildsBarsFromTicksAndHoldsBackTheBarBeforeANextDayGap()
    {
        // Sixty-second buckets. Ticks at 5, 20, 40 and 50 s after 10:00 all fall in the bar
        // opening at t, so that bar reads open 100, high 103, low 98, close 101. Update returns
        // false while the bar is still open.
        var engine = new BucketEngine(60);
        var t = Series.Start.AddHours(10);
        Assert.False(engine.Update(t.AddSeconds(5), 100));
        engine.Update(t.AddSeconds(20), 103);
        engine.Update(t.AddSeconds(40), 98);
        engine.Update(t.AddSeconds(50), 101);

        // The 65 s tick falls in the next bucket, so Update reports the bar at t as finished, and
        // LastTime is that bar's opening time.
        Assert.True(engine.Update(t.AddSeconds(65), 102));
        Assert.Equal((t, 100d, 103d, 98d, 101d), (engine.LastTime, engine.Open, engine.High, engine.Low, engine.Close));
        // 24 h 30 min later: the bar before the gap is not a finished bar of the new session.
        Assert.False(engine.Update(t.AddDays(1).AddMinutes(30), 104));

        // Compressing to 300 seconds groups the 300 bars five at a time, giving 60. Bar 1 covers
        // A[5] to A[9], so its high is their maximum and its close is A[9].
        var fiveMinute = BucketEngine.Compress(Series.Buckets("A", A), 300);
        Assert.Equal(60, fiveMinute.Count);
        Assert.Equal((A[5..10].Max(), A[9]), (fiveMinute[1].High, fiveMinute[1].Close));
    }

    [Fact]
    public void MatrixTable_PushWritesOneRowPerBucketFromTheMidPrices()
    {
        // Sixty-second rows over X and Y. Every 10 s each gets a quote 1 wide around its mid: X's
        // mid rises 1 per tick from 100 and Y's falls 1 per tick from 50.
        var table = new MatrixTable(60, 10, ["X", "Y"]);
        for (int s = 0; s < 180; s += 10)
            foreach (var (id, mid) in new[] { ("X", 100 + s / 10.0), ("Y", 50 - s / 10.0) })
                table.Push(new PriceData(Series.Start.AddSeconds(s)) { Identifier = id, Symbol = id, Bid = mid - 0.5, Ask = mid + 0.5 });

        var first = table.Columns["X"][0];
        // Ticks stop at 170 s, and two rows are asserted. X's row 0 spans mids 100 to 105, and Y's
        // low there is 50 - 5 = 45.
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal((100d, 105d, 100d, 105d), (first.Open, first.High, first.Low, first.Close));
        Assert.Equal(45d, table.Columns["Y"][0].Low);

        // A table opened from minute buckets goes on from its last bar.
        List<Bucket> bars = [.. Series.Buckets("X", [1, 2, 3]), .. Series.Buckets("Y", [4, 5, 6])];
        bars.ForEach(b => b.Duration = 60);
        var opened = new MatrixTable(bars);
        // Only X is pushed after the opening bars, at mid 10. Column 0 of the last row closing at
        // 10 shows that this column is X.
        for (int s = 180; s < 300; s += 10)
            opened.Push(new PriceData(Series.Start.AddSeconds(s)) { Identifier = "X", Symbol = "X", Bid = 9.5, Ask = 10.5 });
        Assert.True(opened.Rows.Count > 3);
        Assert.Equal(10d, opened.Rows[^1][0].Close);
    }

    [Fact]
    public void CusumEngine_SignalsTheSideOfAShiftInReturns()
    {
        // A run of 2% moves, then a flat tape: the sums are taken against the whole series' mean.
        var up = Series.Buckets("U", Enumerable.Range(0, 100).Select(i => 100 * Math.Pow(1.02, Math.Min(i, 10))).ToArray());
        var down = Series.Buckets("D", Enumerable.Range(0, 100).Select(i => 100 * Math.Pow(0.98, Math.Min(i, 10))).ToArray());

        // Ten 2% rises followed by a flat run give Buy; the mirrored 2% falls give Sell.
        Assert.Equal(Side.Buy, CusumEngine.CalculateSignal(up, 1, 0));
        Assert.Equal(Side.Sell, CusumEngine.CalculateSignal(down, 1, 0));
        // Each point shows the close of the bar whose time it carries.
        var points = CusumEngine.CalculateCuSum([.. up], 10, 1, 0);
        Assert.NotEmpty(points);
        // Each point's value is the close, rounded to 7 decimals, of the bar whose DateTime
        // matches the point's Id.
        Assert.All(points, x => Assert.Equal(Math.Round(up.Single(b => b.DateTime == x.Id).Close, 7), x.Value));
    }

    [Fact]
    public void EmaEngine_StartsAtThePriceAndConvergesToALevel()
    {
        var ema = double.NaN;
        // Starting from NaN, the first price becomes the EMA, 10. The asserted 18.75 fits a factor
        // of 0.5 for period 3: the gap to 20 halves each step, giving 15, then 17.5, then 18.75.
        foreach (var p in new[] { 10.0, 20, 20, 20 }) ema = EmaEngine.CalculateEMA(p, ema, 3);

        Assert.Equal(20 - 10 * 0.125, ema, 12);
    }

    [Theory]
    [InlineData("Ridge")]
    [InlineData("Lasso")]
    [InlineData("ElasticNet")]
    public void RegressionEngines_WeighTheBasketThatReplicatesTheTarget(string engine)
    {
        // Noise for the target's returns, plus three 501-close walks as the candidate basket.
        var noise = Series.Noise(42, 500, 0.0005);
        double[][] others = [.. Enumerable.Range(43, 3).Select(seed => Series.RandomWalk(seed, 501))];
        var target = new double[501];
        target[0] = 100;
        // Each target return is 0.6 of X0's return plus 0.4 of X1's plus noise. X2 plays no part,
        // so its weight should come out near zero.
        for (int i = 1; i < 501; i++)
            target[i] = target[i - 1] * (1 + 0.6 * (others[0][i] / others[0][i - 1] - 1) + 0.4 * (others[1][i] / others[1][i - 1] - 1) + noise[i - 1]);
        // The columns are T, X0, X1 and X2, which w[0] to w[3] index in that order.
        var table = new MatrixTable([.. Series.Buckets("T", target), .. others.SelectMany((o, k) => Series.Buckets($"X{k}", o))]);

        // Ridge returns a keyed result whose values are taken in order; Lasso and Elastic Net
        // return arrays.
        var w = engine switch
        {
            "Ridge" => RidgeEngine.CalculateWeights(table, 1e-6, 100, 1e-6, 0).Values.ToArray(),
            "Lasso" => LassoEngine.CalculateWeights(table, 1e-6, 1000, 1e-9, 0),
            _ => ElasticNetEngine.CalculateWeights(table, 1e-6, 0.5, 1000, 1e-9, 0),
        };

        // Target weight -(0.6 + 0.4), each weight scaled to unit length.
        Assert.Equal(1, w.Sum(x => x * x), 6);
        // Each weight is divided by the target's negated weight, so the checks are on the ratios
        // 0.6, 0.4 and 0, each within 0.05.
        Assert.InRange(w[1] / -w[0], 0.55, 0.65);
        Assert.InRange(w[2] / -w[0], 0.35, 0.45);
        Assert.InRange(w[3] / -w[0], -0.05, 0.05);
    }

    [Fact]
    public void PCAEngine_WeighsTheSharedFactorInItsBasket()
    {
        // B is derived from A with seed 44 so that the two share a factor; C is a separate walk
        // from seed 45.
        var b = Series.Cointegrated(A, 44, 1, 0.3);
        var basket = PCAEngine.Run([.. Series.Buckets("A", A), .. Series.Buckets("B", b), .. Series.Buckets("C", Series.RandomWalk(45, 300))]);

        // The Hurst filter reads each component's level, and all three pass here; the two largest, the
        // shared factor of A and B and C's own walk, reach the variance threshold, so each instrument
        // gets about a third. Weights sum to 1 in absolute value.
        Assert.All(basket.Values, x => Assert.InRange(x, 0.3, 0.36));
        Assert.Equal(1, basket.Values.Sum(Math.Abs), 9);
    }

    [Fact]
    public void RollingBasketEngine_WeighsTheLaggardLongAndTheLeaderShort()
    {
        var lead = Enumerable.Range(0, 10).Select(i => 100.0 + i).ToArray();
        var lag = Enumerable.Range(0, 10).Select(i => 100.0 - i).ToArray();
        var table = new MatrixTable([.. Series.Buckets("L", lead), .. Series.Buckets("G", lag)]);

        // With a 2-bar window, L rose and G fell, so L is sold and G bought in equal halves, and
        // the gap between them exceeds 0.01.
        var (weights, gap) = RollingBasketEngine.CalculateWindowSignal(table, 2);

        Assert.Equal(-0.5, weights["L"], 9);
        Assert.Equal(0.5, weights["G"], 9);
        Assert.True(gap > 0.01);
    }

    [Fact]
    public void OrderbookEngines_ReadPressureFromABidHeavyBook()
    {
        // Total bid volume is 9 (3 + 6) and total ask volume is 3 (1 + 2).
        var book = new OrderBookData
        {
            Bid = 100, BidVolume = 3, Ask = 101, AskVolume = 1,
            BidDatas = [new(100, 3), new(99.5, 6)], AskDatas = [new(101, 1), new(101.5, 2)],
        };
        var trades = new[] { new TradeData { Price = 101, Volume = 4, Side = Side.Buy }, new TradeData { Price = 100, Volume = 1, Side = Side.Sell } };
        var imbalance = new ImbalanceEngine(book, trades);

        // Order imbalance is (9 - 3) / 12 = 0.5. Trade imbalance is buys of 4 less sells of 1,
        // over 5, which is 0.6.
        Assert.Equal((9.0 - 3) / 12, imbalance.ComputeImbalance(ImbalanceEngine.ImbalanceType.OrderImbalance), 9);
        Assert.Equal(0.6, imbalance.ComputeImbalance(ImbalanceEngine.ImbalanceType.TradeImbalance), 9);
        // From a history, the best ask is the lowest ask price (101, volume 1).
        var history = new OrderbookHistory { Bids = [100, 99.5], BidVolumes = [3, 6], Asks = [101, 101.5], AskVolumes = [1, 2] };
        // Taken from the best levels of the history: (3 - 1) / (3 + 1) = 0.5.
        Assert.Equal(0.5, new ImbalanceEngine(history, trades).ComputeImbalance(ImbalanceEngine.ImbalanceType.QuoteImbalance), 9);
        // Each price is weighted by the other side's volume: (100 x 1 + 101 x 3) / 4 = 100.75.
        Assert.Equal(100.75, MicroPriceEngine.ComputeMicroPrice(new PriceData { Bid = 100, BidVolume = 3, Ask = 101, AskVolume = 1 }), 9);
        var (rows, charts) = MicroPriceEngine.ComputeUIMicroPrice([new PriceData(Series.Start) { Bid = 100, BidVolume = 1, Ask = 101, AskVolume = 3 }]);
        // Bid volume 1 against ask volume 3 reverses the weighting: (100 x 3 + 101 x 1) / 4 =
        // 100.25, given as text in column 4. Avg Price is the plain mid, 100.5.
        Assert.Equal("100.25", rows.DataSet[0].Value[4]);
        Assert.Equal(100.5, charts["Avg Price"][0].Value);
        // VAMP: mean of the volume-weighted ask (101 1/3) and bid (99 2/3) prices.
        Assert.Equal((101 + 1.0 / 3 + 99 + 2.0 / 3) / 2, SkewEngine.CalculateVamp(book), 9);
        // A decay of 0.5 without the flag gives 0.5, 0.25 and 0.125, each weight half of the one
        // before.
        Assert.Equal([0.5, 0.25, 0.125], SkewEngine.EmaWeights(3, false, 0.5));
    }

    [Fact]
    public void DigitalEdgeEngine_PricesAnInTheMoneyDigitalAboveAnUnderpricedMarket()
    {
        var digital = new DigitalData { Strike = 100, ExpiryUtc = DateTime.UtcNow.AddHours(1) };
        // Sigma is 1% per hour, spot is 1% above the strike, expiry is an hour away, and the
        // market price is 0.5.
        var context = new MarketContext { SpotPrice = 101, SigmaEstimate = new SigmaEstimate(0.01, SigmaBasis.Hours) };

        var result = new DigitalEdgeEngine().Evaluate(digital, 0.5m, context);

        // ln(101/100) over 1% for an hour: d ≈ 0.995, fair ≈ 0.84.
        Assert.InRange(result.StandardizedDistance, 0.98, 1.0);
        Assert.InRange((double)result.FairProbability, 0.83, 0.85);
        // A fair value near 0.84 against the 0.5 quoted leaves a positive net edge.
        Assert.True(result.NetEdge > 0);
        // 5400 seconds is 1.5 hours, so the hourly sigma scales by the square root of 1.5.
        Assert.Equal(0.01 * Math.Sqrt(1.5), DigitalEdgeEngine.SigmaToSigmaTau(new SigmaEstimate(0.01, SigmaBasis.Hours), 5400), 12);
    }
}
