/*
 * Builds one cumulative PnL chart series from trade records. Trades are sorted by time and grouped
 * per identifier, and each group is replayed through its own PNL and BucketEngine. Sampled running
 * totals are summed across identifiers that share a timestamp.
 */
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.Helpers
{
    public static class PnlCalculatorHelper
    {
        public static ChartContent[] CreatePnls(string name, TradeInformation[] tradeOrderDatas)
        {
            var returnX = new Dictionary<DateTime, ChartContent>();
            foreach (var id in tradeOrderDatas.OrderBy(x => x.TradeTime).GroupBy(x => x.Identifier))
            {
                var first = id.First();
                var pnl = new PNL() { Identifier = first.Identifier, Symbol = first.Symbol };
                var bucket = new BucketEngine(10);

                foreach (var order in id)
                {
                    var newOrder = order.CreateTrade();
                    pnl.TradeUpdate(newOrder);
                    // Only when the bucket engine's Update returns true is the identifier's
                    // running total written as a chart point.
                    if (bucket.Update(newOrder.CreatedOn, pnl.CumulativePNL))
                    {
                        if (returnX.TryGetValue(newOrder.CreatedOn, out ChartContent orderC))
                        {
                            // A later identifier hitting the same CreatedOn adds its own running
                            // total, so each point is a sum across identifiers.
                            orderC.Value += pnl.CumulativePNL;
                        }
                        else
                        {
                            returnX[newOrder.CreatedOn] = new ChartContent(name, pnl.CumulativePNL, bucket.LastTime);
                        }
                    }
                }
            }
            return returnX.Values.OrderBy(x => x.Time).ToArray();
        }
    }
}
