/*
 * Shapes for deserialising a pool response. It holds a pool summary with value, yield, supply,
 * prices and per-token liquidity allocations. It also holds a per-market list of volume, position
 * counts, interest and average leverage for both the long and short sides.
 */
using System;
using System.Collections.Generic;

namespace Lanrafen.Model.Node;

public class JlpResponseData
{
    public JlpPool jlpPool { get; set; }
    public List<JlpMarket> markets { get; set; }
}

public class JlpPool
{
    public double tvl { get; set; }
    public double poolsTotalSize { get; set; }
    public double apr { get; set; }
    public double apy { get; set; }
    public double jlpTotalSupply { get; set; }
    public double jlpVirtualPrice { get; set; }
    public double jlpMarketPrice { get; set; }
    public List<JlpLiquidityAllocation> liquidityAllocations { get; set; }
    /// <summary>
    /// Set to the UTC time of construction, so an instance made by a deserialiser records when it
    /// was built unless the input supplies CreatedOn.
    /// </summary>
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
}

public class JlpLiquidityAllocation
{
    public string tokenSymbol { get; set; }
    public double sizeToken { get; set; }
    public double sizeUsd { get; set; }
    public double utilization { get; set; }
    public double tokenPrice { get; set; }

    public double currentWeightage { get; set; }
    public double targetWeightage { get; set; }
}

public class JlpMarket
{
    public string symbol { get; set; }
    public string name { get; set; }
    public double dailyVolumeUsd { get; set; }
    public int shortPositions { get; set; }
    public double shortInterest { get; set; }
    public double averageShortLeverage { get; set; }
    public int longPositions { get; set; }
    public double longInterest { get; set; }
    public double averageLongLeverage { get; set; }
    public double priceUSD { get; set; }
}

public class JlpResponse
{
    public JlpResponseData data { get; set; }
}
