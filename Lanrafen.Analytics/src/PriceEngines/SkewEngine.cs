/*
 * Derives microstructure features from order books: weighted mid, best-level imbalance,
 * volume-adjusted mid, depth-band imbalance and mark-price spread. GenerateSkew computes them for
 * the main book and, when a feed book is supplied, also for the feed book and the gap between the
 * two. Price gaps are expressed through LogPriceDifference, and depth-band imbalances are blended
 * with EmaWeights.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.PriceEngines;

public static class SkewEngine
{
    /// <summary>
    /// Depth bands in basis points from the best price.
    /// </summary>
    private static readonly double[] Depths = [10, 25, 50, 100, 200, 500];

    private const double tradesWindow = 1000;

    public static double GenerateSkew(OrderBookData mainOrderbook, OrderBookData? feedOrderbook,
        PriceData mainPrice, PriceData? feedPrice)
    {
        var result = 0.0;

        if (feedOrderbook != null)
        {
            var mainWmid = CalculateWMid(mainOrderbook);
            var feedWmid = CalculateWMid(feedOrderbook);

            var mainBbaImb = CalculateBBAImb(mainOrderbook);
            var feedBbaImb = CalculateBBAImb(feedOrderbook);

            var mainMarkLastSpread = CalculateMarkWmidSpread(mainOrderbook, mainPrice);

            var wmidSpread = LogPriceDifference(mainWmid, feedWmid);

            var mainVampRatio = LogPriceDifference(mainWmid, CalculateVamp(mainOrderbook));
            var feedViampRatio = LogPriceDifference(feedWmid, CalculateVamp(feedOrderbook));

            var mainOrderBookImb = OrderBookImbalance(mainOrderbook);
            var feedOrderBookImb = OrderBookImbalance(feedOrderbook);

            return result;
        }
        else
        {
            var wmid = CalculateWMid(mainOrderbook);
            var bbaImb = CalculateBBAImb(mainOrderbook);
            var markWmidSpread = CalculateMarkWmidSpread(mainOrderbook, mainPrice);
            var vampRatio = LogPriceDifference(wmid, CalculateVamp(mainOrderbook));
            return result;
        }
    }

    private static double LogPriceDifference(double baseVal, double followVal)
    {
        // Natural log of the ratio scaled by 100, close to a percentage difference for nearby
        // prices.
        return Math.Log(baseVal / followVal) * 100;
    }
    
    private static double CalculateWMid(OrderBookData book)
    {
        // The ask is weighted by bid volume, so a heavier bid pulls the result toward the ask. For
        // example, bid 100 with volume 3 and ask 101 with volume 1 gives 100.75. Zero volume on
        // both sides gives NaN.
        var ratio = book.BidVolume / (book.BidVolume + book.AskVolume);
        return book.Ask * ratio + book.Bid * (1 - ratio);
    }

    /// <summary>
    /// Volume Adjusted Mid Price (VAMP).
    /// Aggregates volume-weighted top-depth bids and asks.
    /// </summary>
    public static double CalculateVamp(OrderBookData bookData, int depth = 10)
    {
        var asks = bookData.AskDatas;
        var bids = bookData.BidDatas;
        
        // depth counts price levels, not basis points.
        var asksQtySum = asks.Take(depth).Sum(ask => ask.Volume);
        var bidsQtySum = bids.Take(depth).Sum(bid => bid.Volume);

        // ReSharper disable once InconsistentNaming
        var vAsk = asks.Take(depth).Sum(ask => ask.Price * (ask.Volume / asksQtySum));
        var vBid = bids.Take(depth).Sum(bid => bid.Price * (bid.Volume / bidsQtySum));

        // Each side is its own volume-weighted average price over the top levels, and the result
        // is their midpoint.
        return (vBid + vAsk) / 2;
    }
    
    private static double CalculateMarkWmidSpread(OrderBookData orderBook, PriceData price)
    {
        if (price.MarkPrice == 0)
        {
            // A zero mark price returns zero rather than taking the log of a division by zero.
            return 0;
        }
        
        return LogPriceDifference(CalculateWMid(orderBook), price.MarkPrice);
    }

    /// <summary>
    /// Imbalance between best bid and offer compared to size of
    /// best bid and best ask at front. Will range from -1 to 1.
    /// </summary>
    private static double CalculateBBAImb(OrderBookData orderBookData)
    {
        var imb = orderBookData.BidVolume / (orderBookData.AskVolume + orderBookData.BidVolume);
        // Maps the bid share from [0, 1] onto [-1, 1], e.g. bid volume 3 against ask volume 1
        // gives 0.5.
        return (imb - 0.5) * 2;
    }
    
    private static double OrderBookImbalance(OrderBookData orderBookData)
    {
        var nDepths = Depths.Length;
        // Converts basis points to fractions, e.g. 10 becomes 0.001.
        var depths = Depths.Select(d => d / 10000).ToArray();
        var weights = EmaWeights(nDepths, false);
        var imbalance = new double[nDepths];

        var askPriceArr = orderBookData.AskDatas.Select(x => x.Price).ToArray();
        var askQtyArr = orderBookData.AskDatas.Select(x => x.Volume).ToArray();
        var bidPriceArr = orderBookData.BidDatas.Select(x => x.Price).ToArray();
        var bidQtyArr = orderBookData.BidDatas.Select(x => x.Volume).ToArray();

        // Needs at least one level on each side.
        var startAsk = askPriceArr[0];
        var startBid = bidPriceArr[0];

        for (int i = 0; i < nDepths; i++)
        {
            var minBid = startBid * (1 - depths[i]);
            var maxAsk = startAsk * (1 + depths[i]);

            // Counting levels inside the band and taking that many volumes from the front assumes
            // asks are sorted ascending and bids descending.
            var nAskOrdersWithinDepth = askPriceArr.Count(p => p <= maxAsk);
            var nBidOrdersWithinDepth = bidPriceArr.Count(p => p >= minBid);

            var asksVolWithinDepth = askQtyArr.Take(nAskOrdersWithinDepth).Sum();
            var bidVolWithinDepth = bidQtyArr.Take(nBidOrdersWithinDepth).Sum();

            // Positive when the ask side holds more volume inside the band.
            imbalance[i] = Math.Log(asksVolWithinDepth / bidVolWithinDepth);
        }

        // With six bands alpha is 3/7, so the narrowest band gets weight 0.43. The weights shrink
        // geometrically and sum to about 0.965, not 1.
        return imbalance.Zip(weights, (imb, wgt) => imb * wgt).Sum();
    }

    /// <summary>
    /// Generate exponential moving average weights.
    /// </summary>
    /// <param name="window">Total window size.</param>
    /// <param name="reverse">Reverse the weights.</param>
    /// <param name="alpha">Smoothing factor</param>
    public static double[] EmaWeights(int window, bool reverse = false, double alpha = 0)
    {
        // An alpha of zero selects the default 3 / (window + 1).
        alpha = (alpha == 0) ? (double)3 / (window + 1) : alpha;
        var weights = new double[window];

        for (int i = 0; i < window; i++)
        {
            weights[i] = alpha * Math.Pow(1 - alpha, i);
        }

        if (reverse)
        {
            // Reversing puts the largest weight last.
            Array.Reverse(weights);
        }

        return weights;
    }
}
