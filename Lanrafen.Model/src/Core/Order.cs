using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

namespace Lanrafen.Model.Core
{
    /// <summary>
    /// JSON carries names as written, mixed case included.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OrderType
    {
        Limit,
        Market,
        FAK,
        FOK,
        POST_ONLY,
        STOP_LIMIT,
        STOP_TRAILING,
        ONAPP,
    }
    /// <summary>
    /// Buy is first, so default(Side) is Buy. Both marks a strategy that runs on both sides.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum Side
    {
        Buy,
        Sell,
        Undefined,
        Both
    }

}
