/*
 * Exercises the alpha engines at three levels: the Runner's signals on a short hand-picked price
 * path, a buy or sell engine driven tick by tick through a simulated fill loop, and the tester
 * that runs one dual engine per offset over bucketed prices. Swing is the shared input; 1200 ticks
 * at a period of 2π·10 ≈ 63 give about 19 full swings.
 */
using Lanrafen.Analytics.AlphaEngines;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Tests.Analytics;

public class AlphaTests
{
    // Swings of ±2 around 100 with a period of about 63 ticks.
    private static readonly double[] Swing = Enumerable.Range(0, 1200).Select(i => Math.Round(100 + 2 * Math.Sin(i / 10.0), 2)).ToArray();

    [Fact]
    public void Runner_SignalsOvershootsAndTurnsAtTheLogThresholds()
    {
        var runner = new Runner(2, 0.01, 0.01, 0.01, 0.01);

        // Each price is passed as both arguments of Run. The zeros are prices that cross no
        // threshold; for example, 100.9 stays above 101.8·e^-0.01 ≈ 100.79, so only 100.7 signals
        // the turn down.
        var events = new[] { 100, 100.5, 101.5, 101.8, 100.9, 100.7, 101.9 }.Select(p => runner.Run(p, p)).ToArray();

        // 101.5 passes 100·e^0.01 (overshoot), 100.7 falls past 101.8·e^-0.01 (turn down), 101.9 turns up again.
        Assert.Equal([0, 0, 2, 0, 0, -1, 1], events);
        Assert.Equal(1, runner.GetMode());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AlphaBuyAndSellEngines_EnterOnTheirSideAndTakeProfitOnTheSwing(bool buy)
    {
        var config = new AlphaConfig { Offset = 0.005, StepVolume = 1, Max = 5, ProfitTarget = 100 };
        AlphaEngine engine = buy ? new AlphaBuyEngine(config) : new AlphaSellEngine(config);
        var pnl = new PNL();
        var fills = new List<Side>();
        // Each tick runs in a fixed order: first the orders left by the previous Execute are
        // checked against this price, then the price reaches the PNL and the engine, and only then
        // may Execute place new orders. So an order never fills on the tick that placed it.
        for (int i = 0; i < Swing.Length; i++)
        {
            var price = Swing[i];
            // A resting order fills once the price reaches it.
            foreach (var order in new[] { engine.IndicatorBuyOrder, engine.IndicatorSellOrder })
            {
                // A buy fills when the price is at or below its price, and a sell when it is at or
                // above; the fill is booked at the order's price, not the tick's.
                if (order == null || (order.Side == Side.Buy ? price > order.Price : price < order.Price)) continue;
                engine.OnTrade(new OrderData { Side = order.Side, Price = order.Price, OpenPrice = order.Price, OpenVolume = order.Volume, Volume = order.Volume, TradedVolume = order.Volume, CreatedOn = Series.Start.AddMinutes(i) });
                pnl.TradeUpdate(new TradeOrderData { Side = order.Side, Price = order.Price, Volume = order.Volume });
                fills.Add(order.Side);
            }
            pnl.PriceUpdate(price);
            engine.Feed(price, price);
            engine.Execute(pnl);
        }

        // The first fill shows the engine's entry side, a fill on the opposite side shows a profit
        // exit, and a positive cumulative PNL shows the swings paid.
        Assert.Equal(buy ? Side.Buy : Side.Sell, fills[0]);
        Assert.Contains(buy ? Side.Sell : Side.Buy, fills);
        Assert.True(pnl.CumulativePNL > 0, $"realised {pnl.CumulativePNL}");
    }

    [Fact]
    public void AlphaEngineTester_RunsADualEnginePerOffsetOverTheBuckets()
    {
        var buckets = Series.Buckets("S", Swing).ToArray();
        var tester = new AlphaEngineTester([0.005, 0.01], 0, new AlphaConfig { StepVolume = 1, Max = 5 });
        var chart = new List<ChartContent>();

        tester.Feed(buckets, chart);

        Assert.Equal(Swing.Length, chart.Count);
        // Rows in Datas are keyed by "Engine @" plus the offset, and each row is a list of strings
        // that the asserts parse by column index.
        var row = tester.Datas["Engine @0.005"];
        // Columns: Offset, R PNL, U Pnl, Fee, Open Pos, Total Trade, Entry Orders, Pft Orders, Close Orders, ...
        Assert.True(int.Parse(row[6]) > 0 && int.Parse(row[7]) > 0, string.Join(",", row));
        Assert.True(double.Parse(row[1]) > 0, string.Join(",", row));
        Assert.True(int.Parse(tester.Datas["Engine @0.01"][5]) < int.Parse(row[5]));
    }
}
