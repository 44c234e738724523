/*
 * Represents one chart point: a symbol's value at the time held in Id, with a Unix-seconds view
 * for plotting.
 */
using System.Text.Json.Serialization;

namespace Lanrafen.Model.App;

public class ChartContent 
{
    public DateTime Id { get; set; } = DateTime.UtcNow;
    [JsonIgnore] public ChartMarker Marker { get; set; }
    
    public ChartContent()
    {
        
    }

    /// <summary>
    /// Value is rounded to 7 decimals; a null val leaves it at 0 and leaves Id at the current UTC
    /// time.
    /// </summary>
    public ChartContent(string symbol, double? val)
    {
        Symbol = symbol;
        if (val.HasValue)
        {
            Value = Math.Round(val.Value, 7);
        }
    }

    public ChartContent(string symbol, double val, DateTime createdOn)
    {
        Symbol = symbol;
        Value = Math.Round(val, 7);
        Id = createdOn;
    }

    /// <summary>
    /// Seconds, not the milliseconds that Bucket.Time uses.
    /// </summary>
    public long Time => new DateTimeOffset(Id).ToUnixTimeSeconds();
    public string Symbol { get; set; }
    public double Value { get; set; }
    public double ZScore { get; set; }
    public DateTime BuiltTime { get; set; }
}
