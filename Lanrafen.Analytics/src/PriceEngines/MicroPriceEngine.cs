/*
 * Turns quotes and order book snapshots into a volume-weighted micro price, and adds helpers for
 * scoring and combining return series. ComputeUIMicroPrice walks price snapshots in time order and
 * sends each through the private PriceData micro price computation, filling one table row and two
 * chart series per snapshot. The order book overload averages the first microPriceLevel levels on
 * each side before cross-weighting them. PortmanteauCriterion calls ComputeAutocorrelation once
 * per lag, while CombineStockReturns and GetCombinations stand alone; no state is shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanrafen.Model.App;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.PriceEngines
{
	public class MicroPriceEngine
	{
		private const string AvgPrice = "Avg Price";
		private const string MicroPrice = "Micro Price";

		/// <summary>
		/// Rows come out sorted by CreatedOn whatever the input order, each holding the date and
		/// five values formatted with two decimals. A snapshot whose bid and ask volumes sum to
		/// zero or less throws, and nothing is returned for the whole call.
		/// </summary>
		public static (UIDataTable<string> Table, Dictionary<string, List<ChartContent>> ChartContents) ComputeUIMicroPrice(IEnumerable<PriceData> priceDatas)
		{
			//prepare a table provider
			UIDataTable<string> mainTable = new(
				new string[] { "Date", "Bid#", "Bid", "Ask", "Ask#", MicroPrice });
			Dictionary<string, List<ChartContent>> chartContents = new()
			{
				{ MicroPrice, new List<ChartContent>() },
				{ AvgPrice, new List<ChartContent>() }
			};

			foreach (var data in priceDatas.OrderBy(x => x.CreatedOn))
			{
				var microprice = ComputeMicroPriceComponent(data);
				string dateTime = data.CreatedOn.ToString("dd/MM/yyyy HH:mm:ss.fff");
				var bidask = new double[]
				{
					data.BidVolume,
					data.Bid,
					data.Ask,
					data.AskVolume,
					microprice
				};

				mainTable.Add(dateTime, bidask.Select(x => x.ToString("N2")).ToArray());
				chartContents[AvgPrice].Add(new ChartContent(AvgPrice, data.AvgPrice, data.CreatedOn));
				chartContents[MicroPrice].Add(new ChartContent(MicroPrice, microprice, data.CreatedOn));
			}

			return (mainTable, chartContents);
		}

		public static double ComputeMicroPrice(PriceData priceData)
		{
			return ComputeMicroPriceComponent(priceData);
		}

		/// <summary>
		/// Compute the micro price using volume-weighted bid and ask prices to estimate fair value.
		/// </summary>
		private static double ComputeMicroPriceComponent(PriceData lastPrice)
		{
			// Each quote is weighted by the opposite side's volume, so the heavier side pulls the
			// result toward the other quote: bid 100, ask 101, bid volume 30, ask volume 10 gives
			// (100*10 + 101*30) / 40 = 100.75.
			double bestBid = lastPrice.Bid;
			double bestAsk = lastPrice.Ask;
			double bidVol = lastPrice.BidVolume;
			double askVol = lastPrice.AskVolume;
			double totalVol = bidVol + askVol;
			if (totalVol <= 0)
			{
				throw new InvalidOperationException("Total volume is non-positive, cannot compute microprice.");
			}

			// The volume-weighted fair value estimate
			double microprice = ((bestBid * askVol) + (bestAsk * bidVol)) / totalVol;
			// Clamp to [bestBid, bestAsk] (in case of rounding or other anomalies)
			if (microprice < bestBid)
				microprice = bestBid;
			else if (microprice > bestAsk)
				microprice = bestAsk;
			return microprice;
		}

		/// <summary>
		/// Compute the micro price using volume-weighted bid and ask prices to estimate fair value.
		/// </summary>
		public static double ComputeMicroPriceComponent(OrderbookHistory lastPrice)
		{
			// Same formula as the PriceData version, reading BestBid and BestAsk, so the two must
			// be changed together.
			double bestBid = lastPrice.BestBid;
			double bestAsk = lastPrice.BestAsk;
			double bidVol = lastPrice.BidVolume;
			double askVol = lastPrice.AskVolume;
			double totalVol = bidVol + askVol;
			if (totalVol <= 0)
			{
				throw new InvalidOperationException("Total volume is non-positive, cannot compute microprice.");
			}

			// The volume-weighted fair value estimate
			double microprice = ((bestBid * askVol) + (bestAsk * bidVol)) / totalVol;
			// Clamp to [bestBid, bestAsk] (in case of rounding or other anomalies)
			if (microprice < bestBid)
				microprice = bestBid;
			else if (microprice > bestAsk)
				microprice = bestAsk;
			return microprice;
		}

		/// <summary>
		/// A null book returns 0.0, and so does a book with no levels taken on either side,
		/// including a microPriceLevel of zero or less.
		/// </summary>
		public static double ComputeMicroPrice(OrderBookData orderBookData, int microPriceLevel)
		{
			if (orderBookData == null)
			{
				return 0.0;
			}

			Amount[] bestTopAsks = orderBookData.AskDatas.Take(microPriceLevel).ToArray();
			Amount[] bestTopBids = orderBookData.BidDatas.Take(microPriceLevel).ToArray();
			// The first entry of each side is taken as its best price; an empty side gets a
			// sentinel so the final clamp does not bound that direction.
			double minimumTopBid = bestTopBids.Length == 0 ? double.MinValue : bestTopBids[0].Price;
			double maximumTopAsk = bestTopAsks.Length == 0 ? double.MaxValue : bestTopAsks[0].Price;
			double totalBidsVolume = bestTopBids.Sum(b => b.Volume);
			// Example with bids (100, 2), (99, 2) and asks (101, 1), (102, 3): average bid 99.5,
			// average ask 101.75, volume 4 each side, micro price (99.5*4 + 101.75*4) / 8 =
			// 100.625.
			double avgBidPrice = bestTopBids.Select(x => x.Price * x.Volume).Sum() / totalBidsVolume;
			double totalAsksVolume = bestTopAsks.Sum(a => a.Volume);
			double avgAskPrice = bestTopAsks.Select(x => x.Price * x.Volume).Sum() / totalAsksVolume;
			double totalVolume = totalBidsVolume + totalAsksVolume;
			double microPrice = (avgBidPrice * totalAsksVolume + avgAskPrice * totalBidsVolume) / totalVolume;

			// An empty or zero-volume side makes its average 0/0, a NaN, which lands here; an
			// exact zero result does too, because IsNormal is false for zero.
			if (!double.IsNormal(microPrice))
			{
				// If the microprice is not a normal number, it might be due to insufficient volume
				// or rounding issues. Use the best bid and ask prices in this case.
				totalVolume = totalBidsVolume + totalAsksVolume;
				if (totalVolume > 0)
				{
					// Falls back to the best prices weighted by the summed volumes, or to the
					// best price of the only side that has levels.
					if (bestTopBids.Length == 0)
						microPrice = maximumTopAsk;
					else if (bestTopAsks.Length == 0)
						microPrice = minimumTopBid;
					else
						microPrice = (minimumTopBid * totalAsksVolume + maximumTopAsk * totalBidsVolume) / totalVolume;
				}
				else
				{
					microPrice = 0.0;
				}
			}

			// Clamp to [bestBid, bestAsk] (in case of rounding or other anomalies)
			if (microPrice < minimumTopBid) microPrice = minimumTopBid;
			else if (microPrice > maximumTopAsk) microPrice = maximumTopAsk;
			return microPrice;
		}

		/// <summary>
		/// Non-finite values are dropped before pairing, so the lag counts positions in the
		/// filtered list. The mean uses every finite value, but the denominator sums squared
		/// deviations over the first n only. Example [1, 2, 3, 4], lag 1: mean 2.5, numerator 1.25,
		/// denominator 2.75, result about 0.455.
		/// </summary>
		private static double ComputeAutocorrelation(List<double> priceChanges, int lag)
		{
			if (priceChanges == null || lag <= 0)
			{
				return double.NaN;
			}

			var finiteValues = priceChanges.Where(double.IsFinite).ToList();
			if (finiteValues.Count <= lag + 1)
			{
				return double.NaN;
			}

			int n = finiteValues.Count - lag;
			double mean = finiteValues.Average();

			double numerator = 0.0;
			double denominator = 0.0;

			for (int i = 0; i < n; i++)
			{
				double x1 = finiteValues[i] - mean;
				numerator += x1 * (finiteValues[i + lag] - mean);
				denominator += x1 * x1;
			}

			if (denominator <= 1e-12 || !double.IsFinite(denominator))
			{
				return double.NaN;
			}

			double autocorrelation = numerator / denominator;
			return double.IsFinite(autocorrelation) ? autocorrelation : double.NaN;
		}

		/// <summary>
		/// Returns the plain sum of squared autocorrelations over lags 1 to the effective maximum,
		/// with no sample-size factor; double.MaxValue stands for unusable input or any lag giving
		/// NaN.
		/// </summary>
		public static double PortmanteauCriterion(List<double> portfolioReturns, int maxLag)
		{
			if (portfolioReturns == null || portfolioReturns.Count < 3 || maxLag < 1)
			{
				return double.MaxValue;
			}

			// Capping at Count - 2 leaves ComputeAutocorrelation more than lag + 1 values: 5
			// returns with maxLag 10 use lags 1 to 3. Non-finite entries shrink the filtered count
			// and can still make a lag NaN.
			int effectiveMaxLag = Math.Min(maxLag, portfolioReturns.Count - 2);
			if (effectiveMaxLag < 1)
			{
				return double.MaxValue;
			}

			double sum = 0.0;
			int usedLags = 0;

			for (int lag = 1; lag <= effectiveMaxLag; lag++)
			{
				double autocorr = ComputeAutocorrelation(portfolioReturns, lag);
				if (!double.IsFinite(autocorr))
				{
					return double.MaxValue;
				}

				sum += autocorr * autocorr;
				usedLags++;
			}

			if (usedLags == 0 || !double.IsFinite(sum))
			{
				return double.MaxValue;
			}

			return sum;
		}

		/// <summary>
		/// Length comes only from symbols present in stockData, and a null list there counts as 0
		/// and empties the result. Absent symbols are skipped, repeated ones are added again,
		/// non-finite points add nothing: A = [1, 2, 3], B = [10, 20] gives [11, 22].
		/// </summary>
		public static List<double> CombineStockReturns(Dictionary<string, List<double>> stockData, List<string> stocks)
		{
			if (stockData == null || stocks == null || stocks.Count == 0)
			{
				return new List<double>();
			}

			int minLength = stocks
				.Where(stockData.ContainsKey)
				.Select(symbol => stockData[symbol]?.Count ?? 0)
				.DefaultIfEmpty(0)
				.Min();

			if (minLength <= 0)
			{
				return new List<double>();
			}

			var combinedData = new List<double>(new double[minLength]);
			foreach (var stock in stocks)
			{
				if (stockData.TryGetValue(stock, out var data) && data != null)
				{
					for (int i = 0; i < minLength; i++)
					{
						double value = data[i];
						if (double.IsFinite(value))
						{
							combinedData[i] += value;
						}
					}
				}
			}

			return combinedData;
		}

		/// <summary>
		/// Lazily yields each k-element subset in source order by pairing every element with the
		/// subsets of the elements after it: [a, b, c] with k = 2 gives ab, ac, bc. k = 0 gives one
		/// empty subset; k above the count or below zero gives none. The source is enumerated again
		/// at every level.
		/// </summary>
		public static IEnumerable<IEnumerable<T>> GetCombinations<T>(IEnumerable<T> elements, int k)
		{
			if (k == 0)
			{
				return new[] { Array.Empty<T>() };
			}

			return elements.SelectMany((element, i) =>
				GetCombinations(elements.Skip(i + 1), k - 1)
					.Select(comb => new[] { element }.Concat(comb)));
		}
	}
}
