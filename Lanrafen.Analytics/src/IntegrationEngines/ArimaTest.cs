/*
 * Splits a bar series at a day boundary and fits an autoregressive model on the earlier closes. It
 * returns the later closes next to the model's forecast for the same timestamps, keyed "Main" and
 * "Predicted".
 */
using Lanrafen.Model.App;

namespace Lanrafen.Analytics.IntegrationEngines
{
    public static class ArimaTest
    {
        public static Dictionary<string, ChartContent[]> ComputeArimaModel(Bucket[] buckets, int train, int auto, int diff, int moving)
        {
            var start = buckets[0].DateTime;
            var startDate = start.Date;
            // end is midnight of the first bar's date plus train days. A bar exactly at end falls
            // in neither set, and the number of test bars sets the forecast length.
            var end = startDate.AddDays(train);
            if (end > buckets.Last().DateTime)
            {
                throw new Exception("No data for test");
            }

            var trainCloses = buckets.Where(x => x.DateTime < end).Select(x => x.Close).ToArray();
            var testBuckets = buckets.Where(x => x.DateTime > end).ToArray();
            var testClose = testBuckets.Select(x => x.Close).ToArray();

            // auto, diff and moving become p, d and q.
            var model = TrainARIMA(trainCloses, auto, diff, moving);
            var  forecastPrices = PredictARIMA(model, testClose.Length);

            var orignal = new List<ChartContent>();
            var predicted = new List<ChartContent>();

            for (int i = 0; i < testBuckets.Length; i++)
            {
                var id = testBuckets[i].DateTime;

                orignal.Add(new("Main", testClose[i], id));
                predicted.Add(new("Predicted", forecastPrices[i], id));
            }

            return new() { ["Main"] = orignal.ToArray(), ["Predicted"] = predicted.ToArray() };
        }

        // Train an ARIMA model with optional order of differencing
        static ARIMAModel TrainARIMA(double[] data, int p, int d, int q)
        {
            if (data.Length <= p + d)
            {
                throw new ArgumentException("Not enough data points to estimate ARIMA coefficients after differencing.");
            }

            var diffData = ApplyDifferencing(data, d);

            // Only the intercept and p lag terms are fitted, on the series differenced d times, so
            // forecasts are on that differenced scale; q is stored on the model but not used in
            // the fit.
            var arimaCoefficients = ARIMA.EstimateCoefficients(diffData, p, 0);
            return new ARIMAModel(p, d, q, arimaCoefficients, diffData);
        }

        private static double[] ApplyDifferencing(double[] data, int d)
        {
            var result = data;
            for (int i = 0; i < d; i++)
            {
                result = Difference(result);
            }
            return result;
        }

        static double[] Difference(double[] data)
        {
            // Each pass shortens the series by one: [1, 4, 9] becomes [3, 5], and a second pass
            // gives [2]. With d = 0, ApplyDifferencing returns the input array itself.
            var differenced = new double[data.Length - 1];
            for (int i = 1; i < data.Length; i++)
            {
                differenced[i - 1] = data[i] - data[i - 1];
            }
            return differenced;
        }


        static double[] PredictARIMA(ARIMAModel model, int futureDataLength)
        {
            return model.Predict(futureDataLength);
        }

        static double[] IntegrateDifferences(double[] differencedData, int d)
        {
            return differencedData;
        }
    }
}
