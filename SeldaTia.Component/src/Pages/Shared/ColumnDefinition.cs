/*
 * Column settings serialized with System.Text.Json under short names for a script grid. Buttons
 * and PrimaryKey stay on the .NET side. Header has no rename, so it serializes as "Header".
 */
using System.Text.Json.Serialization;

namespace SeldaTia.Component.Pages.Shared;

public class ColumnDefinition
{
    [JsonPropertyName("text")]
    public string Title { get; set; } = default!;

    [JsonPropertyName("field")]
    public string Field { get; set; } = default!;

    [JsonPropertyName("render")]
    public object? Render { get; set; }

    [JsonPropertyName("attr")]
    public string? Attribute { get; set; }

    [JsonPropertyName("hidden")]
    public bool Hidden { get; set; } = false;

    [JsonPropertyName("renderFunction")]
    public bool RenderFunction { get; set; } = false;

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("sortable")]
    public bool Sortable { get; set; } = false;
    
    [JsonPropertyName("editable")]
    public object? Editable { get; set; } = new { };

    [JsonIgnore]
    public List<GridButton> Buttons { get; set; } = [];

    [JsonIgnore]
    public bool PrimaryKey { get; set; } = false;

    public string Header { get; set; } = default!;
}
