/*
 * Describes one connection source: its name, credentials, container and the class that implements
 * it, plus account, rate-limit and hedge preferences. Clone gives an independent copy.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrafen.Model.Configs;

public class SourceConfig
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public string Id { get; set; }
    /// <summary>
    /// Required with AllowEmptyStrings set to false makes data-annotation validation reject null,
    /// empty and whitespace values for these four properties.
    /// </summary>
    [Required(AllowEmptyStrings = false)] public string SourceName { get; set; }
    [Required(AllowEmptyStrings = false)] public string Username { get; set; }
    [Required(AllowEmptyStrings = false)] public string Password { get; set; }
    [Required(AllowEmptyStrings = false)] public string ContainerName { get; set; }

    public bool IsActive { get; set; } = true;
    public string DefaultAccount { get; set; }
    public string Nodes { get; set; }
    public string FullClassName { get; set; }
    public int OrderRateLimit { get; set; }
    public bool EmptyAccount { get; set; }
    public bool AllowTestAccount { get; set; }
    public bool TestAccount { get; set; }
    public bool IsAppOnly { get; set; }
    public string PreferredHedgeSource { get; set; } = "Lighter";
    public bool PreferPerpHedge { get; set; } = true;

    public SourceConfig()
    {
        
    }

    /// <summary>
    /// Leaves the credentials and ContainerName null, so validation fails until they are set.
    /// </summary>
    public SourceConfig(string fullClassname, string dataSource)
    {
        FullClassName = fullClassname;
        SourceName = dataSource;
    }

    public SourceConfig Clone()
    {
        // A shallow copy is enough here because every property is a string or a value type, so the
        // copy shares no mutable state.
        return MemberwiseClone() as SourceConfig;
    }
}
