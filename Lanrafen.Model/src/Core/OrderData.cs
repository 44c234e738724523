/*
 * Models one order with its prices, volumes, side and state strings, plus values derived from them
 * on read. HasOrder and IsPending test the state strings. GetStateColor and GetStyle turn state
 * and Side into CSS color strings, which OrderStyle serializes under the name w2ui. Update merges
 * a fresher copy of the same order into this one, CheckUpdate tells whether a copy differs, and
 * Clone makes a restamped shallow copy.
 */
using Lanrafen.Model.App;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    public class OrderData:BaseModel
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public string OrderId { get; set; }
        public double Price { get; set; }
        public double OpenPrice { get; set; }
        public double TradePrice { get; set; }
        /// <summary>
        /// Falls back to the order price while TradePrice is still exactly 0.
        /// </summary>
        public double LastKnownPrice => TradePrice != 0.0d ? TradePrice : Price;
        public double Volume { get; set; }
        public double TradedVolume { get; set; }
        public double TotalTraded { get; set; }
        public Side Side { get; set; }
        public string PriceCondition { get; set; }
        public string OrderState { get; set; }
        public string OrderType { get; set; }
        public string Symbol { get; set; }
        public string Identifier{ get; set; }
        public string Reference{ get; set; }
        public string Currency { get; set; }
        public string AccountNo { get; set; }
        public double OpenVolume { get; set; }
        public string Market { get; set; }

        /// <summary>
        /// Indicator To Represent Created By which strategy
        /// </summary>
        public string StrategyName { get; set; }
        public string SourceName { get; set; }
        public bool IsBestBid { get; set; }
        public bool IsBestAsk { get; set; }

        /// <summary>
        /// Strategy Reference
        /// </summary>
        public string StrategyReference { get; set; }
        /// <summary>
        /// Read-only 24-hour time of CreatedOn, such as 14:05:09; the date is dropped.
        /// </summary>
        public string CreatedTime { get=>CreatedOn.ToString("HH:mm:ss"); }
        [NotMapped]
        public int RetryCount { get; set; }
        public bool ExcludeSlippage { get; set; } = true;

        [NotMapped]
        public double Diff { get; set; }
        [NotMapped]
        public double Progress { get { return GetOrderProgress(); } }

        /// <summary>
        /// Removes every "Test" substring from SourceName and then trims, so "Test Feed" becomes
        /// "Feed"; a null or blank source gives an empty string.
        /// </summary>
        [NotMapped]
        public string Flag { get { return !string.IsNullOrWhiteSpace(SourceName)? SourceName.Replace("Test", String.Empty).Trim():""; } }
        /// <summary>
        /// Traded share of OpenVolume in percent, rounded to two places: 3 traded of 8 gives 37.5.
        /// A zero OpenVolume returns 0 rather than dividing by it.
        /// </summary>
        private double GetOrderProgress()
        {
            if (OpenVolume == 0)
            {
                return 0;
            }
            return Math.Round(Math.Abs((TradedVolume * 100) / OpenVolume),2);
        }

        public bool HasOrder { get { return GetOrderState(); } }

        /// <summary>
        /// True for the three pending states, and also for a partial fill (traded volume above 0
        /// but not equal to OpenVolume) unless the state is DELETED.
        /// </summary>
        public bool IsPending { get { return (OrderState == "INS_PEND" || OrderState == "MOD_PEND" || OrderState == "DEL_PEND" || (TradedVolume > 0 && TradedVolume != OpenVolume && OrderState != "DELETED")); } }

        [JsonPropertyName("w2ui")]
        public object OrderStyle => GetStyle();
        public OrderData() { }

        /// <summary>
        /// Any state other than ON_MARKET and the three pending ones keeps the first color.
        /// </summary>
        public string GetStateColor()
        {
            string color = "#ff615c";
            if (this.OrderState == "ON_MARKET") color = "#3dde38";
            if (this.OrderState == "INS_PEND" || this.OrderState == "MOD_PEND" || this.OrderState == "DEL_PEND") color = "orange";
            return $"color:{color};opacity:0.9";
        }

        /// <summary>
        /// Price color follows Side, Identifier turns pink when the order is best bid or best ask,
        /// and OrderState reuses GetStateColor.
        /// </summary>
        private object GetStyle()
        {
            string priceColor = this.Side == Side.Buy ? "#3dde38" : "#ff615c";
            string priceBestColor = (IsBestAsk || IsBestBid) ? "pink" : "white";
            return new
            {
                style = new
                {
                    Price = $"color:{priceColor}",
                    OrderState = GetStateColor(),
                    Identifier = $"color:{priceBestColor}"
                }
            };
            

        }

        /// <summary>
        /// ON_MARKET or a pending state counts as a live order; unlike IsPending, a partial fill
        /// alone does not.
        /// </summary>
        private bool GetOrderState()
        {
            if (OrderState == "ON_MARKET"||OrderState == "INS_PEND"||OrderState == "MOD_PEND"||OrderState == "DEL_PEND")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// OrderId is kept when the incoming one is blank, and TradedVolume never decreases. The
        /// other copied fields are overwritten even with null, while OpenVolume, Side and the other
        /// prices are left alone.
        /// </summary>
        public void Update(OrderData orderData)
        {
            if (!string.IsNullOrWhiteSpace(orderData.OrderId))
            {
                OrderId = orderData.OrderId;
            }
            OrderState = orderData.OrderState;
            Price = orderData.Price;
            Volume = orderData.Volume;
            TradedVolume = Math.Max(TradedVolume, orderData.TradedVolume);
            AccountNo = orderData.AccountNo;
            Market = orderData.Market;
            Reference = orderData.Reference;
        }

        /// <summary>
        /// MemberwiseClone shares reference-typed members with the original; only CreatedOn is
        /// reset to now.
        /// </summary>
        public OrderData Clone()
        {
            var order= this.MemberwiseClone() as OrderData;
            order.CreatedOn= DateTime.UtcNow;
            return order;
        }

        /// <summary>
        /// True means traded volume, state and price all match, with prices compared as exact
        /// doubles.
        /// </summary>
        public bool CheckUpdate(OrderData orderData)
        {
            return (orderData.TradedVolume == this.TradedVolume && orderData.OrderState == this.OrderState && orderData.Price == this.Price);
        }
    }
}
