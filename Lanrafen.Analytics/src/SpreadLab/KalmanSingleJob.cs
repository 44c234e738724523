/*
 * Runs a one-instrument Kalman filter job and stores a serialized trace plus summary diagnostics
 * on the job config. Start reads the JSON parameters and loads price buckets for the single target
 * from the history service. It then hands them to ComputeResult on the thread pool, updating
 * Config.Progress at fixed checkpoints. ComputeResult filters the target's closes and turns each
 * filter point into a DTO, replacing non-finite values with zero. It also collects only finite
 * values for half-life, Ljung-Box and median statistics.
 */
using System.Text.Json;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.Interfaces;

namespace Lanrafen.Analytics.SpreadLab;

public sealed class KalmanSingleJob(JobConfig config, IHistoryService history) : JobHandler(config, history)
{
  protected override async Task Start(CancellationToken token)
  {
    // A null deserialization result and a missing Target or Config both raise the same error.
    KalmanSingleJobParams parameters = JsonSerializer.Deserialize<KalmanSingleJobParams>(Config.Parameters)
      ?? throw new InvalidOperationException("Kalman single parameters are incomplete.");
    if (parameters.Target == null || parameters.Config == null)
      throw new InvalidOperationException("Kalman single parameters are incomplete.");

    Config.Progress = 10;
    // Only the target instrument is requested, so the table built later holds at most its column.
    var buckets = await History
      .GetPriceBucketsAsync(parameters.Start, parameters.End, parameters.Bucket, new[] { parameters.Target })
      .ConfigureAwait(false);
    Config.Progress = 35;

    // Cancellation is checked once before the CPU-bound step; Task.Run only honours the token if
    // it is cancelled before the work starts.
    token.ThrowIfCancellationRequested();
    KalmanSingleJobResult result = await Task.Run(() => ComputeResult(parameters, buckets), token).ConfigureAwait(false);
    Config.Progress = 90;
    Config.Result = SpreadLabJson.Serialize(result);
  }

  private static KalmanSingleJobResult ComputeResult(
    KalmanSingleJobParams parameters,
    List<Lanrafen.Model.App.Bucket> buckets)
  {
    var table = new MatrixTable(buckets);
    // A missing or empty column yields an empty trace and diagnostics with a sample count of zero
    // instead of an error.
    if (!table.Columns.TryGetValue(parameters.Target.Identifier, out List<Lanrafen.Model.App.Bucket>? targetBuckets) ||
        targetBuckets.Count == 0)
    {
      return new KalmanSingleJobResult(
        parameters.Target.Symbol ?? parameters.Target.Identifier,
        parameters.Config,
        Array.Empty<KalmanSingleTracePointDto>(),
        new KalmanDiagnosticsDto(null, null, 0, null, null, null));
    }

    double[] closes = targetBuckets.Select(x => x.Close).ToArray();
    DateTime[] timestamps = targetBuckets.Select(x => x.DateTime).ToArray();
    KalmanSingleEstimator estimator = new(parameters.Config);
    var run = estimator.RunTrace(closes);
    KalmanSingleTracePointDto[] trace = new KalmanSingleTracePointDto[run.Points.Count];
    List<double> residuals = new(run.Points.Count);
    List<double> innovations = new(run.Points.Count);
    List<double> rValues = new(run.Points.Count);
    List<double> qValues = new(run.Points.Count);

    // The loop stops at the shorter of the filter output and the timestamp array.
    for (int i = 0; i < run.Points.Count && i < timestamps.Length; i++)
    {
      KalmanSingleTracePoint point = run.Points[i];
      long time = new DateTimeOffset(timestamps[i]).ToUnixTimeSeconds();
      trace[i] = new KalmanSingleTracePointDto(
        time,
        SanitizeFinite(point.Price),
        SanitizeFinite(point.Observed),
        SanitizeFinite(point.Level),
        SanitizeFinite(point.LevelStd),
        SanitizeFinite(point.PredictedLevelStd),
        SanitizeFinite(point.NormalizedInnovation),
        SanitizeFinite(point.R),
        SanitizeFinite(point.Q));

      // Non-finite values are left out of the diagnostic lists, while the trace above keeps them
      // as zero.
      if (double.IsFinite(point.Observed) && double.IsFinite(point.Level))
        residuals.Add(point.Observed - point.Level);
      if (double.IsFinite(point.NormalizedInnovation))
        innovations.Add(point.NormalizedInnovation);
      if (double.IsFinite(point.R))
        rValues.Add(point.R);
      if (double.IsFinite(point.Q))
        qValues.Add(point.Q);
    }

    double? halfLife = KalmanDiagnostics.EstimateHalfLife(residuals.ToArray());
    // Lag 20 is passed to the Ljung-Box test, and a non-finite p-value is reported as null.
    LjungBoxResult ljungBox = KalmanDiagnostics.LjungBox(innovations.ToArray(), 20);
    KalmanDiagnosticsDto diagnostics = new(
      halfLife,
      double.IsFinite(ljungBox.PValue) ? ljungBox.PValue : null,
      trace.Length,
      residuals.Count > 0 ? residuals.Average() : null,
      MedianOrNull(rValues),
      MedianOrNull(qValues));

    return new KalmanSingleJobResult(
      parameters.Target.Symbol ?? parameters.Target.Identifier,
      parameters.Config,
      trace,
      diagnostics);
  }

  /// <summary>
  /// Maps NaN and both infinities to 0 so the serialized trace holds only finite numbers.
  /// </summary>
  private static double SanitizeFinite(double value)
  {
    return double.IsFinite(value) ? value : 0;
  }

  private static double? MedianOrNull(List<double> values)
  {
    if (values.Count == 0)
      return null;

    // Sorts the caller's list in place. For example, [3, 1, 2, 5] becomes [1, 2, 3, 5], mid is 2,
    // and the result is (2 + 3) / 2 = 2.5.
    values.Sort();
    int mid = values.Count / 2;
    return values.Count % 2 == 0 ? (values[mid - 1] + values[mid]) / 2 : values[mid];
  }

  /// <summary>
  /// Shape of the JSON in Config.Parameters; Bucket is passed unchanged to the history service.
  /// </summary>
  private sealed record KalmanSingleJobParams(
    Lanrafen.Model.Configs.InstrumentConfig Target,
    DateTime Start,
    DateTime End,
    int Bucket,
    KalmanSingleConfig Config);

  /// <summary>
  /// Time is in Unix seconds; every double is already passed through SanitizeFinite.
  /// </summary>
  private sealed record KalmanSingleTracePointDto(
    long Time,
    double Price,
    double Observed,
    double Level,
    double LevelStd,
    double PredictedLevelStd,
    double NormalizedInnovation,
    double R,
    double Q);

  private sealed record KalmanDiagnosticsDto(
    double? HalfLife,
    double? LjungBoxPValue,
    int SampleCount,
    double? ResidualMean,
    double? MedianR,
    double? MedianQBeta);

  private sealed record KalmanSingleJobResult(
    string TargetSymbol,
    KalmanSingleConfig Config,
    KalmanSingleTracePointDto[] Trace,
    KalmanDiagnosticsDto Diagnostics);
}
