/*
 * Pairs a buy engine and a sell engine on one base config and merges their orders into a single
 * BuyState/SellState pair. Feed and Execute are forwarded to both engines, and Feed must come
 * first because Execute reads the runner events that Feed stores. Execute then decides which
 * orders to expose by which side holds positions. It allows entries that extend the held side only
 * beyond its extreme entry price, and profit orders only when they clear the offset. OnTrade sends
 * fills to the engine holding positions, or by order side when both are flat. Most read-only
 * properties forward to the buy engine while it holds positions, otherwise to the sell engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Analytics.Helpers;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using MathNet.Numerics.Distributions;

namespace Lanrafen.Analytics.AlphaEngines;

public class AlphaDualEngine
{
    private readonly AlphaBuyEngine _alphaBuyEngine;
    private readonly AlphaSellEngine _alphaSellEngine;

    private AlphaEngine _preferredEngine
    {
        get { return _alphaBuyEngine.Positions.Count > 0 ? _alphaBuyEngine : _alphaSellEngine; }
    }

    private AlphaConfig config;
    /// <summary>
    /// Returns the engine's live list, not a copy.
    /// </summary>
    public List<LevelPosition> LevelPositions
    {
        get { return _alphaBuyEngine.Positions.Count > 0 ? _alphaBuyEngine.Positions : _alphaSellEngine.Positions; }
    }

    public AlphaState? BuyState { get; private set; }
    public AlphaState? SellState { get; private set; }
    public bool HasClosePosition { get; private set; }
    public double OffSet
    {
        get { return config.Offset; }
    }
    public string Name
    {
        get { return config.Name; }
    }
    /// <summary>
    /// References embed the offset, for example "0.00025 Entry", "0.00025 Pft" and "0.00025 Close".
    /// </summary>
    public string EntryOrderRef
    {
        get { return $"{config.Offset} Entry"; }
    }
    public string PftOrderRef
    {
        get { return $"{config.Offset} Pft"; }
    }
    public string CloseOrderRef
    {
        get { return $"{config.Offset} Close"; }
    }
    public double CurrentOSLevel
    {
        get { return _preferredEngine.CurrentOSLevel; }
    }
    public double CurrentDCLevel
    {
        get { return _preferredEngine.CurrentDCLevel; }
    }
    public double CurrentExtPrice
    {
        get { return _preferredEngine.CurrentExtPrice; }
    }
    public int Mode
    {
        get { return _preferredEngine.Mode; }
    }
    public double CurrentUpperIE
    {
        get { return _preferredEngine.CurrentUpperIE; }
    }
    public double CurrentLowerIE
    {
        get { return _preferredEngine.CurrentLowerIE; }
    }
    public double CurrentRefPrice
    {
        get { return _preferredEngine.CurrentRefPrice; }
    }
    public double CurrentPnl
    {
        get { return _preferredEngine.CurrentPnl; }
    }
    public double CurrentPosition
    {
        get { return _preferredEngine.CurrentPosition; }
    }
    public double Liquidity
    {
        get { return _preferredEngine.Liqudity; }
    }

    public DateTime LastEvent { get; private set; }

    /// <summary>
    /// Each side gets its own clone, so later changes to one side's settings do not reach the other
    /// side. The original is kept for Offset, Name and TradeTurn.
    /// </summary>
    public AlphaDualEngine(AlphaConfig config)
    {
        this.config = config;
        var buyConfig = config.Clone();
        buyConfig.Side = Side.Buy;

        _alphaBuyEngine = new AlphaBuyEngine(buyConfig);

        var sellConfig = config.Clone();
        sellConfig.Side = Side.Sell;
        _alphaSellEngine = new AlphaSellEngine(sellConfig);
    }

    /// <summary>
    /// Copies only the sizing and mode settings to both sides. Max is set per side from the given
    /// bid and ask volumes.
    /// </summary>
    public void Merge(AlphaConfig config, double bidVolume, double askVolume)
    {
        QuickMerge(config, _alphaBuyEngine.Config, bidVolume);
        QuickMerge(config, _alphaSellEngine.Config, askVolume);
    }

    private void QuickMerge(AlphaConfig source, AlphaConfig target, double maxVol)
    {
        target.Max = maxVol;
        target.LockMode = source.LockMode;
        target.StepVolume = source.StepVolume;
        target.ProfitTarget = source.ProfitTarget;
        target.Min = source.Min;
        target.TradeTurn = source.TradeTurn;
    }

    public void Feed(double bid, double ask)
    {
        _alphaBuyEngine.Feed(bid, ask);
        _alphaSellEngine.Feed(bid, ask);
    }

    public void Execute(PNL pNL)
    {
        _alphaBuyEngine.Execute(pNL);
        _alphaSellEngine.Execute(pNL);

        HasClosePosition = false;

        // The sell engine's buy (its profit order) takes priority over the buy engine's entry. The
        // same applies in mirror for sells.
        AlphaState? preferredBuyOrder = _alphaSellEngine.Config.BuyOrder ?? _alphaBuyEngine.Config.BuyOrder;
        AlphaState? preferredSellOrder = _alphaBuyEngine.Config.SellOrder ?? _alphaSellEngine.Config.SellOrder;
        LastEvent = preferredBuyOrder == null ? _alphaSellEngine.LastEvent : _alphaBuyEngine.LastEvent;


        if (_alphaBuyEngine.Positions.Count > 0)
        {
            if (_alphaBuyEngine.HasClosePosition)
            {
                HasClosePosition = true;
                BuyState = SellState = null;
                return;
            }

            // Long entries are shown only below the lowest entry price already held.
            var buyLevel = _alphaBuyEngine.Positions.MinBy(x => x.EntryPrice);
            if (preferredBuyOrder != null && preferredBuyOrder.Price < buyLevel.EntryPrice)
            {
                BuyState = preferredBuyOrder;
                BuyState.StrategyReference = EntryOrderRef;
            }
            else
            {
                BuyState = null;
            }

            // The profit sell must exceed that position's trade price by more than the raw Offset.
            // A trade price of 100 and a sell at 100.01 gives 0.01 > 0.00025, so it passes. The
            // state is the engine's own AlphaState instance, so the volume and reference written
            // here also change that engine's config.
            if (preferredSellOrder != null && preferredSellOrder.Price - buyLevel.TradePrice > _alphaBuyEngine.OffSet)
            {
                SellState = preferredSellOrder;
                SellState.Volume = buyLevel.TradedVolume;
                SellState.StrategyReference = PftOrderRef;
            }
            else
            {
                SellState = null;
            }

        }
        else if (_alphaSellEngine.Positions.Count > 0)
        {

            if (_alphaSellEngine.HasClosePosition)
            {
                HasClosePosition = true;
                BuyState = SellState = null;
                return;
            }

            // In mirror of the long case, short entries are shown only above the highest entry
            // price held, and a profit buy must sit more than Offset below that position's trade
            // price.
            var sellLevel = _alphaSellEngine.Positions.MaxBy(x => x.EntryPrice);
            if (preferredSellOrder != null && preferredSellOrder.Price > sellLevel.EntryPrice)
            {
                SellState = preferredSellOrder;
                SellState.StrategyReference = EntryOrderRef;
            }
            else
            {
                SellState = null;
            }

            if (preferredBuyOrder != null && sellLevel.TradePrice - preferredBuyOrder.Price > _alphaSellEngine.OffSet)
            {
                BuyState = preferredBuyOrder;
                BuyState.StrategyReference = PftOrderRef;
                BuyState.Volume = sellLevel.TradedVolume;
            }
            else
            {
                BuyState = null;
            }
        }
        else if (preferredBuyOrder != null)
        {
            BuyState = preferredBuyOrder;
            BuyState.StrategyReference = EntryOrderRef;
            SellState = null;
        }
        else if (preferredSellOrder != null)
        {
            SellState = preferredSellOrder;
            SellState.StrategyReference = EntryOrderRef;
            BuyState = null;
        }
        else
        {
            BuyState = SellState = null;
        }

        // Example: with TradeTurn 2 and 3 positions, 3 % 2 = 1, so a repeat of the last position's
        // volume is posted at its entry price. This happens only when the holding engine is in the
        // matching mode, has no exposed order on that side, and stays within Max. These states
        // carry no StrategyReference.
        if (config.TradeTurn > 1 && LevelPositions.Count % config.TradeTurn != 0)
        {
            if (_alphaBuyEngine.Positions.Count > 0 && _alphaBuyEngine.Mode == -1 && BuyState == null)
            {
                var lastPosition = _alphaBuyEngine.Positions.LastOrDefault();
                if (_alphaBuyEngine.CurrentPosition + lastPosition.OpenVolume <= _alphaBuyEngine.Config.Max)
                {
                    BuyState = new AlphaState()
                    {
                        Side = Side.Buy,
                        Price = lastPosition.EntryPrice,
                        Volume = lastPosition.OpenVolume,
                    };
                }
            }
            else if (_alphaSellEngine.Positions.Count > 0 && _alphaSellEngine.Mode == 1 && SellState == null)
            {
                var lastPosition = _alphaSellEngine.Positions.Last();
                if (_alphaSellEngine.CurrentPosition + lastPosition.OpenVolume <= _alphaSellEngine.Config.Max)
                {
                    SellState = new AlphaState()
                    {
                        Side = Side.Sell,
                        Price = lastPosition.EntryPrice,
                        Volume = lastPosition.OpenVolume,
                    };
                }

            }
        }

    }

    /// <summary>
    /// Once either engine holds positions it receives every fill, including those for the other
    /// side.
    /// </summary>
    public void OnTrade(OrderData orderData)
    {
        if (_alphaBuyEngine.Positions.Count > 0)
        {
            _alphaBuyEngine.OnTrade(orderData);
        }
        else if (_alphaSellEngine.Positions.Count > 0)
        {
            _alphaSellEngine.OnTrade(orderData);
        }
        else
        {
            if (orderData.Side == Side.Buy)
                _alphaBuyEngine.OnTrade(orderData);
            else
                _alphaSellEngine.OnTrade(orderData);
        }
    }

    /// <summary>
    /// Runners keep their state unless the flag is set.
    /// </summary>
    public void Reset(bool resetEunner = false)
    {
        BuyState = SellState = null;

        _alphaBuyEngine.Reset(resetEunner);
        _alphaSellEngine.Reset(resetEunner);
    }

    /// <summary>
    /// Saves only the preferred engine, and LoadState restores into the engine that matches the
    /// saved side.
    /// </summary>
    public StrategySaveState GetState()
    {
        return _preferredEngine.GetState();
    }

    public void LoadState(StrategySaveState state)
    {
        if (state.Side == Side.Buy)
            _alphaBuyEngine.LoadState(state);
        else
            _alphaSellEngine.LoadState(state);
    }
}
