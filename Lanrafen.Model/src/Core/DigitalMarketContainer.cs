/*
 * A flat, settable snapshot of one digital market row. It carries the contract's identity, time to
 * expiry, strike, the quoted yes and no bids and asks, and valuation outputs such as market and
 * fair probability, net edge, delta and gamma state. It contains no logic, so whoever builds it
 * fills every field.
 */
using System;

namespace Lanrafen.Model.Core;

public sealed class DigitalMarketContainer
{
    public string GroupId { get; set; }
    public string Symbol { get; set; }
    public string Underlying { get; set; }
    public string Tenor { get; set; }
    /// <summary>
    /// Tau is held both as a string here and as numbers in TauSeconds and TauInBasisUnits, and
    /// nothing here keeps them in step.
    /// </summary>
    public string Tau { get; set; }
    public DateTime Expiry { get; set; }
    public double StrikePrice { get; set; }
    public string StrikeQuality { get; set; }
    public string StrikeHint { get; set; }
    public double LastAvgPrice { get; set; }
    public double MarketProbability { get; set; }
    public double FairProbability { get; set; }
    public double NetEdge { get; set; }
    public double StandardizedDistance { get; set; }
    public GammaState GammaState { get; set; }
    public string SuggestedAction { get; set; }
    public bool TradingBlocked { get; set; }
    public double FeeRate { get; set; }
    public double DigitalDelta { get; set; }
    public double SigmaEstimate { get; set; }
    public double TauSeconds { get; set; }
    public double TauInBasisUnits { get; set; }
    public double SigmaInput { get; set; }
    /// <summary>
    /// SigmaBasis is a string here, while DigitalValuationResult holds it as the SigmaBasis enum,
    /// so copying between them needs a conversion.
    /// </summary>
    public string SigmaBasis { get; set; }
    public double LogSpotOverStrike { get; set; }
    public string YesIdentifier { get; set; }
    public string NoIdentifier { get; set; }
    public double YesBid { get; set; }
    public double YesAsk { get; set; }
    public double NoBid { get; set; }
    public double NoAsk { get; set; }
    public string RecommendedIdentifier { get; set; }
    public string RecommendedActionLabel { get; set; }
}
