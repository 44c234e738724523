/*
 * Runs a correlation analysis as a job. It reads parameters from the config, loads price buckets
 * from history, and runs the correlation test on a worker thread. It then stores the serialized
 * result on the config, raising progress from 10 to 30 to 90 along the way. Rows are sanitized so
 * the result holds only non-null rows with non-null symbols and finite values.
 */
using System.Text.Json;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.Interfaces;

namespace Lanrafen.Analytics.SpreadLab;

public sealed class CorrelationJob(JobConfig config, IHistoryService history) : JobHandler(config, history)
{
    protected override async Task Start(CancellationToken token)
    {
        // A JSON literal null deserializes to null and throws here; malformed JSON throws from the
        // serializer instead.
        var p = JsonSerializer.Deserialize<CorrelationJobParams>(Config.Parameters)
                ?? throw new InvalidOperationException("Invalid correlation job parameters.");

        Config.Progress = 10;
        var buckets = await History.GetPriceBucketsAsync(p.Start, p.End, p.Bucket, p.Configs);

        Config.Progress = 30;
        // Cancellation is checked only here, before the heavy step; the token passed to Task.Run
        // only stops a task that has not started yet.
        token.ThrowIfCancellationRequested();
        var result = await Task.Run(async () =>
        {
            var r = await CoRelationTest.Run(new MatrixTable(buckets), p.Configs.ToList(), (CoRelationInputMode)p.InputMode, (CoRelationMethod)p.Method);
            return new CorrelationJobResult(
                Days1: SanitizeRows(r.Days1),
                Days3: SanitizeRows(r.Days3),
                Days7: SanitizeRows(r.Days7),
                Days30: SanitizeRows(r.Days30),
                Average: SanitizeRows(r.Average),
                Message: r.Message ?? string.Empty);
        }, token);

        Config.Progress = 90;
        Config.Result = SpreadLabJson.Serialize(result);
    }

    private static CorrelationRow[] SanitizeRows(IEnumerable<Lanrafen.Model.App.ADFResult>? rows)
    {
        if (rows == null)
        {
            return [];
        }

        // Null rows are dropped, and missing symbols become empty strings.
        return rows
            .Where(x => x != null)
            .Select(x => new CorrelationRow(
                x.SymbolA ?? string.Empty,
                x.SymbolB ?? string.Empty,
                SanitizeFinite(x.CoRelationValue)))
            .ToArray();
    }

    private static double SanitizeFinite(double value)
    {
        // NaN and positive or negative infinity all map to 0, so a value of NaN is stored as 0.
        return double.IsFinite(value) ? value : 0;
    }

    private sealed record CorrelationJobParams(Lanrafen.Model.Configs.InstrumentConfig[] Configs, int Bucket, DateTime Start, DateTime End, int InputMode, int Method);

    private sealed record CorrelationRow(string SymbolA, string SymbolB, double CoRelationValue);

    private sealed record CorrelationJobResult(
        CorrelationRow[] Days1,
        CorrelationRow[] Days3,
        CorrelationRow[] Days7,
        CorrelationRow[] Days30,
        CorrelationRow[] Average,
        string Message);
}
