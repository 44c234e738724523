/*
 * Describes a grid context-menu entry. Each constructor that takes a header assigns a random
 * 32-character hex id, a GUID without dashes, which script sends back so the handler can be found.
 */
using System.Text.Json.Serialization;

namespace SeldaTia.Component.Pages.Shared;

public class GridMenuItem
{
    public GridMenuItem()
    {
    }

    public GridMenuItem(string header, Action? handler = null)
    {
        Header = header;
        // Wraps the parameterless action to fit Action<string> and ignores the data. The wrapper
        // itself is non-null even when handler is null.
        Handler = _ => { handler?.Invoke(); };
        Id = Guid.NewGuid().ToString().Replace("-", "");
    }

    public GridMenuItem(string header, Action<string>? handler = null)
    {
        Header = header;
        Handler = handler;
        Id = Guid.NewGuid().ToString().Replace("-", "");
    }

    [JsonPropertyName("text")]
    public string? Header { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = default!;

    [JsonIgnore]
    internal Action<string>? Handler { get; }
}
