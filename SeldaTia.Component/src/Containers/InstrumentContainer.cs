/*
 * Holds one instrument's latest quote, depth, tick sizes and daily market statistics as a settable
 * data bag that is serialized with System.Text.Json. TradePositionContainer reads its symbol
 * fields and its bid and ask to value positions.
 */
using System;
using System.Text.Json.Serialization;

namespace SeldaTia.Component.Containers
{
    public class InstrumentContainer
    {
        public DateTime LastPriceUpdate { get; set; }

        public string Symbol { get; set; }

        public string BaseSymbol { get; set; }

        public string SymbolToolTip { get; set; }

        public string Identifier { get; set; }

        public string Market { get; set; }

        public string SourceName { get; set; }

        public string FlagImage { get; set; }
        /// <summary>
        /// TradePositionContainer.UpdatePnl values positions at the midpoint of AskPrice and
        /// BidPrice, so a bid of 10 and an ask of 12 give 11.
        /// </summary>
        public double BidPrice { get; set; }

        public double AskPrice { get; set; }

        public double LastPrice { get; set; }

        public double LastVolume { get; set; }

        public double BidVolume { get; set; }

        public double AskVolume { get; set; }

        public double DailyChange { get; set; }

        public double VolumeTick { get; set; }
        public double PriceTick { get; set; }

        public int PriceTickLength { get; set; }
        public int VolumeTickLength { get; set; }

        public string Multiplier { get; private set; }

        /// <summary>
        /// Daily volume and turnover are strings, unlike the numeric quote fields, so they hold
        /// whatever text form is assigned to them.
        /// </summary>
        public string DailyVolume { get; set; }

        public string DailyTurnOver { get; set; }

        public double OpenInterest { get; set; }

        public double FundingRate { get; set; }
        public double Vwap { get; set; }

        public double ForexRate { get; set; }

        public double MarkPrice { get; set; }

        public double IndexPrice { get; set; }

        public double PriceDelta { get; set; }
        public double OIDelta { get; set; }
        public double SidePressure { get; set; }

        public double TotalBeta { get; set; }

        public double High { get; set; }

        public double Low { get; set; }

        public double Close { get; set; }
        public bool HasNews { get; set; }

        public double SpeedBps { get; set; }

        /// <summary>
        /// The style object is written under the JSON key "w2ui" instead of its property name.
        /// </summary>
        [JsonPropertyName("w2ui")]
        public object InstrumentStyle { get; set; }
    }
}
