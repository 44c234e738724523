/*
 * Configuration and result shapes for analysing funding rates across exchanges. A settable config
 * with defaults holds the thresholds and multipliers. The results describe funding behaviour over
 * a 24-hour and a 7-day window, the basis and hedging costs between two exchanges, and a scored
 * long/short opportunity for a symbol.
 */
using System;

namespace Lanrafen.Model.Core;

public class FundingMetricsConfig
{
    /// <summary>
    /// This is one shared instance with settable properties, so changing it affects every caller
    /// that reads Default.
    /// </summary>
    public static FundingMetricsConfig Default { get; } = new();

    /// <summary>
    /// By default, seven days of history are used, and 24 hours are used for pair comparisons.
    /// </summary>
    public TimeSpan HistoryLookback { get; set; } = TimeSpan.FromDays(7);

    public TimeSpan PairLookback { get; set; } = TimeSpan.FromHours(24);

    public double DefaultIntervalHours { get; set; } = 1;

    public double MinIntervalHours { get; set; } = 1;

    public double MinPersistence { get; set; } = 0.6;

    public double MinCapacityNotional { get; set; } = 25_000;

    public double MaxOiFraction { get; set; } = 0.05;

    public double DepthMultiplier { get; set; } = 0.01;

    public double BasisVolToSpreadMultiplier { get; set; } = 0.25;

    public double FeeBpsPerSide { get; set; } = 0.2;

    public double MinNormalizedVol { get; set; } = 0.05;

    /// <summary>
    /// The medium capacity cut-off, 0.02, sits below the high one, 0.05.
    /// </summary>
    public double CapacityMediumRatio { get; set; } = 0.02;

    public double CapacityHighRatio { get; set; } = 0.05;

    public double StabilityMediumScore { get; set; } = 0.6;

    public double StabilityHighScore { get; set; } = 0.75;

    /// <summary>
    /// The medium risk threshold is 2 and the high one is 6.
    /// </summary>
    public double RiskScoreMedium { get; set; } = 2;

    public double RiskScoreHigh { get; set; } = 6;

    /// <summary>
    /// It has no initializer, so the funding tax defaults to zero basis points.
    /// </summary>
    public double FundingTaxBps { get; set; }
}

public class FundingWindowMetrics
{
    public int SampleCount { get; set; }

    public double MeanFunding { get; set; }

    public double FundingVolatility { get; set; }

    public double NormalizedVolatility { get; set; }

    public double Persistence { get; set; }

    public double InversionRate { get; set; }
}

public class FundingStabilityMetrics
{
    public double FundingIntervalHours { get; set; }

    public double HalfLifeHours { get; set; }

    /// <summary>
    /// Both windows start as empty objects rather than null, so readers need no null check.
    /// </summary>
    public FundingWindowMetrics Window24h { get; set; } = new();

    public FundingWindowMetrics Window7d { get; set; } = new();
}

public class FundingPairMetrics
{
    public string ExchangeA { get; set; }

    public string ExchangeB { get; set; }

    public double BasisVolatility { get; set; }

    public double BasisVolatilityBps { get; set; }

    public double ExpectedHedgeSlippageBps { get; set; }

    public double ExpectedRebalanceCount { get; set; }

    public double AvgSpreadCostBps { get; set; }
}

public class FundingOpportunity
{
    public string Symbol { get; set; }

    public string LongExchange { get; set; }

    public string ShortExchange { get; set; }

    public double NetFundingEdge { get; set; }

    public double StabilityScore { get; set; }

    public FundingQualityTier CapacityTier { get; set; }

    public double RiskScore { get; set; }
}
