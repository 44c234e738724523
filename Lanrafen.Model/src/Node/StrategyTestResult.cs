/*
 * Summarises a strategy test run from its config and the orders it produced, with one position per
 * leg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Node;

public class StrategyTestResult
{
    public StrategyTestResult()
    {

    }

    public StrategyTestResult(StrategyConfig config, List<OrderData> orderDatas)
    {
        Name = config.Name;
        foreach (var leg in config.Legs)
        {
            // This deferred query filters the orders by leg identifier and runs again for each sum
            // and count below.
            var data = orderDatas.Where(x => x.Identifier == leg.Identifier);
            var legPosition = new PositionData
            {
                BuyVol = data.Where(x => x.Side == Side.Buy).Sum(x => x.TradedVolume),
                SellVol = data.Where(x => x.Side == Side.Sell).Sum(x => x.TradedVolume),
                Quantity = data.Where(x => x.TradedVolume > 0).Count(),
                Identifier = Name,
                Symbol = leg.Symbol
            };

            // Totals include only legs that have an entry in PNLs. A leg without one is still
            // listed, but without PnL figures and without adding to TotalBuy or TotalSell.
            if (config.PNLs.TryGetValue(leg.Identifier, out var value))
            {
                // Values are rounded to three decimals before summing, so 1.2344 and 2.0004 add to
                // a PNL of 1.234 + 2.000 = 3.234.
                legPosition.Pnl = Math.Round(value.Pnl, 3);
                legPosition.MarketValue = value.Market;
                legPosition.Slippage = Math.Round(value.Slippage, 3);

                PNL += legPosition.Pnl;
                Slippage += legPosition.Slippage;
                TotalBuy += legPosition.BuyVol;
                TotalSell += legPosition.SellVol;
            }

            Positions.Add(legPosition);
        }
    }

    public double PNL { get; set; }
    public double Slippage { get; set; }
    public string Name { get; set; }
    public double TotalBuy { get; set; }
    public double TotalSell { get; set; }
    public List<PositionData> Positions { get; set; } = new();
    public string ErrorMessage { get; set; }
}
