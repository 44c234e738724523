/*
 * Tests a set of price columns for cointegration with a Johansen maximum-eigenvalue procedure and
 * turns the leading eigenvector into a mean-reverting spread with a half-life. EstimateRegime,
 * GetDiagnostics and DoMaxEigenValueTest share one path: each first requires log prices and no
 * fractional or KF options, then builds a log-price matrix with BuildPriceMatrix and passes it to
 * RunTest. RunTest detrends, differences and residualizes the data, solves the eigenproblem and
 * pairs each statistic with critical values from the static tables. DetermineRank then counts
 * rejections in order. EstimateRegime also scales the top eigenvector, builds the spread series
 * and regresses it for a half-life. The only shared state is the read-only critical-value tables.
 */
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using MathNet.Numerics.LinearAlgebra;

namespace Lanrafen.Analytics.IntegrationEngines;

public static class JohansenHelper
{
    /// <summary>
    /// Row index is the number of remaining dimensions minus one, so rows cover 1 to 12 dimensions.
    /// Columns follow SignificanceIndex: 0 for 0.90, 1 for 0.95, 2 for 0.99. GetCriticalValues
    /// picks this table for JohansenDeterministicTerm.None.
    /// </summary>
    private static readonly double[,] MaxEigenCriticalValuesNoDeterministic =
    {
        { 2.9762, 4.1296, 6.9406 },
        { 9.4748, 11.2246, 15.0923 },
        { 15.7175, 17.7961, 22.2519 },
        { 21.8370, 24.1592, 29.0609 },
        { 27.9160, 30.4428, 35.7359 },
        { 33.9271, 36.6301, 42.2333 },
        { 39.9085, 42.7679, 48.6606 },
        { 45.8930, 48.8795, 55.0335 },
        { 51.8528, 54.9629, 61.3449 },
        { 57.7954, 61.0404, 67.6415 },
        { 63.7248, 67.0756, 73.8856 },
        { 69.6513, 73.0946, 80.0937 }
    };

    /// <summary>
    /// Same layout as the table above; GetCriticalValues selects it for RestrictedConstant.
    /// </summary>
    private static readonly double[,] MaxEigenCriticalValuesRestrictedConstant =
    {
        { 2.7055, 3.8415, 6.6349 },
        { 12.2971, 14.2639, 18.5200 },
        { 18.8928, 21.1314, 25.8650 },
        { 25.1236, 27.5858, 32.7172 },
        { 31.2379, 33.8777, 39.3693 },
        { 37.2786, 40.0763, 45.8662 },
        { 43.2947, 46.2299, 52.3069 },
        { 49.2855, 52.3622, 58.6634 },
        { 55.2412, 58.4332, 64.9960 },
        { 61.2041, 64.5040, 71.2525 },
        { 67.1307, 70.5392, 77.4877 },
        { 73.0563, 76.5734, 83.7105 }
    };

    /// <summary>
    /// Same layout again; GetCriticalValues selects it for UnrestrictedConstant.
    /// </summary>
    private static readonly double[,] MaxEigenCriticalValuesUnrestrictedConstant =
    {
        { 2.7055, 3.8415, 6.6349 },
        { 15.0006, 17.1481, 21.7465 },
        { 21.8731, 24.2522, 29.2631 },
        { 28.2398, 30.8151, 36.1930 },
        { 34.4202, 37.1646, 42.8612 },
        { 40.5244, 43.4183, 49.4095 },
        { 46.5583, 49.5875, 55.8171 },
        { 52.5858, 55.7302, 62.1741 },
        { 58.5316, 61.8051, 68.5030 },
        { 64.5292, 67.9040, 74.7434 },
        { 70.4630, 73.9355, 81.0678 },
        { 76.4081, 79.9878, 87.2395 }
    };

