/*
 * Specializes the alpha engine for the sell side. It forces the config side to Sell and replaces
 * runners 1 and 2 with thresholds scaled from the inherited delta. OnPlaceOrder and
 * HandleProfitOrder keep at most one pending order in Config.SellOrder or Config.BuyOrder. OnTrade
 * books fills into CurrentPosition and the Positions list, then clears the order that filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Analytics.Helpers;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.AlphaEngines;

public class AlphaSellEngine : AlphaEngine
{
    public AlphaSellEngine(AlphaConfig config) : base(config)
    {
        // Set after the base constructor has run, so any code in that constructor still saw the
        // side the caller passed in.
        config.Side = Side.Sell;
        //Initialize thresholds for the 2 main runners
        int decimals = MathHelper.GetBits(config.Offset);
        // Runner levels are computed in log space, so these are proportional offsets. With
        // _originalDelta 0.01, runner 1 gets deltaUp 0.015 and 0.0075 for the other three
        // thresholds.
        _runners[1] = new Runner(decimals, 1.5 * _originalDelta, 0.75 * _originalDelta, 0.75 * _originalDelta, 0.75 * _originalDelta);
        _runners[2] = new Runner(decimals, 2 * _originalDelta, 0.50 * _originalDelta, 0.50 * _originalDelta, 0.50 * _originalDelta);
    }
    /// <summary>
    /// Keeps one buy order that closes profitable sell positions at CurrentLowerIE. If an existing
    /// buy order is priced at or above expectedDcLevel, it is left untouched.
    /// </summary>
    protected override void HandleProfitOrder(double expectedDcLevel)
    {
        //Buy when in profit
        if (Config.BuyOrder == null && Positions.Count > 0)
        {
            // A null result means nothing qualifies, and no order is created.
            var selected = FindCompensatedPositions(CurrentLowerIE, _originalDelta, 1);
            if (selected != null)
            {
                Config.BuyOrder = new AlphaState
                {
                    Side = Side.Buy,
                    Price = CurrentLowerIE,
                    Volume = selected.TradedVolume,
                    StrategyReference = EngineReference
                };
            }
        }
        else if (Config.BuyOrder != null && Config.BuyOrder.Price < expectedDcLevel)
        {
            // Re-runs the selection so the order follows the latest lower IE and volume. If
            // nothing qualifies any more, the order is dropped.
            var selected = FindCompensatedPositions(CurrentLowerIE, _originalDelta, 1);
            //Update Order if there's a new position in time and/or a new potential order
            if (selected != null)
            {
                Config.BuyOrder.Price = CurrentLowerIE;
                Config.BuyOrder.Volume = selected.TradedVolume;
            }
            else
            {
                Config.BuyOrder = null;
            }
        }
    }
    public override bool OnTrade(OrderData order)
    {
        bool status = true;
        if (order.Side == Side.Sell)
        {
            // Rounding to 9 decimals stops floating-point drift from piling up over many fills,
            // e.g. 0.1 + 0.2 is stored as 0.3 rather than 0.30000000000000004.
            CurrentPosition = Math.Round(CurrentPosition - order.OpenVolume, 9);
            CorrectThresholdsAndVolumes(CurrentPosition);

            //Add Position
            Positions.Add(new LevelPosition
            {
                Id = Guid.NewGuid().ToString(),
                OpenTime = order.CreatedOn,
                EntryPrice = order.OpenPrice,
                TradePrice = order.Price,
                TradedVolume = order.OpenVolume,
                Side = Side.Sell
            });
            Config.SellOrder = null;
        }
        else
        {
            CurrentPosition = Math.Round(CurrentPosition + order.OpenVolume, 9);
            CorrectThresholdsAndVolumes(CurrentPosition);

            //Get Position - Get profit-taking position
            var matched = Positions.LastOrDefault(x => x.TradedVolume == order.OpenVolume);
            if (matched != null)
            {
                // A full fill removes the position. A partial one shrinks it: a position of 1.0
                // hit by a traded volume of 0.4 keeps 0.6.
                if (matched.TradedVolume == order.TradedVolume)
                {
                    Positions.Remove(matched);
                }
                else
                {
                    matched.TradedVolume -= order.TradedVolume;
                    if (matched.TradedVolume <= 0)
                    {
                        Positions.Remove(matched);
                    }
                }
            }
            else
            {
                // An unmatched buy still changes CurrentPosition and clears BuyOrder. Only the
                // return value reports the miss.
                status = false;
            }

            // Cleared after any buy fill, partial or full. HandleProfitOrder then decides whether
            // a new one is needed.
            Config.BuyOrder = null;
        }

        return status;
    }
    protected override void OnPlaceOrder(double cascadeVol, Runner runner)
    {
        // Only the new sell order stays pending. Its price is the runner's current overshoot
        // level.
        Config.BuyOrder = null;
        Config.SellOrder = new AlphaState
        {
            HasMod = true,
            Side = Side.Sell,
            Price = runner.GetExpectedOsLevel(),
            Volume = cascadeVol,
            StrategyReference = EngineReference,
        };
    }
}
