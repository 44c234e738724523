/*
 * A single trade print with identifier, symbol, price, volume, source and side. Its timestamp is
 * the CreatedOn inherited from BaseModel.
 */
using Lanrafen.Model.App;

namespace Lanrafen.Model.Core
{
    public class TradeData : BaseModel
    {
        public string Identifier { get; set; } = string.Empty;

        public string Symbol { get; set; }

        public double Price { get; set; }

        public double Volume { get; set; }

        public string SourceName { get; set; }

        public Side Side { get; set; }

        public TradeData() { }

        /// <summary>
        /// Lets a caller stamp the trade with its own time instead of the BaseModel default.
        /// </summary>
        public TradeData(DateTime dateTime)
        {
            CreatedOn = dateTime;
        }

        /// <summary>
        /// Copies the listed fields and the inherited AuctionData; Side and CreatedOn are not
        /// assigned, so the copy has their default values.
        /// </summary>
        public TradeData Clone()
        {
            return new TradeData()
            {
                Identifier = Identifier,
                Symbol = Symbol,
                Price = Price,
                Volume = Volume,
                SourceName = SourceName,
                AuctionData = AuctionData
            };
        }
    }
}
