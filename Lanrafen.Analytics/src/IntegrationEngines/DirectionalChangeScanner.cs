/*
 * Turns per-instrument bar series into directional-change statistics. Scan cleans each
 * instrument's bars and the threshold list, then calls ScanSingle once per instrument and
 * threshold pair. ScanSingle walks the closes once, keeping a running extremum through
 * UpdateExtremum and confirming a turn when the close moves back from that extremum by the
 * effective threshold. Each turn adds coastline and a cycle duration, and may add an overshoot.
 * After the walk it turns these into per-day rates, averages, a composite score and overshoot
 * percentiles from Percentile, which needs its list sorted first. No state is shared between
 * calls, so each pair is scanned independently.
 */
using Lanrafen.Model.App;

namespace Lanrafen.Analytics.IntegrationEngines
{
    /// <summary>
    /// Scans a bucketed time series for Directional-Change (DC) events using
    /// zigzag detection.
    ///
    /// A turn is confirmed when price moves against the running extremum by
    /// at least the threshold. The local extremum is updated on every bar so
    /// the turn is detected at the first bar after the reversal crosses the
    /// threshold, not at the end of a later run.
    ///
    /// Thresholds are given in absolute price units by default.
    /// They can optionally be interpreted as percent of current extremum via
    /// thresholdIsPercent.
    /// </summary>
    public static class DirectionalChangeScanner
    {
        /// <summary>
        /// One row per instrument and threshold. Overshoot figures ending in InThresholds are
        /// overshoots divided by the effective threshold at the turn. The P50, P75 and P90 values,
        /// the tail ratios and the maximum are taken over overshoot entries only, while the PerDc
        /// averages divide by all turns.
        /// </summary>
        public class DcScanResult
        {
            public string Identifier { get; set; }
            public string Symbol { get; set; }
            public double Threshold { get; set; }
            public int DcCount { get; set; }
            /// <summary>
            /// Sum of the absolute price moves from each leg's start price to the close of the bar
            /// that confirmed the next turn.
            /// </summary>
            public double Coastline { get; set; }
            public double CoastlinePerDay { get; set; }
            public double DcPerDay { get; set; }
            public int OvershootCount { get; set; }
            public double OvershootSum { get; set; }
            public double OvershootPerDc { get; set; }
            public double OvershootPerDcInThresholds { get; set; }
            public double OvershootP50InThresholds { get; set; }
            public double OvershootP75InThresholds { get; set; }
            public double OvershootP90InThresholds { get; set; }
            public double OvershootTailGt2Ratio { get; set; }
            public double OvershootTailGt3Ratio { get; set; }
            public double MaxOvershootInThresholds { get; set; }
            /// <summary>
            /// Share of turns whose completed leg was longer than the threshold, that is
            /// OvershootCount / DcCount.
            /// </summary>
            public double MeanRevertRate { get; set; }
            public double AvgCycleMinutes { get; set; }
            public double Score { get; set; }
        }

        public static List<DcScanResult> Scan(
            Dictionary<string, List<Bucket>> bucketsByInstrument,
            IEnumerable<double> thresholds,
            bool thresholdIsPercent = false)
        {
            var results = new List<DcScanResult>();
            if (bucketsByInstrument == null || thresholds == null)
                return results;

            // Zero, negative and duplicate thresholds are dropped, so for example {0.5, 0.5, 0,
            // -1} scans only 0.5.
            var thresholdArray = thresholds.Where(t => t > 0d).Distinct().ToArray();
            if (thresholdArray.Length == 0)
                return results;

            foreach (var kv in bucketsByInstrument)
            {
                var key = kv.Key;
                // Bars are sorted by time and non-positive closes are removed; if fewer than two
                // bars remain, the instrument produces no rows.
                var buckets = kv.Value?.OrderBy(b => b.DateTime).Where(b => b.Close > 0).ToList();
                if (buckets == null || buckets.Count < 2)
                    continue;

                foreach (var threshold in thresholdArray)
                {
                    // Results come out instrument by instrument, and within each instrument in the
                    // order the thresholds first appear.
                    var r = ScanSingle(key, buckets, threshold, thresholdIsPercent);
                    results.Add(r);
                }
            }

            return results;
        }

