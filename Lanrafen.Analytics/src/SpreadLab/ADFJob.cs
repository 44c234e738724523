/*
 * Runs a pair-statistics job. It reads JSON parameters from the job config, fetches bucketed price
 * history for the configured instruments, and runs PValueTest over a MatrixTable on a worker
 * thread. Each result then becomes a row whose non-finite numbers are replaced, so that strict
 * JSON serialization succeeds. Progress is set to 10, 30 and 90 along the way. Rows are sorted by
 * descending Score and stored in Config.Result with their count.
 */
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Interfaces;
using Lanrafen.Model.App;

namespace Lanrafen.Analytics.SpreadLab;

public sealed class ADFJob: JobHandler
{
    /// <summary>
    /// Replaces positive infinity (negated for negative infinity) and is the NaN fallback for
    /// half-life and SSD, keeping those values large but finite.
    /// </summary>
    private const double LargeFiniteValue = 1_000_000_000.0;

    public ADFJob(JobConfig config, IHistoryService history): base(config, history) 
    {
    }

    protected override async Task Start(CancellationToken token)
    {
        var p = System.Text.Json.JsonSerializer.Deserialize<ADFJobParams>(Config.Parameters)!;
        Config.Progress = 10;

        var buckets = await History.GetPriceBucketsAsync(p.Start, p.End, p.Bucket, p.Configs);
        Config.Progress = 30;
        token.ThrowIfCancellationRequested();

        // The token only stops the test if it fires before Task.Run starts the work; the test
        // itself is not given the token.
        var results = await Task.Run(() => PValueTest.Test(new MatrixTable(buckets), p.Configs), token);
        Config.Progress = 90;

        var rows = SanitizeResults(results);

        // Comparing b to a gives descending order; NaN scores were already turned into 0, so the
        // comparison sees only finite values.
        rows.Sort((a, b) => b.Score.CompareTo(a.Score));
        Config.Result = SpreadLabJson.Serialize(new ADFJobResult(rows, rows.Count));
    }

    // Keep result rows strict-JSON serializable even when upstream statistics return NaN/Infinity.
    private static List<ADFJobResultRow> SanitizeResults(List<ADFResult> results)
    {
        var rows = new List<ADFJobResultRow>(results.Count);
        var sanitizedCount = 0;
        foreach (var r in results)
        {
            // A row counts once in the log total, however many of its fields are non-finite.
            if (!IsFinite(r.PValue) ||
                !IsFinite(r.GFValue) ||
                !IsFinite(r.Score) ||
                !IsFinite(r.Hurst) ||
                !IsFinite(r.HalfLife) ||
                !IsFinite(r.Ssd) ||
                !IsFinite(r.CoRelationValue))
            {
                sanitizedCount++;
            }

            rows.Add(new ADFJobResultRow(
                r.IdA ?? string.Empty,
                r.IdB ?? string.Empty,
                r.SymbolA ?? string.Empty,
                r.SymbolB ?? string.Empty,
                SanitizeFinite(r.PValue, 1.0),
                SanitizeFinite(r.GFValue, 0.0),
                SanitizeFinite(r.Score, 0.0),
                SanitizeFinite(r.Hurst, 0.5),
                SanitizeFinite(r.HalfLife, LargeFiniteValue),
                SanitizeFinite(r.Ssd, LargeFiniteValue),
                SanitizeFinite(r.CoRelationValue, 0.0)));
        }

        if (sanitizedCount > 0)
        {
            LogEngine.LogAdmin("ADF Job", $"Sanitized {sanitizedCount} non-finite result rows before JSON serialization.", nameof(SanitizeResults));
        }

        return rows;
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// NaN takes the per-field fallback, while infinities ignore it. For example, a NaN PValue
    /// becomes 1.0, a positive infinite HalfLife becomes 1e9, and a negative infinite Score becomes
    /// -1e9.
    /// </summary>
    private static double SanitizeFinite(double value, double fallback)
    {
        if (double.IsNaN(value))
        {
            return fallback;
        }

        if (double.IsPositiveInfinity(value))
        {
            return LargeFiniteValue;
        }

        if (double.IsNegativeInfinity(value))
        {
            return -LargeFiniteValue;
        }

        return value;
    }

    private record ADFJobParams(InstrumentConfig[] Configs, int Bucket, DateTime Start, DateTime End);
    private sealed record ADFJobResultRow(
        string IdA,
        string IdB,
        string SymbolA,
        string SymbolB,
        double PValue,
        double GFValue,
        double Score,
        double Hurst,
        double HalfLife,
        double Ssd,
        double CoRelationValue
    );
    /// <summary>
    /// PairCount is always set to Results.Count.
    /// </summary>
    private record ADFJobResult(List<ADFJobResultRow> Results, int PairCount);
}