    /// <summary>
    /// Returns NoCointegration for every data-driven failure: an empty table, fewer than two
    /// columns, a non-positive close, too few rows, rank zero or an all-zero vector. Only
    /// configuration errors escape to the caller.
    /// </summary>
    public static CointegrationRegime EstimateRegime(JohansonParameter johansonParameter, MatrixTable table)
    {
        // With no rows there is no LastTime to stamp, so the current UTC time is used.
        if (table is not { Rows.Count: > 0 })
            return CointegrationRegime.NoCointegration(DateTime.UtcNow);

        // These configuration checks sit outside the try block, so they reach the caller as
        // exceptions and are not turned into NoCointegration.
        if (!johansonParameter.UseLogPrices)
            throw new InvalidOperationException("JohansenHelper enforces log-price spreads for statistical consistency.");

        if (johansonParameter.UseFastFraction || johansonParameter.UseKF)
            throw new InvalidOperationException("JohansenHelper does not support fractional differencing or KF normalization. Use raw log prices.");

        try
        {
            // The order of the column keys fixes the matrix column order, and so the order of the
            // weights in the eigenvector.
            var identifiers = table.Columns.Keys.ToArray();

            if (identifiers.Length < 2)
                return CointegrationRegime.NoCointegration(table.LastTime);

            var levels = BuildPriceMatrix(table, identifiers, johansonParameter.UseLogPrices);

            if (levels is null)
                return CointegrationRegime.NoCointegration(table.LastTime);

            var testResult = RunTest(levels, johansonParameter);

            if (testResult is null)
                return CointegrationRegime.NoCointegration(table.LastTime);

            // May throw for a significance level other than 0.90, 0.95 or 0.99; the catch below
            // turns that into NoCointegration.
            var rank = DetermineRank(testResult.MaxEigenStats, testResult.MaxEigenCriticalValues, johansonParameter.SignificanceLevel);

            if (rank == 0)
                return CointegrationRegime.NoCointegration(table.LastTime);

            // After OrderEigenPairs, column 0 belongs to the largest eigenvalue.
            var eigenVector = NormalizeEigenvector(testResult.EigenVectors.Column(0));

            if (eigenVector is null)
                return CointegrationRegime.NoCointegration(table.LastTime);

            var spreadSeries = BuildSpreadSeries(levels, eigenVector);
            var halfLifeEstimation = EstimateHalfLife(spreadSeries, johansonParameter.HalfLifeMin, johansonParameter.HalfLifeMax);

            // The timestamp falls back to UtcNow when the table has no usable LastTime (MinValue).
            return new CointegrationRegime(
                true,
                rank,
                eigenVector,
                halfLifeEstimation.HalfLife,
                spreadSeries,
                table.LastTime == DateTime.MinValue ? DateTime.UtcNow : table.LastTime,
                halfLifeEstimation);
        }
        catch (Exception)
        {
            return CointegrationRegime.NoCointegration(table.LastTime == DateTime.MinValue ? DateTime.UtcNow : table.LastTime);
        }
    }

    /// <summary>
    /// Runs the same pipeline as EstimateRegime but returns null instead of NoCointegration. It has
    /// no try block, so numeric or significance-level exceptions reach the caller. The rank is
    /// reported even when it is zero.
    /// </summary>
    public static JohansenDiagnostics GetDiagnostics(JohansonParameter johansonParameter, MatrixTable table)
    {
        if (table is not { Rows.Count: > 0 })
            return null;

        if (!johansonParameter.UseLogPrices)
            throw new InvalidOperationException("JohansenHelper enforces log-price spreads for statistical consistency.");

        if (johansonParameter.UseFastFraction || johansonParameter.UseKF)
            throw new InvalidOperationException("JohansenHelper does not support fractional differencing or KF normalization. Use raw log prices.");

        var identifiers = table.Columns.Keys.ToArray();

        if (identifiers.Length < 2)
            return null;

        var levels = BuildPriceMatrix(table, identifiers, johansonParameter.UseLogPrices);

        if (levels is null)
            return null;

        var testResult = RunTest(levels, johansonParameter);

        if (testResult is null)
            return null;

        var rank = DetermineRank(testResult.MaxEigenStats, testResult.MaxEigenCriticalValues, johansonParameter.SignificanceLevel);

        return new JohansenDiagnostics(
            testResult.EigenValues,
            testResult.MaxEigenStats,
            testResult.MaxEigenCriticalValues,
            rank,
            johansonParameter.SignificanceLevel,
            johansonParameter.DeterministicTerm);
    }

