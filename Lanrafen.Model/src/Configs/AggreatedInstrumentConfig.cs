/*
 * Holds the settings for one aggregated instrument; annotation validation rejects a null for any
 * of its four members and an empty string for the three string members.
 */
using System.ComponentModel.DataAnnotations;

namespace Lanrafen.Model.Configs;

public class AggreatedInstrumentConfig

{
    [Required(AllowEmptyStrings = false)]
    public string Identifier { get; set; } = null!;

    [Required(AllowEmptyStrings = false)]
    public string Symbol { get; set; } = null!;

    [Required(AllowEmptyStrings = false)]
    public string SourceName { get; set; } = null!;

    [Required(AllowEmptyStrings = false)]
    public string[] Containers { get; set; } = null!;
}
