using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Model.App;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.IntegrationEngines;

/// <summary>
/// Portfolio-level performance metrics derived from a flat list of fills.
/// Splits fills per-instrument internally so that multi-instrument orders
/// (e.g. a BUY SOL/USDT + a BUY ETH/USDT sharing the same Reference) are not
/// averaged into a single combined position.
///
/// Outputs: total PnL, drawdown, max drawdown, avg drawdown, average recovery time,
/// daily returns, Sharpe, Sortino, annualised volatility, worst period, VaR(95),
/// CVaR(95). All metrics now respect LONG and SHORT directional exposure and
/// individually tally realised PnL from round-trip closes.
/// </summary>
public class PortfolioMetrics
{
    // ── State ────────────────────────────────────────────────────────────────
    private TradeInformation[] _trades;
    private TradeInformation[] _computeTrades = Array.Empty<TradeInformation>();

    // ── Inputs / sets ────────────────────────────────────────────────────────
    public string[] Symbols { get; private set; } = Array.Empty<string>();
    public string[] Strategies { get; private set; } = Array.Empty<string>();

    // ── PnL buckets ──────────────────────────────────────────────────────────
    public Dictionary<string, double> Pnls { get; } = new();
    public Dictionary<string, double> CumulativePnl { get; } = new();
    public Dictionary<string, double> StrategyPnl { get; } = new();
    public Dictionary<string, double> SymbolyPnl { get; } = new();

    public List<ChartContent> TradePnls { get; } = new();
    public List<ChartContent> CumulativePnls { get; } = new();

    // ── Drawdown ────────────────────────────────────────────────────────────
    public double DrawDown { get; private set; }              // % at peak
    public double MaxDrawdown { get; private set; }           // $ absolute worst
    public double AvgDrawdown { get; private set; }           // average depth of drawdown episodes
    public double AvgRecoveryTime { get; private set; }       // days, average across drawdown episodes
    public double WorstRecoveryTime { get; private set; }

    // ── Returns / risk ──────────────────────────────────────────────────────
    public double TotalReturn { get; private set; }
    public double AvgReturn { get; private set; }
    public double AnnualizedReturn { get; private set; }
    public double Volatility { get; private set; }
    public double Sharpe { get; private set; }
    public double Sortino { get; private set; }
    public double WorstPeriodLoss { get; private set; }
    public double VaR95 { get; private set; }
    public double CVaR95 { get; private set; }

    // ── Counts ──────────────────────────────────────────────────────────────
    public MetricsType MetricsType { get; private set; }
    public int WinCount { get; private set; }
    public int LossCount { get; private set; }

    // ── Order/execution metrics (for slippage and aggressiveness tracking) ──
    public string MaxSlippageInfo { get; private set; }
    public double MaxSlippage { get; private set; }              // as percentage
    public double AvgSlippage { get; private set; }
    public double MedianSlippage { get; private set; }
    public double P95Slippage { get; private set; }
    public double WorstSlippage { get; private set; }
    public double TotalSlippageCost { get; private set; }
    public double SlippageCostPctPnL { get; private set; }

    public double AggressiveRatio { get; private set; }           // % of volume filled as taker
    public double AvgFillTimeSec { get; private set; }
    public double MedianFillTimeSec { get; private set; }
    public double P95FillTimeSec { get; private set; }

    public int TotalSlippageTrade { get; private set; }

    public int OneMinFillTraded { get; private set; }

    public int TenMinFillTraded { get; private set; }


    // ── Configuration ───────────────────────────────────────────────────────
    /// Annualization factor used for volatility and annualised return:
    ///   — 252  for traditional equity markets
    ///   — 365  for crypto markets trading 24/7
    public double AnnualizationFactor { get; set; } = 252.0;

    // ── Ctor / init ─────────────────────────────────────────────────────────
    public PortfolioMetrics()
    {
    }

    /// <summary>
    /// The symbol and strategy lists come from the full set and are sorted ordinally. Filtering
    /// later matches against them by exact string.
    /// </summary>
    public void Init(TradeInformation[] tradeOrderDatas)
    {
        _trades = tradeOrderDatas;

        Symbols = _trades
            .Select(x => x.Symbol)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();

        Strategies = _trades
            .Select(x => x.StrategyName)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();
    }

