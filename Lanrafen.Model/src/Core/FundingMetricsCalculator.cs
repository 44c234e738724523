/*
 * Derives funding-rate stability statistics for one instrument and hedge-basis statistics for a
 * pair of instruments from ticker history. For one history, samples are sorted by time, each
 * lookback window ending at the latest sample is bucketed into one rate per interval, and mean,
 * sample deviation, sign persistence and sign flips are taken from that series. A half-life comes
 * from the lag-one autocorrelation over the whole span, at the median observed spacing. For a
 * pair, prices are averaged per minute and matched by minute, and the spread yields basis
 * volatility in absolute terms and in basis points of the mid price.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Model.Core;

public static class FundingMetricsCalculator
{
    public static FundingStabilityMetrics ComputeFundingStabilityMetrics(IReadOnlyList<TickerInfo> history, FundingMetricsConfig config)
    {
        FundingStabilityMetrics result = new FundingStabilityMetrics();
        // Empty or null history yields a metrics object with all defaults rather than an error.
        if (history == null || history.Count == 0)
        {
            return result;
        }

        var ordered = history.OrderBy(x => x.DateTime).ToList();
        // Both windows end at the newest sample's timestamp, not at the current clock time, so
        // stale history still fills its windows.
        DateTime end = ordered[ordered.Count - 1].DateTime;

        result.Window24h = ComputeWindowMetrics(ordered, end, TimeSpan.FromHours(24), config);
        result.Window7d = ComputeWindowMetrics(ordered, end, TimeSpan.FromDays(7), config);
        // The half-life below is measured at this data-derived spacing, while the windows use the
        // configured interval.
        result.FundingIntervalHours = ComputeMedianIntervalHours(ordered, config.DefaultIntervalHours);
        result.HalfLifeHours = ComputeHalfLifeHours(ordered, result.FundingIntervalHours);
        return result;
    }

    public static FundingPairMetrics ComputePairMetrics(
        TickerInfo currentA,
        TickerInfo currentB,
        IReadOnlyList<TickerInfo> historyA,
        IReadOnlyList<TickerInfo> historyB,
        FundingMetricsConfig config)
    {
        FundingPairMetrics result = new FundingPairMetrics
        {
            ExchangeA = currentA?.Exchange,
            ExchangeB = currentB?.Exchange
        };

        // Either side empty leaves only the exchange names set; every numeric field keeps its
        // default.
        if (historyA == null || historyB == null || historyA.Count == 0 || historyB.Count == 0)
        {
            return result;
        }

        // Samples with an unset timestamp are dropped, and prices within the same minute are
        // averaged; a minute with no positive price averages to 0 through DefaultIfEmpty and is
        // then skipped by the matching loop.
        Dictionary<DateTime, double> aByTime = historyA
            .Where(x => x.DateTime != default)
            .GroupBy(x => RoundToMinute(x.DateTime))
            .ToDictionary(g => g.Key, g => g.Select(GetPrice).Where(x => x > 0).DefaultIfEmpty(0).Average());
        Dictionary<DateTime, double> bByTime = historyB
            .Where(x => x.DateTime != default)
            .GroupBy(x => RoundToMinute(x.DateTime))
            .ToDictionary(g => g.Key, g => g.Select(GetPrice).Where(x => x > 0).DefaultIfEmpty(0).Average());
        var spreadSeries = new List<double>();
        var midPriceSeries = new List<double>();
        foreach (var item in aByTime)
        {
            // Only minutes present on both sides with positive prices on both contribute, e.g. A
            // at 100.5 and B at 100.0 give basis 0.5 and mid 100.25.
            if (!bByTime.TryGetValue(item.Key, out double valueB) || item.Value <= 0 || valueB <= 0)
            {
                continue;
            }

            double basis = item.Value - valueB;
            spreadSeries.Add(basis);
            midPriceSeries.Add((item.Value + valueB) / 2.0d);
        }

        // A sample deviation needs at least two points, so fewer matched minutes return the
        // partially filled result.
        if (spreadSeries.Count < 2)
        {
            return result;
        }

        result.BasisVolatility = StdDev(spreadSeries);
        double avgMidPrice = midPriceSeries.Count > 0 ? midPriceSeries.Average() : 0;
        // Expresses the basis spread relative to price, e.g. a deviation of 5 on an average mid of
        // 50000 gives 5 / 50000 * 10000 = 1 bps.
        result.BasisVolatilityBps = avgMidPrice > 0 ? (result.BasisVolatility / avgMidPrice) * 10000.0d : 0;
        double meanSpreadAbs = 0;
        double hedgeCadence = 0;
        if (hedgeCadence <= 0)
        {
            hedgeCadence = config.DefaultIntervalHours;
        }

        double rebalancesPerDay = 24.0d / hedgeCadence;
        result.ExpectedRebalanceCount = meanSpreadAbs * rebalancesPerDay;
        // Scales the basis volatility in bps by the configured multiplier.
        result.AvgSpreadCostBps = result.BasisVolatilityBps * config.BasisVolToSpreadMultiplier;
        result.ExpectedHedgeSlippageBps = result.ExpectedRebalanceCount * result.AvgSpreadCostBps;
        return result;
    }

    private static FundingWindowMetrics ComputeWindowMetrics(List<TickerInfo> ordered, DateTime endTime, TimeSpan lookback, FundingMetricsConfig config)
    {
        // The window is inclusive at both ends: samples at exactly end minus lookback are kept.
        DateTime start = endTime - lookback;
        // The bucket width never goes below the configured minimum interval.
        double intervalHours = Math.Max(config.MinIntervalHours, config.DefaultIntervalHours);
        List<double> series = ResampleRates(ordered, start, endTime, TimeSpan.FromHours(intervalHours));
        FundingWindowMetrics result = new FundingWindowMetrics
        {
            SampleCount = series.Count
        };
        // A window with no samples reports SampleCount 0 and leaves the statistics at their
        // defaults.
        if (series.Count == 0)
        {
            return result;
        }

        double mean = series.Average();
        double vol = StdDev(series);
        // Coefficient of variation: deviation over absolute mean; with a zero mean the raw
        // deviation is used instead to avoid dividing by zero. The result is then floored at the
        // configured minimum.
        double normalized = Math.Abs(mean) > 0 ? vol / Math.Abs(mean) : vol;
        normalized = Math.Max(normalized, config.MinNormalizedVol);
        result.MeanFunding = mean;
        result.FundingVolatility = vol;
        result.NormalizedVolatility = normalized;
        result.Persistence = ComputePersistence(series, mean);
        result.InversionRate = ComputeInversionRate(series);
        return result;
    }

    private static double ComputePersistence(List<double> series, double mean)
    {
        // A zero mean has no sign to persist, so persistence is reported as 0.
        int meanSign = Math.Sign(mean);
        if (meanSign == 0 || series.Count == 0)
        {
            return 0;
        }

        // Zero rates never match a nonzero sign and so count against persistence, e.g. [+,+,0,-]
        // with a positive mean gives 2/4 = 0.5.
        int same = series.Count(x => Math.Sign(x) == meanSign);
        return (double)same / series.Count;
    }

    private static double ComputeInversionRate(List<double> series)
    {
        if (series.Count < 2)
        {
            return 0;
        }

        int inversions = 0;
        // A leading zero leaves previousSign at 0, so no flip can be counted until the first
        // nonzero sample.
        int previousSign = Math.Sign(series[0]);
        for (int i = 1; i < series.Count; i++)
        {
            int sign = Math.Sign(series[i]);
            if (sign == 0)
            {
                // Zeros are skipped without resetting previousSign, so a flip across a zero still
                // counts: [+,0,-,+] gives 2 flips over 3 gaps, about 0.67.
                continue;
            }

            if (previousSign != 0 && sign != previousSign)
            {
                inversions++;
            }

            previousSign = sign;
        }

        // The denominator counts every gap, including gaps that touch zeros.
        return (double)inversions / (series.Count - 1);
    }

    private static double ComputeHalfLifeHours(List<TickerInfo> ordered, double intervalHours)
    {
        if (ordered.Count < 2 || intervalHours <= 0)
        {
            return 0;
        }

        // The whole span from first to last sample is resampled at the median spacing, independent
        // of the 24h and 7d windows.
        List<double> series = ResampleRates(ordered, ordered[0].DateTime, ordered[ordered.Count - 1].DateTime, TimeSpan.FromHours(intervalHours));
        if (series.Count < 2)
        {
            return 0;
        }

        double mean = series.Average();
        double num = 0;
        double den = 0;
        // Accumulates the lag-one autocovariance and the lagged variance of the demeaned series;
        // their ratio is the least-squares AR(1) coefficient.
        for (int i = 1; i < series.Count; i++)
        {
            double prev = series[i - 1] - mean;
            double curr = series[i] - mean;
            num += prev * curr;
            den += prev * prev;
        }

        if (den == 0)
        {
            return 0;
        }

        double phi = num / den;
        // A half-life exists only for decay between 0 and 1; a non-positive or explosive
        // coefficient returns 0.
        if (phi <= 0 || phi >= 1)
        {
            return 0;
        }

        // Half-life in intervals is ln(0.5)/ln(phi), converted to hours, e.g. phi 0.5 at 8-hour
        // spacing gives 1 interval = 8 hours.
        return (-Math.Log(2) / Math.Log(phi)) * intervalHours;
    }

    /// <summary>
    /// Sample standard deviation with an n-1 divisor; fewer than two values return 0.
    /// </summary>
    private static double StdDev(List<double> values)
    {
        if (values.Count < 2)
        {
            return 0;
        }

        double mean = values.Average();
        double sum = values.Sum(x => (x - mean) * (x - mean));
        return Math.Sqrt(sum / (values.Count - 1));
    }

    private static double ComputeMedianIntervalHours(List<TickerInfo> ordered, double fallbackHours)
    {
        if (ordered.Count < 2)
        {
            return fallbackHours;
        }

        List<double> deltas = new List<double>();
        for (int i = 1; i < ordered.Count; i++)
        {
            double h = (ordered[i].DateTime - ordered[i - 1].DateTime).TotalHours;
            // Zero gaps from duplicate timestamps are excluded, so repeated samples do not pull
            // the median down.
            if (h > 0)
            {
                deltas.Add(h);
            }
        }

        if (deltas.Count == 0)
        {
            return fallbackHours;
        }

        deltas.Sort();
        int mid = deltas.Count / 2;
        // Even counts average the two middle gaps, e.g. sorted [1,8,8,8] gives mid 2 and (8+8)/2 =
        // 8.
        double median = deltas.Count % 2 == 0 ? (deltas[mid - 1] + deltas[mid]) / 2.0d : deltas[mid];
        // The floor comes from the default configuration's minimum, not from the config passed to
        // the public methods.
        return Math.Max(median, FundingMetricsConfig.Default.MinIntervalHours);
    }

    private static DateTime RoundToMinute(DateTime time)
    {
        // Seconds and below are dropped and the result is labelled UTC whatever the input kind, so
        // both sides of a pair produce equal keys for the same minute.
        return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0, DateTimeKind.Utc);
    }

    private static List<double> ResampleRates(List<TickerInfo> ordered, DateTime start, DateTime end, TimeSpan interval)
    {
        // A non-positive interval returns every in-range rate without bucketing.
        if (interval <= TimeSpan.Zero)
        {
            return ordered
                .Where(x => x.DateTime >= start && x.DateTime <= end)
                .Select(x => x.FundingRate.GetValueOrDefault())
                .ToList();
        }

        SortedDictionary<DateTime, double> ratesByBucket = new SortedDictionary<DateTime, double>();
        foreach (TickerInfo item in ordered)
        {
            if (item.DateTime < start || item.DateTime > end)
            {
                continue;
            }

            DateTime bucket = AlignToInterval(item.DateTime, interval);
            // History is sorted ascending, so the last sample in a bucket overwrites earlier ones;
            // a missing funding rate is stored as 0. Empty buckets are not filled, so the series
            // length is the number of occupied buckets.
            ratesByBucket[bucket] = item.FundingRate.GetValueOrDefault();
        }

        return ratesByBucket.Values.ToList();
    }

    private static DateTime AlignToInterval(DateTime time, TimeSpan interval)
    {
        long ticks = interval.Ticks;
        if (ticks <= 0)
        {
            return time;
        }

        // Floors to a multiple of the interval counted from DateTime.MinValue, e.g. with 8 hours
        // 13:45 becomes 08:00.
        long aligned = time.Ticks - (time.Ticks % ticks);
        return new DateTime(aligned, DateTimeKind.Utc);
    }

    private static double GetPrice(TickerInfo info)
    {
        if (info == null)
        {
            return 0;
        }

        // A positive average price takes precedence; otherwise the last price is used, and a
        // missing one becomes 0 so the pair matcher will skip it.
        if (info.AvgPrice > 0)
        {
            return info.AvgPrice;
        }

        return info.LastPrice.GetValueOrDefault();
    }
}
