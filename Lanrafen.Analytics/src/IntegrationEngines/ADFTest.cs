/*
 * Tests whether two price series are cointegrated. It runs an augmented Dickey-Fuller regression
 * on their log spread and turns the t-statistic into a p-value. GetCointegrationResult builds the
 * spread with GetADFInputSeries and hands it to DoADFTest. DoADFTest lays out the lagged
 * regression with CreateRegressionMatrices and fits it by least squares in DoMultiParameterFit. It
 * then reads the p-value off the static critical-value table, interpolating first across sample
 * size (yAxis) and then across quantiles (xAxis), with GetNeigbourIndices finding the bracketing
 * entries both times. The only shared state is that read-only table, so calls do not depend on
 * each other.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearRegression;

namespace Lanrafen.Analytics.IntegrationEngines;

internal static class ADFTest
{
    // ReSharper disable once InconsistentNaming
    public static double GetCointegrationResult(double[] symbolA, double[] symbolB)
    {
        var series = GetADFInputSeries(symbolA, symbolB);
        // Only the p-value is kept; the statistic and the lag order are discarded. A small result
        // means the statistic sits far in the left tail of the table.
        DoADFTest(series, out _, out var pvalue, out _);
        return pvalue;
    }

    /// <summary>
    /// Returns a list of double arrays. Each array maxlen long
    /// </summary>
    // ReSharper disable once InconsistentNaming
    private static List<double[]> SplitSeries(double[] series, int maxlen)
    {
        var ret = new List<double[]>();
        // A maxlen larger than the series returns the input array itself as the single element;
        // equal lengths fall through and give one window.
        if (maxlen > series.Length)
        {
            ret.Add(series);
            return ret;
        }

        // Only whole windows are counted and any trailing remainder is dropped, e.g. length 100
        // with maxlen 30 gives 3 windows and step 10.
        int nparts = (int)((double)series.Length / maxlen);
        int step = maxlen / 3;
        int lag = step;
        int lag2 = 2 * step;
        int start = 0;
        for (int i = 0; i < nparts; ++i)
        {
            var newSeries = new double[maxlen];
            var newSeriesLag = new double[maxlen];
            var newSeriesLag2 = new double[maxlen];

            for (int j = 0; j < maxlen; ++j)
            {
                newSeries[j] = series[start];
                // On the final window the shifted copies stay zero-filled, because reading lag or
                // lag2 ahead of that window would run past the end of series.
                if (i < nparts - 1)  // only partial for last iteration
                {
                    newSeriesLag[j] = series[start + lag];
                    newSeriesLag2[j] = series[start + lag2];
                }
                ++start;
            }
            ret.Add(newSeries);
            if (newSeriesLag.Length != 0)
                ret.Add(newSeriesLag);
            if (newSeriesLag2.Length != 0)
                ret.Add(newSeriesLag2);
        }
        return ret;
    }

    // ReSharper disable once InconsistentNaming
    static private double[] GetADFInputSeries(double[] pricesA, double[] pricesB)
    {
        // pricesB is indexed by pricesA's positions, so it must be at least as long as pricesA.
        var series = new List<double>();


        // ReSharper disable once InconsistentNaming
        for (int idx = 0; idx < pricesA.Length; ++idx)
        {
            // ReSharper disable once InconsistentNaming
            var val = Math.Log(pricesA[idx]) - Math.Log(pricesB[idx]);
            // A zero or negative price makes a logarithm infinite or NaN, and that point is
            // skipped, so the returned spread can be shorter than the inputs.
            if (!double.IsFinite(val))
                continue;
            series.Add(val);
        }

        return series.ToArray();
    }

    // ReSharper disable once InconsistentNaming
    static private void DoADFTest(double[] series, out double dfStatistic, out double pvalue, out int lagOrderUsed)
    {
        CreateRegressionMatrices(series, out var Xmat, out var Yvec, out _, out var ncols);

        // ncols is 3 plus nLags minus 1, so this is the number of lagged-difference columns, e.g.
        // 4 when the series has 100 points.
        lagOrderUsed = ncols - 3;

        DoMultiParameterFit(Yvec, Xmat, out var beta, out _, out var stdError);

        // Column 1 holds the lagged level, so its coefficient over its standard error is the
        // Dickey-Fuller t-statistic; the more negative it is, the stronger the pull back to the
        // mean.
        var dfStat = beta[1] / stdError[1];
        // The table row key is the number of regression rows minus one, e.g. 95 rows give 94.
        var tstatInd = ((double)Yvec.Length) - 1d;
        double tLowerIndex = 0;
        double tUpperIndex = 0;
        // find neighbouring t-stat curves (Rows)
        GetNeigbourIndices(yAxis, tstatInd, ref tLowerIndex, ref tUpperIndex);

        // Do interpolation along y column

        var pvalColumn = new double[8];
        // Interpolates each quantile column between the two bracketing sample sizes. For 94,
        // between 50 and 100, the first column is -4.15 + 0.11 * 44/50 = -4.0532. Sizes below 25
        // or above 10000 use the nearest row unchanged.
        for (int i = 0; i < 8; ++i)
        {
            if (tLowerIndex == tUpperIndex)
                pvalColumn[i] = zSurface[(int)tLowerIndex, i];
            else
            {
                var t1 = yAxis[(int)tLowerIndex];
                var t2 = yAxis[(int)tUpperIndex];
                var z1 = zSurface[(int)tLowerIndex, i];
                var z2 = zSurface[(int)tUpperIndex, i];
                var t = tstatInd;
                pvalColumn[i] = z1 + (z2 - z1) * ((t - t1) / (t2 - t1));
            }
        }
        var targetVal = dfStat;
        double left = 0; double right = 0;
        // Each interpolated column rises from left to right, which the ascending search in
        // GetNeigbourIndices requires; a statistic beyond either end clamps the p-value to 0.01 or
        // 0.99.
        GetNeigbourIndices(pvalColumn, targetVal, ref left, ref right);

        var pv = 0d;
        if (left == right)
            pv = xAxis[(int)left];
        else
        {

            var p1 = pvalColumn[(int)left];
            var p2 = pvalColumn[(int)right];
            var x1 = xAxis[(int)left];
            var x2 = xAxis[(int)right];
            var x = targetVal;
            // Linear interpolation in probability, e.g. a statistic halfway between the 0.05 and
            // 0.10 critical values gives 0.075.
            pv = x1 + (x2 - x1) * ((x - p1) / (p2 - p1));
        }

        dfStatistic = dfStat;
        pvalue = pv;
    }

    /// <summary>
    /// Quantile probabilities, one for each column of zSurface.
    /// </summary>
    private static readonly double[] xAxis = [0.01, 0.025, 0.05, 0.10, 0.90, 0.95, 0.975, 0.99];
    /// <summary>
    /// Sample sizes, one for each row of zSurface.
    /// </summary>
    private static readonly double[] yAxis = [25.0, 50.0, 100.0, 250.0, 500.0, 10000.0];

    /// <summary>
    /// Critical values of the statistic by sample size (rows) and quantile (columns); every row
    /// increases from left to right.
    /// </summary>
    private static readonly double[,] zSurface = {
        { -4.38,-3.95,-3.60,-3.24,-1.14,-0.80,-0.50,-0.15 },
        { -4.15,-3.80,-3.50,-3.18,-1.19,-0.87,-0.58,-0.24 },
        { -4.04,-3.73,-3.45,-3.15,-1.22,-0.90,-0.62,-0.28 },
        { -3.99,-3.69,-3.43,-3.13,-1.23,-0.92,-0.64,-0.31 },
        { -3.98,-3.68,-3.42,-3.13,-1.24,-0.93,-0.65,-0.32 },
        { -3.96,-3.66,-3.41,-3.12,-1.25,-0.94,-0.66,-0.33 },
    };

    // ReSharper disable once InconsistentNaming
    private static void CreateRegressionMatrices(double[] series, out double[,] outXMat, out double[] outYVec, out int nRows, out int nCols)
    {
        int T = series.Length;
        // Lag order grows with the cube root of the length, e.g. T = 100 gives floor(99^(1/3) + 1)
        // = floor(5.63) = 5.
        var nLags = (int)Math.Floor(Math.Pow(((double)T) - 1, 1d / 3d) + 1);
        int nrows = T - (nLags);
        // Columns are constant, lagged level, trend, then nLags - 1 lagged differences, e.g. 7
        // columns and 95 rows for T = 100.
        int ncols = 3 + nLags - 1;
        nRows = nrows;
        double[,] xmat = new double[nrows, ncols];
        nCols = ncols;
        double[] yvec_ = new double[nrows];
        //  arrange matrices

        double[] diffArr = new double[T - 1];

        for (int i = 0; i < T - 1; ++i)
        {
            diffArr[i] = series[i + 1] - series[i];
        }
        for (int r = 0; r < nrows; ++r)
        {
            // The response for row r is the difference series[nLags + r] - series[nLags + r - 1],
            // regressed on the level just before it.
            yvec_[r] = diffArr[nLags + r - 1];
            xmat[r, 0] = 1; // this row represents the contant, set to one
            xmat[r, 1] = series[nLags + r - 1];
            xmat[r, 2] = nLags + r; //dummy variable intended to find any time trend
            for (int j = 0; j < nLags - 1; ++j)
            {
                // For r = 0 and nLags = 5 this reads diff[3], diff[2], diff[1], diff[0], the
                // differences immediately before the response diff[4].
                xmat[r, j + 3] = diffArr[nLags + r - j - 2]; // lag differences from the lag order selected.
            }
        }

        outXMat = xmat;
        outYVec = yvec_;

        return;

    }

    private static void GetNeigbourIndices(double[] inArr, double x, ref double lowerX, ref double upperX)
    {
        // Expects inArr in ascending order and returns positions as doubles. Outside the range
        // both outputs clamp to the first or last index, and an exact match returns the same index
        // twice, which callers treat as no interpolation. For example, [25, 50, 100] with x = 60
        // gives 1 and 2.
        var n = inArr.Length;
        if (x <= inArr[0])
        {
            lowerX = 0;
            upperX = 0;
            return;
        }
        if (x >= inArr[n - 1])
        {
            lowerX = n - 1;
            upperX = n - 1;
            return;
        }

        for (int k = 1; k < n; ++k)
        {
            if (x < inArr[k])
            {
                lowerX = (double)k - 1;
                upperX = (double)k;
                return;
            }
            if (x == inArr[k])
            {
                lowerX = k;
                upperX = k;
                return;
            }
        }
    }

    private static void DoMultiParameterFit(double[] obs, double[,] indepmat, out double[] betaVec, out double residualSumOfSquares, out double[] coefficientStdErrors)
    {
        var nSamples = obs.Length;
        // Length of a two-dimensional array counts every element, so dividing by the row count
        // gives the number of columns.
        var nFitParameters = indepmat.Length / nSamples;
        var fitParameters = new double[nFitParameters];
        var y_ = Vector<double>.Build.Dense(obs);
        var Xmatrix = Matrix<double>.Build.DenseOfArray(indepmat);
        var beta = MultipleRegression.NormalEquations(Xmatrix.Clone(), y_);
        betaVec = beta.ToArray();
        var yHat = Xmatrix * beta;
        var residuals = y_ - yHat;
        residualSumOfSquares = residuals.Sum(s => Math.Pow(s, 2));
        // Residual variance uses n - p degrees of freedom, e.g. 95 rows and 7 parameters give 88.
        var s2 = residualSumOfSquares / (nSamples - nFitParameters);
        var XtXi = Xmatrix.TransposeThisAndMultiply(Xmatrix).Inverse();
        coefficientStdErrors = new double[nFitParameters];
        for (int i = 0; i < nFitParameters; ++i)
        {
            // Each standard error is the square root of the matching diagonal entry of s2 times
            // the inverse of X-transpose-X.
            coefficientStdErrors[i] = Math.Sqrt(XtXi[i, i] * s2);
        }

        return;



    }
}