    /// <summary>
    /// Fits Δs[t] = alpha + beta·s[t−1] by ordinary least squares and turns beta into a half-life.
    /// For example, beta = −0.1 gives −ln2/ln0.9 ≈ 6.58 before clamping. The estimate is valid only
    /// for beta in (−1, 0) with a defined half-life.
    /// </summary>
    public static HalfLifeEstimation EstimateHalfLife(double[] spreadSeries, int minHalfLife, int maxHalfLife)
    {
        // With fewer than three points there are at most two pairs, too few to fit. The result is
        // maxHalfLife, NaN statistics and a sample count of 0.
        if (spreadSeries is null || spreadSeries.Length < 3)
            return new HalfLifeEstimation(maxHalfLife, double.NaN, double.NaN, double.NaN, double.NaN, 0, false);

        var n = spreadSeries.Length - 1;
        var x = new double[n];
        var y = new double[n];

        // x holds the lagged level and y the one-step change, so both have length − 1 entries.
        for (var i = 1; i < spreadSeries.Length; i++)
        {
            x[i - 1] = spreadSeries[i - 1];
            y[i - 1] = spreadSeries[i] - spreadSeries[i - 1];
        }

        var meanX = x.Average();
        var meanY = y.Average();

        double denominator = 0;
        double sumXy = 0;

        for (var i = 0; i < n; i++)
        {
            var dx = x[i] - meanX;
            var dy = y[i] - meanY;
            denominator += dx * dx;
            sumXy += dx * dy;
        }

        // Zero spread in x happens when the spread is constant; the slope is undefined, so the
        // result falls back to maxHalfLife.
        if (denominator <= 0)
            return new HalfLifeEstimation(maxHalfLife, double.NaN, double.NaN, double.NaN, double.NaN, n, false);

        var beta = sumXy / denominator;
        var alpha = meanY - beta * meanX;

        double residualSum = 0;
        double totalSumSquares = 0;

        for (var i = 0; i < n; i++)
        {
            var fitted = alpha + beta * x[i];
            var residual = y[i] - fitted;
            residualSum += residual * residual;

            var yCentered = y[i] - meanY;
            totalSumSquares += yCentered * yCentered;
        }

        // R² is floored at 0 and set to 0 when y has no variance.
        var r2 = totalSumSquares > 0 ? Math.Max(0, 1 - residualSum / totalSumSquares) : 0;
        // Residual variance uses n − 2 degrees of freedom for the two fitted parameters, so the
        // standard error is NaN when n ≤ 2.
        var variance = n > 2 ? residualSum / (n - 2) : double.NaN;
        var seBeta = double.IsNaN(variance) ? double.NaN : Math.Sqrt(variance / denominator);
        var halfLife = ComputeHalfLifeFromBeta(beta, minHalfLife, maxHalfLife);
        var isValid = beta < 0 && beta > -1 && !double.IsNaN(halfLife);

        return new HalfLifeEstimation(halfLife, alpha, beta, seBeta, r2, n, isValid);
    }

    /// <summary>
    /// Weighted sum of log prices. Weights are matched to prices by the dictionary's enumeration
    /// position, not by key. It returns NaN for null input or any non-positive price met before the
    /// weights run out.
    /// </summary>
    public static double ComputeSpread(double[] weights, IReadOnlyDictionary<string, double> pricesById)
    {
        if (weights is null || pricesById is null)
            return double.NaN;

        double sum = 0;
        var index = 0;

        foreach (var price in pricesById.Values)
        {
            if (price <= 0)
                return double.NaN;

            sum += weights[index] * Math.Log(price);
            index++;

            // The loop stops once every weight is used; if there are fewer prices than weights,
            // only the first weights contribute.
            if (index >= weights.Length)
                break;
        }

        return sum;
    }

