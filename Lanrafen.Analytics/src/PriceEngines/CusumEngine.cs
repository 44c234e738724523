/*
 * Detects shifts in the mean of percentage log returns of bucket closes using a two-sided
 * cumulative-sum test. CalculateSignal measures one window against its overall mean and reports
 * the first side to cross the threshold. CalculateCuSum uses a rolling mean instead, adds one
 * chart point per return, and marks and restarts after every crossing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Model.App;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.PriceEngines;

    public class CusumEngine
    {
        /// <summary>
        /// Fewer than five buckets give Undefined. The mean covers every return in the list before
        /// the scan begins, and the first crossing decides the result.
        /// </summary>
        public static Side CalculateSignal(List<Bucket> buckets, double threshold, double drift)
        {
            if (buckets.Count < 5) return Side.Undefined;

            var returns = new double[buckets.Count - 1];
            for (int i = 1; i < buckets.Count; i++)
            {
                returns[i - 1] = Math.Log(buckets[i].Close / buckets[i - 1].Close) * 100.0;
            }

            var mean = returns.Average();
            double sPos = 0, sNeg = 0;

            for (int i = 0; i < returns.Length; i++)
            {
                var delta = returns[i] - mean - drift;
                // sPos is floored at zero and sNeg is capped at zero. Both use the same delta, so
                // a positive drift slows sPos and speeds sNeg.
                sPos = Math.Max(0, sPos + delta);
                sNeg = Math.Min(0, sNeg + delta);

                if (sPos > threshold) return Side.Buy;
                if (sNeg < -threshold) return Side.Sell;
            }

            return Side.Undefined;
        }

        /// <summary>
        /// Points begin once period returns are available. With period 3 and ten buckets there are
        /// nine returns and seven points, the first stamped with the fourth bucket.
        /// </summary>
        public static List<ChartContent> CalculateCuSum(Bucket[] buckets, int period, double threshold, double drift)
        {
            double sPos = 0, sNeg = 0;
            var collection = new List<ChartContent>();

            var returns = new double[buckets.Length - 1];
            for (int i = 1; i < buckets.Length; i++)
            {
                returns[i - 1] = Math.Log(buckets[i].Close / buckets[i - 1].Close) * 100.0;
            }

            double sum = 0;
            var queue = new Queue<double>();
            for (int i = 0; i < returns.Length; i++)
            {
                queue.Enqueue(returns[i]);
                sum += returns[i];

                if (queue.Count > period)
                {
                    // Keeps sum equal to the total of the last period returns, whose average is
                    // the baseline for the current return.
                    sum -= queue.Dequeue();
                }

                if (queue.Count >= period)
                {
                    var avg = sum / period;
                    var delta = returns[i] - avg - drift;
                    sPos = Math.Max(0, sPos + delta);
                    sNeg = Math.Min(0, sNeg + delta);

                    // Return i runs from bar i to bar i+1, so the close and the time shown are
                    // both from bar i+1.
                    var content = new ChartContent("Return", buckets[i+1].Close, buckets[i+1].DateTime);
                    if (sPos > threshold)
                    {
                        content.Marker = new ChartMarker()
                        {
                            time = content.Time,
                            position = "belowBar",
                            color = "Green",
                            shape = "arrowUp",
                            refData = "Buy",
                            text = "Buy"
                        };
                        // Both sums restart after a signal, so the next marker needs a fresh run
                        // of moves.
                        sPos = 0; sNeg = 0;
                    }
                    else if (sNeg < -threshold)
                    {
                        content.Marker = new ChartMarker()
                        {
                            time = content.Time,
                            position = "aboveBar",
                            color = "Red",
                            shape = "arrowDown",
                            refData = "Sell",
                            text = "Sell"
                        };
                        sPos = 0; sNeg = 0;
                    }

                    collection.Add(content);
                }
            }

            return collection;
        }
    }
