/*
 * Holds a strategy's full settings and running figures: legs, parameters, fills, position, profit,
 * and PNL and save states per key. Clone builds a new strategy from these settings by a JSON round
 * trip, then clears the identity and all running figures.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Configs;

public class StrategyConfig : StrategyInfo
{
    [JsonIgnore] public string Description { get; set; }

    public OrderType OrderType { get; set; }
    public Side Side { get; set; }
    public List<LegConfig> Legs { get; set; } = [];
    public double BuySessionFill { get; set; }
    public double SellSessionFill { get; set; }
    public double Profit { get; set; }
    public double CumulativeProfit { get; set; }
    public double Position { get; set; }
    [JsonIgnore] public double BuyTradeFill { get; set; }
    [JsonIgnore] public double SellTradeFill { get; set; }
    public DateTime LastSaved { get; set; } = DateTime.UtcNow;
    public double LastRatio { get; set; }
    public double MaxTrade { get; set; }
    public int Period { get; set; } = 30;
    public int BucketSize { get; set; } = 60;
    public string GroupName { get; set; }
    public double PriceTickSize { get; set; } = 0.1;
    public Dictionary<string, PNL> PNLs { get; set; } = new();
    public List<StrategyParameter> Parameters { get; set; } = [];
    [JsonIgnore] public Dictionary<string, StrategySaveState> States { get; set; } = new Dictionary<string, StrategySaveState>();

    public StrategyConfig()
    {
        
    }

    public StrategyConfig Clone()
    {
        // Named literals let NaN or infinity in double properties serialize instead of throwing.
        var opt = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
        // Properties marked JsonIgnore, such as Description, BuyTradeFill, SellTradeFill and
        // States, are not carried into the copy; Legs and Parameters come back as new lists.
        var json = JsonSerializer.Serialize(this, opt);
        var cloned = JsonSerializer.Deserialize<StrategyConfig>(json, opt);
        // Clearing Id keeps the copy from sharing the source's identity, and the fills, position,
        // ratio and PNL/state maps are reset so none of the source's trading carries over.
        cloned.Id = string.Empty;
        cloned.MaxTrade = cloned.LastRatio = cloned.Position = cloned.BuyTradeFill = cloned.SellTradeFill 
            = cloned.BuySessionFill = cloned.SellSessionFill = 0.0;
        cloned.PNLs = new Dictionary<string, PNL>();
        cloned.States = new Dictionary<string, StrategySaveState>();
        return cloned;
    }
}
