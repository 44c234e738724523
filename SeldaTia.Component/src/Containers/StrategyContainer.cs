/*
 * Extends StrategyData with a strategy's quotes, fills, alert flags, states and tooltip text for
 * grid display. It resolves bid and ask prices, which fall back to the strategy's own buy and sell
 * prices, and builds the per-row style object that the grid reads under the "w2ui" key. Static
 * helpers map strategy states and active flags to colours and CSS classes.
 */
using System.Collections.Generic;
using System;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Linq;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanrafen.Model.Core;
using Lanrafen.Model;
using SeldaTia.Component.Helpers;
using Lanrafen.Analytics;

namespace SeldaTia.Component.Containers
{
    public class StrategyContainer : StrategyData
    {
        public double PriceDiff { get; set; }

        public double AuctionPriceDifference { get; set; }
        public string Ask { get; set; }

        public string Bid { get; set; }

        public double AskVolume { get; set; }

        public double BidVolume { get; set; }

        public double BuyTradeFill { get; set; }
        public double SellTradeFill { get; set; }

        public bool BuyCrossAlert { get; set; }

        public bool SellCrossAlert { get; set; }

        public StrategyState BuyState { get; set; }

        public StrategyState SellState { get; set; }
        public double ZScore { get; set; }
        public double VolumeZScore { get; set; }

        public int CurrentLevel { get; set; }
        public double MaxTrade { get; set; }
        public double Ratio { get; set; }
        public double Filter { get; set; }

        public double Discount { get; set; }


        public string Comment { get; set; }

        public string ToolTipData { get; set; } = string.Empty;

        public bool HasBuySell {  get; set; }

        public double PriceTickSize { get; set; }

        /// <summary>
        /// Defaults to two decimal places when no tick length is assigned.
        /// </summary>
        public int PriceTickLength { get; set; } = 2;

        public string CrossOrderTooltip { get; set; }
        public string CrossOrderState { get; set; } = string.Empty;

        public double StepVolume { get; set; }

        public double BuyVolume { get; set; }

        public double SellVolume { get; set; }

        public double BuyPrice { get; set; }
        public double SellPrice { get; set; }

        public double AuctionPrice { get; set; }
        public double Vwap { get; set; }
        public double NavDis { get; set; }

        public double Progress { get; set; }
        public string Symbols { get; set; }

        public string SourceName {  get; set; }

        public int VolumeTickLength { get; set; }


        /// <summary>
        /// Bid is parsed as invariant-culture text with any number style. If parsing fails or the
        /// value is zero or negative, BuyPrice is used instead. For example, "101.5" gives 101.5,
        /// while "" or "0" gives BuyPrice.
        /// </summary>
        public double ResolvedBidPrice
        {
            get
            {
                if (!double.TryParse(Bid, System.Globalization.
                    NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var bidPrice) || bidPrice <= 0)
                    bidPrice = BuyPrice;
                return bidPrice;
            }
        }

        /// <summary>
        /// Same rule as ResolvedBidPrice but on Ask, falling back to SellPrice. For example, "-1"
        /// gives SellPrice.
        /// </summary>
        public double ResolvedAskPrice
        {
            get
            {
                if (!double.TryParse(Ask,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var askPrice) || askPrice <= 0)
                        askPrice = SellPrice;
                return askPrice;
            }
        }

        /// <summary>
        /// Serialized under the JSON key "w2ui" so the grid can find the row's style object.
        /// </summary>
        [JsonPropertyName("w2ui")]
        public object DataStyle { get; set; }


        /// <summary>
        /// Builds a fresh anonymous object on each call, and its property names become the style
        /// keys. Alert columns use the background colour for -1 when an alert is set and for 0 when
        /// it is not. editableStyle marks the four columns the grid lets users edit.
        /// </summary>
        public object GetStyle()
        {
            return new
            {
                style = ColorService.Instance.GetPNLColor(PriceDiff),
                runCol = "color:" + GetRunningtColor(),
                buyCol = "color:" + GetColor(BuyState),
                sellCol = "color:" + GetColor(SellState),
                buyAlertCol = BuyCrossAlert ? ColorService.Instance.GetBackgroundColor(-1) : ColorService.Instance.GetBackgroundColor(0),
                sellAlertCol = SellCrossAlert ? ColorService.Instance.GetBackgroundColor(-1) : ColorService.Instance.GetBackgroundColor(0),
                auctionDiffCol =  ColorService.Instance.GetBackgroundColor(AuctionPriceDifference),
                editableStyle = new
                {
                    PriceDiff = "w2ui-grid-editable",
                    AuctionPrice = "w2ui-grid-editable",
                    BuyPrice = "w2ui-grid-editable",
                    SellPrice = "w2ui-grid-editable"
                }
            };
        }

        /// <summary>
        /// Each line of ToolTipData is split on " : " into label and value parts. For example,
        /// "Ratio : 1.5" gives ["Ratio", "1.5"].
        /// </summary>
        public IEnumerable<string[]> GenerateTooltip()
        {
            var splits = ToolTipData.Split('\n');
            foreach (var line in splits)
            {
                if (string.IsNullOrWhiteSpace(line))
                    yield return null;
                var pars = line.Split(" : ");
                if (pars.Length == 0)
                    yield return [line];
                else
                    yield return pars.ToArray();
            }
        }

        /// <summary>
        /// Streaming and Square share the same green, and PendingStart and PendingSquare share
        /// amber. Any state not listed falls to white.
        /// </summary>
        public static string GetColor(StrategyState state)
        {
            return state switch
            {
                StrategyState.Idle => Colors.Gray.Lighten1,
                StrategyState.Streaming => "#3dde38",
                StrategyState.PendingStart => Colors.Amber.Darken1,
                StrategyState.PendingSquare => Colors.Amber.Darken1,
                StrategyState.Square => "#3dde38",
                _ => Colors.Shades.White,
            };
        }

        /// <summary>
        /// A null order gives a dark colour. ON_MARKET and INS_PEND get their own colours, and
        /// every other order state, including null, is shown in red.
        /// </summary>
        protected string GetColor(OrderData orderData)
        {
            if (orderData == null)
                return "#27272f";

            if (orderData.OrderState == "ON_MARKET")
                return "#97fcd8";
            else if (orderData.OrderState == "INS_PEND")
                return "#FFFF00";
            else
                return "#ff615c";
        }


        /// <summary>
        /// Active rows add a light, semi-transparent background on top of the shared "py-0" class.
        /// </summary>
        public static string GetStatusStyle(bool isActive)
        {
            if (!isActive)
                return "py-0";
            else
                return "py-0 bg-light bg-opacity-10";
        }
    }
}
