/*
 * Data types for a candidate-selection stage. They cover per-instrument price, turnover and spread
 * series, per-instrument liquidity pass/fail records, progress reports, scored pair, triplet and
 * basket candidates, and a neighbor graph. CandidateFilterResult bundles the counts and lists.
 * NeighborGraph is the only type with behaviour: it keeps an undirected graph as a symmetric
 * adjacency map with ordinal string keys.
 */
using Lanrafen.Analytics.Helpers;
using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Lanrafen.Analytics.CandidateEngine;

public class CandidateFilterResult
{
    public int UniverseCount { get; set; }
    public int AfterLiquidityCount { get; set; }
    public int EdgeCount { get; set; }

    public List<PairCandidate> Pairs { get; set; } = new();
    public List<TripletCandidate> Triplets { get; set; } = new();
    public List<BasketSeed> BasketSeeds { get; set; } = new();
    public NeighborGraph Graph { get; set; } = new();
    public List<LiquidityDiagnostic> LiquidityDiagnostics { get; set; } = new();
}

public sealed class PairCandidate
{
    public string Left { get; set; } = default!;
    public string Right { get; set; } = default!;
    public string[] Instruments { get; set; } = Array.Empty<string>();
    public double CorrelationScore { get; set; }
    public double RawCorrelation { get; set; }
    public double EdgeStabilityScore { get; set; }
    public int WindowSupportCount { get; set; }
    /// <summary>
    /// Hurst and HalfLife start as NaN, so an unset value is distinguishable from zero.
    /// </summary>
    public double Hurst { get; set; } = double.NaN;
    public double HalfLife { get; set; } = double.NaN;
    public double MeanReversionScore { get; set; }
    public double RankingScore { get; set; }
}

public sealed class TripletCandidate
{
    public string First { get; set; } = default!;
    public string Second { get; set; } = default!;
    public string Third { get; set; } = default!;
    public string[] Instruments { get; set; } = Array.Empty<string>();
    public double CorrelationScore { get; set; }
    public double RawCorrelation { get; set; }
    public double EdgeStabilityScore { get; set; }
    public int WindowSupportCount { get; set; }
    public double Hurst { get; set; } = double.NaN;
    public double HalfLife { get; set; } = double.NaN;
    public double MeanReversionScore { get; set; }
    public double RankingScore { get; set; }
}

public sealed class BasketSeed
{
    public string Anchor { get; set; } = default!;
    public string[] Instruments { get; set; } = Array.Empty<string>();
    public double CorrelationScore { get; set; }
    public double EdgeStabilityScore { get; set; }
    public int WindowSupportCount { get; set; }
}

public sealed class InstrumentData
{
    public string Identifier { get; set; } = default!;
    public string Symbol { get; set; } = default!;
    public DateTime[] Timestamps { get; set; } = Array.Empty<DateTime>();
    public double[] ClosePrices { get; set; } = Array.Empty<double>();
    public double[] Turnovers { get; set; } = Array.Empty<double>();
    public double[] Spreads { get; set; } = Array.Empty<double>();
    public double MedianTurnover { get; set; }
    public double MedianSpread { get; set; }
    public double DataCompleteness { get; set; }
}

public sealed class CandidateFilterProgress
{
    public string Stage { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public double Percent { get; set; }
    public int Completed { get; set; }
    public int Total { get; set; }
    public int CurrentWindowDays { get; set; }
}

public sealed class LiquidityDiagnostic
{
    public string Identifier { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public double MedianTurnover { get; set; }
    public double MedianSpread { get; set; }
    public double DataCompleteness { get; set; }
    public bool Passed { get; set; }
    /// <summary>
    /// Holds the failure reasons as one text field rather than a list.
    /// </summary>
    public string FailReasons { get; set; } = string.Empty;
}

public sealed class NeighborGraph
{
    /// <summary>
    /// Each edge is stored under both endpoints, and ordinal comparison makes node names
    /// case-sensitive.
    /// </summary>
    public Dictionary<string, HashSet<string>> Adjacency { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Each undirected edge appears in two neighbor sets, so the summed set sizes are halved. For
    /// example, edges A-B and B-C give sizes 1, 2 and 1, which total 4 and yield 2.
    /// </summary>
    public int EdgeCount
    {
        get
        {
            int count = 0;

            foreach (var kv in Adjacency)
                count += kv.Value.Count;

            return count / 2;
        }
    }

    /// <summary>
    /// A live view of the keys, so it reflects nodes added later.
    /// </summary>
    public IEnumerable<string> Nodes => Adjacency.Keys;

    /// <summary>
    /// Blank or whitespace names are ignored. Adding an existing node keeps its neighbor set.
    /// </summary>
    public void AddNode(string node)
    {
        if (string.IsNullOrWhiteSpace(node))
            return;

        if (!Adjacency.ContainsKey(node))
            Adjacency[node] = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Blank endpoints and self-loops are ignored. A repeated edge collapses in the sets, so
    /// EdgeCount is unchanged.
    /// </summary>
    public void AddEdge(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) ||
            string.IsNullOrWhiteSpace(right) ||
            left == right)
        {
            return;
        }

        AddNode(left);
        AddNode(right);

        Adjacency[left].Add(right);
        Adjacency[right].Add(left);
    }
}

/// <summary>
/// One graph node in flat form, with its neighbors held in a single string and its degree stored
/// separately.
/// </summary>
public sealed class NeighborGraphRow
{
    public string Node { get; set; } = string.Empty;
    public string Neighbors { get; set; } = string.Empty;
    public int Degree { get; set; }
}
