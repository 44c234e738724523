namespace Lanrafen.Analytics.IntegrationEngines
{
    using System;

    public class FastFractionalDifferencing
    {
        private readonly double d;
        private readonly double tolerance;

        /// <summary>
        /// d is the differencing order; weights whose magnitude is at or below tolerance end the
        /// expansion.
        /// </summary>
        public FastFractionalDifferencing(double d, double tolerance = 1e-5)
        {
            this.d = d;
            this.tolerance = tolerance;
        }

        // Perform fractional differencing on a time series
        public double[] ApplyFractionalDifferencing(double[] series)
        {
            int n = series.Length;
            double[] result = new double[n];
            double[] weights = new double[n];
            weights[0] = 1.0; // First weight is always 1

            // Precompute the weights for fractional differencing
            for (int k = 1; k < n; k++)
            {
                // Each weight is the previous one times -(d-k+1)/k; for d=0.5 the weights are 1,
                // -0.5, -0.125.
                weights[k] = -(d - k + 1) / k * weights[k - 1];

                // If the weight is too small, we can stop calculating more weights
                if (Math.Abs(weights[k]) <= tolerance)
                {
                    // The small weight k is itself dropped, so only weights 0..k-1 are kept.
                    Array.Resize(ref weights, k); // Truncate the weights after convergence
                    break;
                }
            }

            // Apply the fractional differencing
            for (int t = 0; t < n; t++)
            {
                double sum = 0;
                // Early points use only as many past values as exist, so the first outputs come
                // from shorter windows than later ones.
                for (int k = 0; k <= t && k < weights.Length; k++)
                {
                    sum += weights[k] * (t - k < series.Length ? series[t - k] : 0);
                }
                result[t] = sum;
            }

            return result;
        }
    }

}
