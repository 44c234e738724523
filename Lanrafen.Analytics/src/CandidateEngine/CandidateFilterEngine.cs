/*
 * Screens a universe of instruments down to related pairs, triplets and basket seeds in four
 * stages. The stages are a liquidity gate, an aligned log-return matrix, a correlation prefilter,
 * and repeated elastic-net regressions over several lookback windows. The correlation stage fills
 * the matrix's shared CorrelationMatrix, and later stages read it back when scoring edges. Edges
 * chosen in enough windows become a neighbor graph. Every pair, triplet and basket is then scored
 * from window support, absolute correlation and log-ratio mean reversion. Progress is raised as
 * events, and cancellation is checked between and inside the stages.
 */
using System.Buffers;
using System.Runtime.CompilerServices;

using Lanrafen.Analytics.IntegrationEngines;

namespace Lanrafen.Analytics.CandidateEngine;

/// <summary>
/// Holds no state between runs apart from the ProgressChanged subscribers, so each RunAsync call
/// builds and owns all of its matrices and dictionaries.
/// </summary>
public sealed class CandidateFilterEngine
{
    /// <summary>
    /// Raised synchronously on whatever thread runs Report. Percent is clamped to 0..1, and any
    /// exception thrown by a subscriber is swallowed so it cannot stop the run.
    /// </summary>
    public event Action<CandidateFilterProgress>? ProgressChanged;

    /// <summary>
    /// The stages must run in this order: correlations must fill matrix.CorrelationMatrix before
    /// edge discovery and candidate scoring read it. Reported fractions climb from 0.05 through
    /// 0.12, 0.20–0.40, 0.40–0.82 and 0.88 to 1.0. The early returns hand back a result that has
    /// only its counts and liquidity diagnostics set.
    /// </summary>
    public async Task<CandidateFilterResult> RunAsync(
        IReadOnlyList<InstrumentData> universe,
        CandidateFilterConfig config,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(universe);
        ArgumentNullException.ThrowIfNull(config);

        ct.ThrowIfCancellationRequested();

        var result = new CandidateFilterResult
        {
            UniverseCount = universe.Count
        };

        // Progress arguments are stage, status, fraction, completed, total and window days. The
        // zeros here mean no count is being tracked yet.
        Report("Liquidity Gate", "Applying liquidity and quality filters.", 0.05, 0, universe.Count, 0);

        var (liquidInstruments, liquidityDiagnostics) = ApplyLiquidityGate(universe, config);
        result.AfterLiquidityCount = liquidInstruments.Count;
        result.LiquidityDiagnostics = liquidityDiagnostics;

        // Any relationship needs at least two instruments, so the run stops here and reports
        // completion rather than building an empty matrix.
        if (liquidInstruments.Count < 2)
        {
            Report("Done", "Not enough instruments after liquidity gate.", 1.0, liquidInstruments.Count, liquidInstruments.Count, 0);
            return result;
        }

        ct.ThrowIfCancellationRequested();

        Report("Correlation Prefilter", "Building aligned return matrix.", 0.12, 0, liquidInstruments.Count, 0);
        // The matrix can hold fewer instruments than passed the gate, because it drops series too
        // short for the configured return lag.
        var matrix = BuildReturnMatrix(liquidInstruments, config);

        // Fewer than 30 aligned returns is treated as too little history to correlate or regress.
        // ReturnMatrixData.Empty also lands here, since its counts are zero.
        if (matrix.InstrumentCount < 2 || matrix.ReturnCount < 30)
        {
            Report("Done", "Not enough aligned data for filtering.", 1.0, 0, 0, 0);
            return result;
        }

        ct.ThrowIfCancellationRequested();

        // Returns each instrument id mapped to its top-N most correlated ids. As a side effect, it
        // fills the full correlation matrix that GetCorrelation later reads.
        var correlationCandidates = await BuildCorrelationPrefilterAsync(matrix, config, ct);

        ct.ThrowIfCancellationRequested();

        // Keys are unordered id pairs, and values count the lookback windows in which the pair was
        // selected. Only pairs meeting StabilityMinWindows are kept.
        var stableEdges = await DiscoverStableEdgesAsync(matrix, correlationCandidates, config, ct);

        ct.ThrowIfCancellationRequested();

        Report("Candidate Generation", "Generating pairs, triplets and baskets.", 0.88, 0, 0, 0);
        BuildCandidates(result, matrix, stableEdges, config);

        // Completed and total both carry the pair count, so the final event reports how many pairs
        // were produced.
        Report("Done", "Candidate filtering completed.", 1.0, result.Pairs.Count, result.Pairs.Count, 0);
        return result;
    }

    /// <summary>
    /// Each non-null instrument gets one diagnostic whether it passes or fails, so diagnostics can
    /// outnumber the survivors. Null entries are skipped with no diagnostic at all. Survivors keep
    /// their input order.
    /// </summary>
    private static (List<InstrumentData> Instruments, List<LiquidityDiagnostic> Diagnostics) ApplyLiquidityGate(
        IReadOnlyList<InstrumentData> universe,
        CandidateFilterConfig config)
    {
        var instruments = new List<InstrumentData>(universe.Count);
        var diagnostics = new List<LiquidityDiagnostic>(universe.Count);

        for (int i = 0; i < universe.Count; i++)
        {
            var instrument = universe[i];
            if (instrument == null)
            {
                continue;
            }

            // A positive precomputed median wins. Otherwise the median is taken from the raw
            // series, and a missing or empty series gives 0. Example: turnovers [3,1,2,4] sort to
            // 1,2,3,4, so the median is (2+3)/2 = 2.5.
            double medianTurnover = instrument.MedianTurnover > 0
                ? instrument.MedianTurnover
                : ComputeMedian(instrument.Turnovers);

            double medianSpread = instrument.MedianSpread > 0
                ? instrument.MedianSpread
                : ComputeMedian(instrument.Spreads);

            // A completeness of zero or below counts as fully complete (1.0), so instruments
            // without this figure always pass the completeness check.
            double dataCompleteness = instrument.DataCompleteness > 0
                ? instrument.DataCompleteness
                : 1.0;

            // Forty closes is a fixed floor that does not depend on config, and a null ClosePrices
            // array fails it.
            bool hasMinimumLength = instrument.ClosePrices != null && instrument.ClosePrices.Length >= 40;

            // All four checks run even after one fails, so the diagnostic lists every reason.
            // Example: "Insufficient data, Low turnover".
            var failReasons = new List<string>(4);
            if (!hasMinimumLength)
            {
                failReasons.Add("Insufficient data");
            }

            if (medianTurnover < config.MinMedianTurnover)
            {
                failReasons.Add("Low turnover");
            }

            if (medianSpread > config.MaxSpreadThreshold)
            {
                failReasons.Add("High spread");
            }

            if (dataCompleteness < config.MinDataCompleteness)
            {
                failReasons.Add("Low completeness");
            }

            bool passed = failReasons.Count == 0;
            if (passed)
            {
                instruments.Add(instrument);
            }

            // Symbol falls back to the identifier when blank, the same fallback BuildReturnMatrix
            // applies to matrix symbols.
            diagnostics.Add(new LiquidityDiagnostic
            {
                Identifier = instrument.Identifier ?? string.Empty,
                Symbol = string.IsNullOrWhiteSpace(instrument.Symbol)
                    ? instrument.Identifier ?? string.Empty
                    : instrument.Symbol,
                MedianTurnover = medianTurnover,
                MedianSpread = medianSpread,
                DataCompleteness = dataCompleteness,
                Passed = passed,
                FailReasons = failReasons.Count == 0 ? string.Empty : string.Join(", ", failReasons)
            });
        }

        return (instruments, diagnostics);
    }

