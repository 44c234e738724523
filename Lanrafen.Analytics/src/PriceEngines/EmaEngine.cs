namespace Lanrafen.Analytics.PriceEngines
{
    /// <summary>
    /// Provides methods for calculating the Exponential Moving Average (EMA).
    /// </summary>
    public static class EmaEngine
    {
        /// <summary>
        /// Calculates the next EMA value based on the current price and the previous EMA.
        /// </summary>
        /// <param name="currentPrice">The current price.</param>
        /// <param name="previousEMA">The previous EMA value. If non-normal (e.g., NaN or Infinity), the current price is used as the initial EMA.</param>
        /// <param name="period">The period over which the EMA is calculated.</param>
        /// <returns>The updated EMA value.</returns>
        public static double CalculateEMA(double currentPrice, double previousEMA, int period)
        {
            // Zero is not a normal double, so a previous EMA of exactly zero also restarts from
            // the current price.
            if (!double.IsNormal(previousEMA)) return currentPrice; // Initialize EMA with the current price if previousEMA is not normal

            // Period 9 gives a multiplier of 0.2; a period of -1 divides by zero.
            var multiplier = 2.0 / (period + 1);
            return currentPrice * multiplier + previousEMA * (1 - multiplier);
        }
    }
}
