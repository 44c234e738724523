/*
 * Static numeric and formatting helpers: price statistics, technical indicators, size and count
 * strings, lenient parsing and lazy chunking. No mutable state is shared; only the two suffix
 * tables are shared, and they are only read. Indicators build on each other: MACD calls
 * CalculateEMA repeatedly and Bollinger reuses CalculateSMA, so a change to either base function
 * carries through.
 */
using System.Globalization;

namespace Lanrafen.Analytics.Helpers
{
    public static class MathHelper
    {
        private static readonly string[] SizeSuffixes = ["bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"];
        private static readonly string[] suffixes = ["", "K", "M", "B", "T"];

        public static string CreateId()
        {
            // Returns, in hex, the number of 100-ns ticks since midnight on the first of the
            // current UTC month, so values grow within a month and restart near zero when a new
            // month begins.
            return ((DateTime.UtcNow.Ticks - new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).Ticks).ToString("X"));
        }

        public static double PercentData(double baseVal, double percVal, int precision = 2)
        {
            return Math.Round(baseVal + (baseVal * percVal) / 100.0, precision);
        }

        public static string Decodestring(string[] rowData, int pos)
        {
            if (pos < rowData.Length)
            {
                return rowData[pos];
            }
            return string.Empty;
        }

        public static int GetBits(this double data)
        {
            // Reads the scale byte from the decimal's flags word, which is the count of digits
            // after the decimal point: 1.25 gives 2. A double outside decimal range throws
            // OverflowException on the cast.
            return BitConverter.GetBytes(decimal.GetBits((decimal)data)[3])[2];
        }

        public static double Map(double curValue, double curMax, double curMin, double expMax, double expMin)
        {
            // The maximum comes before the minimum in both argument pairs. Mapping 15 from 20..10
            // onto 100..0 gives 50.
            curValue = Math.Min(curMax, Math.Max(curMin, curValue));  // Force curValue between curMin and curMax
            var curPerc = (curValue - curMin) / (curMax - curMin);
            return expMin + curPerc * (expMax - expMin);
        }

        public static double CalculateVolatility(double[] prices) => CalculateVolatility(prices.AsSpan());

        public static double CalculateVolatility(ReadOnlySpan<double> prices)
        {
            // Population standard deviation of log returns, dividing by count rather than count -
            // 1. A step whose previous price is zero or negative is skipped, and fewer than two
            // usable returns give 0. Prices 100, 110, 121 give two equal returns of ln 1.1, so the
            // result is 0.
            if (prices.Length < 2) return 0;
            double sumLog = 0, sumLogSq = 0;
            int count = 0;

            for (int i = 1; i < prices.Length; i++)
            {
                var denominator = prices[i - 1];
                if (denominator <= 0) continue;

                double logRet = Math.Log(prices[i] / denominator);
                sumLog += logRet;
                sumLogSq += logRet * logRet;
                count++;
            }

            if (count < 2) return 0;
            double mean = sumLog / count;
            double variance = (sumLogSq / count) - (mean * mean);
            return Math.Sqrt(Math.Max(0, variance));
        }

        public static double CalculateReturn(List<Model.App.Bucket> buckets, int noOfDays)
        {
            // startTime begins at today's UTC midnight. Case 7 walks back to Monday, or stays on
            // today if it is Monday, and case 90 starts on the first of the month two months back,
            // so a May date starts on March 1.
            var startTime = DateTime.UtcNow.Date;
            switch (noOfDays)
            {
                case 7: //week
                    while (startTime.DayOfWeek != DayOfWeek.Monday) startTime = startTime.AddDays(-1);
                    break;

                case 30: //month
                    startTime = new DateTime(startTime.Year, startTime.Month, 1);
                    break;

                case 90: //quater
                    startTime = new DateTime(startTime.Year, startTime.Month, 1).AddMonths(-2);
                    break;

                case 365: //year
                    startTime = new DateTime(startTime.Year, 1, 1);
                    break;

                default:
                    break;
            }

            // Takes the last bucket in list order at or before startTime. Any other noOfDays
            // value keeps today's date. Return is the percent change to the last close, e.g. 100
            // to 110 gives 10.
            var bucketSt = buckets.LastOrDefault(x => x.DateTime <= startTime);
            var bucketEd = buckets.LastOrDefault();
            if (bucketSt != null && bucketEd != null)
            {
                return Math.Round((((bucketEd.Close - bucketSt.Close) * 100.0d) / bucketSt.Close), 2);
            }
            return 0;
        }

        public static double[] CalculateReturns(double[] prices)
        {
            // The result is one shorter than the input: 100, 110, 99 gives 0.1 and -0.1.
            var returns = new double[prices.Length - 1];
            for (int i = 1; i < prices.Length; i++)
            {
                var _returns = ((prices[i] - prices[i - 1]) / prices[i - 1]);
                returns[i - 1] = _returns;
            }
            return returns;
        }
        public static string ConvertBytes(long freeBytes)
        {
            return SizeSuffix(freeBytes, 2);
        }

        private static string SizeSuffix(Int64 value, int decimalPlaces = 1)
        {
            if (value == 0) { return string.Format("{0:n" + decimalPlaces + "} bytes", 0); }
            // mag is the whole power of 1024. If the rounded figure reaches 1000, the next unit is
            // used: 1,048,000 bytes is 1023.44 KB, so it shows as 1.00 MB.
            var mag = (int)Math.Log(value, 1024);
            var adjustedSize = (decimal)value / (1L << (mag * 10));
            if (Math.Round(adjustedSize, decimalPlaces) >= 1000) { mag += 1; adjustedSize /= 1024; }
            return string.Format("{0:n" + decimalPlaces + "} {1}",
                adjustedSize,
                SizeSuffixes[mag]);
        }