    private async Task<Dictionary<string, List<string>>> BuildCorrelationPrefilterAsync(
        ReturnMatrixData matrix,
        CandidateFilterConfig config,
        CancellationToken ct)
    {
        int instrumentCount = matrix.InstrumentCount;
        int processed = 0;

        // Only the upper triangle is computed, and each value is mirrored, so about n(n-1)/2
        // Pearson calls fill the whole symmetric matrix.
        for (int left = 0; left < instrumentCount; left++)
        {
            ct.ThrowIfCancellationRequested();

            var leftValues = matrix.Returns[left];
            // The diagonal is set explicitly because the inner loop starts at left + 1 and never
            // visits it.
            matrix.CorrelationMatrix[left, left] = 1.0;

            for (int right = left + 1; right < instrumentCount; right++)
            {
                ct.ThrowIfCancellationRequested();

                double value = Pearson(leftValues, matrix.Returns[right]);
                matrix.CorrelationMatrix[left, right] = value;
                matrix.CorrelationMatrix[right, left] = value;
            }

            processed++;
            // Progress is sent every 8 rows and on the last row. Example: processed 8 of 40 gives
            // 0.20 + 0.18 * 8 / 40 = 0.236.
            if (processed % 8 == 0 || processed == instrumentCount)
            {
                Report(
                    "Correlation Prefilter",
                    "Computing pairwise correlations.",
                    0.20 + (0.18 * processed / instrumentCount),
                    processed,
                    instrumentCount,
                    0);
            }

            // Every 32 rows the method yields, so the rest of the loop resumes as a queued
            // continuation instead of running in one synchronous block.
            if (processed % 32 == 0)
            {
                await Task.Yield();
            }
        }

        // A CorrelationTopN of zero or below still keeps one candidate per instrument.
        int topN = Math.Max(1, config.CorrelationTopN);
        var candidatePool = new Dictionary<string, List<string>>(instrumentCount, StringComparer.Ordinal);

        for (int i = 0; i < instrumentCount; i++)
        {
            var scores = new List<(int Index, double Score)>(instrumentCount - 1);
            for (int j = 0; j < instrumentCount; j++)
            {
                if (i == j)
                {
                    continue;
                }

                double correlation = matrix.CorrelationMatrix[i, j];
                // Pearson itself only returns finite values, so this check only matters if the
                // matrix holds non-finite entries from some other source.
                if (double.IsNaN(correlation) || double.IsInfinity(correlation))
                {
                    continue;
                }

                scores.Add((j, Math.Abs(correlation)));
            }

            // Candidates are ranked by absolute correlation, so strongly negative partners count
            // as much as positive ones. List.Sort is not stable, so the order among equal scores
            // is not fixed.
            scores.Sort((x, y) => y.Score.CompareTo(x.Score));
            int take = Math.Min(topN, scores.Count);

            var selected = new List<string>(take);
            for (int k = 0; k < take; k++)
            {
                selected.Add(matrix.Ids[scores[k].Index]);
            }

            // The dictionary is keyed by identifier. With duplicate ids, a later row overwrites
            // the earlier row's list.
            candidatePool[matrix.Ids[i]] = selected;
        }

        Report(
            "Correlation Prefilter",
            "Correlation candidate lists created.",
            0.40,
            candidatePool.Count,
            candidatePool.Count,
            0);

        return candidatePool;
    }

    private async Task<Dictionary<EdgeKey, int>> DiscoverStableEdgesAsync(
        ReturnMatrixData matrix,
        Dictionary<string, List<string>> corrCandidates,
        CandidateFilterConfig config,
        CancellationToken ct)
    {
        // Skipped windows still count in the window list, and BuildCandidates divides support by
        // the same normalized count.
        int[] windows = NormalizeWindows(config.LookbackWindowsDays);
        // The id lists from the prefilter are turned into row indices once here, so the per-window
        // loops avoid dictionary lookups.
        int[][] candidateIndexMap = BuildCandidateIndexMap(matrix, corrCandidates);

        var edgeFrequency = new Dictionary<EdgeKey, int>();
        // Total work is windows times instruments. Example: 3 windows and 50 instruments give 150
        // units, and each finished anchor adds one.
        int totalWindowInstrumentWork = Math.Max(1, windows.Length * matrix.InstrumentCount);
        int completedWindowInstrumentWork = 0;

        for (int wi = 0; wi < windows.Length; wi++)
        {
            ct.ThrowIfCancellationRequested();

            int currentWindow = windows[wi];
            // Windows are measured back in calendar days from the last return time, not in bars.
            // ReturnCount is at least 30, so the last element exists.
            DateTime windowStart = matrix.ReturnTimes[^1].AddDays(-currentWindow);
            // FindStartIndex gives the first return at or after windowStart, so the window covers
            // that index through the end of the matrix.
            int startIndex = FindStartIndex(matrix.ReturnTimes, windowStart);
            int windowLength = matrix.ReturnCount - startIndex;

            // A window with fewer than 24 returns is skipped. Its instruments are still added to
            // the completed count, so progress reaches the total.
            if (windowLength < 24)
            {
                completedWindowInstrumentWork += matrix.InstrumentCount;
                continue;
            }

            // Each window gets its own z-scored slices, so regressions use the window's own mean
            // and spread rather than whole-history values.
            var normalizedWindowReturns = BuildWindowNormalizedReturns(matrix.Returns, startIndex, windowLength);
            // A set is used per window, so an edge found from both of its ends still counts only
            // once toward that window's frequency.
            var windowEdges = new HashSet<EdgeKey>();

            for (int instrumentIndex = 0; instrumentIndex < matrix.InstrumentCount; instrumentIndex++)
            {
                ct.ThrowIfCancellationRequested();

                string anchorId = matrix.Ids[instrumentIndex];
                var preselected = candidateIndexMap[instrumentIndex];

                if (preselected.Length > 0)
                {
                    // The anchor's return is regressed on its preselected candidates. The
                    // neighbors with the largest surviving coefficients, up to
                    // ElasticNetMaxNeighbors (at least 1), become edges.
                    int[] neighborIndices = SelectElasticNetNeighbors(
                        normalizedWindowReturns,
                        instrumentIndex,
                        preselected,
                        Math.Max(1, config.ElasticNetMaxNeighbors),
                        config);

                    for (int k = 0; k < neighborIndices.Length; k++)
                    {
                        var edge = new EdgeKey(anchorId, matrix.Ids[neighborIndices[k]]);
                        windowEdges.Add(edge);
                    }
                }

                completedWindowInstrumentWork++;
                if (completedWindowInstrumentWork % 16 == 0 || completedWindowInstrumentWork == totalWindowInstrumentWork)
                {
                    Report(
                        "ElasticNet Discovery",
                        $"Processing window {currentWindow}d ({wi + 1}/{windows.Length}).",
                        0.40 + (0.40 * completedWindowInstrumentWork / totalWindowInstrumentWork),
                        completedWindowInstrumentWork,
                        totalWindowInstrumentWork,
                        currentWindow);
                }

                if (completedWindowInstrumentWork % 32 == 0)
                {
                    await Task.Yield();
                }
            }

            // Frequencies are merged after the window finishes, so each edge gains at most one per
            // window. Example: with windows 5, 10 and 20 days, an edge chosen in two of them ends
            // with frequency 2.
            foreach (var edge in windowEdges)
            {
                if (!edgeFrequency.TryAdd(edge, 1))
                {
                    edgeFrequency[edge]++;
                }
            }
        }

        // StabilityMinWindows is raised to at least 1. Example: a value of 2 keeps the edge from
        // the last comment, but drops one seen in a single window.
        int minStabilityWindows = Math.Max(1, config.StabilityMinWindows);
        var stableEdges = new Dictionary<EdgeKey, int>();
        foreach (var item in edgeFrequency)
        {
            if (item.Value >= minStabilityWindows)
            {
                stableEdges[item.Key] = item.Value;
            }
        }

        Report(
            "ElasticNet Discovery",
            $"Stable edges: {stableEdges.Count}",
            0.82,
            stableEdges.Count,
            stableEdges.Count,
            0);

        return stableEdges;
    }

