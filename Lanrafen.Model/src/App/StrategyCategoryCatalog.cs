/*
 * Static lookup tables that group strategy tags into six named categories and attach tags to each
 * strategy type name. Categories holds one entry per category, built from a name, a description, a
 * short key string and the list of tags that category covers. StrategyTags maps a strategy type
 * name to its tags. FindCategory and GetTags are read-only lookups over these two tables; both
 * compare names ordinally and case-insensitively, and neither throws on a missing name.
 */
namespace Lanrafen.Model.App;

public static class StrategyCategoryCatalog
{
	/// <summary>
	/// Six categories in a fixed order. FindCategory returns the first whose name matches, so names
	/// must stay distinct when case is ignored. Each tag list names the StrategyTags labels the
	/// category covers; for example, Arbitrage covers "Exchange Arb", "Funding Arb" and "Synthetic
	/// Arb".
	/// </summary>
	public static IReadOnlyList<StrategyCategory> Categories { get; } =
	[
		new("Spread / Relative Value", "Market-neutral strategies exploiting relative mispricing between instruments.", "stacked_line_chart", ["Pair Trading", "Mean Reversion", "Cointegration", "Grid", "Correlation", "Lead Lag", "Basket", "Synthetic Spread"]),
		new("Directional / Alpha", "Trend, momentum, and signal-driven directional strategies.", "near_me", ["Breakout", "Moving Average", "Signal", "Volatility", "Filter", "Alpha Forecast"]),
		new("Market Making / Liquidity", "Spread quoting and inventory-aware liquidity provision.", "storefront", ["Market Making", "Inventory"]),
		new("Arbitrage", "Low-risk opportunities across venues, funding, or structure.", "compare_arrows", ["Exchange Arb", "Funding Arb", "Synthetic Arb"]),
		new("Execution / Utilities", "Execution tools such as VWAP, auction logic, rebalancing, and hedging.", "tune", ["VWAP Exec", "Auction Exec", "Rebalance Hedge"]),
		new("Momentum", "Momentum and trend-following strategies.", "trending_up", ["Momentum", "Trend"])
	];

