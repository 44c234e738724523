/*
 * Describes strategy categories as immutable records, with shared icon keys and display names as
 * string constants. Records compare by value, but Tags is compared by list reference, so two
 * categories with equal tag contents in different lists are not equal. IsAdvanced defaults to
 * false when omitted.
 */
using System.Collections.Generic;

namespace Lanrafen.Model.App;

public record StrategyCategory(string Name, string Description, string Icon, IReadOnlyList<string> Tags, bool IsAdvanced = false);

public static class StrategyCategoryIcons
{
    public const string StackedLineChart = "stacked_line_chart";
    public const string NearMe = "near_me";
    public const string Storefront = "storefront";
    public const string CompareArrows = "compare_arrows";
    public const string Tune = "tune";
    public const string Handyman = "handyman";
    public const string TrendingUp = "trending_up";
}

public static class StrategyCategoryConstants
{
    public const string SpreadRelativeValue = "Spread / Relative Value";
    public const string DirectionalAlpha = "Directional / Alpha";
    public const string MarketMakingLiquidity = "Market Making / Liquidity";
    public const string Arbitrage = "Arbitrage";
    public const string ExecutionUtilities = "Execution / Utilities";
    public const string Momentum = "Momentum";
}