    private static void BuildCandidates(
        CandidateFilterResult result,
        ReturnMatrixData matrix,
        Dictionary<EdgeKey, int> stableEdges,
        CandidateFilterConfig config)
    {
        // This recomputes the same sorted, deduplicated window list that edge discovery used, so
        // support/normalizedWindows lies in 0..1. Example: support 2 of 3 windows gives 0.667.
        int normalizedWindows = Math.Max(1, NormalizeWindows(config.LookbackWindowsDays).Length);
        // Every matrix instrument is added as a node, even one with no stable edges, so the graph
        // covers the whole aligned set.
        var graph = new NeighborGraph();

        for (int i = 0; i < matrix.Ids.Length; i++)
        {
            graph.AddNode(matrix.Ids[i]);
        }

        foreach (var edge in stableEdges)
        {
            graph.AddEdge(edge.Key.Left, edge.Key.Right);
        }

        // The log-ratio metrics of each stable edge are cached here so triplet scoring can reuse
        // them instead of recomputing Hurst and half-life.
        var logRatioCache = new Dictionary<EdgeKey, (double Hurst, double HalfLife)>(stableEdges.Count);
        var pairs = new List<PairCandidate>(stableEdges.Count);

        foreach (var edge in stableEdges)
        {
            double correlation = GetCorrelation(matrix, edge.Key.Left, edge.Key.Right);
            int support = edge.Value;
            // The metrics come from the last 500 or fewer aligned close prices of the two
            // instruments, not from the returns.
            var logRatioMetrics = ComputeLogRatioMeanReversion(matrix, edge.Key.Left, edge.Key.Right);
            double hurst = logRatioMetrics.Hurst;
            double halfLife = logRatioMetrics.HalfLife;
            // Example: support 2 of 3 windows, |correlation| 0.8 and mean-reversion score 0.565
            // give a ranking of 0.45*0.667 + 0.25*0.8 + 0.30*0.565 ≈ 0.670.
            double stabilityScore = support / (double)normalizedWindows;
            double correlationScore = Math.Abs(correlation);
            double meanReversionScore = ComputeMeanReversionScore(hurst, halfLife);

            logRatioCache[edge.Key] = (hurst, halfLife);

            pairs.Add(new PairCandidate
            {
                Left = ResolveSymbol(matrix, edge.Key.Left),
                Right = ResolveSymbol(matrix, edge.Key.Right),
                Instruments = new[] { ResolveSymbol(matrix, edge.Key.Left), ResolveSymbol(matrix, edge.Key.Right) },
                RawCorrelation = correlation,
                CorrelationScore = correlationScore,
                EdgeStabilityScore = stabilityScore,
                WindowSupportCount = support,
                Hurst = hurst,
                HalfLife = halfLife,
                MeanReversionScore = meanReversionScore,
                RankingScore = ComputeRankingScore(stabilityScore, correlationScore, meanReversionScore)
            });
        }

        // Sorted by ranking score descending, then by window support, then by absolute
        // correlation. The same three-key order is applied to triplets.
        pairs.Sort((x, y) =>
        {
            int rankCompare = y.RankingScore.CompareTo(x.RankingScore);
            if (rankCompare != 0)
            {
                return rankCompare;
            }

            int supportCompare = y.WindowSupportCount.CompareTo(x.WindowSupportCount);
            if (supportCompare != 0)
            {
                return supportCompare;
            }

            return y.CorrelationScore.CompareTo(x.CorrelationScore);
        });

        var tripletByKey = new Dictionary<string, TripletCandidate>(StringComparer.Ordinal);
        // The neighbor limit is at least 2, so at least one triplet per eligible node is possible,
        // and a limit of k gives at most k(k-1)/2 triplets per node.
        int tripletNeighborLimit = Math.Max(2, config.TripletNeighborLimit);
        // A configured maximum below 100 is raised to 100, so the config cannot set this cap below
        // 100.
        int maxTriplets = Math.Max(100, config.MaxTripletCandidates);

        bool tripletLimitReached = false;
        foreach (string node in graph.Nodes)
        {
            // Only nodes with two or more graph neighbors can anchor a triplet.
            if (!graph.Adjacency.TryGetValue(node, out var neighbors) || neighbors.Count < 2)
            {
                continue;
            }

            var rankedNeighbors = new List<(string Node, int Support, double CorrelationAbs)>(neighbors.Count);
            foreach (string neighbor in neighbors)
            {
                // Neighbors without a stored stable edge to the node are dropped, so every ranked
                // neighbor has support of at least 1.
                int support = GetSupport(stableEdges, node, neighbor);
                if (support <= 0)
                {
                    continue;
                }

                double correlationAbs = Math.Abs(GetCorrelation(matrix, node, neighbor));
                rankedNeighbors.Add((neighbor, support, correlationAbs));
            }

            rankedNeighbors.Sort((x, y) =>
            {
                int supportCompare = y.Support.CompareTo(x.Support);
                if (supportCompare == 0)
                {
                    return y.CorrelationAbs.CompareTo(x.CorrelationAbs);
                }

                return supportCompare;
            });

            // Example: a limit of 4 with 6 ranked neighbors keeps the top 4 by support, then by
            // absolute correlation, which yields 6 combinations.
            int capped = Math.Min(tripletNeighborLimit, rankedNeighbors.Count);
            if (capped < 2)
            {
                continue;
            }

            var topNeighbors = new string[capped];
            for (int i = 0; i < capped; i++)
            {
                topNeighbors[i] = rankedNeighbors[i].Node;
            }

            for (int i = 0; i < topNeighbors.Length - 1; i++)
            {
                for (int j = i + 1; j < topNeighbors.Length; j++)
                {
                    string first = node;
                    string second = topNeighbors[i];
                    string third = topNeighbors[j];

                    // Sorting the three ids ordinally gives one key per triple, so the same triple
                    // reached from different anchors collapses into one entry.
                    string[] sorted = new[] { first, second, third };
                    Array.Sort(sorted, StringComparer.Ordinal);
                    string key = $"{sorted[0]}|{sorted[1]}|{sorted[2]}";

                    int supportA = GetSupport(stableEdges, first, second);
                    int supportB = GetSupport(stableEdges, first, third);
                    int supportC = GetSupport(stableEdges, second, third);
                    // The anchor-to-neighbor supports are already positive because of the neighbor
                    // filter. Only the edge between the two neighbors can be missing, and without
                    // it the three do not form a closed triangle.
                    if (supportC == 0)
                    {
                        continue;
                    }

                    // A triplet's support is that of its weakest edge. Example: supports 3, 2 and
                    // 3 give 2.
                    int windowSupport = Math.Min(supportA, Math.Min(supportB, supportC));

                    double corrA = GetCorrelation(matrix, first, second);
                    double corrB = GetCorrelation(matrix, first, third);
                    double corrC = GetCorrelation(matrix, second, third);
                    // The raw value keeps the signs, while the score averages magnitudes. Example:
                    // correlations 0.8, -0.6 and 0.7 give raw 0.3 and score 0.7.
                    double rawTripletCorrelation = (corrA + corrB + corrC) / 3.0;
                    double tripletCorrelationScore = (Math.Abs(corrA) + Math.Abs(corrB) + Math.Abs(corrC)) / 3.0;
                    // All three edges have positive support, so each is in stableEdges and
                    // therefore in the cache the pair loop filled. The NaN defaults act only as a
                    // fallback.
                    var logRatioA = logRatioCache.GetValueOrDefault(new EdgeKey(first, second), (Hurst: double.NaN, HalfLife: double.NaN));
                    var logRatioB = logRatioCache.GetValueOrDefault(new EdgeKey(first, third), (Hurst: double.NaN, HalfLife: double.NaN));
                    var logRatioC = logRatioCache.GetValueOrDefault(new EdgeKey(second, third), (Hurst: double.NaN, HalfLife: double.NaN));
                    // Hurst is averaged over the finite values only. Half-life takes the slowest,
                    // largest finite value, and positive infinity wins over any finite one.
                    double tripletHurst = SafeAverage(logRatioA.Hurst, logRatioB.Hurst, logRatioC.Hurst);
                    double tripletHalfLife = SafeMax(logRatioA.HalfLife, logRatioB.HalfLife, logRatioC.HalfLife);

                    double stabilityScore = windowSupport / (double)normalizedWindows;
                    double meanReversionScore = ComputeMeanReversionScore(tripletHurst, tripletHalfLife);
                    double rankingScore = ComputeRankingScore(stabilityScore, tripletCorrelationScore, meanReversionScore);

                    var candidate = new TripletCandidate
                    {
                        First = ResolveSymbol(matrix, sorted[0]),
                        Second = ResolveSymbol(matrix, sorted[1]),
                        Third = ResolveSymbol(matrix, sorted[2]),
                        Instruments = new[]
                        {
                            ResolveSymbol(matrix, sorted[0]),
                            ResolveSymbol(matrix, sorted[1]),
                            ResolveSymbol(matrix, sorted[2])
                        },
                        RawCorrelation = rawTripletCorrelation,
                        CorrelationScore = tripletCorrelationScore,
                        EdgeStabilityScore = stabilityScore,
                        WindowSupportCount = windowSupport,
                        Hurst = tripletHurst,
                        HalfLife = tripletHalfLife,
                        MeanReversionScore = meanReversionScore,
                        RankingScore = rankingScore
                    };

                    // An existing triplet is replaced only by a strictly better candidate,
                    // compared by ranking score, then support, then correlation score.
                    if (!tripletByKey.TryGetValue(key, out var current))
                    {
                        tripletByKey[key] = candidate;
                    }
                    else if (candidate.RankingScore > current.RankingScore ||
                             (candidate.RankingScore == current.RankingScore &&
                              (candidate.WindowSupportCount > current.WindowSupportCount ||
                               (candidate.WindowSupportCount == current.WindowSupportCount &&
                                candidate.CorrelationScore > current.CorrelationScore))))
                    {
                        tripletByKey[key] = candidate;
                    }

                    // The check runs after the insert, so the candidate that reaches the cap is
                    // kept. The three nested loops then all exit, and nodes later in graph.Nodes
                    // are never visited.
                    if (tripletByKey.Count >= maxTriplets)
                    {
                        tripletLimitReached = true;
                        break;
                    }
                }

                if (tripletLimitReached)
                {
                    break;
                }
            }

            if (tripletLimitReached)
            {
                break;
            }
        }

        var triplets = tripletByKey.Values.ToList();
        triplets.Sort((x, y) =>
        {
            int rankCompare = y.RankingScore.CompareTo(x.RankingScore);
            if (rankCompare != 0)
            {
                return rankCompare;
            }

            int supportCompare = y.WindowSupportCount.CompareTo(x.WindowSupportCount);
            if (supportCompare != 0)
            {
                return supportCompare;
            }

            return y.CorrelationScore.CompareTo(x.CorrelationScore);
        });

        // One basket seed is built per node that has at least one supported neighbor. The anchor
        // is listed first, followed by its best neighbors.
        var basketSeeds = new List<BasketSeed>(graph.Adjacency.Count);
        foreach (string anchor in graph.Nodes)
        {
            if (!graph.Adjacency.TryGetValue(anchor, out var neighbors) || neighbors.Count == 0)
            {
                continue;
            }

            var ranked = new List<(string Node, int Support, double CorrelationAbs)>(neighbors.Count);
            foreach (string neighbor in neighbors)
            {
                int support = GetSupport(stableEdges, anchor, neighbor);
                if (support <= 0)
                {
                    continue;
                }

                double correlationAbs = Math.Abs(GetCorrelation(matrix, anchor, neighbor));
                ranked.Add((neighbor, support, correlationAbs));
            }

            ranked.Sort((x, y) =>
            {
                int supportCompare = y.Support.CompareTo(x.Support);
                if (supportCompare == 0)
                {
                    return y.CorrelationAbs.CompareTo(x.CorrelationAbs);
                }

                return supportCompare;
            });

            if (ranked.Count == 0)
            {
                continue;
            }

            // Caps members beyond the anchor at 19. Example: 3 ranked neighbors give Min(20,
            // Max(10, 4)) - 1 = 9, and takeCount = Min(9, 3) = 3. 30 neighbors give Min(20, 31) -
            // 1 = 19.
            int maxMembersBeyondAnchor = Math.Min(20, Math.Max(10, ranked.Count + 1)) - 1;
            int takeCount = Math.Min(maxMembersBeyondAnchor, ranked.Count);

            var instrumentIds = new string[takeCount + 1];
            instrumentIds[0] = ResolveSymbol(matrix, anchor);

            double correlationSum = 0.0;
            double stabilitySum = 0.0;
            // ranked is non-empty here, so takeCount is at least 1. The averages below never
            // divide by zero, and minSupport is always overwritten.
            int minSupport = int.MaxValue;
            for (int i = 0; i < takeCount; i++)
            {
                instrumentIds[i + 1] = ResolveSymbol(matrix, ranked[i].Node);
                correlationSum += ranked[i].CorrelationAbs;
                stabilitySum += ranked[i].Support / (double)normalizedWindows;
                if (ranked[i].Support < minSupport)
                {
                    minSupport = ranked[i].Support;
                }
            }

            // CorrelationScore and EdgeStabilityScore are mean absolute correlation and mean
            // support fraction over the chosen members. WindowSupportCount is the weakest member's
            // support.
            basketSeeds.Add(new BasketSeed
            {
                Anchor = ResolveSymbol(matrix, anchor),
                Instruments = instrumentIds,
                CorrelationScore = correlationSum / takeCount,
                EdgeStabilityScore = stabilitySum / takeCount,
                WindowSupportCount = minSupport == int.MaxValue ? 0 : minSupport
            });
        }

        // Seeds are ordered by support first and then correlation. No ranking score is used,
        // unlike pairs and triplets.
        basketSeeds.Sort((x, y) =>
        {
            int supportCompare = y.WindowSupportCount.CompareTo(x.WindowSupportCount);
            if (supportCompare == 0)
            {
                return y.CorrelationScore.CompareTo(x.CorrelationScore);
            }

            return supportCompare;
        });

        // As with triplets, the config can only raise this cap. The floor is 50 seeds.
        int maxBasketSeeds = Math.Max(50, config.MaxBasketSeeds);
        if (basketSeeds.Count > maxBasketSeeds)
        {
            basketSeeds = basketSeeds.Take(maxBasketSeeds).ToList();
        }

        // The result is filled only at the end, so a throw partway through leaves the candidate
        // lists of result unset by this method.
        result.Pairs = pairs;
        result.Triplets = triplets;
        result.BasketSeeds = basketSeeds;
        result.Graph = graph;
        result.EdgeCount = graph.EdgeCount;
    }

