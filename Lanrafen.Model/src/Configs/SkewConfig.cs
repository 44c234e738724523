/*
 * Per-instrument weights for four skew inputs, keyed by Identifier and Symbol, each with a
 * default.
 */
namespace Lanrafen.Model.Configs;

public class SkewConfig
{
    public string Identifier { get; set; }
    public string Symbol { get; set; }
    public double BBAMultiplier { get; set; } = 0.025;
    public double WMidMultiplier { get; set; } = 0.075;
    public double OrderbookMultiplier { get; set; } = 0.2;
    public double TradeMultiplier { get; set; } = 0.2;
}
