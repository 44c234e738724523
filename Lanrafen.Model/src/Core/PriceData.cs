/*
 * Holds one market snapshot for an identifier: bid and ask with their volumes, last trade, close,
 * change, VWAP, mark, index and funding values. NotMapped members are left out of the database
 * mapping.
 */
using Lanrafen.Model.App;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    public class PriceData:BaseModel
    {
        public PriceData() { }
        /// <summary>
        /// Lets a caller set CreatedOn, for example to a snapshot's own time; Clone does not keep
        /// it but restamps with the current UTC time.
        /// </summary>
        public PriceData(DateTime dateTime)
        {
            CreatedOn = dateTime;
        }
        public string Identifier { get; set; }
        public string Symbol { get; set; }
       
        public double Bid { get; set; }                   
        public double BidVolume { get; set; }             
        public double Ask { get; set; }                    
        public double AskVolume { get; set; }             
        public double Last { get; set; }                  
        public double LastVolume { get; set; }            
        public double Close { get; set; }                 
        public double PriceChange { get; set; }
        [NotMapped]
        public string SourceName { get; set; } 
        [NotMapped]
        public double AvgPrice { get => (Ask+Bid)/2; }
        [NotMapped]
        public double OpenInterest { get; set; }

        [NotMapped]
        public double FundingRate { get; set; }

        public double Vwap { get; set; }

        public double MarkPrice { get; set; }
        public double IndexPrice { get; set; }
        public DateTime FundingRateTimeStamp { get; set; }

        public PriceData Clone()
        {
            var data= this.MemberwiseClone() as PriceData;
            data.CreatedOn= DateTime.UtcNow;
            return data;    
        }
    }
}
