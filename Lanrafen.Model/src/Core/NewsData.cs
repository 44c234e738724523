/*
 * Holds one news item with its related symbols and source, plus formatted views of the date and
 * symbol list.
 */
using System;

namespace Lanrafen.Model.Core;

public class NewsData
{
    public string Id { get; set; }
    public string Headline { get; set; }
    public string Summary { get; set; }
    public string Body { get; set; }
    public DateTime CreatedOn { get; set; }
    /// <summary>
    /// Formats with the current culture, so the text varies by machine locale.
    /// </summary>
    public string DateTimeData => CreatedOn.ToString();

    public string? ReferenceData { get; set; }

    /// <summary>
    /// Symbols defaults to an empty array, so this yields an empty string rather than failing.
    /// </summary>
    public string AllSymbols => string.Join(", ", Symbols);

    public int SourceId { get; set; }
    public string? Provider { get; set; }
    public string[] Symbols { get; set; } = Array.Empty<string>();
    public string[] Identifier { get; set; } = Array.Empty<string>();

    public string? SourceName { get; set; }
}
