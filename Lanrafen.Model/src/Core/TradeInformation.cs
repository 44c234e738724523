/*
 * Tracks one order from opening to fill, with prices, volumes, slippage, fill-speed flags and the
 * price range seen. CreateTrade turns this into a TradeOrderData record for the fill.
 */
using Lanrafen.Model.App;

namespace Lanrafen.Model.Core
{
    public class TradeInformation
    {
        public DateTime OpenTime { get; set; }

        public string Symbol { get; set; }

        public string Identifier { get; set; }

        public string Reference { get; set; }

        public string StrategyName { get; set; }

        public string StrategyReference { get; set; }

        public string SourceName { get; set; }

        public Side Side { get; set; }

        public DateTime LastModified { get; set; }

        public DateTime TradeTime { get; set; }

        public string Liquidity { get; set; }

        public double OpenPrice { get; set; }

        public double LastModifiedPrice { get; set; }

        public double TradePrice { get; set; }

        public double TradeVolume { get; set; }

        public double OpenVolume { get; set; }

        public double Slippage { get; set; }

        public bool OneMinFill { get; set; }

        public bool TenMinFill { get; set; }

        public double HighestPrice { get; set; }

        public double LowestPrice { get; set; }

        /// <summary>
        /// TradeTime becomes CreatedOn, and TradePrice and TradeVolume become Price and Volume.
        /// OpenTime, LastModified, LastModifiedPrice, OpenVolume, Slippage, the fill flags and
        /// HighestPrice and LowestPrice are not copied to the new record.
        /// </summary>
        public TradeOrderData CreateTrade()
        {
            return new TradeOrderData()
            {
                Symbol = Symbol,
                Identifier = Identifier,
                Reference = Reference,
                StrategyName = StrategyName,
                StrategyReference = StrategyReference,
                SourceName = SourceName,
                Side = Side,
                CreatedOn = TradeTime,
                Liquidity = Liquidity,
                Price = TradePrice,
                Volume = TradeVolume,
                OpenPrice = OpenPrice
            };
        }
    }
}
