using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    /// <summary>
    /// This has no string converter, so JSON writes SigmaBasis as a number.
    /// </summary>
    public enum SigmaBasis
    {
        PerSecond,
        PerMinute,
        PerHour,
        PerDay,
        Annualized,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum GammaState
    {
        Low,
        Medium,
        High
    }
}
