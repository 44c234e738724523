/*
 * Base for one-sided engines. It keeps positions, derives market levels from three Runner
 * instances, sizes orders by inventory and liquidity tier, and withdraws orders once the PnL
 * reaches ProfitTarget. Feed must precede Execute: it updates liquidity, stores each runner's
 * event code, and copies the levels of the runner chosen by inventory. Execute recomputes PnL and
 * inventory, then either clears both orders for a close or acts on the selected runner's event.
 * When acting on the event, it places an entry via OnPlaceOrder or withdraws one under LockMode,
 * and it always finishes with HandleProfitOrder. Subclasses supply runners 1 and 2 and implement
 * fill handling and order placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Analytics.Helpers;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.AlphaEngines;

public abstract class AlphaEngine
{
    public const string CloseRefStart = "Close_";

    public List<LevelPosition> Positions { get; } = new List<LevelPosition>();
    public double CurrentPosition { get; protected set; }
    public AlphaConfig Config { get; }
    public bool HasClosePosition { get; private set; }
    /// <summary>
    /// Offset captured at construction, so later edits to Config.Offset do not move runner
    /// thresholds.
    /// </summary>
    public readonly double _originalDelta;
    public double OffSet
    {
        get { return Config.Offset; }
    }

    public string Name
    {
        get { return Config.Name; }
    }
    public AlphaState? IndicatorBuyOrder
    {
        get { return Config.BuyOrder; }
    }
    public AlphaState? IndicatorSellOrder
    {
        get { return Config.SellOrder; }
    }
    public OrderData? BuyOrder { get; set; }
    public OrderData? SellOrder { get; set; }
    public OrderData? CloseOrder { get; set; }

    public string EngineReference { get { return Config.Name; } }
    public string EngineCloseReference { get { return CloseRefStart + Config.Name; } }

    public int Mode { get; private set; }
    public double CurrentDCLevel { get; private set; } = double.NaN;
    public double CurrentOSLevel { get; private set; } = double.NaN;
    public double CurrentUpperIE { get; private set; } = double.NaN;
    public double CurrentLowerIE { get; private set; } = double.NaN;
    public double CurrentRefPrice { get; private set; }
    public double CurrentExtPrice { get; private set; }
    public double CurrentPnl { get; private set; }
    public DateTime LastEvent { get; protected set; }

    private readonly LocalLiquidity _liquidity;
    /// <summary>
    /// Base unit volume set by CorrectThresholdsAndVolumes from the inventory band, before the
    /// liquidity multiplier is applied.
    /// </summary>
    private double uniteSizeFromInventory;
    /// <summary>
    /// Slot 0 is filled here and slots 1 and 2 by the subclass. Feed and Reset(true) touch all
    /// three.
    /// </summary>
    protected readonly Runner[] _runners = new Runner[3];
    /// <summary>
    /// Null until the first Feed, and Execute dereferences it.
    /// </summary>
    private int[]? Events;

    public double Liqudity => _liquidity.Liq;

    public AlphaEngine(AlphaConfig config)
    {

        if (string.IsNullOrEmpty(config.Name))
            config.Name = GetType().Name;

        Config = config;
        // Max is floored at StepVolume, which also keeps the ratio divisions below away from a
        // zero divisor whenever StepVolume is positive.
        Config.Max = Math.Max(config.Max, config.StepVolume);
        _originalDelta = config.Offset;
        _liquidity = new LocalLiquidity(_originalDelta, _originalDelta * 2.525729, 5);

        var bits = _originalDelta.GetBits();
        _runners[0] = new Runner(bits, _originalDelta, _originalDelta, _originalDelta, _originalDelta);
        // At zero inventory this sets the unit size to StepVolume.
        CorrectThresholdsAndVolumes(CurrentPosition);
    }

    public void Reset(bool resetRummers = false)
    {
        CurrentPosition = CurrentPnl = 0;
        HasClosePosition = false;
        Config.Reset();
        Positions.Clear();
        BuyOrder = SellOrder = null;

        if (resetRummers)
        {
            foreach (var runner in _runners)
                runner.Reset();
        }
    }

    public void Feed(double bid, double ask)
    {
        _liquidity.Computation(bid, ask);
        // Every runner advances on every tick, so each keeps its own state even while it is not
        // selected.
        Events = _runners.Select(x => x.Run(bid, ask)).ToArray();

        var runnerIndex = FindProperRunnerIndex(CurrentPosition);
        var properRunner = _runners[runnerIndex];

        CurrentDCLevel = properRunner.GetExpectedDcLevel();
        CurrentOSLevel = properRunner.GetExpectedOsLevel();
        CurrentUpperIE = properRunner.GetExpectedUpperIE();
        CurrentLowerIE = properRunner.GetExpectedLowerIE();
        CurrentRefPrice = properRunner.CurrentRefPrice();
        CurrentExtPrice = properRunner.CurrentExtreme();
        Mode = properRunner.GetMode();
    }

    public void Execute(PNL pNL)
    {
        double absMarket = Math.Abs(pNL.Market);
        // PnL as a percentage of absolute market value, forced to 0 when either the market value
        // or the position is zero. For example, a Pnl of 5 on a market of 10000 gives 0.05, which
        // meets the default target.
        CurrentPnl = absMarket == 0 || pNL.Position == 0 ? 0 : pNL.Pnl / absMarket * 100;
        // Inventory is rebuilt from the positions list, replacing the incremental value set in
        // OnTrade.
        CurrentPosition = Math.Round(Positions.Sum(x => x.TradedVolume), 9);
        HasClosePosition = CurrentPosition > 0 && CurrentPnl >= Config.ProfitTarget;

        if (HasClosePosition)
        {
            ClosePosition();
            return;
        }

        var runnerIndex = FindProperRunnerIndex(CurrentPosition);

        // On an event, LockMode blocks buy entries in mode 1 and sell entries in mode -1.
        // Otherwise a new order is priced.
        if (Events![runnerIndex] != 0)
        {
            if (Config.Side == Side.Buy && Mode == 1 && Config.LockMode)
            {
                Config.BuyOrder = null;
            }
            else if (Config.Side == Side.Sell && Mode == -1 && Config.LockMode)
            {
                Config.SellOrder = null;
            }
            else
            {
                HandlePriceForOrder();
            }
        }
        else if (Config.Side == Side.Buy && Mode == 1 && Config.LockMode)
        {
            Config.BuyOrder = null;
        }
        else if (Config.Side == Side.Sell && Mode == -1 && Config.LockMode)
        {
            Config.SellOrder = null;
        }

        HandleProfitOrder(_runners[runnerIndex].GetExpectedDcLevel());
    }

    public StrategySaveState GetState()
    {
        // ToList makes a new list that holds the same LevelPosition objects.
        return new StrategySaveState()
        {
            CurrentPnl = CurrentPnl,
            Positions = Positions.ToList(),
            Side = Config.Side,
        };
    }

    public void LoadState(StrategySaveState state)
    {
        Positions.Clear();
        foreach (var position in state.Positions)
        {
            // Missing trade price or traded volume falls back to the entry values, and positions
            // still non-positive afterwards are dropped.
            position.TradePrice = position.TradePrice == 0 ? position.EntryPrice : position.TradePrice;
            position.TradedVolume = position.TradedVolume == 0 ? position.OpenVolume : position.TradedVolume;

            if (position.TradePrice > 0 && position.TradedVolume > 0)
                Positions.Add(position);
        }

        CurrentPosition = Math.Round(Positions.Sum(x => x.TradedVolume), 9);
        CurrentPnl = state.CurrentPnl;
    }

    protected void ClosePosition()
    {
        Config.ClosePosition();
        CorrectThresholdsAndVolumes(CurrentPosition);
    }

    /// <summary>
    /// Example: StepVolume 10 at inventory ratio 0.3 gives a unit of 7.5. Liquidity 0.2 multiplies
    /// it by 0.5 to 3.75, Min 1 floors it to 3, and the clamp to [1, 10] keeps 3. If 3 plus the
    /// held volume exceeds Max, this side's order is withdrawn instead.
    /// </summary>
    private void HandlePriceForOrder()
    {
        var tVol = Positions.Sum(x => x.TradedVolume);
        double unitVolume = uniteSizeFromInventory * ComputeLiqUniteCoef(_liquidity.Liq);
        // A zero unit, for example from a zero liquidity multiplier, leaves the current orders
        // untouched.
        if (unitVolume == 0) return;


        unitVolume = Math.Floor(unitVolume / Config.Min) * Config.Min;
        unitVolume = Math.Min(Math.Max(unitVolume, Config.Min), Config.StepVolume);
        if (unitVolume + tVol > Config.Max)
        {
            if (Config.Side == Side.Buy)
                Config.BuyOrder = null;
            else
                Config.SellOrder = null;
            return;
        }

        var runnerIndex = FindProperRunnerIndex(CurrentPosition);
        Runner properRunner = _runners[runnerIndex];
        LastEvent = DateTime.UtcNow;
        OnPlaceOrder(unitVolume, properRunner);
    }

    /// <summary>
    /// Returns the first position in list order that qualifies. With buySell -1, the level must be
    /// at least EntryPrice * (1 + delta). With +1, it must be at most EntryPrice * (1 - delta).
    /// </summary>
    protected LevelPosition? FindCompensatedPositions(double levelOrder, double delta, int buySell)
    {
        foreach (var position in Positions)
        {
            if (((position.EntryPrice - levelOrder) * buySell) >= (delta * position.EntryPrice))
                return position;
        }

        return null;
    }

    public abstract bool OnTrade(OrderData order);
    protected abstract void OnPlaceOrder(double cascadeVol, Runner runner);
    protected abstract void HandleProfitOrder(double expectedDcLevel);
    /// <summary>
    /// Picks the runner by inventory share of Max: below 0.25 gives 0, below 0.5 gives 1, otherwise
    /// 2. For example, 12 of a Max of 40 is 0.3, which selects runner 1.
    /// </summary>
    private int FindProperRunnerIndex(double inventory)
    {
        double ratio = Math.Abs(inventory) / Config.Max;

        if (ratio < .25)
            return 0;

        if (ratio < .5)
            return 1;

        return 2;
    }

    private double ComputeLiqUniteCoef(double liquidity)
    {
        if (liquidity >= 0.5)
        {
            return Config.Above50Liquidity;
        }
        else if (liquidity >= 0.1)
        {
            return Config.Above10Liquidity;
        }

        return Config.Below10Liquidity;
    }

    /// <summary>
    /// Inventory bands of 20% of Max scale StepVolume by 1, 0.75, 0.5, 0.25 and 0.1. For example,
    /// 25 of a Max of 50 is 0.5, which gives half of StepVolume.
    /// </summary>
    protected void CorrectThresholdsAndVolumes(double inventory)
    {
        double ratio = Math.Abs(inventory) / Config.Max;
        if (ratio < .2)
        {
            uniteSizeFromInventory = Config.StepVolume * 1;
            return;
        }

        if (ratio < .4)
        {
            uniteSizeFromInventory = Config.StepVolume * .75;
            return;
        }

        if (ratio < .6)
        {
            uniteSizeFromInventory = Config.StepVolume * .5;
            return;
        }

        if (ratio < .8)
        {
            uniteSizeFromInventory = Config.StepVolume * .25;
            return;
        }

        uniteSizeFromInventory = Config.StepVolume * .1;
    }
}
