/*
 * Accumulates one instrument's trades into buy and sell volume, value and average price, then
 * values the position against the instrument's bid/ask midpoint. Each Update adds one trade and
 * calls UpdatePnl. The constructor replays a trade list in order, and the parameterless
 * constructor marks a summary row instead. The grid style is recomputed on every read of Style.
 */
using System.Collections.Generic;
using System;
using System.Text.Json.Serialization;
using System.Text.Json;
using SeldaTia.Component.Helpers;
using Microsoft.AspNetCore.Components;
using System.Linq;
using Lanrafen.Model.Core;
using System.ComponentModel.DataAnnotations.Schema;

namespace SeldaTia.Component.Containers
{
    public class TradePositionContainer
    {
        /// <summary>
        /// Set to true only by the parameterless constructor, and emitted in the style object so a
        /// summary row can be told apart.
        /// </summary>
        private readonly bool _summary;
        public string Identifier { get; set; }

        public string Symbol {  get; set; }

        public string SourceName { get;  set; }

        public DateTime DateTime { get; set; }
        public double NetVolume {  get; set; }
        public double AvgBuy {  get; set; }
        public double AvgSell { get; set; }
        public double BuyVol { get; set; }
        public double SellVol { get; set; }
        public double NetValue { get; set; }
        public double BuyValue { get; set; }
        public double SellValue { get; set; }
        public double MktValue { get; set; }
        public double RealizedPnl { get; set; }
        public double UnRealizedPnl { get; set; }

        [NotMapped]
        public string Flag
        {
            get
            {
                // Every occurrence of "Test" is removed from SourceName before trimming. For
                // example, "Test Main" gives "Main".
                if (!string.IsNullOrEmpty(SourceName))
                    return SourceName.Replace("Test", string.Empty).Trim();
                return "";
            }
        }

        [JsonPropertyName("w2ui")]
        public object Style => GetStyle();

        private object GetStyle()
        {
            return new
            {
                _summary,
                style = new
                {
                    column1 = ColorService.Instance.GetPNLColor(RealizedPnl),
                    column2 = ColorService.Instance.GetPNLColor(UnRealizedPnl),
                    NetVolume = ColorService.Instance.GetPNLColor(NetVolume),
                }
            };
        }

        public TradePositionContainer()
        {
            _summary = true;

        }
        /// <summary>
        /// Copies identity fields from the instrument and then applies each trade through Update,
        /// so the totals and PnL reflect the whole list.
        /// </summary>
        public TradePositionContainer(InstrumentContainer config, IEnumerable<TradeOrderData> trades)
        {
            Symbol = config.Symbol;
            Identifier = config.Identifier;
            SourceName = config.SourceName;
            foreach (var trade in trades)
            {
                Update(trade, config);
            }
        }

        /// <summary>
        /// A non-normal average (0, NaN or infinity) is replaced by the midpoint, so a side with no
        /// trades yet adds no profit. Realized PnL is the matched volume times the spread of the
        /// averages. For example, a buy of 10 at 100, a sell of 4 at 105 and a midpoint of 103 give
        /// realized 4×5=20 and unrealized 6×(103−100)=18. A short position uses AvgSell instead.
        /// </summary>
        public virtual void UpdatePnl(InstrumentContainer container)
        {
            var mid = (container.AskPrice + container.BidPrice) / 2;
            if (!double.IsNormal(AvgBuy))
                AvgBuy = mid;
            if (!double.IsNormal(AvgSell))
                AvgSell = mid;

            RealizedPnl = Math.Min(BuyVol, SellVol) * (AvgSell - AvgBuy);

            if (NetVolume > 0)
                UnRealizedPnl = NetVolume * (mid - AvgBuy);
            else
                UnRealizedPnl = NetVolume * (mid - AvgSell);
        }

        /// <summary>
        /// Any side other than Buy is counted as a sell. Averages are volume-weighted running
        /// totals. MktValue uses the latest trade's price, not the midpoint.
        /// </summary>
        public virtual void Update(TradeOrderData trade, InstrumentContainer container)
        {
            if (trade.Side == Side.Buy)
            {
                BuyValue += trade.Price * trade.Volume;
                BuyVol += trade.Volume;
                if (BuyVol != 0)
                    AvgBuy = BuyValue / BuyVol;
            }
            else
            {
                SellValue += trade.Price * trade.Volume;
                SellVol += trade.Volume;
                if (SellVol != 0)
                    AvgSell = SellValue / SellVol;
            }

            NetVolume = BuyVol - SellVol;
            NetValue = SellValue - BuyValue;
            MktValue = NetVolume * trade.Price;

            UpdatePnl(container);
        }
    }
}
