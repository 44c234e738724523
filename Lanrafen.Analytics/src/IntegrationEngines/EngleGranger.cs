/*
 * Checks two price series for an Engle-Granger-style relationship. TestCointegration takes natural
 * logs, fits log A = beta * log B with no intercept, and passes the residuals to TestStationarity.
 * TestStationarity regresses each value on the value lagOrder steps earlier and scales that slope
 * by a standard error built from the whole series. Any exception in TestCointegration, including
 * unequal lengths, makes it return 0.0, while TestStationarity returns NaN for its own failures
 * and for degenerate input. Prices should be positive, since Math.Log of zero or of a negative
 * number gives negative infinity or NaN.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using MathNet.Numerics.Statistics;
using System;

namespace Lanrafen.Analytics.IntegrationEngines
{
    public class EngleGranger
    {
        public static double TestCointegration(double[] symbolA, double[] symbolB)
        {
            try
            {
                if (symbolA.Length != symbolB.Length)
                {
                    throw new ArgumentException("Both input series must have the same length.");
                }

                int dataLength = symbolA.Length;
                double[] logSymbolA = new double[dataLength];
                double[] logSymbolB = new double[dataLength];

                for (int i = 0; i < dataLength; i++)
                {
                    logSymbolA[i] = Math.Log(symbolA[i]);
                    logSymbolB[i] = Math.Log(symbolB[i]);
                }

                // Regression through the origin: logSymbolA = beta * logSymbolB + epsilon
                double bSum = 0, bABSum = 0;
                for (int i = 0; i < dataLength; i++)
                {
                    bSum += logSymbolB[i] * logSymbolB[i];
                    bABSum += logSymbolB[i] * logSymbolA[i];
                }

                // Beta is sum(logB*logA) / sum(logB^2). If log A is exactly twice log B, beta is
                // 2, every residual is zero, and TestStationarity returns NaN because its
                // denominator sum is zero.
                double beta = bSum > 0 ? bABSum / bSum : 0.0;

                // Calculate residuals
                double[] residuals = new double[dataLength];
                for (int i = 0; i < dataLength; i++)
                {
                    residuals[i] = logSymbolA[i] - beta * logSymbolB[i];
                }

                // Check if residuals are stationary
                return TestStationarity(residuals);
            }
            catch (Exception)
            {
                return 0.0;
            }

        }

        // Simple ADF-style stationarity test
        public static double TestStationarity(double[] series, int lagOrder = 1)
        {
            try
            {
                int n = series.Length;
                // At least lagOrder + 1 values are required; shorter input throws here and ends as
                // NaN through the catch below.
                if (n < lagOrder + 1)
                {
                    throw new ArgumentException("Series must have more observations than the chosen lag order.");
                }

                // OLS regression without intercept of y_{t+lag} on y_t

                double rSquaredSum = 0, rRSum = 0;
                for (int t = 0; t < n - lagOrder; t++)
                {
                    var x = series[t];
                    var y = series[t + lagOrder];

                    rSquaredSum += x * x;
                    rRSum += x * y;
                }

                if (rSquaredSum == 0)
                {
                    return double.NaN;
                }

                // r is the no-intercept slope of y[t+lag] on y[t], and it is close to 1 for a
                // slowly changing series.
                double r = rRSum / rSquaredSum;

                // Calculate the t-statistic for r
                double variance = Statistics.Variance(series);

                if (variance <= 0)
                {
                    return double.NaN;
                }

                // The scale sqrt(variance / n) uses MathNet's sample variance of the whole input
                // series together with its full length.
                return r / Math.Sqrt(variance / n);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        // Helper method to calculate the ADF test statistic
        private static double CalculateAugmentedDickeyFullerStatistic(double[] residuals)
        {
            int dataLength = residuals.Length;
            int lagOrder = 1; // Simple model

            double[] x = new double[dataLength - lagOrder];
            for (int i = lagOrder; i < dataLength; i++)
            {
                x[i - lagOrder] = residuals[i - lagOrder];
            }

            Matrix<double> X = Matrix<double>.Build.DenseOfColumnArrays(x, new double[x.Length]);
            Vector<double> y = Vector<double>.Build.Dense(residuals[lagOrder..]);

            var beta = X.QR(QRMethod.Thin).Solve(y)[0];
            var variance = Statistics.Variance(residuals);
            return beta / Math.Sqrt(variance / dataLength);
        }
    }

    public class EngleGrangerResult
    {
        public double[] Coefficients { get; set; }
        public double ADFTestStatistic { get; set; }  // ADF test statistic value
    }
}
