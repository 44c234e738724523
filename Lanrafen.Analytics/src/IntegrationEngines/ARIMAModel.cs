using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Lanrafen.Analytics.IntegrationEngines
{
    class ARIMAModel
    {
        private int p, d, q;
        private double[] arimaCoefficients;

        public int P => p;
        public int D => d;
        public int Q => q;

        public ARIMAModel(int p, int d, int q, double[] arimaCoefficients)
        {
            this.p = p;
            this.d = d;
            this.q = q;
            this.arimaCoefficients = arimaCoefficients;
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
                    if (i - j >= 0) // Ensure we don't go out of bounds
                    {
                        // The bounds check already makes the index non-negative, so Math.Max has
                        // no effect here.
                        arPart += arimaCoefficients[j - 1] * forecast[Math.Max(0,i - j)];  // Multiply by the coefficient
                    }
                }

                forecast[i] = arPart;
            }

            return forecast;
        }
    }
}
