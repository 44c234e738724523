/*
 * Pairs a price with a volume; the parameterless constructor leaves both at zero.
 */
namespace Lanrafen.Model.Core;

public class Amount
{
    public Amount(double price, double volume)
    {
        Price = price;
        Volume = volume;
    }

    public Amount()
    {
    }

    public double Price { get; set; }
    public double Volume { get; set; }
}
