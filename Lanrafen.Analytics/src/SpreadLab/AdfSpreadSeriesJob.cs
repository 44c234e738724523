/*
 * Progress is written to the job's Config at 10, 40 and 90 as parameters are parsed, price buckets
 * for both instruments are loaded and the spread is computed, and the serialized result is then
 * stored in Config.Result. The numeric work runs on the thread pool through Task.Run.
 */
namespace Lanrafen.Analytics.SpreadLab;

using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Interfaces;

/// <summary>
/// Full-history ADF spread series job. It fits the spread of two instruments
/// over the requested range, then emits every finite spread value per covered
/// bucket together with the mean and standard deviation of the series.
/// </summary>
public sealed class AdfSpreadSeriesJob : JobHandler
{
  public AdfSpreadSeriesJob(JobConfig config, IHistoryService history)
    : base(config, history) { }

  protected override async Task Start(System.Threading.CancellationToken token)
  {
    var p = JsonSerializer.Deserialize<AdfSpreadSeriesParams>(Config.Parameters)!;
    Config.Progress = 10;

    var buckets = (await History.GetPriceBucketsAsync(
      p.Start, p.End, p.Bucket, [p.ConfigA, p.ConfigB]).ConfigureAwait(false)).ToList();
    Config.Progress = 40;

    token.ThrowIfCancellationRequested();
    // The token only stops the task before it starts; once ComputeAdfSpreadSeries is running, it
    // finishes regardless.
    var result = await Task.Run(() => ComputeAdfSpreadSeries(p, buckets), token);
    Config.Progress = 90;

    Config.Result = SpreadLabJson.Serialize(result);
  }

  private static AdfSpreadSeriesResult ComputeAdfSpreadSeries(
    AdfSpreadSeriesParams p,
    System.Collections.Generic.List<Lanrafen.Model.App.Bucket> buckets)
  {
    // A null Symbol falls back to Identifier for the label only; matrix lookups always use
    // Identifier.
    var symbolA = p.ConfigA.Symbol ?? p.ConfigA.Identifier;
    var symbolB = p.ConfigB.Symbol ?? p.ConfigB.Identifier;

    var matrix = new MatrixTable(buckets);
    // A missing column for either instrument yields an empty result with zero mean and deviation,
    // not an exception.
    if (!matrix.Columns.ContainsKey(p.ConfigA.Identifier)
      || !matrix.Columns.ContainsKey(p.ConfigB.Identifier))
    {
      return new AdfSpreadSeriesResult(symbolA, symbolB, 0, 0,
        Array.Empty<AdfSpreadPointDto>());
    }

    var raw = PValueTest.RunCurveFit(matrix, p.ConfigA.Identifier, p.ConfigB.Identifier);
    var dataA = matrix.Columns[p.ConfigA.Identifier];
    var points = new System.Collections.Generic.List<AdfSpreadPointDto>(
      Math.Min(raw.Length, dataA.Count));
    double sum = 0;

    // Index i pairs each fitted value with instrument A's timestamp, bounded by the shorter
    // sequence; non-finite values are dropped, so mean and deviation cover only the points
    // emitted.
    for (int i = 0; i < raw.Length && i < dataA.Count; i++)
    {
      var value = raw[i];
      if (!double.IsFinite(value)) continue;
      sum += value;
      points.Add(new AdfSpreadPointDto(
        new DateTimeOffset(dataA[i].DateTime).ToUnixTimeSeconds(),
        value));
    }

    if (points.Count == 0)
    {
      return new AdfSpreadSeriesResult(symbolA, symbolB, 0, 0,
        Array.Empty<AdfSpreadPointDto>());
    }

    var mean = sum / points.Count;
    double variance = 0;
    foreach (var point in points)
    {
      var diff = point.Value - mean;
      variance += diff * diff;
    }
    // This is the sample deviation (n − 1). For values 1 and 3, the mean is 2, the
    // squared-difference sum is 2 and the result is √2 ≈ 1.414; a single point gives 0.
    var stdDev = points.Count > 1 ? Math.Sqrt(variance / (points.Count - 1)) : 0;

    return new AdfSpreadSeriesResult(symbolA, symbolB, mean, stdDev, points.ToArray());
  }

  private record AdfSpreadSeriesParams(
    InstrumentConfig ConfigA,
    InstrumentConfig ConfigB,
    DateTime Start,
    DateTime End,
    int Bucket);

  /// <summary>
  /// Time is Unix seconds, derived from instrument A's bucket DateTime.
  /// </summary>
  private record AdfSpreadPointDto(
    long Time,
    double Value);

  private record AdfSpreadSeriesResult(
    string SymbolA,
    string SymbolB,
    double Mean,
    double StdDev,
    AdfSpreadPointDto[] Points);
}
