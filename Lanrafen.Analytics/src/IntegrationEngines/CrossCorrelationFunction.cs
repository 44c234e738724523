/*
 * Computes the cross-covariance of two series at each lag from -maxLag to maxLag, with lag -maxLag
 * at index 0 and lag 0 at index maxLag.
 */
namespace Lanrafen.Analytics.IntegrationEngines
{
    public class CrossCorrelationFunction
    {
        private readonly int maxLag;

        public CrossCorrelationFunction(int maxLag)
        {
            this.maxLag = maxLag;
        }

        public double[] ComputeCCF(double[] seriesA, double[] seriesB)
        {
            int n = Math.Min(seriesA.Length, seriesB.Length);
            double[] ccf = new double[maxLag * 2 + 1];

            int index = 0;
            // At each lag, A[i] pairs with B[i + lag] within the shorter length. Products of
            // deviations from each full array's mean are averaged over the overlapping count, and
            // a lag with no overlap gives 0.
            for (int lag = -maxLag; lag <= maxLag; lag++)
            {
                double sum = 0.0;
                int count = 0;

                for (int i = 0; i < n; i++)
                {
                    int j = i + lag;
                    if (j >= 0 && j < n)
                    {
                        sum += (seriesA[i] - Mean(seriesA)) * (seriesB[j] - Mean(seriesB));
                        count++;
                    }
                }

                ccf[index] = count != 0 ? sum / count : 0.0;
                index++;
            }

            return ccf;
        }

        private double Mean(double[] series)
        {
            double sum = 0.0;
            foreach (var value in series)
            {
                sum += value;
            }
            return sum / series.Length;
        }
    }
}
