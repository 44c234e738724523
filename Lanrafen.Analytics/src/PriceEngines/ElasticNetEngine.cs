/*
 * Finds weights for several price series. It regresses the simple returns of a target column on
 * the returns of the other columns using elastic-net coordinate descent. PrepareData turns rows of
 * buckets into returns, RunElasticNet fits the centered data, and PostCalculateWeights puts the
 * target back into the vector and scales it to unit length.
 */
using MathNet.Numerics.LinearAlgebra;
using Lanrafen.Model.App;

namespace Lanrafen.Analytics.PriceEngines;

public static class ElasticNetEngine
{
    /// <summary>
    /// Fewer than three table rows (two return rows) give an empty array, and a target index out of
    /// range falls back to column 0.
    /// </summary>
    public static double[] CalculateWeights(MatrixTable table, double lambda, double alpha,
        int maxIteration, double tol, int targetColumnIndex = -1)
    {
        var doubleData = PrepareData(table);
        if (doubleData.Count < 2)
            return [];

        var columnCount = doubleData[0].Length;
        if (targetColumnIndex < 0 || targetColumnIndex >= columnCount)
            targetColumnIndex = 0;

        var postWeights = RunElasticNet(doubleData, lambda, alpha, maxIteration, tol, targetColumnIndex);
        return PostCalculateWeights(postWeights, columnCount, targetColumnIndex);
    }

    private static List<double[]> PrepareData(MatrixTable table)
    {
        var collection = new List<double[]>();
        Bucket[]? prevRow = null;
        foreach (var row in table.Rows)
        {
            if (prevRow is not null)
            {
                var newRow = new double[row.Length];
                for (var i = 0; i < row.Length; i++)
                {
                    // Each column's return is taken against the same column of the previous row; a
                    // previous close of zero or less gives 0.
                    var prevClose = prevRow[i].Close;
                    if (prevClose > 0)
                    {
                        newRow[i] = (row[i].Close - prevClose) / prevClose;
                    }
                    else
                    {
                        newRow[i] = 0;
                    }
                }

                collection.Add(newRow);
            }

            prevRow = row;
        }

        return collection;
    }

    private static Vector<double> RunElasticNet(List<double[]> doubleData, double lambda, double alpha,
        int maxIterations, double tolerance, int targetColumnIndex)
    {
        var doubleMatrix = Matrix<double>.Build.DenseOfRowArrays(doubleData);
        var numObservations = doubleMatrix.RowCount;
        var numFeatures = doubleMatrix.ColumnCount;

        // Calculate column means
        var colMeans = doubleMatrix.ColumnSums().Divide(numObservations);

        // Center the data
        var centeredMatrix = doubleMatrix.MapIndexed((i, j, x) => x - colMeans[j]);

        // Split into predictor matrix X and response vector y
        var y = centeredMatrix.Column(targetColumnIndex);
        var X = centeredMatrix.RemoveColumn(targetColumnIndex);

        // Initialize weights vector
        var weights = Vector<double>.Build.Dense(numFeatures - 1, 0.0);
        var previousWeights = Vector<double>.Build.Dense(numFeatures - 1);

        // Coordinate descent algorithm
        for (var iteration = 0; iteration < maxIterations; iteration++)
        {
            for (var j = 0; j < numFeatures - 1; j++)
            {
                var XjColumn = X.Column(j);
                // The residual is rebuilt for each coordinate, so it includes weights already
                // changed in this sweep.
                var currentFit = y - (X * weights);

                var denominator = 2.0 * XjColumn.DotProduct(XjColumn);

                // Avoid division by zero if a predictor is entirely zeros or NaNs
                if (denominator <= 0 || !double.IsFinite(denominator))
                {
                    weights[j] = 0.0;
                    continue;
                }

                // The factors of two cancel, so raw is the least-squares coefficient of column j
                // on the residual with its own share added back.
                var raw = 2.0 * XjColumn.DotProduct(currentFit + (XjColumn * weights[j])) / denominator;

                // The L1 part of lambda shrinks raw toward zero, and the L2 part subtracts a term
                // in the previous weight of j.
                var newWeight = SoftThreshold(raw, lambda * alpha / denominator)
                    - (weights[j] * lambda * (1 - alpha) / denominator);

                weights[j] = newWeight;
            }

            // Check convergence
            var weightDifference = (weights - previousWeights).L2Norm();
            if (weightDifference < tolerance)
                break;

            previousWeights = weights.Clone();
        }

        return weights;
    }

    /// <summary>
    /// Example: x of -0.3 with lambda 0.1 gives -0.2, and any |x| at or below lambda gives 0.
    /// </summary>
    private static double SoftThreshold(double x, double lambda)
    {
        return Math.Sign(x) * Math.Max(Math.Abs(x) - lambda, 0);
    }

    /// <summary>
    /// The target gets minus the sum of the others, so the entries add to zero before scaling. With
    /// target 1 and fitted [0.5, 0.3] the result is [0.5, -0.8, 0.3], divided by about 0.99; an
    /// all-zero vector stays zero.
    /// </summary>
    private static double[] PostCalculateWeights(Vector<double> elasticNetWeights, int columnCount, int targetColumnIndex)
    {
        var columnIndexes = Enumerable.Range(0, columnCount)
            .Where(i => i != targetColumnIndex)
            .ToArray();

        var weights = Vector<double>.Build.Dense(columnCount, 0);
        for (var i = 0; i < Math.Min(elasticNetWeights.Count, columnIndexes.Length); i++)
            weights[columnIndexes[i]] = elasticNetWeights[i];
        weights[targetColumnIndex] = -elasticNetWeights.Sum();

        var norm = weights.L2Norm();
        var normalized = (norm > 0 ? weights.Divide(norm) : weights).ToArray();
        for (var i = 0; i < normalized.Length; i++)
            if (!double.IsFinite(normalized[i]))
                normalized[i] = 0d;

        return normalized;
    }
}
