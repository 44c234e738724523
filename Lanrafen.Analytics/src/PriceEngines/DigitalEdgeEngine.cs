/*
 * Prices a binary contract and compares it with a market-quoted probability. Evaluate converts the
 * time to expiry and a volatility into a standardized distance d and takes its normal cumulative
 * probability as the fair value. It then subtracts the market probability and a fee to get the
 * edge, and derives a delta, a gamma state, a regime block and a suggested side.
 */
using MathNet.Numerics.Distributions;
using Lanrafen.Model.App;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.PriceEngines;

public class DigitalEdgeEngine
{
    /// <summary>
    /// Scales a per-unit volatility by the square root of the horizon in its basis: 0.6 per
    /// 365.25-day year over one day gives 0.6 * sqrt(1/365.25), about 0.031. An unknown basis
    /// throws.
    /// </summary>
    public static double SigmaToSigmaTau(SigmaEstimate estimate, double tauSeconds)
    {
        if (estimate == null || tauSeconds <= 0)
            return 0;

        var sigma = Math.Max(0, estimate.Sigma);
        var tauBasisUnits = estimate.Basis switch
        {
            SigmaBasis.Seconds => tauSeconds,
            SigmaBasis.Minutes => tauSeconds / 60.0,
            SigmaBasis.Hours => tauSeconds / 3600.0,
            SigmaBasis.Days => tauSeconds / 86400.0,
            SigmaBasis.Years365 => tauSeconds / (86400.0 * 365.25),
            _ => throw new ArgumentOutOfRangeException(nameof(estimate.Basis))
        };

        if (tauBasisUnits <= 0)
            return 0;

        return sigma * Math.Sqrt(tauBasisUnits);
    }

    public DigitalValuationResult Evaluate(
        DigitalData digitalData,
        decimal marketProbability,
        MarketContext context)
    {
        var result = new DigitalValuationResult();
        var normalizedMarket = ClampProbability(marketProbability);
        result.MarketProbability = normalizedMarket;

        var tauSeconds = Math.Max(0.0, (digitalData.ExpiryUtc - DateTime.UtcNow).TotalSeconds);
        var tauDays = tauSeconds / 86400.0;
        // With no explicit estimate, realized volatility is treated as annual and floored at 1e-9.
        var sigmaOverride = context.SigmaEstimate ?? new SigmaEstimate(Math.Max(1e-9, context.RealizedVolatility), SigmaBasis.Years365);
        var effectiveSigma = SigmaToSigmaTau(sigmaOverride, tauSeconds);

        result.TauSeconds = tauSeconds;
        result.SigmaInput = sigmaOverride.Sigma;
        result.SigmaBasis = sigmaOverride.Basis;
        result.TauInBasisUnits = GetTauInBasisUnits(sigmaOverride.Basis, tauSeconds);
        result.SigmaEstimate = effectiveSigma;

        double d;
        double fair;
        var strike = digitalData.Strike;
        // Spot falls back to the strike and then to 1.0, so it is always positive.
        var spot = context.SpotPrice > 0m
            ? (double)context.SpotPrice
            : strike > 0 ? strike : 1.0;

        if (strike > 0)
        {
            var k = strike;
            if (spot <= 0 || k <= 0)
            {
                d = 0;
                fair = 0.5;
            }
            else
            {
                var logMoneyness = Math.Log(spot / k);
                result.LogSpotOverStrike = logMoneyness;

                // When volatility is negligible, the sign of the log ratio forces d to plus or
                // minus 1e6, and equal prices give 0.
                if (effectiveSigma < 1e-8)
                {
                    fair = spot >= k ? 1.0 : 0.0;
                    d = Math.Sign(logMoneyness) * 1e6;
                }
                else
                {
                    d = logMoneyness / effectiveSigma;
                    fair = Normal.CDF(0.0, 1.0, d);
                }
            }
        }
        else
        {
            // Fallback for horizon digitals (no strike): score direction by short-horizon drift.
            var intervalMinutes = Math.Max(1e-6, tauSeconds / 60.0);
            var vol1m = Math.Max(1e-9, context.RollingVol1m);
            var expectedDrift = (double)context.SpotReturn1m * intervalMinutes;
            var denom = vol1m * Math.Sqrt(intervalMinutes);

            // Example: a one-minute return of 0.001, a one-minute volatility of 0.002 and 300 s to
            // expiry give 0.005 / (0.002 * sqrt 5), about 1.12.
            d = expectedDrift / Math.Max(1e-9, denom);
            fair = Normal.CDF(0.0, 1.0, d);
        }

        // Clamping and then recomputing replaces both branches' fair values, so FairProbability
        // stays between about 0.00135 and 0.99865.
        d = Math.Clamp(d, -3.0, 3.0);
        fair = Normal.CDF(0.0, 1.0, d);

        result.StandardizedDistance = d;
        result.FairProbability = (decimal)fair;

        // The fee peaks at 0.0156 for a market probability of 0.5 and falls to zero at 0 or 1.
        var feeRate = 0.0624m * normalizedMarket * (1.0m - normalizedMarket);
        result.FeeRate = feeRate;
        result.Edge = result.FairProbability - normalizedMarket;
        result.NetEdge = result.Edge - feeRate;

        var pdf = Normal.PDF(0.0, 1.0, d);
        result.DigitalDelta = pdf / Math.Max(1e-9, effectiveSigma * spot);
        result.GammaState = ResolveGammaState(tauDays, d);

        // A blocked result keeps SuggestedSide at its default; otherwise any net edge at or below
        // zero suggests Sell.
        result.TradingBlocked = IsRegimeBlocked(context);
        if (!result.TradingBlocked)
            result.SuggestedSide = result.NetEdge > 0 ? Side.Buy : Side.Sell;

        return result;
    }

    /// <summary>
    /// Same conversion as SigmaToSigmaTau, but an unknown basis gives 0 instead of throwing.
    /// </summary>
    private static double GetTauInBasisUnits(SigmaBasis basis, double tauSeconds)
    {
        if (tauSeconds <= 0)
            return 0;

        return basis switch
        {
            SigmaBasis.Seconds => tauSeconds,
            SigmaBasis.Minutes => tauSeconds / 60.0,
            SigmaBasis.Hours => tauSeconds / 3600.0,
            SigmaBasis.Days => tauSeconds / 86400.0,
            SigmaBasis.Years365 => tauSeconds / (86400.0 * 365.25),
            _ => 0
        };
    }

    /// <summary>
    /// tau is in days. Under 0.01 days (864 s) with |d| below 0.5 gives Pin; otherwise under 0.05
    /// days (4320 s) gives Spike.
    /// </summary>
    private static GammaState ResolveGammaState(double tau, double d)
    {
        if (tau < 0.01 && Math.Abs(d) < 0.5)
            return GammaState.Pin;

        if (tau < 0.05)
            return GammaState.Spike;

        return GammaState.Normal;
    }

    private static bool IsRegimeBlocked(MarketContext context)
    {
        var vol = Math.Max(1e-9, context.RollingVol1m);
        return Math.Abs((double)context.SpotReturn1m) > 2.0 * vol;
    }

    private static decimal ClampProbability(decimal value)
    {
        if (value < 0m) return 0m;
        if (value > 1m) return 1m;
        return value;
    }
}
