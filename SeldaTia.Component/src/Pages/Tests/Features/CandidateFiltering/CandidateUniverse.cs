using Lanrafen.Analytics.CandidateEngine;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

namespace SeldaTia.Component.Pages.Tests.Features.CandidateFiltering;

/// <summary>
/// The screening universe of the Pair Scan tab, built from price buckets.
/// </summary>
public static class CandidateUniverse
{
    /// <summary>
    /// One entry per instrument with a column: its aligned closes and times, turnover (close times
    /// volume) and completeness (its own bars over the aligned rows). Buckets carry no quotes, so
    /// no spreads are given and the spread gate passes.
    /// </summary>
    public static List<InstrumentData> FromBuckets(Bucket[] buckets, InstrumentConfig[] configs)
    {
        var table = new MatrixTable(buckets);
        var counts = buckets.GroupBy(x => x.Identifier).ToDictionary(x => x.Key, x => x.Count());
        return table.Columns.Select(column => new InstrumentData
        {
            Identifier = column.Key,
            Symbol = configs.FirstOrDefault(x => x.Identifier == column.Key)?.Symbol ?? column.Key,
            Timestamps = column.Value.Select(x => x.DateTime).ToArray(),
            ClosePrices = column.Value.Select(x => x.Close).ToArray(),
            Turnovers = column.Value.Select(x => x.Close * x.Volume).ToArray(),
            DataCompleteness = Math.Min(1.0, (double)counts.GetValueOrDefault(column.Key) / Math.Max(1, table.Rows.Count)),
        }).ToList();
    }
}
