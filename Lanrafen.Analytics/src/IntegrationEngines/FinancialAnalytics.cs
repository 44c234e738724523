using Lanrafen.Analytics.PriceEngines;

namespace Lanrafen.Analytics.IntegrationEngines
{
    /// <summary>
    /// Financial analytics for co-integrated time series using linear regression.
    /// </summary>
    public class FinancialAnalytics
    {
        /// <summary>
        /// Runs a simple regression between two co-integrated time series and returns the beta (slope) and residuals.
        /// </summary>
        public static (double Beta, double[] Residuals) RunAnalysis(MatrixTable table, string target, string hedge)
        {
            // A missing column or an empty series gives beta 0 and no residuals.
            if (!table.Columns.TryGetValue(target, out var targetSeries) || !table.Columns.TryGetValue(hedge, out var hedgeSeries)
                || targetSeries.Count == 0 || hedgeSeries.Count == 0)
            {
                return (0.0, []);
            }

            // The series are paired by position and cut to the shorter length; they are not
            // aligned by time.
            int length = Math.Min(targetSeries.Count, hedgeSeries.Count);
            double[] targetValues = new double[length];
            double[] hedgeValues = new double[length];

            for (int i = 0; i < length; i++)
            {
                targetValues[i] = targetSeries[i].Close;
                hedgeValues[i] = hedgeSeries[i].Close;
            }

            // Filter invalid pairs to keep regression stable on missing or non-finite values.
            var validPairs = new List<(double Predictor, double Response)>(length);
            for (int i = 0; i < length; i++)
            {
                if (!double.IsFinite(hedgeValues[i]) || !double.IsFinite(targetValues[i])) continue;
                // The target is regressed on the hedge.
                validPairs.Add((Predictor: hedgeValues[i], Response: targetValues[i]));
            }

            if (validPairs.Count < 2)
            {
                return (0.0, Array.Empty<double>());
            }

            var predictor = validPairs.Select(p => p.Predictor).ToArray();
            var response = validPairs.Select(p => p.Response).ToArray();

            // Fit the simple linear regression
            var (intercept, slope) = MathNet.Numerics.LinearRegression.SimpleRegression.Fit(predictor, response);
            if (!double.IsFinite(slope)) slope = 0.0;
            if (!double.IsFinite(intercept)) intercept = 0.0;

            // Compute residuals
            var residuals = new double[length];
            // Residuals keep the full paired length so they match the input by index; rows with a
            // non-finite value get 0.
            for (int i = 0; i < length; i++)
            {
                if (!double.IsFinite(targetValues[i]) || !double.IsFinite(hedgeValues[i]))
                {
                    residuals[i] = 0.0;
                    continue;
                }

                residuals[i] = targetValues[i] - (intercept + slope * hedgeValues[i]);
            }

            return (slope, residuals);
        }
    }
}
