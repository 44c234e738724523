/*
 * Builds a cross-sectional mean-reversion basket from a table of closes, one column per symbol.
 * CalculateReturns turns consecutive rows into simple returns. CalculateSignal sums each symbol's
 * returns over a rolling window and weights symbols against that sum relative to the basket mean.
 * The public entry points then either report the latest weights with a dispersion figure, chain
 * signals onto later returns as a cumulative percentage curve, or replay them as rebalancing
 * trades through per-symbol PNL trackers. Symbols are matched to data purely by column position
 * throughout.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.PriceEngines;

public static class RollingBasketEngine
{
    private const double MAX_RETURN_PER_INTERVAL = 0.5;

    public static (Dictionary<string, double>,double) CalculateWindowSignal(MatrixTable table, int rollWindow = 2)
    {
        var returns = CalculateReturns(table);
        var signals = CalculateSignal(returns, rollWindow);

        if (signals.Count == 0)
        {
            return (new Dictionary<string, double>(), 0.0);
        }

        var latestSignal = signals.Last();
        var symbols = table.Columns.Keys.ToArray();
        var weightMap = new Dictionary<string, double>(symbols.Length);

        for (var i = 0; i < symbols.Length; i++)
        {
            // Weights are assigned by position, so this relies on Columns.Keys enumerating in the
            // same order as the data columns.
            weightMap[symbols[i]] = latestSignal.Datas[i];
        }

        var volatility = 0.0;
        // A non-empty signal list guarantees at least rollWindow returns, so this is exactly the
        // window behind latestSignal.
        var recentReturns = returns.Skip(Math.Max(0, returns.Count - rollWindow)).ToList();
        
        if (recentReturns.Count > 0)
        {
            var qtySums = new double[table.Columns.Count];
            
            for (var i = 0; i < qtySums.Length; i++)
            {
                qtySums[i] = recentReturns.Select(x => x.Datas[i]).Sum();
            }
            
            var mean = qtySums.Average();
            // The largest absolute gap between one symbol's summed return and the basket mean,
            // i.e. the biggest unnormalised deviation behind the latest weights.
            volatility = qtySums.Select(x => mean - x).ToArray().Max(Math.Abs);
        }

        return (weightMap, volatility);
    }
    
    public static List<ChartContent> CalculateCumulativeReurns(
        MatrixTable table, int period = 4, int shift = 1)
    {
        var returns = CalculateReturns(table);
        var signals = CalculateSignal(returns, period);

        // The returns list is passed on and trimmed in place by GetCumulativeReturn.
        return GetCumulativeReturn(returns,signals, shift);
    }
    
    public static List<DataArray> CalculateSignal(List<DataArray> returns, int rollWindow)
    {
        var window = new List<double[]>();
        var signals = new List<DataArray>();

        if (returns.Count == 0)
        {
            return signals;
        }
        
        foreach (var ret in returns)
        {
            window.Add(ret.Datas);
            while (window.Count > rollWindow)
            {
                window.RemoveAt(0);
            }
            
            // The first signal appears on the rollWindow-th return, dated to it.
            if (window.Count == rollWindow)
            {
                var qtySums = new double[ret.Datas.Length];
                
                for (var i = 0; i < qtySums.Length; i++)
                {
                    qtySums[i] = window.Select(x => x[i]).Sum();
                } 
                
                var mean = qtySums.Average();

                var meanDifference = qtySums.Select(x => mean - x ).ToArray();
                var absSum = meanDifference.Sum(Math.Abs);
                // Weights oppose recent performance, sum to zero, and have absolute values summing
                // to 1. Sums [0.02, 0, -0.02] give [-0.5, 0, 0.5]. If every sum is equal, absSum
                // is zero and every weight becomes NaN.
                var signal = meanDifference.Select(x => x / absSum).ToArray();
                signals.Add(new DataArray(ret.Date,signal));
            }
        }

        return signals;
    }

    public static List<ChartContent> GetCumulativeReturn(
        List<DataArray> returns, List<DataArray> signals, int shift)
    {
        var result = new List<ChartContent>();

        // Drops leading returns from the caller's list until it starts on the first signal's date;
        // if no date ever matches, the list empties and the result is empty.
        while (returns.Count > 0 && signals.Count > 0 && returns[0].Date != signals[0].Date)
        {
            returns.RemoveAt(0);
        }
        
        var cumulativeReturn = 0.0;

        for (var i = shift; i < returns.Count && i - shift < signals.Count; i++){
            
            // calculate PNL
            
            var currentReturn = returns[i];
            // A signal dated at return k is applied to return k + shift, e.g. shift 1 trades the
            // next interval's return.
            var currentSignal = signals[i-shift];

            var pnl = 0.0;

            for (var j = 0; j < currentReturn.Datas.Length; j++)
            {
                pnl += currentReturn.Datas[j] * currentSignal.Datas[j];
            }
            
            // IsNormal is false for NaN, infinity and exact zero, so those intervals add no point
            // to the curve.
            if (!double.IsNormal(pnl))
            {
                continue;
            }
            
            // Accumulated in percent, so a 0.01 basket return adds 1.
            cumulativeReturn += pnl * 100;
            result.Add(new ChartContent("Rolling Basket", cumulativeReturn, currentReturn.Date));
        }
        return result;
    }
    
    public static List<DataArray> CalculateReturns(MatrixTable table)
    {
        var result = new List<DataArray>();
        
        for (var i = 1; i < table.Rows.Count; i++)
        {
            var prevBuckets = table.Rows[i - 1];
            var buckets = table.Rows[i];
            
            var returns = new double[table.Columns.Count];

            for (int j = 0; j < table.Columns.Count; j++)
            {
                // A previous close of zero yields an infinite or NaN return here.
                returns[j] = (buckets[j].Close - prevBuckets[j].Close)
                             / prevBuckets[j].Close;
            }
            
            result.Add(new DataArray(buckets[0].DateTime, returns));
        }
        
        return result;
    }

    public static List<ChartContent> CalculateTargetedReturns(
        MatrixTable table, int period, int shift)
    {
        var returns = CalculateReturns(table);
        var signals = CalculateSignal(returns, period);
        var shiftedSignals = new List<DataArray>();

        foreach (var s in signals)
        {
            // Moves each signal forward by shift positions in the return series and re-dates it to
            // the return found there.
            var idx = returns.FindIndex(x => x.Date == s.Date) + shift;
            if (idx >= 0 && idx < returns.Count)
            {
                shiftedSignals.Add(new DataArray(returns[idx].Date, s.Datas));
            }
        }
                
        return CalculatePnls(table, shiftedSignals);
    }

    /// <summary>
    /// Rebalances each symbol towards its signal weight of the capital.
    /// Calculates the unrealized and realized pnls.
    /// </summary>
    private static List<ChartContent> CalculatePnls(MatrixTable table, List<DataArray> signals)
    {
        // Signal weights are fractions of this notional.
        const int capital = 1000;
        
        var pnls = new PNL[table.Columns.Count];
        
        for (var i = 0; i < table.Columns.Count; i++)
        {
            pnls[i] = new PNL();
        }

        var result = new List<ChartContent>();
        
        foreach (var row in table.Rows)
        {
            var signal = signals.FirstOrDefault(x => x.Date == row[0].DateTime);
            
            for (var i = 0; i < pnls.Length; i++)
            {
                // Every tracker gets the row's close before any trade, including rows without a
                // signal.
                pnls[i].PriceUpdate(row[i].Close, 1.0);
            }

            if (signal == null)
            {
                continue;
            }
                        
            for (var i = 0; i < signal.Datas.Length; i++)
            {
                var pnl = pnls[i];
                var bucket = row[i];
                
                // Target units minus held units, e.g. weight 0.5 at close 20 targets 25 units, so
                // holding 10 means buying 15.
                var quantityChange = (signal.Datas[i] * capital)/bucket.Close -pnl.Position;
                var side = quantityChange > 0 ? Side.Buy : Side.Sell;
                var volume = Math.Abs(quantityChange);

                // Trades under 10 in notional are skipped, and the negated comparison also skips a
                // NaN volume.
                if (!(volume * bucket.Close >= 10))
                {
                    continue;
                }
                
                var order = new TradeOrderData()
                {
                    Volume = volume,
                    Side = side,
                    Price = bucket.Close
                };
                
                pnl.TradeUpdate(order);
            }

            var totalPnl = pnls.Sum(x => x.Pnl);
            
            // Points are emitted only on rows with a signal, as the sum of every tracker's Pnl.
            result.Add(new ChartContent("Rolling Basket", totalPnl, signal.Date));
        }
        
        return result;
    }
}