    /// <summary>
    /// Returns null when the differenced series has no more rows than the lag count, or when no
    /// level rows remain. Otherwise it returns eigenvalues in descending order, their rescaled
    /// vectors, and one max-eigen statistic with three critical values per dimension.
    /// </summary>
    private static JohansenTestResult RunTest(Matrix<double> endog, JohansonParameter parameters)
    {
        var detOrder = MapDeterministicTerm(parameters.DeterministicTerm);
        // A negative lag setting is treated as zero lags.
        var lags = Math.Max(0, parameters.NLags);

        var diff = Difference(Detrend(endog, detOrder));
        // Without at least one row beyond the lags, the lag regressors and the aligned samples
        // would be empty.
        if (diff.RowCount <= lags)
            return null;

        var x = BuildLaggedDifferences(diff, lags);
        // Intermediate series are demeaned (order 0) for any deterministic term except None, which
        // leaves them untouched (order −1).
        x = Detrend(x, detOrder > -1 ? 0 : detOrder);

        // Drops the first lags differences so y1 lines up with x. For N = 100 prices and 2 lags:
        // 99 differences, and x and y1 each have 97 rows.
        var y1 = Residualize(Detrend(lags == 0 ? diff : diff.SubMatrix(lags, diff.RowCount - lags, 0, diff.ColumnCount), detOrder > -1 ? 0 : detOrder), x);

        // Takes the first N − lags detrended level rows, then drops the first, giving N − lags − 1
        // rows: 97 in the example above, matching y1 and x.
        var laggedLevels = Detrend(endog, detOrder).SubMatrix(0, endog.RowCount - lags, 0, endog.ColumnCount);
        laggedLevels = laggedLevels.SubMatrix(1, laggedLevels.RowCount - 1, 0, laggedLevels.ColumnCount);

        var y2 = Residualize(Detrend(laggedLevels, detOrder > -1 ? 0 : detOrder), x);

        if (y2.RowCount == 0)
            return null;

        // Moment matrices of the residual series, each divided by its row count.
        var s11 = y2.TransposeThisAndMultiply(y2).Divide(y2.RowCount);
        var s01 = y2.TransposeThisAndMultiply(y1).Divide(y2.RowCount);
        var s00 = y1.TransposeThisAndMultiply(y1).Divide(y1.RowCount);

        // Forms S11⁻¹ · S01 · S00⁻¹ · S01ᵀ. Its eigenvalues are the squared canonical correlations
        // between the residualized levels and differences.
        var matrix = s01.Multiply(s00.Inverse()).Multiply(s01.Transpose());
        var eig = s11.Inverse().Multiply(matrix).Evd();

        var eigenValues = eig.EigenValues.Real();
        var eigenVectors = eig.EigenVectors;

        // Rescales the eigenvectors with the inverse Cholesky factor of Vᵀ·S11·V, making them
        // comparable in scale before ordering.
        var transformed = eigenVectors.Transpose().Multiply(s11.Multiply(eigenVectors)).Cholesky().Factor.Inverse();
        var normalizedEigenVectors = eigenVectors.Multiply(transformed);

        var ordered = OrderEigenPairs(eigenValues, normalizedEigenVectors);

        var dimensionCount = y2.ColumnCount;
        var t = y2.RowCount;

        var maxEigenStats = new double[dimensionCount];
        var maxEigenCriticalValues = new double[dimensionCount, 3];

        for (var i = 0; i < dimensionCount; i++)
        {
            var lambda = ordered.EigenValues[i];

            // The log term is finite only for λ in (0, 1), so anything else becomes NaN, which
            // DetermineRank treats as a stopping point. For example, T = 97 and λ = 0.2 give
            // −97·ln0.8 ≈ 21.65.
            if (lambda >= 1d || lambda <= 0d)
                maxEigenStats[i] = double.NaN;
            else
                maxEigenStats[i] = -t * Math.Log(1 - lambda);

            // Row i is tested against critical values for dimensionCount - i remaining dimensions,
            // so the first row uses the full system size.
            var criticals = GetCriticalValues(dimensionCount - i, parameters.DeterministicTerm);
            for (var j = 0; j < 3; j++)
                maxEigenCriticalValues[i, j] = criticals[j];
        }

        return new JohansenTestResult(ordered.EigenValues, ordered.EigenVectors, maxEigenStats, maxEigenCriticalValues);
    }