    private static ReturnMatrixData BuildReturnMatrix(
        IReadOnlyList<InstrumentData> instruments,
        CandidateFilterConfig config)
    {
        // Returns are taken over ModelingReturnBars bars, at least 1. Example: a lag of 5 compares
        // each close with the close five bars earlier.
        int returnLag = Math.Max(1, config.ModelingReturnBars);
        var source = new List<InstrumentData>(instruments.Count);

        // Alignment uses the shortest usable series. Every instrument is cut to its most recent
        // minSeriesLength closes, so rows line up by position from the end, not by timestamp.
        int minSeriesLength = int.MaxValue;
        for (int i = 0; i < instruments.Count; i++)
        {
            var instrument = instruments[i];
            if (instrument.ClosePrices is not { Length: > 0 })
            {
                continue;
            }

            // A series needs more than lag + 1 closes. Example: with lag 1, a series of 2 closes
            // is dropped.
            if (instrument.ClosePrices.Length <= returnLag + 1)
            {
                continue;
            }

            source.Add(instrument);
            if (instrument.ClosePrices.Length < minSeriesLength)
            {
                minSeriesLength = instrument.ClosePrices.Length;
            }
        }

        if (source.Count < 2 || minSeriesLength <= returnLag)
        {
            return ReturnMatrixData.Empty;
        }

        // Example: a shortest series of 100 closes with lag 1 gives 99 returns, r[k] =
        // ln(close[k+1] / close[k]) within the aligned tail.
        int returnCount = minSeriesLength - returnLag;
        var ids = new string[source.Count];
        var symbols = new string[source.Count];
        var returns = new double[source.Count][];
        var times = new DateTime[returnCount];
        var closePrices = new double[source.Count][];
        // The clock is read once, so every synthesized timestamp shares the same base.
        var nowUtc = DateTime.UtcNow;

        for (int rowIndex = 0; rowIndex < source.Count; rowIndex++)
        {
            var instrument = source[rowIndex];
            ids[rowIndex] = instrument.Identifier;
            symbols[rowIndex] = string.IsNullOrWhiteSpace(instrument.Symbol)
                ? instrument.Identifier
                : instrument.Symbol;

            returns[rowIndex] = new double[returnCount];
            // offset skips the older extra closes of longer series. Example: lengths 120 and 100
            // give offsets 20 and 0.
            int offset = instrument.ClosePrices.Length - minSeriesLength;
            closePrices[rowIndex] = new double[minSeriesLength];
            Array.Copy(instrument.ClosePrices, offset, closePrices[rowIndex], 0, minSeriesLength);

            // A non-positive price on either side gives a return of 0, and a non-finite log result
            // is also replaced by 0, so the matrix holds only finite values.
            for (int t = returnLag; t < minSeriesLength; t++)
            {
                double previous = instrument.ClosePrices[offset + t - returnLag];
                double current = instrument.ClosePrices[offset + t];
                double logReturn = 0.0;
                if (previous > 0.0 && current > 0.0)
                {
                    logReturn = Math.Log(current / previous);
                }

                returns[rowIndex][t - returnLag] = double.IsFinite(logReturn) ? logReturn : 0.0;
            }

            // The shared time axis is taken from the first row only. The other instruments'
            // timestamps are never read, and their tails are assumed to line up by position.
            if (rowIndex == 0)
            {
                bool hasTimestamps = instrument.Timestamps != null && instrument.Timestamps.Length >= minSeriesLength;
                int tsOffset = hasTimestamps ? instrument.Timestamps!.Length - minSeriesLength : 0;

                for (int t = returnLag; t < minSeriesLength; t++)
                {
                    // Without enough timestamps, times are made one minute apart and end one
                    // minute before now. Example: returnCount 3 gives now-3m, now-2m and now-1m.
                    times[t - returnLag] = hasTimestamps
                        ? instrument.Timestamps![tsOffset + t]
                        : nowUtc.AddMinutes(-(returnCount - (t - returnLag)));
                }
            }
        }

        // With duplicate identifiers, the later row's index replaces the earlier one, so lookups
        // by id reach only the last such row.
        var indexById = new Dictionary<string, int>(ids.Length, StringComparer.Ordinal);
        for (int i = 0; i < ids.Length; i++)
        {
            indexById[ids[i]] = i;
        }

        return new ReturnMatrixData(
            ids,
            symbols,
            returns,
            times,
            indexById,
            new double[ids.Length, ids.Length],
            closePrices);
    }

