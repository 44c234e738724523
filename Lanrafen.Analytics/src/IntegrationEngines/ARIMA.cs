using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Lanrafen.Analytics.IntegrationEngines
{
    class ARIMA
    {
        public ARIMA()
        {

        }

        /// <summary>
        /// Least-squares fit of each value on its p previous values plus an intercept; the result
        /// holds the intercept first, then the lag coefficients.
        /// </summary>
        public static double[] EstimateCoefficients(double[] data, int p, int q)
        {
            var n = data.Length;
            // One extra column for the intercept; for p = 2 each row is [1, x(t-1), x(t-2)].
            var matrixSize = p + 1; // Adjusting for AR(p) plus the constant term

            if (n <= 2 * p)
            {
                throw new ArgumentException("Not enough data points to estimate ARIMA coefficients");
            }

            // Construct matrix X (for AR model part X(i - p, j) => data[i - j])
            var X = Matrix<double>.Build.Dense(n - p, matrixSize);
            var y = Vector<double>.Build.Dense(n - p);

            for (int i = p; i < n; i++)
            {
                // The first column of X is reserved for the constant term
                X[i - p, 0] = 1; // Constant term

                for (int j = 1; j <= p; j++)
                {
                    X[i - p, j] = data[i - j]; // Autoregressive part
                }

                // Fill y with data points starting from p to n
                y[i - p] = data[i];
            }

            // Solve for coefficients using QR decomposition
            var qr = X.QR(QRMethod.Thin);
            // Thin QR solves the overdetermined system in the least-squares sense and needs at
            // least p + 1 rows for a unique fit.
            var coefficients = qr.Solve(y);

            return coefficients.ToArray();
        }
    }
}
