/*
 * Requests a position on an identifier at a price and volume, with PlaceUnderStrategy and
 * IsBookKeeping flags.
 */
namespace Lanrafen.Model.Core
{
    public class PositionRequest
    {
        public string Identifier { get; set; }
        public string StrategyId { get; set; }
        public double Price { get; set; }
        public double Volume { get; set; } 
        public bool PlaceUnderStrategy { get; set; }
        public bool IsBookKeeping { get; set; }
    }
}
