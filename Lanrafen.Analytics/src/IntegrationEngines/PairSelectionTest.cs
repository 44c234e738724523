/*
 * Turns bucket closes into per-instrument return series keyed by symbol, then scores every
 * numAssets-sized combination of those keys in parallel with a portmanteau criterion.
 * CreateStockData builds the input that FindBestPortfolioGreedy consumes, and CalculateReturns
 * supplies the simple returns.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Lanrafen.Analytics.PriceEngines;

namespace Lanrafen.Analytics.IntegrationEngines;

public static class PairSelectionTest
{
    public static Dictionary<string, List<double>> CreateStockData(Bucket[] allBuckets, InstrumentConfig[] configs)
    {
        MatrixTable table = new MatrixTable(allBuckets);
        Dictionary<string, List<double>> stockData = new Dictionary<string, List<double>>();

        foreach (KeyValuePair<string, List<Bucket>> col in table.Columns)
        {
            InstrumentConfig? cfg = configs.FirstOrDefault(x => x.Identifier == col.Key);
            List<double> ret = CalculateReturns([.. col.Value.Select(x => x.Close)]);
            string symbol = cfg?.Symbol;
            if (string.IsNullOrWhiteSpace(symbol) || stockData.ContainsKey(symbol))
            {
                symbol = col.Key; // Fallback to unique identifier if symbol is empty or duplicated
            }
            // If the identifier fallback is also already a key, this column's series is dropped
            // rather than overwriting an earlier one.
            if (!stockData.ContainsKey(symbol))
            {
                stockData.Add(symbol, ret);
            }
        }

        return stockData;
    }

    public static async Task<double> FindBestPortfolioGreedy(Dictionary<string, List<double>> stockData, UIDataTable<string> mainTable, int numAssets, int maxLag)
    {
        // Lower scores are better, so MaxValue lets the first finite score win; it is returned
        // unchanged when no combination yields a finite score.
        double globalBestScore = double.MaxValue;

        object gate = new object();
        var combinations = MicroPriceEngine.GetCombinations(stockData.Keys, numAssets);
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };
        await Task.Delay(100);
        Parallel.ForEach(combinations, options, combination =>
        {
            var combinedReturns = MicroPriceEngine.CombineStockReturns(stockData, [.. combination]);
            double score = MicroPriceEngine.PortmanteauCriterion(combinedReturns, maxLag);
            if (!double.IsFinite(score)) return;
            // The lock makes the compare, update and table add one step. Rows are added only when
            // a score beats the best so far, so which rows appear depends on thread scheduling.
            lock (gate)
            {
                if (score < globalBestScore)
                {
                    globalBestScore = score;
                    mainTable.Add(string.Join('.', combination), [score.ToString("N2")]);
                }
            }
        });

        return globalBestScore;
    }


    public static List<double> CalculateReturns(List<double> prices)
    {
        var returns = new List<double>();
        for (int i = 1; i < prices.Count; i++)
        {
            double curr = prices[i];
            double prev = prices[i - 1];
            double ret = 0.0;
            // A non-positive or non-finite previous price yields a zero return. The output is one
            // element shorter than the input: prices [10, 11, 0, 5] give [0.1, -1.0, 0.0].
            if (prev > 0 && double.IsFinite(prev) && double.IsFinite(curr))
            {
                ret = (curr - prev) / prev;
            }
            returns.Add(ret);
        }
        return returns;
    }
}
