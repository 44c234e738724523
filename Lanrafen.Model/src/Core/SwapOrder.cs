/*
 * Carries the inputs and quoted results of a token swap: the two tokens, amount, quote, conversion
 * rate, fee and route strings, slippage limit and estimate, a strategy reference, and a Simulate
 * switch.
 */
namespace Lanrafen.Model.Core
{
    public class SwapOrder
    {
        public string SwapTokenA { get; set; }
        public string SwapTokenB { get; set; }
        public double SwapAmount { get; set; }
        public double SwapQuote { get; set; }
        public double SwapConversionRate { get; set; }
        public ushort Slippage { get; set; } = 50; // 50 = 0.5%
        public string Fee { get; set; }
        public string Route { get; set; }
        public double EstimatedSlippage { get; set; }

        /// <summary>
        /// Strategy Reference
        /// </summary>
        public string StrategyReference { get; set; }

        public bool Simulate { get; set; }
    }
}
