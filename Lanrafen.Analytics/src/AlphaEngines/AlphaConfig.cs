/*
 * Mutable settings and working-order holder for one engine. Engines read the sizing, profit and
 * liquidity-tier values from here, and store their current buy and sell orders in BuyOrder and
 * SellOrder.
 */
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.AlphaEngines;

public class AlphaConfig
{
    /// <summary>
    /// Captured by the engine as its base delta for runner thresholds and position matching. The
    /// dual engine also compares price gaps against it.
    /// </summary>
    public double Offset { get; set; } = 0.00025;
    /// <summary>
    /// Upper clamp for each order's volume, and the base that the inventory bands scale down.
    /// </summary>
    public double StepVolume { get; set; } = 10;
    /// <summary>
    /// Order volumes are floored to a multiple of this and never go below it.
    /// </summary>
    public double Min { get; set; } = 1;
    /// <summary>
    /// Compared against CurrentPnl, which is a percentage of market value.
    /// </summary>
    public double ProfitTarget { get; set; } = 0.05;

    /// <summary>
    /// When greater than 1, the dual engine re-posts the last position until the position count is
    /// a multiple of this.
    /// </summary>
    public int TradeTurn { get; set; } = 1;

    /// <summary>
    /// Volume multipliers for liquidity of at least 0.5, at least 0.1, and below 0.1.
    /// </summary>
    public double Above50Liquidity { get; set; } = 1;
    public double Above10Liquidity { get; set; } = .5;
    public double Below10Liquidity { get; set; } = .1;
    public bool LockMode { get; set; } = true;

    public AlphaState? BuyOrder { get; set; } = null!;
    public AlphaState? SellOrder { get; set; } = null!;

    public string Name { get; set; } = null!;
    /// <summary>
    /// The engine constructor raises this to at least StepVolume.
    /// </summary>
    public double Max { get; set; }
    public Side Side { get; set; }

    public AlphaConfig()
    {

    }

    public void ClosePosition()
    {
        BuyOrder = null;
        SellOrder = null;
    }

    public void Reset()
    {
        BuyOrder = SellOrder = null;
    }

    /// <summary>
    /// MemberwiseClone is shallow, so a clone shares the BuyOrder and SellOrder instances held at
    /// cloning time.
    /// </summary>
    public AlphaConfig Clone()
    {
        return MemberwiseClone() as AlphaConfig;
    }
}

public class AlphaState
{
    public string Id { get; set; } = null!;
    public double Price { get; set; }
    public Side Side { get; set; }
    public double Volume { get; set; }
    public string StrategyReference { get; set; } = null!;
    public bool HasMod { get; set; }
}
