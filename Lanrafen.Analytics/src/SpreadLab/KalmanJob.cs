/*
 * Runs a Kalman hedge-ratio job for a target and hedge instrument pair. Parameters are read from
 * the job config's JSON, and price buckets for both instruments are fetched from the history
 * service. The Kalman trace and its summary diagnostics are then computed on a thread-pool thread.
 * Progress on the shared Config object steps through 10, 35 and 90, and the serialized result is
 * stored in Config.Result. If either column is missing or the series are empty, the job returns an
 * empty trace with null diagnostics instead of failing.
 */
using System.Text.Json;

using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Interfaces;

namespace Lanrafen.Analytics.SpreadLab;

public sealed class KalmanJob(JobConfig config, IHistoryService history) : JobHandler(config, history)
{
    protected override async Task Start(CancellationToken token)
    {
        KalmanJobParams parameters =
            JsonSerializer.Deserialize<KalmanJobParams>(Config.Parameters)
            ?? throw new InvalidOperationException("Kalman parameters are incomplete.");

        // JSON that omits a member leaves that constructor parameter null, and ComputeResult
        // dereferences all three members, so they are rejected here.
        if (parameters.Target is null || parameters.Hedge is null || parameters.Config is null)
        {
            throw new InvalidOperationException("Kalman parameters are incomplete.");
        }

        Config.Progress = 10;
        System.Collections.Generic.List<Model.App.Bucket> buckets = await History.GetPriceBucketsAsync(
            parameters.Start,
            parameters.End,
            parameters.Bucket,
            [parameters.Target, parameters.Hedge]).ConfigureAwait(false);
        Config.Progress = 35;

        // The token is observed here and when Task.Run queues the work. Once ComputeResult starts,
        // it runs to completion.
        token.ThrowIfCancellationRequested();

        KalmanJobResult result = await Task
            .Run(() => ComputeResult(parameters, buckets), token)
            .ConfigureAwait(false);

        Config.Progress = 90;
        Config.Result = SpreadLabJson.Serialize(result);
    }

    private static KalmanJobResult ComputeResult(KalmanJobParams parameters, System.Collections.Generic.List<Model.App.Bucket> buckets)
    {
        MatrixTable table = new(buckets);
        // Columns are keyed by Identifier. If either instrument has no column in the bucket table,
        // the result carries an empty trace and a SampleCount of 0.
        if (!table.Columns.TryGetValue(parameters.Target.Identifier, out var targetSeries) ||
            !table.Columns.TryGetValue(parameters.Hedge.Identifier, out var hedgeSeries))
        {
            return new KalmanJobResult(
                parameters.Target.Symbol ?? parameters.Target.Identifier,
                parameters.Hedge.Symbol ?? parameters.Hedge.Identifier,
                parameters.Config,
                Array.Empty<KalmanTracePointDto>(),
                new KalmanDiagnosticsDto(null, null, 0, null, null, null));
        }

        // Both series are cut to the shorter length and paired by position. Timestamps come from
        // the target series. For example, 100 target buckets and 98 hedge buckets give n = 98.
        int n = Math.Min(targetSeries.Count, hedgeSeries.Count);
        if (n == 0)
        {
            return new KalmanJobResult(
                parameters.Target.Symbol ?? parameters.Target.Identifier,
                parameters.Hedge.Symbol ?? parameters.Hedge.Identifier,
                parameters.Config,
                Array.Empty<KalmanTracePointDto>(),
                new KalmanDiagnosticsDto(null, null, 0, null, null, null));
        }

        double[] target = targetSeries.Take(n).Select(x => x.Close).ToArray();
        double[] hedge = hedgeSeries.Take(n).Select(x => x.Close).ToArray();
        DateTime[] times = targetSeries.Take(n).Select(x => x.DateTime).ToArray();

        KalmanHedgeEstimator estimator = new(parameters.Config);
        var trace = estimator.RunTrace(target, hedge).Points;
        KalmanTracePointDto[] points = new KalmanTracePointDto[trace.Count];
        List<double> residuals = new(trace.Count);
        List<double> innovations = new(trace.Count);
        List<double> rValues = new(trace.Count);
        List<double> qBetas = new(trace.Count);

        // Non-finite values are written as 0 in the DTO. Only finite values go into the diagnostic
        // lists, so those zeros do not shift the mean or the medians.
        for (int i = 0; i < trace.Count && i < times.Length; i++)
        {
            var point = trace[i];
            points[i] = new KalmanTracePointDto(
                new DateTimeOffset(times[i]).ToUnixTimeSeconds(),
                SanitizeFinite(point.Target),
                SanitizeFinite(point.Hedge),
                SanitizeFinite(point.Y),
                SanitizeFinite(point.X),
                SanitizeFinite(point.Alpha),
                SanitizeFinite(point.Beta),
                SanitizeFinite(point.Residual),
                SanitizeFinite(point.NormalizedInnovation),
                SanitizeFinite(point.R),
                SanitizeFinite(point.QBeta),
                SanitizeFinite(point.BetaStd));

            if (double.IsFinite(point.Residual)) residuals.Add(point.Residual);
            if (double.IsFinite(point.NormalizedInnovation)) innovations.Add(point.NormalizedInnovation);
            if (double.IsFinite(point.R)) rValues.Add(point.R);
            if (double.IsFinite(point.QBeta)) qBetas.Add(point.QBeta);
        }

        // The half-life uses only finite residuals. Ljung-Box runs on finite normalized
        // innovations with 20 lags, and a non-finite p-value is reported as null.
        double? halfLife = KalmanDiagnostics.EstimateHalfLife(residuals.ToArray());
        var ljungBox = KalmanDiagnostics.LjungBox(innovations.ToArray(), 20);
        // SampleCount is the full trace length and includes points whose values were sanitized to
        // 0.
        KalmanDiagnosticsDto diagnostics = new(
            halfLife,
            double.IsFinite(ljungBox.PValue) ? ljungBox.PValue : null,
            points.Length,
            residuals.Count > 0 ? residuals.Average() : null,
            MedianOrNull(rValues),
            MedianOrNull(qBetas));

        return new KalmanJobResult(
            parameters.Target.Symbol ?? parameters.Target.Identifier,
            parameters.Hedge.Symbol ?? parameters.Hedge.Identifier,
            parameters.Config,
            points,
            diagnostics);
    }

