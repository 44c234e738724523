/*
 * Time bases for sigma, and gamma states serialized to JSON by name. Default SigmaBasis is
 * Seconds.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    public enum SigmaBasis
    {
        Seconds,
        Minutes,
        Hours,
        Days,
        Years365,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum GammaState
    {
        Normal,
        Pin,
        Spike
    }
}
