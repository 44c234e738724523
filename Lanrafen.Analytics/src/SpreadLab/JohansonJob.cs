/*
 * Runs one Johansen cointegration job: it reads JSON parameters from Config.Parameters, loads
 * price buckets from the history service, runs the estimation on a thread-pool task, and stores
 * the serialized result in Config.Result. Config.Progress moves to 10, 30 and 90 as each of these
 * stages finishes. ComputeJohansen builds one matrix that feeds the regime estimate, the
 * diagnostics and the spread series. When the regime has no weights, it returns an empty result
 * that keeps only the rank and the first test statistic. Otherwise it packs one named result, a
 * time-sorted spread series and optional half-life diagnostics, with non-finite numbers replaced
 * by 0.
 */
using System.Text.Json;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Interfaces;

namespace Lanrafen.Analytics.SpreadLab;

/// <summary>
///     Runs a Johansen cointegration test across N instruments and emits the
///     eigenvector weights, eigenvalue, and test statistics.
/// </summary>
public sealed class JohansonJob : JobHandler
{
    const double DefaultHalfLife = 0;

    public JohansonJob(JobConfig config, IHistoryService history) : base(config, history)
    {
    }

    protected override async Task Start(CancellationToken token)
    {
        JohansonJobParams? p = JsonSerializer.Deserialize<JohansonJobParams>(Config.Parameters);
        Config.Progress = 10;

        List<Bucket> buckets = await History.GetPriceBucketsAsync(p.Start, p.End, p.BucketSize, p.Configs);
        Config.Progress = 30;

        // Cancellation is checked between the data fetch and the estimation, so a job cancelled
        // during the fetch never starts the heavy computation.
        token.ThrowIfCancellationRequested();

        // The token goes to Task.Run, which skips starting if it is already cancelled, and into
        // ComputeJohansen itself.
        JohansonJobResult result = await Task.Run(() => ComputeJohansen(p, buckets, token), token);
        Config.Progress = 90;
        Config.Result = SpreadLabJson.Serialize(result);
    }

