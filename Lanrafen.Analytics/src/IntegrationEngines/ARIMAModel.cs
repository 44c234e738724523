using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Lanrafen.Analytics.IntegrationEngines
{
    class ARIMAModel
    {
        private int p, d, q;
        private double[] arimaCoefficients;
        private double[] history;

        public int P => p;
        public int D => d;
        public int Q => q;

        /// <summary>
        /// The coefficients hold the intercept first, then the p lag coefficients; history is the
        /// (differenced) series they were fitted on, whose last p values start the forecast.
        /// </summary>
        public ARIMAModel(int p, int d, int q, double[] arimaCoefficients, double[] history)
        {
            this.p = p;
            this.d = d;
            this.q = q;
            this.arimaCoefficients = arimaCoefficients;
            this.history = history;
        }

        // Predict future data for a given length
        public double[] Predict(int forecastLength)
        {
            var forecast = new double[forecastLength];

            for (int i = 0; i < forecastLength; i++)
            {
                double arPart = 0.0;

                // Autoregressive part (AR)
                for (int j = 1; j <= p; j++) // Only use previous p values
                {
                    // Lags before the first forecast come from the end of the history.
                    var previous = i - j >= 0 ? forecast[i - j] : history[history.Length + i - j];
                    arPart += arimaCoefficients[j] * previous;  // Multiply by the coefficient
                }

                forecast[i] = arimaCoefficients[0] + arPart;
            }

            return forecast;
        }
    }
}
