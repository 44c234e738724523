/*
 * Computes pairwise correlations between configured instruments over four trailing windows that
 * end at the matrix's last timestamp, plus their average. Run starts the 1, 3, 7 and 30 day
 * windows in parallel, each writing its own response property, and averages them once all four
 * finish. RunRelation pairs each config with every later one, can turn closes into returns, and
 * applies Pearson, Spearman or Kendall. A pair that cannot be computed scores 0 and is still
 * listed.
 */
namespace Lanrafen.Analytics.IntegrationEngines
{
    using Lanrafen.Analytics.PriceEngines;
    using Lanrafen.Model.App;
    using Lanrafen.Model.Configs;
    using Lanrafen.Model.Node;
    using MathNet.Numerics.LinearAlgebra.Double;
    using MathNet.Numerics.Statistics;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public static class CoRelationTest
    {
        public static async Task<CoRelationResponse> Run(MatrixTable matTable, List<InstrumentConfig> configs, CoRelationInputMode inputMode = CoRelationInputMode.Close, CoRelationMethod method = CoRelationMethod.Pearson)
        {
            var response = new CoRelationResponse();
            try
            {
                // The window end comes from the first cell of the last row; an empty table or row
                // returns early with a message.
                var lastPoint = matTable.Rows.LastOrDefault()?.FirstOrDefault()?.DateTime;
                if (!lastPoint.HasValue)
                {
                    response.Message = "No matrix data available.";
                    return response;
                }

                var tasks = new List<Task>
                {
                    Task.Run(() =>response.Days1 = RunRelation(matTable, configs, lastPoint.Value.AddDays(-1), inputMode, method)),
                    Task.Run(() =>response.Days3 = RunRelation(matTable, configs, lastPoint.Value.AddDays(-3), inputMode, method)),
                    Task.Run(() =>response.Days7 = RunRelation(matTable, configs, lastPoint.Value.AddDays(-7), inputMode, method)),
                    Task.Run(() =>response.Days30 = RunRelation(matTable, configs, lastPoint.Value.AddDays(-30), inputMode, method)),
                };

                // If any task throws, WhenAll rethrows, the catch stores the message in Message,
                // and Average is left unset.
                await Task.WhenAll(tasks);
                response.Average = RunAverage(response.Days1, response.Days3, response.Days7, response.Days30);
            }
            catch (Exception e)
            {
                response.Message = e.Message;
            }
            

            return response;
        }

        private static ADFResult[] RunAverage(ADFResult[] days1, ADFResult[] days3, ADFResult[] days7, ADFResult[] days30)
        {
            // Windows are combined by index; this works because each window walks the same configs
            // and columns in the same order and adds one result per available pair. Example: 0.8,
            // 0.6, 0.4 and 0.2 average to 0.5.
            var result = new ADFResult[days1.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var r = new ADFResult { SymbolA = days1[i].SymbolA, SymbolB = days1[i].SymbolB, CoRelationValue = (days1[i].CoRelationValue + days3[i].CoRelationValue + days7[i].CoRelationValue + days30[i].CoRelationValue) / 4 };
                result[i] = r;
            }

            return result;
        }

        private static ADFResult[] RunRelation(MatrixTable table, List<InstrumentConfig> configs, DateTime start, CoRelationInputMode inputMode, CoRelationMethod method)
        {
            var result = new List<ADFResult>();
            for (int j = 0; j < configs.Count - 1; j++)
            {
                var row1 = configs[j];

                // A config with no column produces no results for any of its pairs.
                if (!table.Columns.TryGetValue(row1.Identifier, out var b1))
                {
                    continue;
                }

                for (int i = j + 1; i < configs.Count; i++)
                {
                    var row2 = configs[i];

                    if (!table.Columns.TryGetValue(row2.Identifier, out var b2))
                    {
                        continue;
                    }

                    // Both series keep only points strictly after start and are then matched by
                    // position, not by timestamp.
                    var source = b1.Where(x => x.DateTime > start).Select(x => x.Close).ToArray();
                    var target = b2.Where(x => x.DateTime > start).Select(x => x.Close).ToArray();

                    var coResult = 0d;
                    try
                    {
                        source = TransformSeries(source, inputMode);
                        target = TransformSeries(target, inputMode);

                        // Correlation runs only with more than two points and equal lengths;
                        // otherwise, or on an exception or a non-finite result, the pair scores 0.
                        if (source.Length > 2 && source.Length == target.Length)
                        {
                            coResult = CalculateCorrelation(source, target, method);
                        }

                        if (!double.IsFinite(coResult))
                        {
                            coResult = 0d;
                        }

                    }
                    catch
                    {
                        //ignored
                    }

                    result.Add(new ADFResult{ SymbolA = row1.Symbol, SymbolB = row2.Symbol, CoRelationValue = coResult});
                }
            }

            return result.ToArray();
        }

        private static double CalculateCorrelation(double[] sourceIn, double[] targetIn, CoRelationMethod method)
        {
            return method switch
            {
                CoRelationMethod.Spearman => Correlation.Spearman(sourceIn, targetIn),
                CoRelationMethod.Kendall => CalculateKendallTau(sourceIn, targetIn),
                _ => Correlation.Pearson(sourceIn, targetIn),
            };
        }

        /// <summary>
        /// Tau-b over all index pairs: pairs tied in both series are skipped, and a pair tied in
        /// one series adds only to the other series' denominator term. Example: x = [1, 2, 3], y =
        /// [1, 3, 2] gives 2 concordant and 1 discordant, n0 = n1 = 3, tau = 1/3.
        /// </summary>
        private static double CalculateKendallTau(double[] x, double[] y)
        {
            int len = Math.Min(x.Length, y.Length);
            if (len < 2)
            {
                return 0d;
            }

            long concordant = 0;
            long discordant = 0;
            long xTies = 0;
            long yTies = 0;

            for (int i = 0; i < len - 1; i++)
            {
                for (int j = i + 1; j < len; j++)
                {
                    double dx = x[j] - x[i];
                    double dy = y[j] - y[i];

                    int signX = Math.Sign(dx);
                    int signY = Math.Sign(dy);

                    if (signX == 0 && signY == 0)
                    {
                        continue;
                    }
                    else if (signX == 0)
                    {
                        xTies++;
                    }
                    else if (signY == 0)
                    {
                        yTies++;
                    }
                    else if (signX == signY)
                    {
                        concordant++;
                    }
                    else
                    {
                        discordant++;
                    }
                }
            }

            long n0 = concordant + discordant + xTies; // no y tie denominator component
            long n1 = concordant + discordant + yTies; // no x tie denominator component
            double denominator = Math.Sqrt((double)n0 * n1);
            // A series with no untied pair, such as a constant one, gives 0 instead of a division
            // by zero.
            if (denominator <= 0)
            {
                return 0d;
            }

            return (concordant - discordant) / denominator;
        }

        private static double[] TransformSeries(double[] prices, CoRelationInputMode inputMode)
        {
            if (prices.Length == 0)
            {
                return Array.Empty<double>();
            }

            // Close mode returns the prices unchanged; other modes give one value per consecutive
            // pair, so the output is one element shorter.
            if (inputMode == CoRelationInputMode.Close)
            {
                return prices;
            }

            if (prices.Length < 2)
            {
                return Array.Empty<double>();
            }

            var transformed = new double[prices.Length - 1];
            for (int i = 1; i < prices.Length; i++)
            {
                var prev = prices[i - 1];
                var curr = prices[i];

                var value = 0d;
                // A zero or non-finite previous price gives 0. LogReturns also needs both prices
                // positive, and any other mode takes the simple return. Example: 100 to 110 gives
                // 0.1 simple or about 0.0953 log.
                if (double.IsFinite(prev) && double.IsFinite(curr) && prev != 0)
                {
                    if (inputMode == CoRelationInputMode.LogReturns)
                    {
                        value = prev > 0 && curr > 0 ? Math.Log(curr / prev) : 0d;
                    }
                    else
                    {
                        value = (curr - prev) / prev;
                    }
                }

                transformed[i - 1] = double.IsFinite(value) ? value : 0d;
            }

            return transformed;
        }
    }
}