    /// <summary>
    /// Column positions come from the order of identifiers. Buckets whose identifier is not listed
    /// are skipped.
    /// </summary>
    private static Matrix<double> BuildPriceMatrix(MatrixTable table, string[] identifiers, bool useLogPrices)
    {
        var idLookup = identifiers.Select((id, idx) => new { id, idx }).ToDictionary(x => x.id, x => x.idx);
        var rows = table.Rows.Count;
        var cols = identifiers.Length;

        var matrix = Matrix<double>.Build.Dense(rows, cols);

        for (var r = 0; r < rows; r++)
        {
            foreach (var bucket in table.Rows[r])
            {
                if (!idLookup.TryGetValue(bucket.Identifier, out var column))
                    continue;

                // One non-positive close voids the whole matrix, because its logarithm is
                // undefined.
                if (bucket.Close <= 0)
                    return null;

                // A cell with no bucket in its row keeps the zero the dense matrix starts with.
                matrix[r, column] = useLogPrices ? Math.Log(bucket.Close) : bucket.Close;
            }
        }

        return matrix;
    }

    /// <summary>
    /// Each row's spread is the dot product of the weights with that row's levels. The weights must
    /// have at least as many entries as the matrix has columns.
    /// </summary>
    private static double[] BuildSpreadSeries(Matrix<double> levels, double[] weights)
    {
        var series = new double[levels.RowCount];

        for (var row = 0; row < levels.RowCount; row++)
        {
            double value = 0;
            for (var col = 0; col < levels.ColumnCount; col++)
                value += weights[col] * levels[row, col];

            series[row] = value;
        }

        return series;
    }

    /// <summary>
    /// Returns one row fewer than the input: row r is row r + 1 minus row r.
    /// </summary>
    private static Matrix<double> Difference(Matrix<double> series)
    {
        var rows = series.RowCount - 1;
        var cols = series.ColumnCount;
        var diff = Matrix<double>.Build.Dense(rows, cols);

        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
                diff[r, c] = series[r + 1, c] - series[r, c];
        }