        private static DcScanResult ScanSingle(
            string identifier,
            List<Bucket> buckets,
            double threshold,
            bool thresholdIsPercent)
        {
            // direction: 1 = tracking up-move (looking for DOWN turn), -1 = tracking
            // down-move (looking for UP turn), 0 = searching for initial direction
            var direction = 0;
            // The first bar seeds the leg start and the extremum, and the loop then starts from
            // the second bar.
            var lastStartExtreme = buckets[0].Close;
            var lastStartTime = buckets[0].DateTime;
            var extremum = lastStartExtreme;

            var dcCount = 0;
            var coastline = 0.0;
            var overshootCount = 0;
            var overshootSum = 0.0;
            var overshootsInThresholds = new List<double>(buckets.Count);

            var cycleMinutes = new List<double>();

            foreach (var bucket in buckets.Skip(1))
            {
                var price = bucket.Close;

                // Until the first move of threshold size, the extremum is the highest close so far
                // and no turn is counted. This phase compares against threshold itself, not the
                // percent-scaled value.
                if (direction == 0)
                {
                    extremum = UpdateExtremum(extremum, price, 0);

                    if (price - extremum >= threshold)
                    {
                        direction = 1;
                        extremum = price;
                        lastStartExtreme = price;
                        lastStartTime = bucket.DateTime;
                    }
                    else if (extremum - price >= threshold)
                    {
                        // A drop of at least the threshold below that high starts tracking a
                        // down-move from this bar, which also becomes the first leg's start.
                        direction = -1;
                        extremum = price;
                        lastStartExtreme = price;
                        lastStartTime = bucket.DateTime;
                    }

                    continue;
                }

                // Update running extremum with this bar's price.
                extremum = UpdateExtremum(extremum, price, direction);

                // In percent mode the threshold is a fraction of the extremum: a threshold of 0.01
                // with an extremum of 200 gives 2 price units.
                var effectiveThreshold = thresholdIsPercent
                    ? Math.Abs(extremum) * threshold
                    : threshold;

                // Catches a zero extremum in percent mode, which would give a zero threshold.
                if (effectiveThreshold <= 0)
                    continue;

                bool turned = false;

                // In an up-move the extremum is the highest close since the leg began, and a close
                // at least the threshold below it confirms a down turn; down-moves mirror this
                // against the lowest close.
                if (direction > 0 && (extremum - price) >= effectiveThreshold)
                {
                    turned = true;
                }
                else if (direction < 0 && (price - extremum) >= effectiveThreshold)
                {
                    turned = true;
                }

                if (turned)
                {
                    // Overshoot of the leg we're completing, which runs from
                    // the previous turn price to the current extremum.
                    if (direction > 0)
                    {
                        var leg = extremum - lastStartExtreme;
                        // Only legs longer than the threshold record an overshoot. Example: leg
                        // start 100, peak 107, threshold 2, and a close of 105 confirms the turn;
                        // the leg is 7, the overshoot is 5, which is 2.5 in thresholds.
                        if (leg > effectiveThreshold)
                        {
                            var o = Math.Max(0.0, leg - effectiveThreshold);
                            overshootSum += o;
                            overshootCount++;
                            overshootsInThresholds.Add(o / effectiveThreshold);
                        }
                    }
                    else
                    {
                        var leg = lastStartExtreme - extremum;
                        if (leg > effectiveThreshold)
                        {
                            var o = Math.Max(0.0, leg - effectiveThreshold);
                            overshootSum += o;
                            overshootCount++;
                            overshootsInThresholds.Add(o / effectiveThreshold);
                        }
                    }

                    // The new turn closes the leg that started at
                    // lastStartTime/lastStartExtreme. Track its coastline & duration.
                    coastline += Math.Abs(price - lastStartExtreme);
                    dcCount++;
                    // In the example the coastline grows by |105 - 100| = 5. The cycle runs from
                    // the previous turn bar, or from the initial-direction bar, to this bar.
                    cycleMinutes.Add((bucket.DateTime - lastStartTime).TotalMinutes);

                    // The next leg starts at this bar's close, not at the extremum, so in the
                    // example the new down-leg starts at 105 and its running low begins there.
                    lastStartExtreme = price;
                    lastStartTime = bucket.DateTime;

                    direction = -direction;
                    extremum = price;
                }
            }

            // The 1e-6 day floor keeps the per-day rates finite when the first and last bars share
            // a timestamp.
            var totalDays = Math.Max(
                1e-6,
                (buckets.Last().DateTime - buckets.First().DateTime).TotalDays);

            var coastlinePerDay = coastline / totalDays;
            var dcPerDay = dcCount / totalDays;
            var meanRevert = dcCount > 0 ? (double)overshootCount / dcCount : 0.0;
            var overshootPerDc = dcCount > 0 ? overshootSum / dcCount : 0.0;
            // Divides by all turns, so turns without an overshoot count as zero.
            var overshootPerDcInThresholds = dcCount > 0 ? overshootsInThresholds.Sum() / dcCount : 0.0;
            var avgCycle = cycleMinutes.Count > 0 ? cycleMinutes.Average() : 0.0;
            // Average cycles shorter than an hour count as one hour in the score. Example: 4 turns
            // per day, half of them with an overshoot, 1.2 thresholds of overshoot per turn and
            // 120-minute cycles give sqrt(4) * 0.5 * 1.2 / 2 = 0.6.
            var hours = Math.Max(1.0, avgCycle / 60.0);

            // Recommendation: many events (sqrt), overshoot rate (overshootCount/dcCount),
            // overshoot size in thresholds, per hour of average cycle
            var score = (dcPerDay > 0 ? Math.Sqrt(dcPerDay) : 0) * meanRevert * overshootPerDcInThresholds / hours;

            // The sort is needed before Percentile is called and before the last entry is read as
            // the maximum.
            overshootsInThresholds.Sort();

            var overshootP50 = Percentile(overshootsInThresholds, 0.50);
            var overshootP75 = Percentile(overshootsInThresholds, 0.75);
            var overshootP90 = Percentile(overshootsInThresholds, 0.90);
            // Tail ratios are shares of overshoot entries above 2 or 3 thresholds, not shares of
            // all turns.
            var overshootTailGt2 = overshootsInThresholds.Count > 0
                ? overshootsInThresholds.Count(o => o > 2.0) / (double)overshootsInThresholds.Count
                : 0.0;
            var overshootTailGt3 = overshootsInThresholds.Count > 0
                ? overshootsInThresholds.Count(o => o > 3.0) / (double)overshootsInThresholds.Count
                : 0.0;
            var maxOvershootInThresholds = overshootsInThresholds.Count > 0
                ? overshootsInThresholds[^1]
                : 0.0;

            // Symbol comes from the first sorted bar and falls back to the dictionary key when it
            // is null.
            return new DcScanResult
            {
                Identifier = identifier,
                Symbol = buckets.First().Symbol ?? identifier,
                Threshold = threshold,
                DcCount = dcCount,
                Coastline = coastline,
                CoastlinePerDay = coastlinePerDay,
                DcPerDay = dcPerDay,
                OvershootCount = overshootCount,
                OvershootSum = overshootSum,
                OvershootPerDc = overshootPerDc,
                OvershootPerDcInThresholds = overshootPerDcInThresholds,
                OvershootP50InThresholds = overshootP50,
                OvershootP75InThresholds = overshootP75,
                OvershootP90InThresholds = overshootP90,
                OvershootTailGt2Ratio = overshootTailGt2,
                OvershootTailGt3Ratio = overshootTailGt3,
                MaxOvershootInThresholds = maxOvershootInThresholds,
                MeanRevertRate = meanRevert,
                AvgCycleMinutes = avgCycle,
                Score = score
            };
        }

        private static double UpdateExtremum(double extremum, double price, int direction)
        {
            // Direction 0 (searching) and direction 1 both track the highest close; -1 tracks the
            // lowest.
            if (direction >= 0)
                return Math.Max(extremum, price);
            return Math.Min(extremum, price);
        }

        /// <summary>
        /// Interpolates linearly between the nearest ranks of an ascending list and returns 0 for
        /// an empty list. Example: five values at 0.9 give position 3.6, so the result is 0.4 of
        /// the fourth value plus 0.6 of the fifth.
        /// </summary>
        private static double Percentile(List<double> sortedValues, double percentile)
        {
            if (sortedValues == null || sortedValues.Count == 0)
                return 0.0;

            if (percentile <= 0)
                return sortedValues.First();

            if (percentile >= 1)
                return sortedValues.Last();

            var position = (sortedValues.Count - 1) * percentile;
            var lowerIndex = (int)Math.Floor(position);
            var upperIndex = (int)Math.Ceiling(position);

            if (lowerIndex == upperIndex)
                return sortedValues[lowerIndex];

            var weight = position - lowerIndex;
            return sortedValues[lowerIndex] * (1.0 - weight) + sortedValues[upperIndex] * weight;
        }
    }
}
