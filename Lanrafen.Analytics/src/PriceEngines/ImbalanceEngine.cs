/*
 * Turns an order book snapshot and a set of trades into a single imbalance score between -1 and 1,
 * where positive values lean to the bid or buy side. Either constructor flattens its source into
 * bid and ask arrays of price and volume, and ComputeImbalance dispatches on the requested type to
 * one private calculation. The order, depth and quote measures read only the book arrays, the
 * order flow and signed volume measures read only the side-tagged trades, and TradeImbalance uses
 * both by classifying trades against the book's mid price. Each calculation guards its inputs with
 * early returns of 0.0 and passes its ratio through Clip.
 */
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.PriceEngines
{
    public class ImbalanceEngine
    {
        // Enumeration of supported imbalance types
        public enum ImbalanceType
        {
            None,
            OrderImbalance,
            TradeImbalance,
            CombinedImbalance,
            OrderFlowImbalance,
            SignedVolumeImbalance,
            DepthImbalance,
            QuoteImbalance
        }

        /// <summary>
        /// Book levels as price and volume pairs; their order within each array does not matter,
        /// because every calculation either sums all levels or searches for the best price.
        /// </summary>
        private readonly Amount[] _asks;
        private readonly Amount[] _bids;
        /// <summary>
        /// Kept as the sequence passed in, so a lazy query is enumerated again by each check, loop
        /// and Sum that reads it.
        /// </summary>
        private readonly IEnumerable<TradeData> _trades;

        public ImbalanceEngine(OrderbookHistory history, IEnumerable<TradeData> trades)
        {
            // Pairs each price with the volume at the same index, so AskVolumes and BidVolumes
            // need at least as many entries as Asks and Bids.
            _asks = history.Asks.Select((x, index) => new Amount(history.Asks[index], history.AskVolumes[index])).ToArray();
            _bids = history.Bids.Select((x, index) => new Amount(history.Bids[index], history.BidVolumes[index])).ToArray();
            _trades = trades;
        }

        public ImbalanceEngine(OrderBookData orderBookData, IEnumerable<TradeData> trades)
        {
            _asks = orderBookData.AskDatas.ToArray();
            _bids = orderBookData.BidDatas.ToArray();
            _trades = trades;
        }

        public double ComputeImbalance(ImbalanceType imbalanceType)
        {
            // None and any value outside the listed cases give 0.0. CombinedImbalance averages the
            // book and trade scores, so two values in [-1, 1] keep their mean there too: 0.6 and
            // -0.2 give 0.2.
            return imbalanceType switch
            {
                ImbalanceType.OrderImbalance => ComputeOrderImbalance(),
                ImbalanceType.TradeImbalance => ComputeTradeImbalance(),
                ImbalanceType.CombinedImbalance => (ComputeOrderImbalance() + ComputeTradeImbalance()) / 2,
                ImbalanceType.OrderFlowImbalance => ComputeOrderFlowImbalance(),
                ImbalanceType.SignedVolumeImbalance => ComputeSignedVolumeImbalance(),
                ImbalanceType.DepthImbalance => ComputeDepthImbalance(),
                ImbalanceType.QuoteImbalance => ComputeQuoteImbalance(),
                _ => 0.0
            };
        }

        #region Imbalance Calculations

        private double ComputeOrderImbalance()
        {
            // Without this guard a book with no asks would score 1 from its bids alone; here a
            // missing side scores 0.0 instead.
            if (_asks.Length == 0 || _bids.Length == 0)
                return 0.0;

            var totalBidVolume = _bids.Sum(b => b.Volume);
            var totalAskVolume = _asks.Sum(a => a.Volume);

            if ((totalBidVolume + totalAskVolume) == 0)
                return 0.0;

            // Example: bids totalling 300 and asks totalling 100 give (300 - 100) / 400 = 0.5.
            var imbalance = (totalBidVolume - totalAskVolume) / (totalBidVolume + totalAskVolume);
            return Clip(imbalance, -1.0, 1.0);
        }

        private double ComputeTradeImbalance()
        {
            if (_trades == null || !_trades.Any())
                return 0.0;

            double buys = 0;
            double sells = 0;

            // Max and Min need both book arrays to be non-empty. Trades are classified against the
            // mid of best bid and best ask: best bid 99 and best ask 101 give mid 100, so a trade
            // at exactly 100 counts as a buy.
            var midPrice = (_bids.Max(x => x.Price) + _asks.Min(x => x.Price)) / 2;

            foreach (var trade in _trades)
            {
                if (trade.Price >= midPrice)
                {
                    buys += trade.Volume;
                }
                else
                {
                    sells += trade.Volume;
                }
            }

            var totalVolume = buys + sells;
            if (totalVolume == 0)
                return 0.0;

            // Example: buy-classified volume 30 and sell-classified volume 10 give (30 - 10) / 40
            // = 0.5.
            var imbalance = (buys - sells) / totalVolume;
            return Clip(imbalance, -1.0, 1.0);
        }

        /// Order Flow Imbalance (OFI) = (Buy_Orders - Sell_Orders) / Total_Orders
        private double ComputeOrderFlowImbalance()
        {
            if (_trades == null || !_trades.Any())
                return 0.0;

            double netVolume = 0;
            double totalVolume = 0;

            foreach (var trade in _trades)
            {
                var sign = trade.Side == Side.Buy ? 1 : -1; // buy = +, sell = -
                // Signed net volume: buys 30 and sells 10 give 20.
                netVolume += sign * trade.Volume;
                // Total volume of all trades, whatever their side.
                totalVolume += trade.Volume;
            }

            // Using <= also catches a total pulled below zero by negative trade volumes.
            if (totalVolume <= 0)
                return 0.0;

            var ofi = netVolume / totalVolume;

            return Clip(ofi, -1.0, 1.0);
        }

        /// Signed Volume Imbalance = (Buy_Volume - Sell_Volume) / Total_Volume
        private double ComputeSignedVolumeImbalance()
        {
            if (_trades == null || !_trades.Any())
                return 0.0;

            double signedVolume = 0;

            foreach (var trade in _trades)
            {
                var sign = trade.Side == Side.Buy ? 1 : -1; // buy = +, sell = -
                signedVolume += sign * trade.Volume;
            }

            // The total is summed in a second pass over the trades rather than kept as a running
            // total, giving the same ratio of signed to total volume as ComputeOrderFlowImbalance.
            var totalVolume = _trades.Sum(t => t.Volume);
            if (totalVolume <= 0)
                return 0.0;

            var svi = signedVolume / totalVolume;

            return Clip(svi, -1.0, 1.0);
        }

        // Depth Imbalance (DI) = (Sum_Bids_Depth − Sum_Asks_Depth) / (Sum_Bids_Depth + Sum_Asks_Depth)
        private double ComputeDepthImbalance()
        {
            if (_asks.Length == 0 || _bids.Length == 0)
                return 0.0;

            var sum_bids = _bids.Sum(b => b.Volume);
            var sum_asks = _asks.Sum(a => a.Volume);
            if ((sum_bids + sum_asks) == 0)
                return 0.0;

            // Example: bid depth 50 and ask depth 150 give -100 / 200 = -0.5.
            var imbalance = (sum_bids - sum_asks) / (sum_bids + sum_asks);
            return Clip(imbalance, -1.0, 1.0);
        }

        // Quote Imbalance (QI) = (Q_bid − Q_ask) / (Q_bid + Q_ask), computed from best-bid / best-ask sizes
        private double ComputeQuoteImbalance()
        {
            if (_asks.Length == 0 || _bids.Length == 0)
                return 0.0;

            // MaxBy and MinBy return the first level holding the best price, so duplicate top
            // prices resolve to the earlier entry. Example: best bid size 30 and best ask size 10
            // give 20 / 40 = 0.5.
            var bid = _bids.MaxBy(b => b.Price);
            var ask = _asks.MinBy(a => a.Price);
            var bestBidVolume = bid?.Volume ?? 0;
            var bestAskVolume = ask?.Volume ?? 0;

            if ((bestBidVolume + bestAskVolume) == 0)
                return 0.0;

            var imbalance = (bestBidVolume - bestAskVolume) / (bestBidVolume + bestAskVolume);
            return Clip(imbalance, -1.0, 1.0);
        }

        private double Clip(double value, double min, double max)
        {
            // Bounds a ratio to [min, max]: 1.2 becomes 1.0 and -3 becomes -1.0. With non-negative
            // volumes the ratios above already lie in [-1, 1], so only negative volumes are
            // actually cut.
            return Math.Max(min, Math.Min(value, max));
        }
        #endregion
    }
}
