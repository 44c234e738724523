/*
 * Sealed strategy settings whose decimal defaults are a minimum net edge of 0.03, a maximum
 * exposure per underlying of 0.1 and a hedge ratio of 0.5.
 */
namespace Lanrafen.Model.Configs
{
    public sealed class DigitalStrategyConfig
    {
        public decimal MinNetEdge { get; set; } = 0.03m;

        public decimal MaxExposurePerUnderlying { get; set; } = 0.1m;

        public decimal HedgeRatio { get; set; } = 0.5m;
    }
}
