/*
 * One price level of an orderbook, with its volume and share, and possibly an order at that price,
 * passed to place-order and drag handlers.
 */
using Lanrafen.Model.Core;

namespace SeldaTia.Component.Pages.DockApp.Orderbooks;

public class OrderbookSide
{
    /// <summary>
    /// Sometimes data included order references 
    /// </summary>
    public OrderData CurrentOrder { get; set; }

    public double Price { get; set; }
    public double Volume { get; set; }
    public double PercentData { get; set; }
    public Side Side { get; set; } = Side.Sell;

}
