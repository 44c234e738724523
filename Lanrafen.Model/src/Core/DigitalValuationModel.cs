/*
 * Input and output shapes for valuing a digital contract. MarketContext supplies the spot price
 * and volatility inputs, and DigitalValuationResult returns probabilities, edge before and after
 * fees, delta, gamma state, a suggested side and a trading-blocked flag.
 */
namespace Lanrafen.Model.Core;

public sealed class MarketContext
{
    public decimal SpotPrice { get; set; }
    public decimal SpotReturn1m { get; set; }
    /// <summary>
    /// Unless set, realized volatility and the sigma estimate both start at 0.8, and the estimate
    /// uses the Years365 basis.
    /// </summary>
    public double RealizedVolatility { get; set; } = 0.8;
    public double RollingVol1m { get; set; } = 1.0;
    public SigmaEstimate SigmaEstimate { get; set; } = new(0.8, SigmaBasis.Years365);
}

public sealed class DigitalValuationResult
{
    public decimal MarketProbability { get; set; }
    public decimal FairProbability { get; set; }
    public decimal Edge { get; set; }
    public decimal FeeRate { get; set; }
    public decimal NetEdge { get; set; }
    public double StandardizedDistance { get; set; }
    public double SigmaEstimate { get; set; }
    public double DigitalDelta { get; set; }
    public GammaState GammaState { get; set; }
    /// <summary>
    /// Stays Undefined until a side is chosen.
    /// </summary>
    public Side SuggestedSide { get; set; } = Side.Undefined;
    public bool TradingBlocked { get; set; }
    public double TauSeconds { get; set; }
    public double TauInBasisUnits { get; set; }
    public double SigmaInput { get; set; }
    public SigmaBasis SigmaBasis { get; set; }
    public double LogSpotOverStrike { get; set; }
}