    private static int[] SelectElasticNetNeighbors(
        double[][] normalizedWindowReturns,
        int targetIndex,
        int[] candidateIndices,
        int maxNeighbors,
        CandidateFilterConfig config)
    {
        int candidateCount = candidateIndices.Length;
        // An out-of-range target index gives zero samples, which the guard below turns into an
        // empty result.
        int sampleCount = targetIndex >= 0 && targetIndex < normalizedWindowReturns.Length
            ? normalizedWindowReturns[targetIndex].Length
            : 0;

        // Fewer than 24 samples gives no neighbors, matching the window-length floor in
        // DiscoverStableEdgesAsync.
        if (candidateCount <= 0 || maxNeighbors <= 0 || sampleCount < 24)
        {
            return Array.Empty<int>();
        }

        double[] targetSeries = normalizedWindowReturns[targetIndex];
        var candidateSeries = new double[candidateCount][];
        var candidateIds = new int[candidateCount];
        int usableCandidateCount = 0;

        for (int i = 0; i < candidateCount; i++)
        {
            int candidateId = candidateIndices[i];
            if (candidateId < 0 || candidateId >= normalizedWindowReturns.Length)
            {
                continue;
            }

            var series = normalizedWindowReturns[candidateId];
            // Only series of exactly the target's length are kept, so every predictor lines up row
            // for row with the target.
            if (series == null || series.Length != sampleCount)
            {
                continue;
            }

            candidateSeries[usableCandidateCount] = series;
            candidateIds[usableCandidateCount] = candidateId;
            usableCandidateCount++;
        }

        if (usableCandidateCount <= 0)
        {
            return Array.Empty<int>();
        }

        // The arrays are shrunk so the beta indices returned by FitElasticNet match candidateIds
        // one to one.
        if (usableCandidateCount != candidateCount)
        {
            Array.Resize(ref candidateSeries, usableCandidateCount);
            Array.Resize(ref candidateIds, usableCandidateCount);
        }

        // With scaling on, lambda grows with the square root of the sample count. Example: lambda
        // 0.1 over 100 samples becomes 1.0.
        double effectiveLambda = config.ElasticNetLambda;
        if (config.ElasticNetScaleBySqrtN)
        {
            effectiveLambda *= Math.Sqrt(sampleCount);
        }

        // Tolerance is held at 1e-8 or above and iterations at 1 or above, so the loop always runs
        // at least once and can stop on convergence.
        var beta = FitElasticNet(
            targetSeries,
            candidateSeries,
            lambda: effectiveLambda,
            alpha: config.ElasticNetAlpha,
            maxIterations: Math.Max(1, config.ElasticNetMaxIterations),
            tolerance: Math.Max(1e-8, config.ElasticNetTolerance));

        var ranked = new List<(int CandidateId, double Magnitude)>(candidateCount);
        for (int i = 0; i < beta.Length; i++)
        {
            double magnitude = Math.Abs(beta[i]);
            // Coefficients of magnitude 1e-5 or less count as dropped by the penalty and never
            // become edges.
            if (magnitude <= 1e-5)
            {
                continue;
            }

            ranked.Add((candidateIds[i], magnitude));
        }

        // Neighbors are ranked by coefficient magnitude, so negative and positive relations rank
        // alike.
        ranked.Sort((x, y) => y.Magnitude.CompareTo(x.Magnitude));
        int take = Math.Min(maxNeighbors, ranked.Count);
        var output = new int[take];
        for (int i = 0; i < take; i++)
        {
            output[i] = ranked[i].CandidateId;
        }

        return output;
    }