    private static JohansonJobResult ComputeJohansen(JohansonJobParams p, List<Bucket> buckets, CancellationToken token)
    {
        JohansonParameter param = p.JohansonParameter;
        // These four settings overwrite whatever the JSON supplied, so this job always works on
        // log prices with the raw data kept.
        param.UseLogPrices = true;
        param.UseFastFraction = false;
        param.UseKF = false;
        param.KeepData = true;

        // The same matrix instance is passed to EstimateRegime, GetDiagnostics and later GetPrice.
        MatrixTable matrix = new(buckets);
        CointegrationRegime regime = JohansenHelper.EstimateRegime(param, matrix);
        JohansenDiagnostics diag = JohansenHelper.GetDiagnostics(param, matrix);

        // A null regime or an empty weight vector takes this early exit, with half-life 0, an
        // empty series and no half-life diagnostics.
        if (regime is null || regime.Weights.Length == 0)
        {
            JohansonResult[] emptyResults = Array.Empty<JohansonResult>();
            bool emptyIsCointegrated = false;
            int emptyRank = diag?.Rank ?? 0;
            #pragma warning disable CA1508
            // Column 1 of row 0 is the 95% critical value, the same cell read into tstatCrit95 on
            // the main path.
            double emptyTStat = diag is not null && diag.MaxEigenStats?.Length > 0 ? diag.MaxEigenStats[0] : 0;
            #pragma warning restore CA1508
            return new JohansonJobResult(
                emptyResults,
                emptyIsCointegrated, 
                emptyRank, 
                0, 
                SanitizeFinite(emptyTStat), 
                diag?.MaxEigenCriticalValues?.GetLength(0) > 0 ? 
                    SanitizeFinite(diag.MaxEigenCriticalValues[0, 1]) : 0,
                "No cointegration detected",
                Array.Empty<SpreadPointDto>(),
                null);
        }

        // Only index 0 of each diagnostic array is used, and a null or empty array yields 0.
        double eval = diag?.EigenValues?.Length > 0 ? SanitizeFinite(diag.EigenValues[0]) : 0;
        double tstat = diag?.MaxEigenStats?.Length > 0 ? SanitizeFinite(diag.MaxEigenStats[0]) : 0;
        // Row 0, columns 0, 1 and 2 map to the 90%, 95% and 99% critical values.
        double tstatCrit90 = diag?.MaxEigenCriticalValues?.GetLength(0) > 0
                                 ? SanitizeFinite(diag.MaxEigenCriticalValues[0, 0])
                                 : 0;
        double tstatCrit95 = diag?.MaxEigenCriticalValues?.GetLength(0) > 0
                                 ? SanitizeFinite(diag.MaxEigenCriticalValues[0, 1])
                                 : 0;
        double tstatCrit99 = diag?.MaxEigenCriticalValues?.GetLength(0) > 0
                                 ? SanitizeFinite(diag.MaxEigenCriticalValues[0, 2])
                                 : 0;

        // The name joins the symbols in config order, for example "AAA, BBB".
        string nameStr = string.Join(", ", p.Configs.Select(x => x.Symbol));
        JohansonResult res = new(nameStr)
        {
            Name = nameStr,
            EigenVector = regime.Weights,
            EigenValue = eval,
            HalfLife = SanitizeFinite(regime.HalfLife),
            TestStat = tstat,
            CriticalValue90 = tstatCrit90,
            CriticalValue95 = tstatCrit95,
            CriticalValue99 = tstatCrit99
        };

        SpreadPointDto[] seriesArr = Array.Empty<SpreadPointDto>();
        try
        {
            // Each timestamp is read as UTC and turned into Unix seconds, then sorted ascending.
            // Any exception leaves the series empty, so the statistics are still returned.
            seriesArr = JohansenHelper.GetPrice(matrix, res)
                                      .Select(kvp => new SpreadPointDto(
                                                  new DateTimeOffset(kvp.Key, TimeSpan.Zero).ToUnixTimeSeconds(),
                                                  SanitizeFinite(kvp.Value)))
                                      .OrderBy(p2 => p2.Time)
                                      .ToArray();
        }
        catch
        {
            // Ignore computation failure on series generation
        }

        // Map half-life diagnostics
        HalfLifeDiagnosticsDto? diagDto = null;
        // The diagnostics DTO stays null when the regime carries no half-life model.
        if (regime.HalfLifeDiagnostics is { } diagModel)
        {
            diagDto = new HalfLifeDiagnosticsDto(
                SanitizeFinite(diagModel.Alpha),
                SanitizeFinite(diagModel.Beta),
                SanitizeFinite(diagModel.BetaStdError),
                SanitizeFinite(diagModel.R2),
                diagModel.Observations,
                diagModel.IsValid);
        }

        // The top-level TestStat and Crit95 repeat the values stored on the single result entry.
        return new JohansonJobResult(new[] { res },
                                     regime.IsCointegrated,
                                     regime.Rank,
                                     SanitizeFinite(regime.HalfLife),
                                     tstat,
                                     tstatCrit95,
                                     regime.IsCointegrated ? "Cointegrated" : "No cointegration",
                                     seriesArr,
                                     diagDto);
    }

    /// <summary>
    /// NaN and ±Infinity become the fallback, so NaN returns 0 and 1.5 returns 1.5.
    /// </summary>
    private static double SanitizeFinite(double value, double fallback = 0)
        => double.IsFinite(value) ? value : fallback;

    /// <summary>
    /// Deserialized from Config.Parameters.
    /// </summary>
    private record JohansonJobParams(
        InstrumentConfig[] Configs,
        DateTime Start,
        DateTime End,
        int BucketSize,
        double OffSet,
        JohansonParameter JohansonParameter,
        int VECMLag);

    private record HalfLifeDiagnosticsDto(
        double Alpha,
        double Beta,
        double BetaStdError,
        double R2,
        int Observations,
        bool IsValid);

    private record SpreadPointDto(long Time, double Value);

    /// <summary>
    /// Serialized through SpreadLabJson into Config.Result.
    /// </summary>
    private record JohansonJobResult(
        JohansonResult[] TestDatas,
        bool IsCointegrated,
        int Rank,
        double HalfLife,
        double TestStat,
        double Crit95,
        string StatusDetail,
        SpreadPointDto[] SpreadSeries,
        HalfLifeDiagnosticsDto? HalfLifeDiagnostics);
}
