/*
 * Finds weights on every non-target column of a MatrixTable so that the weighted simple returns
 * track the target column's returns. Returns are built from consecutive closing prices, with the
 * target's returns held apart as a vector. Nelder–Mead then minimises the squared tracking error
 * plus a penalty on weights that do not sum to 1. A non-converged or unacceptable solution causes
 * an exception instead of returning weights.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using MathNet.Numerics.Statistics;
using Lanrafen.Analytics.PriceEngines;

namespace Lanrafen.Analytics.IntegrationEngines;

public class PortfolioOptimization
{
    /// <summary>
    /// The returned weights follow the table's column key order with the target removed.
    /// maxInstruments only sets the starting weight value; it does not limit how many weights are
    /// returned.
    /// </summary>
    public static double[] OptimizePortfolio(
        MatrixTable table,
        string target,
        int maxInstruments)
    {
        var identifiers = table.Columns.Keys.ToArray();
        int index = Array.IndexOf(identifiers, target);

        if (index < 0)
            throw new ArgumentException(
                "Target instrument is missing from the aligned matrix.",
                nameof(target));

        if (identifiers.Length < 2)
            throw new InvalidOperationException(
                "At least 2 instruments are required for portfolio optimization.");

        var historicalReturns = GetHistoricalReturns(
            table,
            index,
            out var indexReturns);

        GetCovarianceMatrix(historicalReturns);

        Func<Vector<double>, double> objectiveFunction = weights =>
        {
            var portfolioReturns = historicalReturns * weights;
            var residuals = portfolioReturns - indexReturns;

            // The penalty pushes the weights toward summing to 1; for example, weights summing to
            // 1.1 add 0.01 × 100000 = 1000 to the squared error.
            double sumPenalty =
                Math.Pow(weights.Sum() - 1.0, 2) * 100000.0;

            return residuals.DotProduct(residuals) + sumPenalty;
        };

        // The simplex stops at a convergence tolerance of 1e-5 or after at most 10000 iterations.
        var optimizer = new NelderMeadSimplex(1e-5, 10000);

        int selectedInstrumentCount = Math.Max(
            1,
            Math.Min(maxInstruments, identifiers.Length - 1));

        // For example, with 5 columns and maxInstruments 2, the start vector has 4 entries of 0.5
        // each, so its initial sum is 2.0.
        var initialWeights = Vector<double>.Build.Dense(
            identifiers.Length - 1,
            1.0 / selectedInstrumentCount);

        var result = optimizer.FindMinimum(
            ObjectiveFunction.Value(objectiveFunction),
            initialWeights);

        if (result.ReasonForExit != ExitCondition.Converged)
            throw new Exception("Portfolio optimizer did not converge.");

        if (!IsSolutionAcceptable(
            result.MinimizingPoint,
            indexReturns,
            historicalReturns))
        {
            throw new Exception("Optimization failed to produce an acceptable solution.");
        }

        // The weights are returned as found, with no normalisation or rounding.
        return result.MinimizingPoint.ToArray();
    }

    /// <summary>
    /// Returns the sample covariance of the columns: each column is centred on its mean, and the
    /// product is divided by rows − 1, or by 1 when there is only one row.
    /// </summary>
    private static Matrix<double> GetCovarianceMatrix(
        Matrix<double> matrix)
    {
        var columnMeans = matrix.ColumnSums() / matrix.RowCount;

        var centeredMatrix = Matrix<double>.Build.DenseOfColumnVectors(
            matrix.EnumerateColumns().Zip(
                columnMeans,
                (column, mean) => column - mean
            )
        );

        int denominator = matrix.RowCount == 1
            ? 1
            : matrix.RowCount - 1;

        return centeredMatrix.TransposeThisAndMultiply(centeredMatrix) /
               denominator;
    }

    /// <summary>
    /// Builds rows − 1 simple returns per column; row obs holds the return from price obs to price
    /// obs+1, so each column must have at least Rows.Count entries. The target column fills
    /// indexReturns, and the other columns fill matrix columns in key order with the target
    /// skipped.
    /// </summary>
    private static Matrix<double> GetHistoricalReturns(
        MatrixTable table,
        int targetIndex,
        out Vector<double> indexReturns)
    {
        var identifiers = table.Columns.Keys.ToArray();

        int observationCount = table.Rows.Count - 1;
        int featureCount = identifiers.Length - 1;

        if (observationCount <= 0 || featureCount <= 0)
        {
            throw new InvalidOperationException(
                "Not enough aligned data to compute portfolio returns.");
        }

        var historicalReturns = Matrix<double>.Build.Dense(
            observationCount,
            featureCount);

        indexReturns = Vector<double>.Build.Dense(observationCount);

        int featureIndex = 0;

        for (int instrumentIndex = 0;
             instrumentIndex < identifiers.Length;
             instrumentIndex++)
        {
            if (instrumentIndex == targetIndex)
            {
                for (int obs = 0; obs < observationCount; obs++)
                {
                    double currentPrice =
                        table.Columns[identifiers[instrumentIndex]][obs].Close;

                    double nextPrice =
                        table.Columns[identifiers[instrumentIndex]][obs + 1].Close;

                    // For example, a move from 100 to 102 gives 0.02; a non-positive current price
                    // or a non-finite price gives 0 for that step.
                    indexReturns[obs] = 
                        currentPrice > 0 &&
                        double.IsFinite(currentPrice) &&
                        double.IsFinite(nextPrice)
                        ? (nextPrice - currentPrice) / currentPrice
                        : 0.0;
                }
            }
            else
            {
                for (int obs = 0; obs < observationCount; obs++)
                {
                    double price =
                        table.Columns[identifiers[instrumentIndex]][obs].Close;

                    double nextPrice =
                        table.Columns[identifiers[instrumentIndex]][obs + 1].Close;

                    historicalReturns[obs, featureIndex] =
                        price > 0 &&
                        double.IsFinite(price) &&
                        double.IsFinite(nextPrice)
                        ? (nextPrice - price) / price
                        : 0.0;
                }

                featureIndex++;
            }
        }

        return historicalReturns;
    }

    /// <summary>
    /// Keeps the maxInstruments largest weights and puts them back in their original index order,
    /// returning only the values. For example, [0.1, 0.5, 0.3] with 2 gives [0.5, 0.3]; on ties the
    /// earlier index wins, because OrderByDescending is stable.
    /// </summary>
    private static Vector<double> SelectTopInstruments(
        Vector<double> weights,
        int maxInstruments)
    {
        double[] selectedWeights = weights
            .EnumerateIndexed()
            .OrderByDescending(x => x.Item2)
            .Take(maxInstruments)
            .OrderBy(x => x.Item1)
            .Select(x => x.Item2)
            .ToArray();

        return Vector<double>.Build.DenseOfArray(selectedWeights);
    }

    /// <summary>
    /// Accepted only when weights sum to within 0.05 of 1, each lies in [0, 0.5] (a single weight
    /// only needs to be non-negative), and tracking correlation is at least 0.8.
    /// </summary>
    private static bool IsSolutionAcceptable(
        Vector<double> solution,
        Vector<double> indexReturns,
        Matrix<double> historicalReturns)
    {
        if (Math.Abs(solution.Sum() - 1.0) > 0.05)
            return false;

        if (solution.Any(weight => weight < 0 || (weight > 0.5 && solution.Count > 1)))
            return false;

        // Correlation is taken between the fitted portfolio returns and the target's returns; a
        // constant series makes it non-finite, which also rejects the solution.
        double correlation =
            MathNet.Numerics.Statistics.Correlation.Pearson(
                historicalReturns * solution,
                indexReturns);

        const double correlationThreshold = 0.8;

        if (!double.IsFinite(correlation) ||
            correlation < correlationThreshold)
        {
            return false;
        }

        return true;
    }
}