        public static double DecodeDouble(string data)
        {
            // A failed parse, including null or empty text, leaves result at 0. NumberStyles.Any
            // accepts signs, thousands separators, exponents and currency symbols.
            double.TryParse(data, NumberStyles.Any, CultureInfo.InvariantCulture, out double result);
            return result;
        }

        public static string ConvertHumanDigit(double data)
        {
            if (data < 1000) return data.ToString("0.##");
            // Every three digits step up one suffix: 1,500,000 gives rank 2 and "1.5M". Ranks are
            // capped at T, so 5e15 shows as "5000T".
            var rankIdx = ((int)Math.Log10(data)) / 3;
            if (rankIdx >= suffixes.Length) rankIdx = suffixes.Length - 1;
            return (data / Math.Pow(1000, rankIdx)).ToString("0.##") + suffixes[rankIdx];
        }

        public static IEnumerable<IEnumerable<T>> ChunkBy<T>(IEnumerable<T> source, int chunkSize)
        {
            // Because this is an iterator, the check and all reading of source happen only when
            // enumeration starts, not at the call.
            if (chunkSize <= 0)
                throw new ArgumentException("Chunk size must be greater than zero.", nameof(chunkSize));

            var chunk = new List<T>(chunkSize);

            foreach (var item in source)
            {
                chunk.Add(item);
                if (chunk.Count == chunkSize)
                {
                    yield return chunk;
                    chunk = new List<T>(chunkSize);
                }
            }

            if (chunk.Count > 0)
                yield return chunk;
        }

        /// <summary>
        /// Averages the last period prices, or all of them if there are fewer. An empty array makes
        /// Average throw.
        /// </summary>
        public static double CalculateSMA(double[] prices, int period) => prices.TakeLast(period).Average();

        public static double CalculateEMA(double[] prices, int period)
        {
            if (prices.Length < period) return prices.Average();
            // Too-short input falls back to a plain mean. Otherwise the first period prices seed
            // the EMA, and each later price gets weight 2 / (period + 1), which is 0.2 for period
            // 9.
            double multiplier = 2.0 / (period + 1);
            double ema = prices.Take(period).Average();
            for (int i = period; i < prices.Length; i++) ema = (prices[i] * multiplier) + (ema * (1 - multiplier));
            return ema;
        }

        public static double CalculateRSI(double[] prices, int period)
        {
            // Only the last period + 1 prices are read, counted back from the end of the array.
            if (prices.Length < period + 1) return 50;
            double gain = 0, loss = 0;
            for (int i = prices.Length - period; i < prices.Length; i++)
            {
                var diff = prices[i] - prices[i - 1];
                if (diff > 0) gain += diff; else loss -= diff;
            }
            // Plain means over one window, not Wilder smoothing. With no losses the result is 100,
            // even for a flat series. A gain of 6 against a loss of 2 gives rs 3 and an RSI of 75.
            gain /= period; loss /= period;
            if (loss == 0) return 100;
            double rs = gain / loss;
            return 100 - (100 / (1 + rs));
        }

        public static (double MACD, double Signal, double Histogram) CalculateMACD(double[] prices, int fastPeriod, int slowPeriod, int signalPeriod)
        {
            var fastEMA = CalculateEMA(prices, fastPeriod);
            var slowEMA = CalculateEMA(prices, slowPeriod);
            var macd = fastEMA - slowEMA;
            // The signal is an EMA over the MACD values from the slowPeriod-th price onward.
            var start = Math.Max(1, Math.Min(slowPeriod, prices.Length));
            // Each element recomputes both EMAs over a growing prefix, so the last element equals
            // macd and the work grows with the square of the price count.
            var macdSeries = Enumerable.Range(start, prices.Length - start + 1)
                .Select(n => CalculateEMA(prices[..n], fastPeriod) - CalculateEMA(prices[..n], slowPeriod))
                .ToArray();
            var signal = CalculateEMA(macdSeries, signalPeriod);
            return (macd, signal, macd - signal);
        }

        public static (double Upper, double Middle, double Lower) CalculateBollingerBands(double[] prices, int period, double stdDev)
        {
            var sma = CalculateSMA(prices, period);
            // Population variance over the same last period prices. stdDev multiplies the
            // deviation, so a value of 2 places the bands two deviations from the SMA.
            var variance = prices.TakeLast(period).Select(p => Math.Pow(p - sma, 2)).Average();
            var sd = Math.Sqrt(variance);
            var upper = sma + (stdDev * sd);
            var lower = sma - (stdDev * sd);
            return (upper, sma, lower);
        }

        public static double CalculateStochastic(double[] highs, double[] lows, double[] closes, int period)
        {
            if (closes.Length < period) return 50;
            var currentClose = closes.Last();
            var highestHigh = highs.TakeLast(period).Max();
            var lowestLow = lows.TakeLast(period).Min();
            // Only closes is length-checked. Shows where the last close sits in the high-low
            // range: close 105 with low 100 and high 110 gives 50.
            return 100 * ((currentClose - lowestLow) / (highestHigh - lowestLow));
        }
    }
}
