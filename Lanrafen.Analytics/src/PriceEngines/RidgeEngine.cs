/*
 * Regresses one instrument's returns on the others with ridge regression to get unit-length basket
 * weights, then builds the weighted basket series and a per-instrument summary. CalculateWeights
 * turns closes into simple returns, calls Ridge and spreads its coefficients over all columns.
 * CreateData applies those weights, sums each row into a price series and scores each instrument's
 * distance from it with PCAEngine.CalculateHurstExponent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

using MathNet.Numerics.LinearAlgebra;

namespace Lanrafen.Analytics.PriceEngines
{
	public static class RidgeEngine
	{
		public static Dictionary<string, double> CalculateWeights(MatrixTable table, double lambda, int maxIteration, double tol, int targetColumnIndex)
		{
			//Handle Data
			//Real Return Calculation
			List<double[]> realReturnPrices = [];
			{
				Bucket[] prev = null;
				// Each row after the first gives (close - previous close) / previous close per
				// column; a non-positive or non-finite previous close, or a non-finite close,
				// gives 0.
				foreach (var row in table.Rows)
				{
					if (prev != null)
					{
						double[] data = new double[row.Length];
						for (int i = 0; i < row.Length; i++)
						{
							double ogValue = prev[i].Close;
							if (ogValue > 0 && double.IsFinite(ogValue) && double.IsFinite(row[i].Close))
							{
								data[i] = (row[i].Close - ogValue) / ogValue;
							}
							else
							{
								data[i] = 0.0;
							}
						}
						realReturnPrices.Add(data);
					}
					prev = row;
				}
			}

			Dictionary<string, double> result = [];

			if (realReturnPrices.Count < 2)
			{
				return result;
			}

			int numberOfInstruments = realReturnPrices[0].Length;
			targetColumnIndex = targetColumnIndex < 0 || targetColumnIndex >= numberOfInstruments ? 0 : targetColumnIndex;
			Vector<double> betas = Ridge(realReturnPrices.ToArray(), lambda, targetColumnIndex);
			int[] otherIndices = Enumerable.Range(0, numberOfInstruments)
				.Where(i => i != targetColumnIndex)
				.ToArray();
			Vector<double> fullWeights = Vector<double>.Build.Dense(numberOfInstruments, 0);

			// Coefficients follow the remaining columns in ascending order, matching otherIndices,
			// and the target gets minus their sum. Example, target 0 and betas [0.5, 0.5]: [-1,
			// 0.5, 0.5], norm about 1.225, normalized about [-0.816, 0.408, 0.408].
			for (int i = 0; i < Math.Min(betas.Count, otherIndices.Length); i++)
			{
				fullWeights[otherIndices[i]] = betas[i];
			}
			fullWeights[targetColumnIndex] = -betas.Sum();
			// Normalize to L2 norm=1
			double norm = fullWeights.L2Norm();
			double[] normalized = (norm > 0 ? fullWeights.Divide(norm) : fullWeights).ToArray();

			//Make Result
			string[] keys = [.. table.Columns.Keys];
			for (int i = 0; i < normalized.Length; i++)
			{
				// Non-finite weights are stored as 0, and each key takes the weight at its own
				// position.
				if (!double.IsFinite(normalized[i]))
				{
					normalized[i] = 0;
				}
				result[keys[i]] = normalized[i];
			}

			return result;
		}

		/// <summary>
		/// Multiply is called only on stationaryPrice; residuals read closes from tableWithWeights.
		/// Each row's basket value is the sum of its closes, dated by the first bucket. Only
		/// instruments with both a config and a weight get a row; fewer than 10 residuals give a
		/// Hurst value of 1.0.
		/// </summary>
		public static ChartContent[] CreateData(MatrixTable table, UIDataTable<string> mainTable, Dictionary<string, double> ridgeResp, InstrumentConfig[] instruments)
		{
			MatrixTable tableWithWeights = new(table);
			MatrixTable stationaryPrice = new(table);

			foreach (KeyValuePair<string, double> w in ridgeResp)
			{
				stationaryPrice.Multiply(w.Key, w.Value);
			}

			List<ChartContent> contents = [];
			foreach (Bucket[] row in stationaryPrice.Rows)
			{
				double val = row.Sum(x => x.Close);
				contents.Add(new("Price", val, row[0].DateTime));
			}

			foreach (KeyValuePair<string, List<Bucket>> col in tableWithWeights.Columns)
			{
				var instr = instruments.FirstOrDefault(x => x.Identifier == col.Key);
				if (instr != null && ridgeResp.TryGetValue(col.Key, out double weight))
				{
					List<double> residuals = [];
					// Calculate residuals: absolute difference between actual prices and basket values
					for (int i = 0; i < Math.Min(col.Value.Count, contents.Count); i++)
					{
						residuals.Add(Math.Abs(col.Value[i].Close - contents[i].Value));
					}
					var meanRevertingRate = PCAEngine.CalculateHurstExponent([.. residuals], 5);
					mainTable.Add(instr.Symbol, [weight.ToString("N2"), meanRevertingRate.ToString("N2")]);
				}
			}

			return [.. contents];
		}

		private static Vector<double> Ridge(double[][] data, double lambda, int targetColumnIndex)
		{
			//Handle Data
			Matrix<double> X = Matrix<double>.Build.DenseOfRowArrays(data);  // rows=time, cols=instruments
			int rows = X.RowCount;
			int cols = X.ColumnCount;

			Vector<double> colMeans = X.ColumnSums().Divide(rows);
			Matrix<double> centeredX = X.MapIndexed((i, j, x) => x - colMeans[j]);

			// Columns are centered so no intercept is fitted; coefficients solve (X^T X + lambda
			// I) b = X^T y, with X the other columns in their original order.
			Vector<double> y = centeredX.Column(targetColumnIndex);
			Matrix<double> x = centeredX.RemoveColumn(targetColumnIndex);

			//Ridge Regression Data
			Matrix<double> I = Matrix<double>.Build.DenseIdentity(x.ColumnCount);
			Matrix<double> xT_x = x.Transpose() * x;
			Matrix<double> x_regularized = xT_x + lambda * I;
			Vector<double> xT_y = x.Transpose() * y;

			return x_regularized.Solve(xT_y);
		}
	}
}
