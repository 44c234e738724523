/*
 * Builds a weighting of instruments from a MatrixTable of time-aligned buckets by running a lasso
 * regression on their close-to-close returns. CalculateWeights turns consecutive rows into
 * per-column returns, regresses the target column on the others with the private
 * coordinate-descent Lasso and SoftThreshold, then packs the coefficients into a unit-length
 * weight vector. CreateData applies such a vector to the same table, scaling each column's closes
 * in place and summing every row into one price series for charting.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using MathNet.Numerics.LinearAlgebra;

namespace Lanrafen.Analytics.PriceEngines
{
    public static class LassoEngine
    {
        public static double[] CalculateWeights(MatrixTable table, double lambda, int maxIteration, double tol, int targetColumnIndex = -1)
        {
            var list = new List<double[]>();
            Bucket[]? prevRow = null;
            foreach (var row in table.Rows)
            {
                if (prevRow != null)
                {
                    var rowReturns = new double[row.Length];
                    for (int i = 0; i < row.Length; i++)
                    {
                        // Simple return per column between consecutive rows; a previous close of
                        // zero or below gives 0.0 instead of a division. Example: close 100 then
                        // 102 gives 0.02.
                        var close = prevRow[i].Close;
                        if (close > 0)
                        {
                            rowReturns[i] = (row[i].Close - close) / close;
                        }
                        else
                        {
                            rowReturns[i] = 0.0;
                        }
                    }
                    list.Add(rowReturns);
                }
                prevRow = row;
            }
            // At least two return rows, so three table rows, are needed; otherwise an empty array
            // is returned.
            if (list.Count < 2)
            {
                return Array.Empty<double>();
            }
            var columns = list[0].Length;
            if (targetColumnIndex < 0 || targetColumnIndex >= columns)
            {
                targetColumnIndex = 0; // default to first column
            }

            // Original indices of the regressors in order, so beta[i] belongs to column cols[i].
            // Example: 3 columns with target 1 give cols = [0, 2].
            var cols = Enumerable.Range(0, columns).Where(i => i != targetColumnIndex).ToArray();
            var beta = Lasso(list.ToArray(), lambda, maxIteration, tol, targetColumnIndex);
            var vector = Vector<double>.Build.Dense(columns, 0.0);
            for (int i = 0; i < Math.Min(beta.Count, cols.Length); i++)
                vector[cols[i]] = beta[i];
            // The target gets minus the sum of the coefficients. Example: beta [0.3, 0.5] with
            // target 1 gives [0.3, -0.8, 0.5], whose L2 norm is about 0.99, so the result is
            // roughly [0.303, -0.808, 0.505].
            vector[targetColumnIndex] = -beta.Sum();
            var l2Norm = vector.L2Norm();
            // An all-zero vector is returned unscaled rather than divided by zero.
            var result = (l2Norm > 0 ? vector.Divide(l2Norm) : vector).ToArray();
            for (int i = 0; i < result.Length; i++)
            {
                if (!double.IsFinite(result[i])) result[i] = 0.0;
            }
            return result;
        }

        public static ChartContent[] CreateData(MatrixTable table, Dictionary<string, double> lassoTable, double[] lassoResp, InstrumentConfig[] instruments)
        {
            // Weight i is matched to the i-th key of Columns, so lassoResp must follow the table's
            // column order, and every identifier needs a config with that Identifier.
            var columnKeys = table.Columns.Keys.ToArray();
            lassoTable.Clear();
            for (int i = 0; i < lassoResp.Length; i++)
            {
                var identifier = columnKeys[i];
                var instrument = instruments.FirstOrDefault(x => x.Identifier == identifier)!;
                // Add throws on a repeated symbol. The displayed weight is rounded to 4 places,
                // but the table is scaled by the unrounded value.
                lassoTable.Add(instrument.Symbol, Math.Round(lassoResp[i], 4));
                // Scales the closes in place; rows hold these same bucket objects, so the sums
                // below see the weighted values and the caller's table stays changed.
                table.Multiply(identifier, lassoResp[i]);
            }
            var list = new List<ChartContent>();
            foreach (var buckets in table.Rows)
            {
                // Each row collapses to one point, the weighted sum of its closes, stamped with
                // the first bucket's time.
                list.Add(new ChartContent("Price", buckets.Sum(x => x.Close), buckets[0].DateTime));
            }
            return list.ToArray();
        }

        private static Vector<double> Lasso(double[][] data, double lambda, int maxIterations, double tolerance, int targetColumnIndex)
        {
            var X = Matrix<double>.Build.DenseOfRowArrays(data);
            var rowCount = X.RowCount;
            var columnCount = X.ColumnCount;

            // Center columns
            var colMeans = X.ColumnSums().Divide((double)rowCount);
            // Centering every column removes the need for an intercept; the target's centered
            // values become the response yc and the remaining columns form the design Xc2.
            var Xc = X.MapIndexed((i, j, x) => x - colMeans[j]);
            var yc = Xc.Column(targetColumnIndex);
            var Xc2 = Xc.RemoveColumn(targetColumnIndex);

            // Initialize required variables
            var beta = Vector<double>.Build.Dense(columnCount - 1, 0.0);
            var betaPrev = Vector<double>.Build.Dense(columnCount - 1);

            // Loop Over Iterations
            for (int iter = 0; iter < maxIterations; iter++)
            {
                // Foreach coefficient, compute beta
                for (int j = 0; j < columnCount - 1; j++)
                {
                    var xj = Xc2.Column(j);
                    // The residual is recomputed from the current beta for each coordinate, so
                    // each update already uses coefficients changed earlier in the same sweep.
                    var r = yc - (Xc2 * beta);
                    var denom = 2.0 * xj.DotProduct(xj);
                    // A column that is constant over the window centers to all zeros and gets
                    // weight 0.0.
                    if (denom <= 0 || !double.IsFinite(denom))
                    {
                        beta[j] = 0.0;
                        continue;
                    }

                    // rho is twice the dot product of xj with the residual that excludes xj's own
                    // contribution; rho / denom is the unpenalised least-squares coefficient,
                    // which SoftThreshold shrinks by lambda / denom.
                    var rho = 2.0 * xj.DotProduct(r + (xj * beta[j]));

                    var bj = SoftThreshold(rho / denom, lambda / denom);
                    beta[j] = bj;
                }

                // Verify convergence
                if ((beta - betaPrev).L2Norm() < tolerance) break;
                // A copy is needed because beta is updated in place; sharing the reference would
                // make the next difference zero and stop the loop at once.
                betaPrev = beta.Clone();
            }

            return beta;
        }

        private static double SoftThreshold(double x, double lambda)
        {
            // Example: x = 0.5 and lambda = 0.2 give 0.3, while x = -0.1 gives 0, which is how
            // weak columns drop out.
            return Math.Sign(x) * Math.Max(Math.Abs(x) - lambda, 0.0);
        }
    }
}
