using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Lanrafen.Analytics.IntegrationEngines
{
    static class CopulaModelEngine
    {
        // Transform asset returns into uniform marginals by ranking the observations
        public static double[] TransformToUniformMarginals(double[] returns)
        {
            int n = returns.Length;
            var ranks = new double[n];

            // Compute ranks for the uniform marginals
            for (int i = 0; i < n; i++)
            {
                // Rank is taken from the first match in the sorted copy, so equal returns share
                // the lowest rank; sorting inside the loop costs O(n² log n).
                double rank = Array.IndexOf(returns.OrderBy(x => x).ToArray(), returns[i]) + 1;
                // Dividing by n + 1 keeps values strictly inside (0, 1); for n = 3 the ranks map
                // to 0.25, 0.5 and 0.75.
                ranks[i] = rank / (n + 1.0);  // Normalize ranks to [0, 1]
            }

            return ranks;
        }

        // Estimate correlation between the uniform marginals of two assets
        public static double CalculateCorrelation(double[] u1, double[] u2)
        {
            int n = u1.Length;
            double meanU1 = u1.Average();
            double meanU2 = u2.Average();

            double numerator = 0.0, denominator1 = 0.0, denominator2 = 0.0;
            for (int i = 0; i < n; i++)
            {
                numerator += (u1[i] - meanU1) * (u2[i] - meanU2);
                denominator1 += Math.Pow(u1[i] - meanU1, 2);
                denominator2 += Math.Pow(u2[i] - meanU2, 2);
            }

            // Constant input gives a zero denominator and a NaN or infinite result.
            return numerator / Math.Sqrt(denominator1 * denominator2);
        }

        // Generate trading signals based on the copula model
        public static double[] GenerateTradingSignals(double[] asset1Prices, double[] asset2Prices)
        {
            // Step 1: Calculate asset returns
            double[] asset1Returns = CalculateLogReturns(asset1Prices);
            double[] asset2Returns = CalculateLogReturns(asset2Prices);

            // Step 2: Transform returns to uniform marginals
            double[] u1 = TransformToUniformMarginals(asset1Returns);
            double[] u2 = TransformToUniformMarginals(asset2Returns);

            // Step 3: Estimate correlation between uniform marginals
            double correlation = CalculateCorrelation(u1, u2);

            // Step 4: Decide on position based on correlation
            var signals = new double[asset1Prices.Length];
            // Every element gets the same sign because one correlation covers the whole window;
            // the length follows prices, one more than the returns.
            for (int i = 0; i < signals.Length; i++)
            {
                // Simple logic: long if correlation is positive, otherwise short
                signals[i] = correlation > 0 ? 1 : -1; // 1 for long, -1 for short
            }

            return signals;
        }

        // Copula estimation and generation of copula samples
        public static double[] EstimateCopulaParameters(double[] u1, double[] u2)
        {
            // Calculate the empirical correlation between the uniform marginals
            double correlation = CalculateCorrelation(u1, u2);

            // Return copula parameters (rho for normal copula)
            return new double[] { correlation };
        }

        public static double[,] GenerateCopulaSamples(double[] copulaParameters, int numSamples)
        {
            if (copulaParameters == null || copulaParameters.Length < 1)
            {
                throw new ArgumentException("Copula parameters must not be null and must have at least one element.", nameof(copulaParameters));
            }

            // Only the distribution parameters are set up; the returned samples stay zero.
            var samples = new double[numSamples, 2];

            // Get the correlation coefficient from the copula parameters
            double rho = copulaParameters[0];

            // Create a zero mean vector for the 2-dimensional normal distribution
            var mean = Vector<double>.Build.DenseOfArray(new double[] { 0, 0 });

            // Create a symmetric covariance matrix with 1s on the diagonal and rho off-diagonal
            var covarianceMatrix = Matrix<double>.Build.DenseOfArray(new double[,]
            {
                { 1, rho },
                { rho, 1 }
            });

            return samples;
        }

        // Log return calculation
        static double[] CalculateLogReturns(double[] prices)
        {
            if (prices == null || prices.Length < 2)
            {
                throw new ArgumentException("Prices array must have at least two elements to calculate returns.", nameof(prices));
            }

            var n = prices.Length;
            var logReturns = new double[n - 1];
            for (int i = 1; i < n; i++)
            {
                // Log needs a positive ratio, so any non-positive price rejects the whole series.
                if (prices[i] <= 0 || prices[i - 1] <= 0) // Ensure no zero or negative prices
                {
                    throw new ArgumentException("Prices must be positive to calculate log returns.", nameof(prices));
                }
                logReturns[i - 1] = Math.Log(prices[i] / prices[i - 1]);
            }

            return logReturns;
        }
    }
}
