/*
 * Holds one price bar, meaning open, high, low, close and volume for a time slot, tagged by
 * Identifier and Symbol and with a copy method.
 */
namespace Lanrafen.Model.App;

public class Bucket
{
    public DateTime DateTime { get; set; } = DateTime.UtcNow.Date;
    public Bucket(DateTime lastTime, double open, double close, double high, double low, double vol, string identifier)
    {
        DateTime = lastTime;
        Open = open;
        Close = close;
        High = high;
        Low = low;
        Volume = vol;
        Identifier = identifier;
    }

    public Bucket()
    {
        
    }

    /// <summary>
    /// Unix milliseconds of DateTime. A UTC value maps directly, e.g. 1970-01-01 00:00:01 UTC gives
    /// 1000, while Local or Unspecified kinds are read as local time.
    /// </summary>
    public long Time => new DateTimeOffset(DateTime).ToUnixTimeMilliseconds();
    public int Duration { get; set; }
    public double Open { get; set; }
    public double Close { get; set; }
    public double Low { get; set; }
    public double High { get; set; }
    public double Volume { get; set; }
    public double? Price { get; set; }
    public string Identifier { get; set; }
    public string Symbol { get; set; }
    public double Weight { get; set; }

    /// <summary>
    /// Copies into a new instance; Duration and Weight are not copied and stay at their defaults.
    /// </summary>
    public Bucket Clone()
    {
        return new Bucket()
        {
            DateTime = this.DateTime,
            High = this.High,
            Low = this.Low,
            Volume = this.Volume,
            Identifier = this.Identifier,
            Price = this.Price,
            Symbol = this.Symbol,
            Open = this.Open,
            Close = this.Close
        };
    }
}