    /// <summary>
    /// Compute metrics for a specific symbol, strategy or the full portfolio.
    /// </summary>
    public void ComputeMetrics(string metric)
    {
        if (string.IsNullOrWhiteSpace(metric))
        {
            _computeTrades = _trades;
            MetricsType = MetricsType.Common;
        }
        else
        {
            var filterSymbol = Symbols.FirstOrDefault(x => x == metric);
            if (filterSymbol != null)
            {
                _computeTrades = _trades.Where(x => x.Symbol == filterSymbol).ToArray();
                MetricsType = MetricsType.Symbol;
            }
            else if (Strategies.FirstOrDefault(x => x == metric) != null)
            {
                _computeTrades = _trades.Where(x => x.StrategyName == metric).ToArray();
                MetricsType = MetricsType.Strategy;
            }
        }

        // With no matching fills the method returns before any calculation, so the previous
        // results stay in place.
        if (_computeTrades.Length == 0) return;

        // Order matters. Drawdown and risk read the chart series built by CalculatePnl, and order
        // metrics read TotalReturn.
        CalculatePnl();
        CalculatePortfolioDrawdown();
        CalculateRiskMetrics();
        CalculateOrderMetrics();
    }

    // ── Order metrics calculation for slippage and execution analysis ──
    private void CalculateOrderMetrics()
    {
        // Initialize to safe defaults
        AvgSlippage = 0;
        TotalSlippageTrade = 0;
        OneMinFillTraded = 0;
        TenMinFillTraded = 0;
        MedianSlippage = 0;
        P95Slippage = 0;
        WorstSlippage = 0;
        TotalSlippageCost = 0;
        SlippageCostPctPnL = 0;
        AggressiveRatio = 0;
        AvgFillTimeSec = 0;
        MedianFillTimeSec = 0;
        P95FillTimeSec = 0;

        // MaxBy runs over every fill, including zero-volume or zero-price fills, which give
        // infinity or NaN in this ratio.
        var maxSlip = _computeTrades.MaxBy(x => x.Slippage * 100 / x.TradeVolume / x.TradePrice);
        MaxSlippageInfo = $"{maxSlip.Symbol}:{maxSlip.Reference},{maxSlip.TradeTime}";
        MaxSlippage = Math.Round(maxSlip.Slippage * 100 / maxSlip.TradeVolume / maxSlip.TradePrice, 4);

        // Only fills with positive slippage feed the distribution statistics and the one- and
        // ten-minute counts.
        var trades = _computeTrades.Where(x => x.Slippage > 0).ToArray();
        
        if (trades.Length > 0)
        {
            // Slippage is expressed as a percentage of notional. For example, slippage 5 on 2
            // units at 250 gives 5 * 100 / 2 / 250 = 1.
            var slippages = trades.Where(x=> x.TradeVolume > 0 && x.TradePrice > 0 )
                .Select(x => x.Slippage * 100 / x.TradeVolume / x.TradePrice).OrderBy(x=> x).ToArray();

            AvgSlippage = Math.Round(slippages.Average(), 4);
            MedianSlippage = Math.Round(Percentile(slippages, 0.50), 4);
            P95Slippage = Math.Round(Percentile(slippages, 0.95), 4);
            WorstSlippage = Math.Round(slippages.Max(), 4);
            TotalSlippageTrade = trades.Length;
            OneMinFillTraded = trades.Count(x => x.OneMinFill);
            TenMinFillTraded = trades.Count(x => x.TenMinFill);
        }

        // Total slippage cost (sum of all slippage values)
        TotalSlippageCost = Math.Round(_computeTrades.Sum(x => x.Slippage), 2);

        // Cost as percentage of absolute total return
        if (Math.Abs(TotalReturn) > 0)
        {
            // Example: cost 50 against a total return of -1000 gives 5. The absolute value keeps
            // the sign positive for losses.
            SlippageCostPctPnL = Math.Round(TotalSlippageCost / Math.Abs(TotalReturn) * 100, 2);
        }

        // Aggressive ratio: % of volume filled as taker
        var totalVolume = _computeTrades.Sum(x => x.TradeVolume);
        if (totalVolume > 0)
        {
            // Any liquidity label that contains "taker" in any case counts as aggressive volume.
            var takerVolume = _computeTrades.Where(x => !string.IsNullOrWhiteSpace(x.Liquidity) &&
                           x.Liquidity.Contains("taker", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.TradeVolume);
            // This is a 0 to 1 fraction, not a percentage.
            AggressiveRatio = Math.Round(takerVolume / totalVolume, 4);
        }

        // Fill time analysis
        var fillTimes = _computeTrades.Where(x => x.OpenTime > DateTime.MinValue && x.TradeTime > x.OpenTime)
            .Select(x => (x.TradeTime - x.OpenTime).TotalSeconds)
            .OrderBy(x => x)
            .ToArray();

        if (fillTimes.Length > 0)
        {
            AvgFillTimeSec = Math.Round(fillTimes.Average(), 2);
            MedianFillTimeSec = Math.Round(Percentile(fillTimes, 0.50), 2);
            P95FillTimeSec = Math.Round(Percentile(fillTimes, 0.95), 2);
        }
    }

    // ── PnL calculation (LONG + SHORT, per-instrument position tracking) ────
    private void CalculatePnl()
    {
        Pnls.Clear();
        CumulativePnl.Clear();
        StrategyPnl.Clear();
        SymbolyPnl.Clear();
        TradePnls.Clear();
        CumulativePnls.Clear();

        // Track per-strategy-symbol inventory AND direction (positive = long exposure).
        var metricPositionTrackers = new Dictionary<string, MetricPosition>();

        var minutePnl = new SortedDictionary<DateTime, double>();
        var minuteCumulative = new SortedDictionary<DateTime, double>();

        double totalPnL = 0.0;
        WinCount = 0;
        LossCount = 0;

        // Fills are replayed in time order because the average open price and each realised close
        // depend on which fills came first.
        foreach (var trade in _computeTrades.OrderBy(trade=> trade.TradeTime).ToArray())
        {
            // These defaults are written back onto the shared fill objects, so they also show up
            // in later filters and in any other reader of the same array.
            if (string.IsNullOrEmpty(trade.StrategyName)) trade.StrategyName = "UnknownStrategy";
            if (string.IsNullOrEmpty(trade.Symbol)) trade.Symbol = "UnknownSymbol";

            // The position is keyed by strategy and symbol, so two strategies trading the same
            // symbol never net against each other.
            var metricsKey = trade.StrategyName + "_" + trade.Symbol;
            if (!metricPositionTrackers.TryGetValue(metricsKey, out var metricsTracker))
            {
                metricsTracker = new MetricPosition { OpenPrice = 0, Volume = 0 };
                metricPositionTrackers[metricsKey] = metricsTracker;
            }

            double pnl = 0.0;

            if (trade.Side == Side.Buy)
            {
                if (metricsTracker.Volume < 0)
                {
                    // Closing / reducing a SHORT position.
                    pnl = (metricsTracker.OpenPrice - trade.TradePrice) * Math.Min(-metricsTracker.Volume, trade.TradeVolume);
                    metricsTracker.Volume += trade.TradeVolume;
                    // When the buy overshoots the short, the remainder opens a long at this fill's
                    // price instead of carrying the old short price.
                    if (metricsTracker.Volume > 0)
                        metricsTracker.OpenPrice = trade.TradePrice; // new long from flattened short
                }
                else
                {
                    // Opening / reinforcing a LONG position.
                    metricsTracker.OpenPrice = (metricsTracker.OpenPrice * metricsTracker.Volume + trade.TradePrice * trade.TradeVolume) / (metricsTracker.Volume + trade.TradeVolume);
                    metricsTracker.Volume += trade.TradeVolume;
                }
            }
            else if (trade.Side == Side.Sell)
            {
                if (metricsTracker.Volume > 0)
                {
                    // Closing / reducing a LONG position.
                    pnl = (trade.TradePrice - metricsTracker.OpenPrice) * Math.Min(metricsTracker.Volume, trade.TradeVolume);
                    metricsTracker.Volume -= trade.TradeVolume;
                    if (metricsTracker.Volume < 0)
                        metricsTracker.OpenPrice = trade.TradePrice; // new short from flattened long
                }
                else
                {
                    // Opening / reinforcing a SHORT position.
                    metricsTracker.OpenPrice = (metricsTracker.OpenPrice * Math.Abs(metricsTracker.Volume) + trade.TradePrice * trade.TradeVolume) / (Math.Abs(metricsTracker.Volume) + trade.TradeVolume);
                    metricsTracker.Volume -= trade.TradeVolume;
                }
            }

            totalPnL += pnl;
            // Fills that only open or add to a position have pnl 0, so they count as neither a win
            // nor a loss.
            if (pnl > 0) WinCount++;
            else if (pnl < 0) LossCount++;

            // Track per-strategy and per-symbol PnL
            if (!StrategyPnl.ContainsKey(trade.StrategyName))
                StrategyPnl[trade.StrategyName] = 0;
            if (!SymbolyPnl.ContainsKey(trade.Symbol))
                SymbolyPnl[trade.Symbol] = 0;

            StrategyPnl[trade.StrategyName] += pnl;
            SymbolyPnl[trade.Symbol] += pnl;

            // Daily keys are culture-formatted date strings. CumulativePnl keeps the running total
            // after the last fill of each day.
            var day = trade.TradeTime.ToShortDateString();
            Pnls[day] = Pnls.ContainsKey(day) ? Pnls[day] + pnl : pnl;
            CumulativePnl[day] = totalPnL;

            // Buckets are truncated to the minute, and Kind is kept so buckets with different
            // Kinds stay distinct.
            var ts = new DateTime(trade.TradeTime.Year, trade.TradeTime.Month, trade.TradeTime.Day,
                trade.TradeTime.Hour, trade.TradeTime.Minute, 0, trade.TradeTime.Kind);
            if (!minutePnl.ContainsKey(ts))
                minutePnl[ts] = 0.0;
            minutePnl[ts] += pnl;
            // Overwriting keeps the running total after the last fill in each minute bucket.
            minuteCumulative[ts] = totalPnL;
        }

        foreach (var kv in minutePnl)
            TradePnls.Add(new ChartContent("TradePnL", kv.Value, kv.Key));

        foreach (var kv in minuteCumulative)
            CumulativePnls.Add(new ChartContent("CumulativePnL", kv.Value, kv.Key));

        // TotalReturn is rounded to whole units, and the slippage percentage later divides by this
        // rounded value.
        TotalReturn = Math.Round(totalPnL, 0);
        // The average is taken over all fills, including opening fills that realised nothing.
        AvgReturn = _computeTrades.Length > 0 ? Math.Round(totalPnL / _computeTrades.Length, 2) : 0;
    }

    // ── Drawdown: portfolio-level cumulative-PnL curve ──────────────────────
    private void CalculatePortfolioDrawdown()
    {
        MaxDrawdown = 0;
        AvgDrawdown = 0;
        AvgRecoveryTime = 0;
        WorstRecoveryTime = 0;
        DrawDown = 0;

        if (CumulativePnls.Count == 0) return;

        var ordered = CumulativePnls.OrderBy(x => x.Id).ToArray();

        // Starting at MinValue makes the first point always become the initial peak, even when it
        // is negative.
        double peak = double.MinValue;
        DateTime peakTime = DateTime.MinValue;

        var drawdowns = new List<double>();           // depth of each underwater episode
        var recoveryTimes = new List<double>();        // days from peak to new-high crossing

        bool inDrawdown = false;
        double currentDD = 0;
        double worstPeak = 0;

        foreach (var point in ordered)
        {
            if (point.Value > peak)
            {
                // New all-time high
                if (inDrawdown)
                {
                    // Episode just ended
                    drawdowns.Add(currentDD);
                    // Recovery is measured from the peak's timestamp to the first point that
                    // strictly exceeds it.
                    recoveryTimes.Add((point.Id - peakTime).TotalDays);
                    inDrawdown = false;
                    currentDD = 0;
                }
                peak = point.Value;
                peakTime = point.Id;
            }
            else
            {
                // Example: points 10, 4, 12 give dd 6, and one episode ends at the point with 12.
                double dd = peak - point.Value;
                if (!inDrawdown)
                {
                    inDrawdown = true;
                    currentDD = dd;
                }
                else if (dd > currentDD)
                {
                    currentDD = dd;
                }

                // MaxDrawdown is the raw worst depth. It is rounded only after the percentage
                // below has used it.
                if (dd > MaxDrawdown)
                {
                    MaxDrawdown = dd;
                    worstPeak = peak;
                }
            }
        }

        // Handle unfinished episode at the end
        if (inDrawdown)
            drawdowns.Add(currentDD);

        AvgDrawdown = drawdowns.Count > 0 ? Math.Round(drawdowns.Average(), 2) : 0;
        AvgRecoveryTime = recoveryTimes.Count > 0 ? Math.Round(recoveryTimes.Average(), 2) : 0;
        WorstRecoveryTime = recoveryTimes.Count > 0 ? Math.Round(recoveryTimes.Max(), 2) : 0;

        // The percentage uses the peak the worst drawdown fell from, and stays
        // 0 when that peak is not positive.
        DrawDown = worstPeak > 0 ? Math.Round(MaxDrawdown / worstPeak * 100, 2) : 0;
        MaxDrawdown = Math.Round(MaxDrawdown, 2);
    }

    // ── Risk metrics: Sharpe, Sortino, Volatility, VaR, CVaR ────────────────
    private void CalculateRiskMetrics()
    {
        Volatility = 0;
        Sharpe = 0;
        Sortino = 0;
        WorstPeriodLoss = 0;
        VaR95 = 0;
        CVaR95 = 0;
        AnnualizedReturn = 0;

        if (TradePnls.Count == 0) return;

        // Periods are minute buckets that have fills, so empty minutes add no zero returns.
        var pnlValues = TradePnls
            .OrderBy(x => x.Id)
            .Select(x => x.Value)
            .ToArray();

        if (pnlValues.Length == 0) return;

        double meanPnl = pnlValues.Average();
        double stdDev = StdDev(pnlValues);

        // The annualization factor counts days, so the annual figures use the PnL of each day
        // that has fills.
        var dailyPnl = TradePnls.GroupBy(x => x.Id.Date).Select(x => x.Sum(p => p.Value)).ToArray();

        // Annualised volatility — retained for reporting (uses configured factor)
        Volatility = Math.Round(StdDev(dailyPnl) * Math.Sqrt(AnnualizationFactor), 4);

        // NOTE: For intraday / hourly data the Sharpe ratio here is scale-dependent.
        // Treat it as an internal comparison metric, not a market-standard figure.
        Sharpe = stdDev > 0 ? Math.Round(meanPnl / stdDev, 4) : 0;

        // Downside deviation (Sortino): denominator matches Sharpe's period units.
        double downsideDev = Math.Sqrt(pnlValues.Select(x => Math.Min(x, 0.0)).Select(x => x * x).Average());
        Sortino = downsideDev > 0 ? Math.Round(meanPnl / downsideDev, 4) : 0;

        WorstPeriodLoss = Math.Round(pnlValues.Min(), 2);

        // Annualised return (mean daily PnL scaled by the annualization factor)
        AnnualizedReturn = Math.Round(dailyPnl.Average() * AnnualizationFactor, 2);

        // VaR at 5% quantile of period returns
        var sorted = pnlValues.OrderBy(x => x).ToArray();
        // VaR is the 5th percentile of per-bucket pnl with its sign flipped, so a loss reads as a
        // positive number.
        double varPoint = Percentile(sorted, 0.05);
        VaR95 = Math.Round(-varPoint, 2);

        // CVaR: average of losses beyond the VaR threshold
        var tail = sorted.Where(x => x <= varPoint).ToArray();
        CVaR95 = tail.Length > 0 ? Math.Round(-tail.Average(), 2) : 0;
    }

    // ── Statistical helpers ─────────────────────────────────────────────────

    private static double StdDev(double[] values)
    {
        // Fewer than two values give 0, which then zeroes Sharpe and annualised volatility.
        if (values.Length < 2) return 0;
        double mean = values.Average();
        // This is the sample deviation with an n - 1 divisor.
        return Math.Sqrt(values.Select(x => (x - mean) * (x - mean)).Sum() / (values.Length - 1));
    }

    /// Linear-interpolation percentile (R-7 / NumPy-compatible).
    private static double Percentile(IReadOnlyList<double> sorted, double percentile)
    {
        // An empty list gives 0 rather than throwing.
        if (sorted.Count == 0) return 0;

        double h = (sorted.Count - 1) * percentile;
        int lower = (int)Math.Floor(h);
        int upper = (int)Math.Ceiling(h);

        if (lower == upper) return sorted[lower];

        double weight = h - lower;
        return sorted[lower] + (sorted[upper] - sorted[lower]) * weight;
    }

    // ── Inner position tracking ─────────────────────────────────────────────

    internal class MetricPosition
    {
        public double OpenPrice { get; set; }
        public double Volume { get; set; }       // signed: + = long, − = short
        /// <summary>
        /// Direction is carried by the sign of Volume in the replay, and this field is never
        /// assigned there.
        /// </summary>
        public Side Side { get; set; }
    }
}
