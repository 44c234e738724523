/*
 * Requests history over a time range for a set of instrument configs, with a bucket size and
 * target node.
 */
using Lanrafen.Model.Configs;
using System;

namespace Lanrafen.Model.Node;

public class HistoryRequest
{
    public HistoryRequest()
    {

    }

    public InstrumentConfig[] Configs { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string Name { get; set; }
    public int Bucket { get; set; }
    public string Node { get; set; }

    public HistoryRequest Clone()
    {
        // This is a shallow copy, so the clone shares the same Configs array and edits to its
        // elements show in both.
        return (HistoryRequest)MemberwiseClone();
    }
}
