/*
 * Price rounding modes numbered from 1, so default(PriceRounding), which is 0, names no member.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum PriceRounding
    {
        PassiveRounding = 1,
        AgressivePrice = 2,
        AgressiveRounding = 3,
        EvenRounding = 4
    }
}
