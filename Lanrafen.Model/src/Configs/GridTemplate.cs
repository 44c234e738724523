/*
 * A named grid layout for a container, with its column setup kept as one string and a
 * database-generated Id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrafen.Model.Configs;

public class GridTemplate
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public string Id { get; set; }
    public string Name { get; set; }
    public string Container { get; set; }
    public string TemplateType { get; set; }
    public string ColumnDefination { get; set; }
}
