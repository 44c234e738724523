/*
 * Instrument kinds, serialized to JSON as member names rather than numbers.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum InstrumentType
    {
        Spot,
        Perp,
        Option,
        DigitalBinary
    }
}