	/// <summary>
	/// Keyed by strategy type name with an ordinal case-insensitive comparer, so "pairstrategy"
	/// finds the PairStrategy entry. With the indexer-style initializer, a repeated key overwrites
	/// the earlier entry instead of throwing, even when it differs only in case. The "Johansen" and
	/// "Manual" tags appear here, though no category lists them.
	/// </summary>
	public static IReadOnlyDictionary<string, string[]> StrategyTags { get; } =
		new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
		{
			["AlphaOffsetStrategy"] = ["Alpha Forecast", "Signal"],
			["AlphaStrategy"] = ["Market Making", "Signal"],
			["AlphaSyntheticStrategy"] = ["Alpha Forecast", "Synthetic Spread"],
			["ArbitrageSyntheticStrategy"] = ["Synthetic Arb", "Synthetic Spread"],
			["AroonMarketStrategy"] = ["Market Making", "Signal"],
			["AroonStrategy"] = ["Trend", "Momentum"],
			["ATRStrategy"] = ["Volatility", "Signal"],
			["AuctionSyntheticStrategy"] = ["Auction Exec", "Synthetic Spread"],
			["AvellandaStrategy"] = ["Market Making", "Signal"],
			["BasketAlphaStrategy"] = ["Basket", "Alpha Forecast"],
			["BasketBaseStrategy"] = ["Basket", "Synthetic Spread"],
			["BasketSyntheticStrategy"] = ["Basket", "Synthetic Spread"],
			["CointegratedStrategy"] = ["Cointegration", "Mean Reversion"],
			["ConcentrumStrategy"] = ["Market Making", "Signal"],
			["CoRelationSyntheticStrategy"] = ["Correlation", "Synthetic Spread"],
			["CrossGridStrategy"] = ["Grid", "Mean Reversion"],
			["CrossStrategy"] = ["Moving Average", "Signal"],
			["CusumStrategy"] = ["Signal", "Breakout"],
			["DualSyntheticStrategy"] = ["Synthetic Spread", "Mean Reversion"],
			["EIEOStrategy"] = ["Signal", "Mean Reversion"],
			["EQMAStrategy"] = ["Moving Average", "Trend"],
			["ExchangeArbStrategy"] = ["Exchange Arb", "Synthetic Arb"],
			["FastCloseStrategy"] = ["Signal", "Momentum"],
			["FundingStrategy"] = ["Funding Arb", "Rebalance Hedge"],
			["FutureAuctionStrategy"] = ["Auction Exec", "Synthetic Spread"],
			["GainMarketStrategy"] = ["Market Making", "Signal"],
			["HFTStrategy"] = ["Signal", "Market Making"],
			["HighLowStrategy"] = ["Breakout", "Trend"],
			["IBSStrategy"] = ["Signal", "Mean Reversion"],
			["JohansonGridStrategy"] = ["Grid", "Cointegration", "Johansen"],
			["JohansonStrategy"] = ["Cointegration", "Mean Reversion", "Johansen"],
			["JohansonSyntheticStrategy"] = ["Cointegration", "Synthetic Spread", "Johansen"],
			["JlpHedgeStrategy"] = ["Rebalance Hedge", "Manual"],
			["KalmanMarketMakerStrategy"] = ["Market Making", "Inventory", "Filter"],
			["KalmanSingleStrategy"] = ["Filter", "Mean Reversion"],
			["LeadLagMovingStrategy"] = ["Lead Lag", "Moving Average"],
			["LeadLagStrategy"] = ["Lead Lag", "Signal"],
			["ManualSyntheticStrategy"] = ["Manual", "Synthetic Spread"],
			["MarketMakerStrategy"] = ["Market Making", "Inventory"],
			["MarketStrategy"] = ["Trend", "Signal"],
			["MarketSyntheticStrategy"] = ["Trend", "Synthetic Spread"],
			["MeanRevertingStrategy"] = ["Mean Reversion", "Signal"],
			["MLMovingSyntheticStrategy"] = ["Alpha Forecast", "Moving Average"],
			["MomentumStrategy"] = ["Momentum", "Trend"],
			["MovingSingleStrategy"] = ["Moving Average", "Trend"],
			["MovingSyntheticStrategy"] = ["Moving Average", "Trend"],
			["ORBStrategy"] = ["Breakout", "Momentum"],
			["PairAlphaStrategy"] = ["Pair Trading", "Mean Reversion", "Cointegration"],
			["PairStrategy"] = ["Pair Trading", "Mean Reversion"],
			["PairTradingOptimizationStrategy"] = ["Pair Trading", "Mean Reversion"],
			["PearsonSyntheticStrategy"] = ["Correlation", "Synthetic Spread"],
			["PullBackStrategy"] = ["Trend", "Mean Reversion"],
			["ShannonStrategy"] = ["Market Making", "Signal"],
			["SMAStrategy"] = ["Moving Average", "Trend"],
			["TrendStrategy"] = ["Trend", "Momentum"],
			["TrendSyntheticStrategy"] = ["Trend", "Momentum"],
			["TSIStrategy"] = ["Momentum", "Signal"],
			["TsiMarketStrategy"] = ["Market Making", "Signal"],
			["UKFStrategy"] = ["Filter", "Signal"],
			["VwapStrategy"] = ["VWAP Exec", "Signal"]
		};

	/// <summary>
	/// Case-insensitive linear search over Categories. For example, "arbitrage" returns the
	/// Arbitrage category, while a null or unknown name returns null.
	/// </summary>
	public static StrategyCategory? FindCategory(string categoryName)
		=> Categories.FirstOrDefault(category =>
			string.Equals(category.Name, categoryName, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// The blank check runs first because a Dictionary lookup throws on a null key. Blank and
	/// unknown names both yield an empty array. A match returns the stored array itself; for
	/// example, "ORBSTRATEGY" gives ["Breakout", "Momentum"].
	/// </summary>
	public static IReadOnlyList<string> GetTags(string strategyTypeName)
		=> string.IsNullOrWhiteSpace(strategyTypeName)
			? Array.Empty<string>()
			: StrategyTags.TryGetValue(strategyTypeName, out var tags) ? tags : Array.Empty<string>();
}
