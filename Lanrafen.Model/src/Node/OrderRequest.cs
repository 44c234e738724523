/*
 * Order details from a client that can be turned into an OrderData record.
 */
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Node;

public class OrderRequest
{
    public string AccountNo { get; set; }
    public string Identifier { get; set; }
    public string Symbol { get; set; }
    public Side Side { get; set; }
    public double Price { get; set; }
    public double Volume { get; set; }
    public OrderType OrderType { get; set; }
    public int Segmentation { get; set; }
    public int SegmentationDelay { get; set; }
    public string SourceName { get; set; }
    public string StrategyName { get; set; }
    public double PftPrice { get; set; }
    public double LossPrice { get; set; }

    /// <summary>
    /// Copies the core order fields and turns the OrderType enum into its string name.
    /// Segmentation, SegmentationDelay, PftPrice and LossPrice are not carried over.
    /// </summary>
    public OrderData GetOrderData()
    {
        return new OrderData()
        {
            AccountNo = AccountNo,
            Identifier = Identifier,
            Symbol = Symbol,
            Side = Side,
            Price = Price,
            Volume = Volume,
            OrderType = OrderType.ToString(),
            SourceName = SourceName,
            StrategyName = StrategyName
        };
    }
}
