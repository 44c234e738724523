/*
 * Models one trade fill tied to an order, with its prices, volume, side, fees and liquidity. It
 * also derives display values: CreatedTime, Slippage, Flag and a w2ui style that colors Price by
 * Side.
 */
using Lanrafen.Model.App;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    public class TradeOrderData:BaseModel
    {
        public int Id { get; set; }
        
        public string AccountNo { get; set; }
        public string OrderId { get; set; }
        public string TradeId { get; set; }
        public double OpenPrice { get; set; }
        public double Price { get; set; }
        public double Volume { get; set; }
        public Side Side { get; set; }
        public string Symbol { get; set; }
        public string Identifier { get; set; }
        public string Reference{ get; set; }
        public string OrderType { get; set; }
        public string Market { get; set; }
        public string StrategyName { get; set; }
        public string SourceName { get; set; }
        public double TotalVolume { get; set; }
        public double TotalFee { get; set; }
        public string Liquidity { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// Strategy Reference
        /// </summary>
        public string StrategyReference { get; set; }
        public string CreatedTime { get => CreatedOn.ToString("HH:mm:ss"); }
        /// <summary>
        /// Zero while ExcludeSlippage keeps its default of true. Otherwise it is (OpenPrice -
        /// Price) times Volume, negated for sells and rounded to two places: OpenPrice 100, Price
        /// 101 and Volume 2 give -2 on a buy and 2 on a sell.
        /// </summary>
        public double Slippage { get => !this.ExcludeSlippage ? Math.Round((OpenPrice - Price) * Volume * (Side == Side.Buy ? 1 : -1), 2) : 0; }
        [JsonPropertyName("w2ui")]
        public object TradeStyle => GetStyle();
        public bool ExcludeSlippage { get; set; } = true;

        /// <summary>
        /// A null SourceName becomes empty before every "Test" is removed and the rest trimmed.
        /// </summary>
        [NotMapped]
        public string Flag { get { return (this.SourceName ?? String.Empty).Replace("Test", String.Empty).Trim(); } }

       
        public TradeOrderData()
        {
        }

        /// <summary>
        /// Only the Price column is styled here.
        /// </summary>
        private object GetStyle()
        {
            string priceColor = this.Side == Side.Buy ? "#3dde38" : "#ff615c";

            return new
            {
                style = new
                {
                    Price = $"color:{priceColor}"
                }
            };

        }
    }
}