    private static int[][] BuildCandidateIndexMap(
        ReturnMatrixData matrix,
        Dictionary<string, List<string>> corrCandidates)
    {
        // One entry per matrix row. Rows with no usable candidates get an empty array, which the
        // caller skips.
        var result = new int[matrix.InstrumentCount][];
        for (int instrumentIndex = 0; instrumentIndex < matrix.InstrumentCount; instrumentIndex++)
        {
            string identifier = matrix.Ids[instrumentIndex];
            if (!corrCandidates.TryGetValue(identifier, out var candidates) || candidates == null || candidates.Count == 0)
            {
                result[instrumentIndex] = Array.Empty<int>();
                continue;
            }

            var indices = new int[candidates.Count];
            int written = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                // Ids from the prefilter that have no matrix row are dropped.
                if (!matrix.IndexById.TryGetValue(candidates[i], out int candidateIndex))
                {
                    continue;
                }

                // The target itself is never among its own predictors.
                if (candidateIndex == instrumentIndex)
                {
                    continue;
                }

                indices[written++] = candidateIndex;
            }

            if (written <= 0)
            {
                result[instrumentIndex] = Array.Empty<int>();
                continue;
            }

            if (written != indices.Length)
            {
                Array.Resize(ref indices, written);
            }

            result[instrumentIndex] = indices;
        }

