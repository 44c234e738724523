/*
 * Strategy lifecycle states, serialized by name; default(StrategyState) is Idle, the first member.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum StrategyState
    {
        Idle,
        Running,
        Target,
        Hedge,
        Complete,
        Cancelled,
        Streaming,
        PendingStart,
        PendingSquare,
        Square
    }
}
