/*
 * Builds a mean-reverting instrument basket from price buckets by principal component analysis.
 * Run turns closes into log returns, takes their sample covariance, gets eigenpairs sorted by
 * descending eigenvalue, projects the returns onto them and accumulates each component into a
 * level series. Components whose Hurst estimate lies strictly between 0 and the threshold are
 * kept, and ConstructBasket blends their eigenvectors into per-instrument weights. An instance
 * holds only the return matrix and the instrument identifiers matched to its columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Model.App;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using Bucket = Lanrafen.Model.App.Bucket;

namespace Lanrafen.Analytics.PriceEngines
{
	public class PCAEngine
	{
		private readonly Matrix<double> inputData;
		private readonly string[] instrumentIds;

		public PCAEngine(Matrix<double> inputData, string[] instrumentIds)
		{
			// Rows are observations and columns instruments; two rows are the minimum for the rows
			// - 1 covariance divisor.
			if (inputData.RowCount < 2 || inputData.ColumnCount != instrumentIds.Length)
			{
				throw new ArgumentException("Input data must have at least 2 rows and match instrument IDs length.");
			}
			this.inputData = inputData;
			this.instrumentIds = instrumentIds;
		}

		public Matrix<double> CalculateCovarianceMatrix()
		{
			//Center the data and calculate the covariance matrix
			Matrix<double> centeredData = CenterData(inputData);

			return centeredData.TransposeThisAndMultiply(centeredData) / (centeredData.RowCount - 1);
		}

		private Matrix<double> CenterData(Matrix<double> data)
		{
			var columnMeans = data.ColumnSums() / data.RowCount;
			var centerMatrix = Matrix<double>.Build.Dense(
				data.RowCount,
				data.ColumnCount,
					(i, j) => columnMeans[j]);
			return data.Subtract(centerMatrix);
		}

		public Tuple<Vector<double>, Matrix<double>> PerformPCA(Matrix<double> covarianceMatrix)
		{
			// Only real parts of the eigenvalues are kept, and eigenvector column i is moved along
			// with its eigenvalue during sorting so the pairs stay aligned.
			var evd = covarianceMatrix.Evd();

			// Get eigenvalues
			var eigenValues = evd.EigenValues.Real();
			var eigenVectors = evd.EigenVectors;

			// Sort eigenvalues in descending order
			var sortedIndices = eigenValues.ToArray()
				.Select((val, idx) => new { Value = val, Index = idx })
				.OrderByDescending(x => x.Value)
				.Select(x => x.Index)
				.ToArray();

			var sortedEigenValues = Vector<double>.Build.DenseOfArray(
				sortedIndices.Select(i => eigenValues[i]).ToArray());
			var sortedEigenVectors = Matrix<double>.Build.Dense(
				eigenVectors.RowCount,
				eigenVectors.ColumnCount);
			for (int i = 0; i < sortedIndices.Length; i++)
			{
				sortedEigenVectors.SetColumn(i, eigenVectors.Column(sortedIndices[i]));
			}

			return Tuple.Create(sortedEigenValues, sortedEigenVectors);
		}

		/// <summary>
		/// H is the slope of log standard deviation of lagged differences against log lag (Fit.Line
		/// returns intercept then slope), since that deviation grows like lag^H. Lags run from
		/// minLag to half the length: 20 points with minLag 5 use lags 5 to 10. Fewer than 2*minLag
		/// points return 1.0; a constant series takes the log of zero and gives a non-finite slope.
		/// </summary>
		public static double CalculateHurstExponent(double[] timeSeries, int minLag = 5)
		{
			if (timeSeries.Length < minLag * 2)
			{
				return 1.0; // Return maximum Hurst exponent for short series
			}

			//params for analysis
			var maxLag = timeSeries.Length / 2;
			var tau = Enumerable.Range(minLag, (maxLag - minLag) + 1).Select(i => (double)i).ToArray();
			double[] rs = new double[tau.Length];
			for (int i = 0; i < tau.Length; i++)
			{
				int lag = (int)tau[i];
				//compute differences at current lag
				double[] differences = new double[timeSeries.Length - lag];
				for (int j = 0; j < differences.Length; j++)
				{
					differences[j] = timeSeries[j + lag] - timeSeries[j];
				}
				rs[i] = ArrayStatistics.StandardDeviation(differences);
			}

			double[] logTau = tau.Select(x => Math.Log(x)).ToArray();
			double[] logRS = rs.Select(x => Math.Log(x)).ToArray();
			return Fit.Line(logTau, logRS).Item2;
		}

		/// <summary>
		/// Indices from the indexed parallel Select are original column positions; a NaN exponent
		/// fails both comparisons and is dropped. ConstructBasket reorders the indices, so their
		/// returned order does not matter to it.
		/// </summary>
		public List<int> SelectMeanRevertingComponents(Matrix<double> transformedData, double hurstThreshold = 0.5)
		{
			//Hurst: Exponent H interpretation
			//0.0 <= Hurst < 0.5 => Mean Reverting
			//Hurst == 0.5 => Random Walk
			//0.5 < Hurst <= 1.0 => Trending
			return transformedData.EnumerateColumns().AsParallel()
				.Select((ts, i) => (Index: i, Hurst: CalculateHurstExponent(ts.ToArray(), 5)))
				.Where(x => x.Hurst < hurstThreshold && x.Hurst > 0)
				.Select(x => x.Index)
				.ToList();
		}

		/// <summary>
		/// Indices out of range or with a non-finite or non-positive eigenvalue are discarded; the
		/// rest are taken largest first until their share of all positive eigenvalues reaches
		/// varianceThreshold, the crossing one included. Example: eigenvalues [5, 3, 2], selected
		/// [2, 1], threshold 0.8: shares 0.3 then 0.5 never reach it, so both are used, weighted
		/// 3/5 and 2/5.
		/// </summary>
		public Dictionary<string, double> ConstructBasket(Vector<double> eigenValues, Matrix<double> eigenVectors, List<int> selectedComponents, double varianceThreshold = 0.8)
		{
			if (selectedComponents == null || selectedComponents.Count == 0)
			{
				return new Dictionary<string, double>();
			}

			if (eigenValues == null || eigenValues.Count == 0 || eigenVectors == null || eigenVectors.ColumnCount == 0)
			{
				return new Dictionary<string, double>();
			}

			varianceThreshold = Math.Clamp(varianceThreshold, 0.0, 1.0);
			double totalEigenValueSum = eigenValues.Where(x => double.IsFinite(x) && x > 0).Sum();
			if (totalEigenValueSum <= 0)
			{
				return new Dictionary<string, double>();
			}

			var uniqueComponents = selectedComponents
				.Distinct()
				.Where(idx => idx >= 0 && idx < eigenValues.Count && eigenValues[idx] > 0 && double.IsFinite(eigenValues[idx]))
				.OrderByDescending(idx => eigenValues[idx])
				.ToList();

			if (uniqueComponents.Count == 0)
			{
				return new Dictionary<string, double>();
			}

			var chosenEigens = new List<int>();
			double accumulatedVariance = 0.0;
			foreach (var idx in uniqueComponents)
			{
				chosenEigens.Add(idx);
				accumulatedVariance += eigenValues[idx] / totalEigenValueSum;
				if (accumulatedVariance >= varianceThreshold)
					break;
			}

			var totalWeight = chosenEigens.Sum(idx => eigenValues[idx]);
			if (totalWeight <= 0)
			{
				return new Dictionary<string, double>();
			}

			var combinedEigenVector = new Dictionary<int, double>();
			foreach (var idx in chosenEigens)
			{
				double weight = eigenValues[idx] / totalWeight;
				var vector = eigenVectors.Column(idx);
				for (int i = 0; i < vector.Count; i++)
				{
					// Each instrument accumulates its loadings weighted by that component's share
					// of the chosen eigenvalues.
					combinedEigenVector[i] = combinedEigenVector.GetValueOrDefault(i, 0.0) + vector[i] * weight;
				}
			}

			// Map to instrument symbols
			var res = new Dictionary<string, double>();
			foreach (var kv in combinedEigenVector.OrderByDescending(kv => Math.Abs(kv.Value)))
			{
				if (kv.Key >= 0 && kv.Key < instrumentIds.Length)
				{
					res[instrumentIds[kv.Key]] = kv.Value;
				}
			}

			// Normalize weights
			double totalAbsWeight = res.Values.Sum(Math.Abs);
			// Dividing by the sum of absolute values makes the absolute weights add to 1 while
			// keeping their signs.
			if (totalAbsWeight > 0)
			{
				foreach (var key in res.Keys.ToList())
				{
					res[key] /= totalAbsWeight;
				}
			}

			return res;
		}

		public static Dictionary<string, double> Run(Bucket[] allBuckets, double hurstThreshold = 0.5, double varianceThreshold = 0.8)
		{
			// Instrument identifiers come from Columns.Keys and are matched to row columns by
			// position. At least three price rows are needed, as returns lose one row and the
			// constructor rejects fewer than two.
			MatrixTable matrixTable = new(allBuckets);
			double[][] priceData = matrixTable.Rows.Select((row, idx) => row.Select(c => c.Close).ToArray()).ToArray();
			Matrix<double> priceDataMatrix = ConvertPriceToLogReturn(Matrix<double>.Build.DenseOfRows(priceData));
			string[] instrumentIds = matrixTable.Columns.Keys.ToArray();

			var pcaEngine = new PCAEngine(priceDataMatrix, instrumentIds);

			//Calculate covariance matrix
			var covarianceMatrix = pcaEngine.CalculateCovarianceMatrix();

			//Perform PCA
			var (eigenValues, eigenVectors) = pcaEngine.PerformPCA(covarianceMatrix);

			// Transform data to principal components
			var transformedData = priceDataMatrix * eigenVectors;
			// Cumulate each component's projected returns into a level series for the Hurst estimate.
			for (int i = 1; i < transformedData.RowCount; i++)
			{
				// Rows are processed top-down, each adding the already accumulated row above, so
				// row i ends as the sum of rows 0 to i.
				for (int j = 0; j < transformedData.ColumnCount; j++)
				{
					transformedData[i, j] += transformedData[i - 1, j];
				}
			}

			//Select mean reverting components
			var selectedComponents = pcaEngine.SelectMeanRevertingComponents(transformedData, hurstThreshold);

			if (!selectedComponents.Any())
				return new Dictionary<string, double>();

			//Construct weighted basket
			return pcaEngine.ConstructBasket(eigenValues, eigenVectors, selectedComponents, varianceThreshold);
		}

		/// <summary>
		/// Output has one row fewer than the input; entry (i, j) is ln(price[i+1, j] / price[i,
		/// j]), so 100 to 110 gives about 0.0953. A non-positive price on either side yields 0
		/// instead.
		/// </summary>
		public static Matrix<double> ConvertPriceToLogReturn(Matrix<double> priceData)
		{
			//Convert Price Data to a stationary mean-reverting process
			int rows = priceData.RowCount;
			int cols = priceData.ColumnCount;

			var logReturns = Matrix<double>.Build.Dense(rows - 1, cols);
			for (int j = 0; j < cols; j++)
			{
				for (int i = 1; i < rows; i++)
				{
					double current = priceData[i - 1, j];
					double next = priceData[i, j];
					if (current > 0 && next > 0)
					{
						logReturns[i - 1, j] = Math.Log(next / current);
					}
					else
					{
						logReturns[i - 1, j] = 0.0; // Handle zero or negative prices
					}
				}
			}
			return logReturns;
		}
	}
}
