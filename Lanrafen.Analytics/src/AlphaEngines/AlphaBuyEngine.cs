/*
 * Specializes the shared engine for the long side. It places buy entries at the selected runner's
 * expected overshoot level, records each buy fill as a LevelPosition, and keeps at most one sell
 * profit order, sized from a held position whose entry sits far enough below the current upper
 * level. The base class drives the flow: Feed updates levels, Execute calls OnPlaceOrder on a
 * runner event and HandleProfitOrder on each non-closing tick, and fills come back through
 * OnTrade. Both working orders live in Config.BuyOrder and Config.SellOrder, so setting one to
 * null withdraws it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Analytics.Helpers;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.AlphaEngines;

public class AlphaBuyEngine : AlphaEngine
{
    /// <summary>
    /// The base constructor has already built runner 0. This adds runners 1 and 2, whose thresholds
    /// are scaled from the same delta, and the base switches to them once inventory reaches a
    /// quarter and half of Max.
    /// </summary>
    public AlphaBuyEngine(AlphaConfig config) : base(config)
    {
        config.Side = Side.Buy;
        var bits = _originalDelta.GetBits();
        _runners[1] = new Runner(bits, .75 * _originalDelta, 1.5 * _originalDelta, .75 * _originalDelta, .75 * _originalDelta);
        _runners[2] = new Runner(bits, .5 * _originalDelta, 2 * _originalDelta, .5 * _originalDelta, .5 * _originalDelta);
    }

    protected override void HandleProfitOrder(double expectedDcLevel)
    {
        // With no profit order and some inventory, a sell is created only if a position qualifies.
        // The return skips the re-pricing branch below on the same tick.
        if (Config.SellOrder == null && Positions.Count > 0)
        {
            // With buySell -1, a position qualifies when CurrentUpperIE >= EntryPrice * (1 +
            // delta). For example, an entry at 100 with delta 0.00025 needs the upper level at
            // 100.025 or more.
            var targetposition = FindCompensatedPositions(CurrentUpperIE, _originalDelta, -1);
            if (targetposition != null)
            {
                Config.SellOrder = new AlphaState()
                {
                    Side = Side.Sell,
                    Price = CurrentUpperIE,
                    Volume = targetposition.TradedVolume,
                    StrategyReference = EngineReference,
                };
            }

            return;
        }

        // An existing profit order priced above the expected directional-change level is moved to
        // the current upper level and resized. If no position qualifies any more, it is withdrawn.
        if (Config.SellOrder != null && Config.SellOrder.Price > expectedDcLevel)
        {
            var targetposition = FindCompensatedPositions(CurrentUpperIE, _originalDelta, -1);
            if (targetposition != null)
            {
                Config.SellOrder.Price = CurrentUpperIE;
                Config.SellOrder.Volume = targetposition.TradedVolume;
            }
            else
            {
                Config.SellOrder = null;
            }
        }
    }

    /// <summary>
    /// Returns false only when a sell fill cannot be matched to any held position.
    /// </summary>
    public override bool OnTrade(OrderData order)
    {
        var foundPosition = true;
        if (order.Side == Side.Buy)
        {
            // Rounding to 9 decimals keeps repeated additions and subtractions from drifting. The
            // unit size is then recomputed for the new inventory before the next order.
            CurrentPosition = Math.Round(CurrentPosition + order.OpenVolume, 9);
            CorrectThresholdsAndVolumes(CurrentPosition);

            Positions.Add(new LevelPosition
            {
                Id = Guid.NewGuid().ToString(),
                OpenTime = order.CreatedOn,
                EntryPrice = order.OpenPrice,
                TradePrice = order.Price,
                OpenVolume = order.OpenVolume,
                TradedVolume = order.TradedVolume,
                Side = Side.Buy,
            });

            // Clearing the filled entry lets the next runner event place a fresh buy.
            Config.BuyOrder = null;
        }
        else
        {
            CurrentPosition = Math.Round(CurrentPosition - order.OpenVolume, 9);
            CorrectThresholdsAndVolumes(CurrentPosition);
            // Positions are matched first by the order's Reference against the position Id. The
            // fallback is the most recent position whose TradedVolume equals the fill's
            // OpenVolume.
            var foundLevel = Positions.FirstOrDefault(x => x.Id == order.Reference);

            if (foundLevel == null)
            {
                foundLevel = Positions.LastOrDefault(x => x.TradedVolume == order.OpenVolume);
            }

            if (foundLevel != null)
            {
                // A full fill removes the position. A partial fill shrinks it, so a 10-lot
                // position hit for 4 keeps 6.
                if (foundLevel.TradedVolume == order.TradedVolume)
                { Positions.Remove(foundLevel); }
                else
                {
                    foundLevel.TradedVolume -= order.TradedVolume;
                    if (foundLevel.TradedVolume <= 0)
                        Positions.Remove(foundLevel);
                }
            }
            else
            {
                foundPosition = false;
            }

            // The profit order is cleared whether or not a position was matched.
            Config.SellOrder = null;
        }

        return foundPosition;
    }

    /// <summary>
    /// Any pending profit sell is dropped in favour of a new buy entry at the runner's expected
    /// overshoot level, with the unit volume computed by the base class.
    /// </summary>
    protected override void OnPlaceOrder(double cascadeVol, Runner runner)
    {
        Config.SellOrder = null;
        Config.BuyOrder = new AlphaState
        {
            HasMod = true,
            Side = Side.Buy,
            Price = runner.GetExpectedOsLevel(),
            Volume = cascadeVol,
            StrategyReference = EngineReference,
        };
    }
}
