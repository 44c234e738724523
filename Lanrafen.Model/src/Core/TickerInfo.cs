/*
 * Holds a ticker row for an identifier and exchange. Its nullable market figures stay null when
 * unknown, and a w2ui style colors Price24pc by its sign.
 */
using System;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    public class TickerInfo
    {
        public TickerInfo() { }

        public string Identifier { get; set; }
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public string Contract { get; set; }
        /// <summary>
        /// Stamped with the UTC time of construction unless it is set.
        /// </summary>
        public DateTime DateTime { get; set; } = DateTime.UtcNow;
        public double? LastPrice { get; set; }
        public double? Price24pc { get; set; }
        public double? BaseVolume { get; set; }
        public double? QuoteVolume { get; set; }
        public double? FundingRate { get; set; }

        public string OpenInterestData { get; set; }
        public double? OpenInterest { get; set; }
        public double AvgPrice { get; set; }

        [JsonPropertyName("w2ui")]
        public object TickerStyle => GetStyle();

        /// <summary>
        /// Zero gives white, a positive value one color and a negative value another; NaN fails
        /// both tests and takes the last color.
        /// </summary>
        public static string GetPNLColor(double data) 
        {
            if (data == 0) return $"color:white";
            if (data >0) return $"color:#00E676";
            return $"color:#EF5350";
        }

        /// <summary>
        /// Virtual, so derived tickers can style more columns; a null Price24pc is styled as 0.
        /// </summary>
        public virtual object GetStyle()
        {
           
            return new
            {
                style = new
                {
                    Price24pc = $"{GetPNLColor(this.Price24pc??0)}"
                }
            };


        }
    }
}