    /// <summary>
    /// NaN and infinities become 0, so the serialized trace holds only finite numbers.
    /// </summary>
    private static double SanitizeFinite(double value) =>
        double.IsFinite(value) ? value : 0d;

    /// <summary>
    /// The caller's list is sorted in place. An even count averages the two middle values:
    /// [1,3,4,8] gives mid 2 and (3+4)/2 = 3.5. An odd count takes the middle value: [1,3,4] gives
    /// 3.
    /// </summary>
    private static double? MedianOrNull(List<double> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        values.Sort();
        int mid = values.Count / 2;
        return values.Count % 2 == 0 ? (values[mid - 1] + values[mid]) / 2d : values[mid];
    }

    /// <summary>
    /// Shape of the Config.Parameters JSON. Start, End and Bucket are passed to
    /// GetPriceBucketsAsync unchanged.
    /// </summary>
    private sealed record KalmanJobParams(InstrumentConfig Target, InstrumentConfig Hedge, DateTime Start, DateTime End, int Bucket, KalmanHedgeConfig Config);
    
    /// <summary>
    /// Target and Hedge come from the estimator point's Target and Hedge. ObservedTarget and
    /// ObservedHedge come from its Y and X.
    /// </summary>
    private sealed record KalmanTracePointDto(
        long Time,
        double Target,
        double Hedge,
        double ObservedTarget,
        double ObservedHedge,
        double Alpha,
        double Beta,
        double Residual,
        double NormalizedInnovation,
        double R,
        double QBeta,
        double BetaStd);

    private sealed record KalmanDiagnosticsDto(
        double? HalfLife,
        double? LjungBoxPValue,
        int SampleCount,
        double? ResidualMean,
        double? MedianR,
        double? MedianQBeta);

    /// <summary>
    /// Each symbol falls back to the instrument's Identifier when its Symbol is null.
    /// </summary>
    private sealed record KalmanJobResult(
        string TargetSymbol,
        string HedgeSymbol,
        KalmanHedgeConfig Config,
        KalmanTracePointDto[] Trace,
        KalmanDiagnosticsDto Diagnostics);
}
