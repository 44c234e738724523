#nullable enable

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearRegression;
using MathNet.Numerics.Statistics;
using System.Linq;
public class VecmEstimation
{
    // Constructor accepting pre-calculated cointegration matrix
    public VecmEstimation(Matrix<double> originalData, Matrix<double> cointegratingVectors, int lagLength)
    {
        // Derive the ErrorCorrectionTerms from the cointegration matrix
        Matrix<double> errorCorrectionTerms = originalData * cointegratingVectors.Transpose();
        ErrorCorrectionTerms = errorCorrectionTerms;

        // First differences of the original data and their lagged values
        Matrix<double> changeInOrigData = originalData.SubMatrix(1, originalData.RowCount - 1, 0, originalData.ColumnCount) - originalData.SubMatrix(0, originalData.RowCount - 1, 0, originalData.ColumnCount);
        // Row i holds difference rows i to i+lagLength-1, so every block precedes the target
        // difference at row i+lagLength. Example: 100 observations, 3 series, lagLength 2 gives 99
        // differences and a 97 x 6 lag matrix.
        Matrix<double> laggedChangeInOrigData = CreateLaggedVariables(changeInOrigData, lagLength);

        // Adjust the error correction terms and changeInOrigData to align with laggedChangeInOrigData
        errorCorrectionTerms = errorCorrectionTerms.SubMatrix(lagLength, laggedChangeInOrigData.RowCount, 0, errorCorrectionTerms.ColumnCount);
        changeInOrigData = changeInOrigData.SubMatrix(lagLength, laggedChangeInOrigData.RowCount, 0, changeInOrigData.ColumnCount);

        // Running the regression of first differences of originalData against their lagged values and the error correction term
        Matrix<double> results = MultipleRegression.QR(laggedChangeInOrigData.InsertColumn(laggedChangeInOrigData.ColumnCount, errorCorrectionTerms.Column(0)), changeInOrigData);

        // Takes the result rows after the lag coefficients, i.e. the error-correction row.
        LongRunCoefficients = results.SubMatrix(laggedChangeInOrigData.ColumnCount, results.RowCount - laggedChangeInOrigData.ColumnCount, 0, results.ColumnCount);

        // Short-run coefficients
        ShortRunCoefficients = results.SubMatrix(0, laggedChangeInOrigData.ColumnCount, 0, results.ColumnCount);

    }

    private Matrix<double> CreateLaggedVariables(Matrix<double> data, int lagLength)
    {
        // Needs more rows than lagLength, or the dimension is negative.
        int rows = data.RowCount - lagLength;
        int cols = data.ColumnCount * lagLength;

        Matrix<double> laggedData = Matrix<double>.Build.Dense(rows, cols);

        for (int i = 0; i < rows; i++)
        {
            for (int lag = 0; lag < lagLength; lag++)
            {
                double[] laggedValues = data.Row(i + lag).ToArray();
                for (int j = 0; j < data.ColumnCount; j++)
                {
                    // Block lag holds difference row i+lag; the last block is the most recent.
                    laggedData[i, (lag * data.ColumnCount) + j] = laggedValues[j];
                }
            }
        }

        return laggedData;
    }

    public Matrix<double> LongRunCoefficients { get; private set; }
    public Matrix<double> ShortRunCoefficients { get; private set; }
    public Matrix<double> ErrorCorrectionTerms { get; private set; }
}