        return diff;
    }

    /// <summary>
    /// Row r − lags holds dx[r−1] … dx[r−lags] side by side. With 2 columns and 2 lags, columns 0–1
    /// hold lag 1 and columns 2–3 hold lag 2.
    /// </summary>
    private static Matrix<double> BuildLaggedDifferences(Matrix<double> dx, int lags)
    {
        // A zero-column matrix tells Residualize there are no regressors.
        if (lags <= 0)
            return Matrix<double>.Build.Dense(dx.RowCount, 0);

        var rows = dx.RowCount - lags;
        var cols = dx.ColumnCount * lags;
        var x = Matrix<double>.Build.Dense(rows, cols);

        for (var r = lags; r < dx.RowCount; r++)
        {
            var targetRow = r - lags;

            for (var lag = 1; lag <= lags; lag++)
            {
                for (var c = 0; c < dx.ColumnCount; c++)
                    x[targetRow, (lag - 1) * dx.ColumnCount + c] = dx[r - lag, c];
            }
        }

        return x;
    }

    /// <summary>
    /// Removes a least-squares polynomial trend of the given order from each column: order 0
    /// subtracts the column mean, order 1 a straight line. Order −1 and empty input return a copy
    /// unchanged.
    /// </summary>
    private static Matrix<double> Detrend(Matrix<double> y, int order)
    {
        if (order == -1 || y.RowCount == 0)
            return y.Clone();

        var vandermonde = BuildVandermonde(y.RowCount, order);

        if (vandermonde.ColumnCount == 0)
            return y.Clone();

        var lhs = vandermonde.TransposeThisAndMultiply(vandermonde);
        var rhs = vandermonde.TransposeThisAndMultiply(y);
        // Solves the normal equations (VᵀV)·c = Vᵀy for all columns at once.
        var coefficients = lhs.Solve(rhs);

        return y.Subtract(vandermonde.Multiply(coefficients));
    }

    /// <summary>
    /// Builds powers of time rescaled to [−1, 1], with the highest power first. For n = 5 and order
    /// 1, the rows are [t, 1] for t = −1, −0.5, 0, 0.5, 1. A single row uses t = 0.
    /// </summary>
    private static Matrix<double> BuildVandermonde(int n, int order)
    {
        if (order < 0)
            return Matrix<double>.Build.Dense(n, 0);

        var columns = order + 1;
        var matrix = Matrix<double>.Build.Dense(n, columns);

        for (var i = 0; i < n; i++)
        {
            var t = n == 1 ? 0 : -1d + (2d * i) / (n - 1);

            for (var c = 0; c < columns; c++)
            {
                var power = order - c;
                matrix[i, c] = Math.Pow(t, power);
            }
        }

        return matrix;
    }

    /// <summary>
    /// Returns the residuals of y after a least-squares regression on x. With no columns in x, y is
    /// returned unchanged.
    /// </summary>
    private static Matrix<double> Residualize(Matrix<double> y, Matrix<double> x)
    {
        if (x.ColumnCount == 0)
            return y;

        var lhs = x.TransposeThisAndMultiply(x);
        var rhs = x.TransposeThisAndMultiply(y);
        var beta = lhs.Solve(rhs);

        return y.Subtract(x.Multiply(beta));
    }

    /// <summary>
    /// Sorts the eigenpairs by descending eigenvalue and keeps each vector with its value. Equal
    /// values keep their original order, because OrderByDescending is stable.
    /// </summary>
    private static (double[] EigenValues, Matrix<double> EigenVectors) OrderEigenPairs(Vector<double> values, Matrix<double> vectors)
    {
        var order = Enumerable.Range(0, values.Count).OrderByDescending(i => values[i]).ToArray();
        var orderedValues = new double[values.Count];
        var orderedVectors = Matrix<double>.Build.Dense(vectors.RowCount, vectors.ColumnCount);

        for (var i = 0; i < order.Length; i++)
        {
            orderedValues[i] = values[order[i]];
            orderedVectors.SetColumn(i, vectors.Column(order[i]));
        }

        return (orderedValues, orderedVectors);
    }

    /// <summary>
    /// Flips the sign so the entry of largest magnitude is positive, then divides by the L1 norm so
    /// the absolute weights sum to 1. For example, [−0.6, 0.2] becomes [0.6, −0.2] and then [0.75,
    /// −0.25]. An empty or all-zero vector gives null.
    /// </summary>
    private static double[] NormalizeEigenvector(Vector<double> vector)
    {
        if (vector is null || vector.Count == 0)
            return null;

        var values = vector.ToArray();

        if (values.Select(Math.Abs).Max() == 0)
            return null;

        var dominantIndex = Array.IndexOf(values, values.OrderByDescending(x => Math.Abs(x)).First());
        var sign = Math.Sign(values[dominantIndex]);

        if (sign == 0)
            sign = 1;

        for (var i = 0; i < values.Length; i++)
            values[i] *= sign;

        var l1Norm = values.Sum(x => Math.Abs(x));

        if (l1Norm == 0)
            return null;

        for (var i = 0; i < values.Length; i++)
            values[i] /= l1Norm;

        return values;
    }

    /// <summary>
    /// Only beta in (−1, 0) yields a finite half-life −ln2/ln(1+beta), which is then clamped to
    /// [min, max]. Any other beta returns maxHalfLife.
    /// </summary>
    private static double ComputeHalfLifeFromBeta(double beta, int minHalfLife, int maxHalfLife)
    {
        if (double.IsNaN(beta) || beta >= 0 || beta <= -1)
            return maxHalfLife;

        var logDecay = Math.Log(1 + beta);

        if (logDecay >= 0)
            return maxHalfLife;

        var halfLife = -Math.Log(2) / logDecay;

        if (double.IsNaN(halfLife) || double.IsInfinity(halfLife))
            return maxHalfLife;

        return Math.Min(Math.Max(halfLife, minHalfLife), maxHalfLife);
    }

    /// <summary>
    /// Counts leading rejections and stops at the first statistic that is NaN or does not exceed
    /// its critical value. With RestrictedConstant at 0.95 and two dimensions, stats [20.0, 2.5]
    /// against [14.2639, 3.8415] give rank 1.
    /// </summary>
    private static int DetermineRank(double[] maxEigenStats, double[,] criticalValues, double significanceLevel)
    {
        var significanceIndex = SignificanceIndex(significanceLevel);

        if (significanceIndex < 0)
            throw new InvalidOperationException("SignificanceLevel must be 0.90, 0.95, or 0.99.");

        var rank = 0;

        for (var i = 0; i < maxEigenStats.Length; i++)
        {
            var stat = maxEigenStats[i];
            var critical = criticalValues[i, significanceIndex];

            if (double.IsNaN(stat) || double.IsNaN(critical) || stat <= critical)
                break;

            rank = i + 1;
        }

        return rank;
    }

    /// <summary>
    /// Matches within 1e-6, so 0.9500001 maps to index 1. Any other level gives −1, which
    /// DetermineRank rejects.
    /// </summary>
    private static int SignificanceIndex(double significanceLevel)
    {
        if (Math.Abs(significanceLevel - 0.90) < 1e-6)
            return 0;

        if (Math.Abs(significanceLevel - 0.95) < 1e-6)
            return 1;

        if (Math.Abs(significanceLevel - 0.99) < 1e-6)
            return 2;

        return -1;
    }

    /// <summary>
    /// Maps the term to a Detrend polynomial order: −1 for none, 0 for a restricted constant, 1 for
    /// an unrestricted constant. Unlisted values default to 0.
    /// </summary>
    private static int MapDeterministicTerm(JohansenDeterministicTerm term)
    {
        return term switch
        {
            JohansenDeterministicTerm.None => -1,
            JohansenDeterministicTerm.RestrictedConstant => 0,
            JohansenDeterministicTerm.UnrestrictedConstant => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Moore–Penrose inverse built as V·Σ⁺·Uᵀ. Singular values at or below 1e-12 · max(rows, cols)
    /// · the largest singular value are treated as zero.
    /// </summary>
    private static Matrix<double> PseudoInverse(Matrix<double> matrix)
    {
        var svd = matrix.Svd(true);
        var maxSingularValue = svd.S.Count > 0 ? svd.S[0] : 0d;

        for (var i = 1; i < svd.S.Count; i++)
        {
            if (svd.S[i] > maxSingularValue)
                maxSingularValue = svd.S[i];
        }

        var tolerance = 1e-12 * Math.Max(matrix.RowCount, matrix.ColumnCount) * maxSingularValue;
        var sigmaInverse = Matrix<double>.Build.Dense(matrix.ColumnCount, matrix.RowCount);

        for (var i = 0; i < svd.S.Count; i++)
        {
            if (svd.S[i] > tolerance)
                sigmaInverse[i, i] = 1 / svd.S[i];
        }

        return svd.VT.Transpose().Multiply(sigmaInverse).Multiply(svd.U.Transpose());
    }

    /// <summary>
    /// Returns one entry per identifier. The i-th eigenpair, in descending eigenvalue order, is
    /// attached to the i-th identifier. It returns null for a non-positive close or too few rows.
    /// </summary>
    [Obsolete("Use EstimateRegime for statistically sound Johansen output.")]
    public static JohansonResult[] DoMaxEigenValueTest(JohansonParameter johansonParameter, MatrixTable table)
    {
        if (!johansonParameter.UseLogPrices)
            throw new InvalidOperationException("JohansenHelper enforces log-price spreads for statistical consistency.");

        if (johansonParameter.UseFastFraction || johansonParameter.UseKF)
            throw new InvalidOperationException("JohansenHelper does not support fractional differencing or KF normalization. Use raw log prices.");

        var identifiers = table.Columns.Keys.ToArray();
        var levels = BuildPriceMatrix(table, identifiers, johansonParameter.UseLogPrices);

        if (levels is null)
            return null;

        var testResult = RunTest(levels, johansonParameter);

        if (testResult is null)
            return null;

        var output = new JohansonResult[identifiers.Length];

        for (var i = 0; i < identifiers.Length; i++)
        {
            // Vectors that are all zero get empty weights, an empty spread and a NaN half-life
            // instead of failing.
            var vector = NormalizeEigenvector(testResult.EigenVectors.Column(i)) ?? Array.Empty<double>();
            var spread = vector.Length == 0 ? Array.Empty<double>() : BuildSpreadSeries(levels, vector);
            var halfLife = spread.Length == 0 ? double.NaN : EstimateHalfLife(spread, johansonParameter.HalfLifeMin, johansonParameter.HalfLifeMax).HalfLife;

            output[i] = new JohansonResult(identifiers[i])
            {
                EigenVector = vector,
                EigenValue = testResult.EigenValues[i],
                HalfLife = halfLife,
                TestStat = testResult.MaxEigenStats[i],
                CriticalValue90 = testResult.MaxEigenCriticalValues[i, 0],
                CriticalValue95 = testResult.MaxEigenCriticalValues[i, 1],
                CriticalValue99 = testResult.MaxEigenCriticalValues[i, 2],
            };
        }

        return output;
    }

    /// <summary>
    /// Builds a log-price spread per row, keyed by the time of the row's first bucket. Buckets are
    /// paired with weights by position in the row. At the first non-positive price it returns the
    /// rows gathered so far.
    /// </summary>
    public static Dictionary<DateTime, double> GetPrice(MatrixTable table, JohansonResult result)
    {
        var prices = new Dictionary<DateTime, double>();

        if (table is null || result?.EigenVector is null)
            return prices;

        foreach (var row in table.Rows)
        {
            double value = 0;

            for (var i = 0; i < row.Length && i < result.EigenVector.Length; i++)
            {
                var price = row[i].Close;

                if (price <= 0)
                    return prices;

                value += result.EigenVector[i] * Math.Log(price);
            }

            // Rows sharing the same first timestamp overwrite each other, so the last one wins.
            prices[row[0].DateTime] = value;
        }

        return prices;
    }

    /// <summary>
    /// Returns the 0.90, 0.95 and 0.99 critical values for the number of remaining dimensions.
    /// Dimensions outside 1–12 and unknown terms give NaN, which ends the rank count.
    /// </summary>
    private static double[] GetCriticalValues(int dimension, JohansenDeterministicTerm term)
    {
        if (dimension is < 1 or > 12)
            return new[] { double.NaN, double.NaN, double.NaN };

        var index = dimension - 1;

        return term switch
        {
            JohansenDeterministicTerm.None => new[]
            {
                MaxEigenCriticalValuesNoDeterministic[index, 0],
                MaxEigenCriticalValuesNoDeterministic[index, 1],
                MaxEigenCriticalValuesNoDeterministic[index, 2]
            },
            JohansenDeterministicTerm.RestrictedConstant => new[]
            {
                MaxEigenCriticalValuesRestrictedConstant[index, 0],
                MaxEigenCriticalValuesRestrictedConstant[index, 1],
                MaxEigenCriticalValuesRestrictedConstant[index, 2]
            },
            JohansenDeterministicTerm.UnrestrictedConstant => new[]
            {
                MaxEigenCriticalValuesUnrestrictedConstant[index, 0],
                MaxEigenCriticalValuesUnrestrictedConstant[index, 1],
                MaxEigenCriticalValuesUnrestrictedConstant[index, 2]
            },
            _ => new[] { double.NaN, double.NaN, double.NaN }
        };
    }

    /// <summary>
    /// Carries RunTest output; entry i of each member refers to the same ordered eigenpair.
    /// </summary>
    private sealed class JohansenTestResult
    {
        public JohansenTestResult(double[] eigenValues, Matrix<double> eigenVectors, double[] maxEigenStats, double[,] maxEigenCriticalValues)
        {
            EigenValues = eigenValues;
            EigenVectors = eigenVectors;
            MaxEigenStats = maxEigenStats;
            MaxEigenCriticalValues = maxEigenCriticalValues;
        }

        public double[] EigenValues { get; }
        public Matrix<double> EigenVectors { get; }
        public double[] MaxEigenStats { get; }
        public double[,] MaxEigenCriticalValues { get; }
    }
}

/// <summary>
/// Read-only snapshot of a test run for display. Null arrays become empty ones, so readers never
/// need a null check.
/// </summary>
public sealed class JohansenDiagnostics
{
    public JohansenDiagnostics(
        double[] eigenValues,
        double[] maxEigenStats,
        double[,] maxEigenCriticalValues,
        int rank,
        double significanceLevel,
        JohansenDeterministicTerm deterministicTerm)
    {
        EigenValues = eigenValues ?? Array.Empty<double>();
        MaxEigenStats = maxEigenStats ?? Array.Empty<double>();
        MaxEigenCriticalValues = maxEigenCriticalValues ?? new double[0, 0];
        Rank = rank;
        SignificanceLevel = significanceLevel;
        DeterministicTerm = deterministicTerm;
    }

    public double[] EigenValues { get; }
    public double[] MaxEigenStats { get; }
    public double[,] MaxEigenCriticalValues { get; }
    public int Rank { get; }
    public double SignificanceLevel { get; }
    public JohansenDeterministicTerm DeterministicTerm { get; }
}