        return result;
    }

    /// <summary>
    /// Each series is sliced to [startIndex, startIndex + length) and z-scored. Series too short
    /// for the slice become empty and are later rejected by the length check in
    /// SelectElasticNetNeighbors.
    /// </summary>
    private static double[][] BuildWindowNormalizedReturns(double[][] returns, int startIndex, int length)
    {
        int instrumentCount = returns.Length;
        var normalized = new double[instrumentCount][];

        for (int i = 0; i < instrumentCount; i++)
        {
            var source = returns[i];
            if (source == null || length <= 0 || startIndex < 0 || startIndex + length > source.Length)
            {
                normalized[i] = Array.Empty<double>();
                continue;
            }

            var slice = new double[length];
            Array.Copy(source, startIndex, slice, 0, length);
            NormalizeInPlace(slice);
            normalized[i] = slice;
        }

        return normalized;
    }

    /// <summary>
    /// Fits by cyclic coordinate descent. The loop stops after maxIterations passes, or earlier
    /// once the largest coefficient change in a full pass is at or below tolerance. The fitted
    /// array is kept in step with beta so each coordinate update costs one pass over the rows.
    /// </summary>
    private static double[] FitElasticNet(
        double[] y,
        double[][] x,
        double lambda,
        double alpha,
        int maxIterations,
        double tolerance)
    {
        int predictorCount = x.Length;
        if (predictorCount == 0)
        {
            return Array.Empty<double>();
        }

        int sampleCount = y.Length;
        // alpha sets the L1 share of the penalty. Example: lambda 1.0 with alpha 0.5 gives 0.5 L1
        // and 0.5 L2.
        double penaltyL1 = lambda * alpha;
        double penaltyL2 = lambda * (1.0 - alpha);

        var beta = new double[predictorCount];
        var fitted = new double[sampleCount];

        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            double maxDelta = 0.0;

            for (int j = 0; j < predictorCount; j++)
            {
                var xj = x[j];
                double oldBeta = beta[j];
                double rho = 0.0;
                double denom = 0.0;

                for (int row = 0; row < sampleCount; row++)
                {
                    double xValue = xj[row];
                    // Rows where this predictor is exactly zero add nothing to rho or denom, so
                    // they are skipped.
                    if (xValue == 0.0)
                    {
                        continue;
                    }

                    // The fitted array holds the current fitted values (sum of beta times x), so
                    // y minus fitted plus this predictor's own contribution gives the partial
                    // residual for coordinate j. Example: y=1.0, fitted=0.6, oldBeta=0.5, x=0.4
                    // gives partial 1.0 - (0.6 - 0.2) = 0.6.
                    double partial = y[row] - (fitted[row] - (oldBeta * xValue));
                    rho += xValue * partial;
                    denom += xValue * xValue;
                }

                // A predictor with no variance in this window cannot be fitted. Its old
                // contribution is removed from the fitted values before its beta is zeroed, so the
                // fitted array stays consistent with beta.
                if (denom <= 1e-10)
                {
                    if (oldBeta != 0.0)
                    {
                        for (int row = 0; row < sampleCount; row++)
                        {
                            fitted[row] -= oldBeta * xj[row];
                        }
                    }

                    beta[j] = 0.0;
                    continue;
                }

                // Example: rho 12, denom 100, L1 0.5 and L2 0.5 give (12 - 0.5) / 100.5 ≈ 0.114.
                // If |rho| is at or below the L1 penalty, the coefficient becomes exactly 0.
                double newBeta = SoftThreshold(rho, penaltyL1) / (denom + penaltyL2);
                double delta = newBeta - oldBeta;

                // The fitted values are updated right after each coordinate, so the next
                // predictor's partial residuals use the newest coefficients.
                if (delta != 0.0)
                {
                    for (int row = 0; row < sampleCount; row++)
                    {
                        fitted[row] += delta * xj[row];
                    }
                }

                beta[j] = newBeta;
                double absDelta = Math.Abs(delta);
                if (absDelta > maxDelta)
                {
                    maxDelta = absDelta;
                }
            }

            // maxDelta is reset every pass, so convergence is judged on the most recent full
            // sweep.
            if (maxDelta <= tolerance)
            {
                break;
            }
        }

        return beta;
    }

    /// <summary>
    /// Shrinks a value toward zero by threshold and zeroes it inside the band. Example: 0.8 with
    /// threshold 0.3 gives 0.5, and -0.2 gives 0.
    /// </summary>
    private static double SoftThreshold(double value, double threshold)
    {
        if (value > threshold)
        {
            return value - threshold;
        }

        if (value < -threshold)
        {
            return value + threshold;
        }

        return 0.0;
    }

    /// <summary>
    /// Z-scores in place with the population standard deviation, dividing by n. After this, the
    /// squares of a non-constant series sum to its length, which is the denom FitElasticNet sees.
    /// </summary>
    private static void NormalizeInPlace(double[] data)
    {
        if (data.Length == 0)
        {
            return;
        }

        double mean = 0.0;
        for (int i = 0; i < data.Length; i++)
        {
            mean += data[i];
        }

        mean /= data.Length;

        double variance = 0.0;
        for (int i = 0; i < data.Length; i++)
        {
            double delta = data[i] - mean;
            variance += delta * delta;
        }

        variance /= data.Length;
        double std = Math.Sqrt(variance);
        // A constant or non-finite series becomes all zeros, so its predictor gets a zero denom
        // and a zero coefficient in FitElasticNet.
        if (std <= 1e-10 || !double.IsFinite(std))
        {
            Array.Fill(data, 0.0);
            return;
        }

        for (int i = 0; i < data.Length; i++)
        {
            data[i] = (data[i] - mean) / std;
        }
    }

    /// <summary>
    /// Sorts a copy, so the caller's array keeps its order. Null or empty input gives 0.
    /// </summary>
    private static double ComputeMedian(double[] values)
    {
        if (values == null || values.Length == 0)
        {
            return 0.0;
        }

        var sorted = new double[values.Length];
        Array.Copy(values, sorted, values.Length);
        Array.Sort(sorted);

        // Example: five values take index 2. Four values average indices 1 and 2.
        int middle = sorted.Length / 2;
        if (sorted.Length % 2 == 0)
        {
            return (sorted[middle - 1] + sorted[middle]) / 2.0;
        }

        return sorted[middle];
    }

    /// <summary>
    /// Returns the distinct positive windows in ascending order. Example: [20, 5, 5, -1] becomes
    /// [5, 20]. Null, empty or all-nonpositive input falls back to 5, 10 and 20.
    /// </summary>
    private static int[] NormalizeWindows(int[] windows)
    {
        if (windows == null || windows.Length == 0)
        {
            return new[] { 5, 10, 20 };
        }

        var normalized = new HashSet<int>();
        for (int i = 0; i < windows.Length; i++)
        {
            if (windows[i] > 0)
            {
                normalized.Add(windows[i]);
            }
        }

        if (normalized.Count == 0)
        {
            return new[] { 5, 10, 20 };
        }

        var result = normalized.ToArray();
        Array.Sort(result);
        return result;
    }

    /// <summary>
    /// A lower-bound binary search over ascending timestamps. Example: days 1..10 with start at day
    /// 5.5 give the index of day 6.
    /// </summary>
    private static int FindStartIndex(DateTime[] timestamps, DateTime start)
    {
        if (timestamps.Length == 0)
        {
            return 0;
        }

        int left = 0;
        int right = timestamps.Length - 1;

        // right starts at the last index, not past it. When every timestamp is before start, the
        // result is the last index rather than the length.
        while (left < right)
        {
            int middle = left + (right - left) / 2;
            if (timestamps[middle] < start)
            {
                left = middle + 1;
            }
            else
            {
                right = middle;
            }
        }

        return left;
    }

    /// <summary>
    /// Single-pass Pearson from running sums, over the shorter of the two spans.
    /// </summary>
    private static double Pearson(ReadOnlySpan<double> left, ReadOnlySpan<double> right)
    {
        int length = Math.Min(left.Length, right.Length);
        if (length < 2)
        {
            return 0.0;
        }

        double sumLeft = 0.0;
        double sumRight = 0.0;
        double sumLeftSq = 0.0;
        double sumRightSq = 0.0;
        double sumCross = 0.0;

        for (int i = 0; i < length; i++)
        {
            double l = left[i];
            double r = right[i];
            sumLeft += l;
            sumRight += r;
            sumLeftSq += l * l;
            sumRightSq += r * r;
            sumCross += l * r;
        }

        // Each term is n times the sum of squared deviations, so the ratio equals the ordinary
        // correlation. Clamping the variance terms at zero guards against tiny negative values
        // from rounding.
        double numerator = length * sumCross - sumLeft * sumRight;
        double denominator1 = length * sumLeftSq - sumLeft * sumLeft;
        double denominator2 = length * sumRightSq - sumRight * sumRight;
        double denominator = Math.Sqrt(Math.Max(denominator1, 0.0) * Math.Max(denominator2, 0.0));

        // A flat series on either side gives correlation 0 instead of a division by zero.
        if (denominator <= 1e-12)
        {
            return 0.0;
        }

        double result = numerator / denominator;
        if (!double.IsFinite(result))
        {
            return 0.0;
        }

        // Rounding can push the ratio slightly past ±1, so it is clamped back into range.
        if (result > 1.0)
        {
            return 1.0;
        }

        if (result < -1.0)
        {
            return -1.0;
        }

        return result;
    }

    /// <summary>
    /// EdgeKey orders its two ids, so the argument order does not matter. A self-edge always has
    /// support 0.
    /// </summary>
    private static int GetSupport(Dictionary<EdgeKey, int> edges, string left, string right)
    {
        if (left == right)
        {
            return 0;
        }

        return edges.TryGetValue(new EdgeKey(left, right), out int support) ? support : 0;
    }

    /// <summary>
    /// Unknown or null ids give 0 rather than throwing, so callers may pass any string.
    /// </summary>
    private static double GetCorrelation(ReturnMatrixData matrix, string left, string right)
    {
        if (left == null || right == null)
        {
            return 0.0;
        }

        if (!matrix.IndexById.TryGetValue(left, out int leftIndex))
        {
            return 0.0;
        }

        if (!matrix.IndexById.TryGetValue(right, out int rightIndex))
        {
            return 0.0;
        }

        return matrix.CorrelationMatrix[leftIndex, rightIndex];
    }

    /// <summary>
    /// A blank id gives an empty string, and an id with no matrix row is returned unchanged.
    /// </summary>
    private static string ResolveSymbol(ReturnMatrixData matrix, string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return string.Empty;
        }

        if (matrix.IndexById.TryGetValue(identifier, out int index))
        {
            return matrix.Symbols[index];
        }

        return identifier;
    }

    /// <summary>
    /// Hurst and half-life are taken from the log price ratio ln(left) - ln(right) of the two
    /// aligned close series. If either id is missing or there are fewer than 20 closes, both come
    /// back NaN.
    /// </summary>
    private static (double Hurst, double HalfLife) ComputeLogRatioMeanReversion(
        ReturnMatrixData matrix,
        string left,
        string right)
    {
        if (!matrix.IndexById.TryGetValue(left, out int leftIndex) ||
            !matrix.IndexById.TryGetValue(right, out int rightIndex))
        {
            return (double.NaN, double.NaN);
        }

        var leftClose = matrix.ClosePrices[leftIndex];
        var rightClose = matrix.ClosePrices[rightIndex];
        int available = Math.Min(leftClose.Length, rightClose.Length);
        if (available < 20)
        {
            return (double.NaN, double.NaN);
        }

        // At most the last 500 closes are used. Example: 800 available gives startIndex 300 and
        // length 500.
        int maxBars = Math.Min(500, available);
        int startIndex = Math.Max(0, available - maxBars);
        int length = available - startIndex;
        var logRatio = new double[length];

        for (int i = 0; i < length; i++)
        {
            double leftValue = leftClose[startIndex + i];
            double rightValue = rightClose[startIndex + i];
            // A non-positive price on either side puts 0 in the ratio series at that bar rather
            // than dropping the bar.
            logRatio[i] = leftValue > 0 && rightValue > 0
                ? Math.Log(leftValue) - Math.Log(rightValue)
                : 0.0;
        }

        double hurst = PairRanking.EstimateHurst(logRatio);
        double halfLife = PairRanking.EstimateHalfLife(logRatio);
        return (hurst, halfLife);
    }

    /// <summary>
    /// Non-finite inputs are ignored. Example: (0.4, NaN, 0.6) gives 0.5, and all non-finite gives
    /// NaN.
    /// </summary>
    private static double SafeAverage(double a, double b, double c)
    {
        double sum = 0.0;
        int count = 0;

        if (double.IsFinite(a))
        {
            sum += a;
            count++;
        }

        if (double.IsFinite(b))
        {
            sum += b;
            count++;
        }

        if (double.IsFinite(c))
        {
            sum += c;
            count++;
        }

        return count > 0 ? sum / count : double.NaN;
    }

    /// <summary>
    /// Returns the largest finite input, or positive infinity if any input is positive infinity.
    /// NaN comes back only when all three are NaN or negative infinity.
    /// </summary>
    private static double SafeMax(double a, double b, double c)
    {
        double max = double.NegativeInfinity;

        if (double.IsFinite(a))
        {
            max = Math.Max(max, a);
        }

        if (double.IsFinite(b))
        {
            max = Math.Max(max, b);
        }

        if (double.IsFinite(c))
        {
            max = Math.Max(max, c);
        }

        if (double.IsPositiveInfinity(a) || double.IsPositiveInfinity(b) || double.IsPositiveInfinity(c))
        {
            return double.PositiveInfinity;
        }

        return double.IsNegativeInfinity(max) ? double.NaN : max;
    }

    /// <summary>
    /// Lower Hurst and shorter half-life score higher. Example: Hurst 0.4 and half-life 10 give
    /// 0.65*0.6 + 0.35*(1/(1+1)) = 0.565. A NaN on either side adds 0 for that part.
    /// </summary>
    private static double ComputeMeanReversionScore(double hurst, double halfLife)
    {
        double hurstComponent = 0.0;
        if (double.IsFinite(hurst))
        {
            hurstComponent = 1.0 - Math.Clamp(hurst, 0.0, 1.0);
        }

        double halfLifeComponent = 0.0;
        if (double.IsFinite(halfLife) && halfLife > 0.0)
        {
            // Half-lives of 1 or less score the full 1.0, because log10(1) is 0.
            halfLifeComponent = 1.0 / (1.0 + Math.Log10(Math.Max(1.0, halfLife)));
        }

        return Math.Clamp(0.65 * hurstComponent + 0.35 * halfLifeComponent, 0.0, 1.0);
    }

    /// <summary>
    /// The weights add to 1 and each input is clamped to 0..1, so the ranking score always lies in
    /// 0..1.
    /// </summary>
    private static double ComputeRankingScore(double stabilityScore, double correlationScore, double meanReversionScore)
    {
        return 0.45 * Math.Clamp(stabilityScore, 0.0, 1.0)
             + 0.25 * Math.Clamp(correlationScore, 0.0, 1.0)
             + 0.30 * Math.Clamp(meanReversionScore, 0.0, 1.0);
    }

    private void Report(string stage, string status, double percent, int completed, int total, int currentWindowDays)
    {
        // The delegate is copied to a local, so an unsubscribe between the null check and the call
        // cannot leave a null handler to invoke.
        var handler = ProgressChanged;
        if (handler == null)
        {
            return;
        }

        // Subscriber failures are swallowed, so progress reporting can never stop or fail the
        // analysis.
        try
        {
            handler(new CandidateFilterProgress
            {
                Stage = stage,
                Status = status,
                Percent = Math.Clamp(percent, 0.0, 1.0),
                Completed = completed,
                Total = total,
                CurrentWindowDays = currentWindowDays
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// An unordered pair of ids. The constructor stores the ordinally smaller id as Left, so (A,B)
    /// and (B,A) compare and hash equal.
    /// </summary>
    private readonly struct EdgeKey : IEquatable<EdgeKey>
    {
        public EdgeKey(string left, string right)
        {
            if (string.CompareOrdinal(left, right) <= 0)
            {
                Left = left;
                Right = right;
                return;
            }

            Left = right;
            Right = left;
        }

        public string Left { get; }
        public string Right { get; }

        public bool Equals(EdgeKey other)
        {
            return string.Equals(Left, other.Left, StringComparison.Ordinal)
                && string.Equals(Right, other.Right, StringComparison.Ordinal);
        }

        public override bool Equals(object? obj)
        {
            return obj is EdgeKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Left, Right);
        }
    }

    /// <summary>
    /// Rows of Ids, Symbols, Returns and ClosePrices share one index. ReturnTimes is the shared
    /// return time axis, and CorrelationMatrix is filled later by the correlation prefilter.
    /// </summary>
    private sealed record ReturnMatrixData(
        string[] Ids,
        string[] Symbols,
        double[][] Returns,
        DateTime[] ReturnTimes,
        Dictionary<string, int> IndexById,
        double[,] CorrelationMatrix,
        double[][] ClosePrices)
    {
        /// <summary>
        /// Each access creates a new empty instance. RunAsync sees its zero counts and returns
        /// early.
        /// </summary>
        public static ReturnMatrixData Empty => new(
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<double[]>(),
            Array.Empty<DateTime>(),
            new Dictionary<string, int>(),
            new double[0, 0],
            Array.Empty<double[]>());

        public int InstrumentCount => Ids.Length;

        public int ReturnCount => ReturnTimes.Length;
    }
}
