/*
 * Keeps parameter sets and results in two dictionaries keyed by run id, and runs them through a
 * runner delegate supplied at construction. Callers register parameters by writing to
 * ParametersByRunId directly, then call RunNow, which passes them to the runner and stores what it
 * returns. Duplicate builds new config objects, copying each listed property, so editing a copy's
 * configs leaves the source's untouched. Reset swaps in factory-built parameters and drops the
 * stored result, so an old result is never paired with new settings.
 */
using Lanrafen.Analytics.IntegrationEngines;
using System;
using System.Collections.Generic;

namespace SeldaTia.Component.Pages.Tests;

/// <summary>
/// Carries both pairs and single-series settings at once, and each config starts as a fresh
/// instance, so a new parameter set has no null configs unless one is assigned.
/// </summary>
public sealed class KalmanRunParameters
{
    public string RunId { get; set; } = string.Empty;
    public KalmanRunMode Mode { get; set; }

    public KalmanHedgeConfig PairsConfig { get; set; } = new KalmanHedgeConfig();
    public KalmanSingleConfig SingleConfig { get; set; } = new KalmanSingleConfig();
    public KalmanSingleModel SingleModel { get; set; }
    public KalmanLevelSlopeConfig SingleLevelSlopeConfig { get; set; } = new KalmanLevelSlopeConfig();
    public double SingleLevelResponsiveness { get; set; } = 1.0;
    public double SingleTrendSensitivity { get; set; } = 0.01;
}

public sealed class KalmanRunResult
{
    /// <summary>
    /// Null time, trace lists or run id never become empty values here except the three
    /// collections, which fall back to empty arrays so readers can enumerate without null checks;
    /// diagnostics is stored as given.
    /// </summary>
    public KalmanRunResult(
        string runId,
        KalmanRunMode mode,
        DateTime[] time,
        IReadOnlyList<KalmanHedgeTracePoint> pairsTrace,
        IReadOnlyList<KalmanSingleTracePoint> singleTrace,
        KalmanDiagnosticsSummary diagnostics)
    {
        RunId = runId;
        Mode = mode;
        Time = time ?? Array.Empty<DateTime>();
        PairsTrace = pairsTrace ?? Array.Empty<KalmanHedgeTracePoint>();
        SingleTrace = singleTrace ?? Array.Empty<KalmanSingleTracePoint>();
        Diagnostics = diagnostics;
    }

    public string RunId { get; }
    public KalmanRunMode Mode { get; }
    public DateTime[] Time { get; }
    public IReadOnlyList<KalmanHedgeTracePoint> PairsTrace { get; }
    public IReadOnlyList<KalmanSingleTracePoint> SingleTrace { get; }
    public KalmanDiagnosticsSummary Diagnostics { get; }
}

public sealed class KalmanRunManager
{
    /// <summary>
    /// Invoked synchronously inside RunNow; it is not checked for null here.
    /// </summary>
    private readonly Func<KalmanRunParameters, KalmanRunResult> _runner;

    public KalmanRunManager(Func<KalmanRunParameters, KalmanRunResult> runner)
    {
        _runner = runner;
    }

    /// <summary>
    /// Public and mutable: entries added here are the only ones RunNow, Duplicate and Reset can
    /// find.
    /// </summary>
    public Dictionary<string, KalmanRunParameters> ParametersByRunId { get; } = new();
    public Dictionary<string, KalmanRunResult> ResultsByRunId { get; } = new();

    /// <summary>
    /// Returns null for an unregistered id. Otherwise the new result replaces any earlier one under
    /// the same id; if the runner throws, the earlier result stays in place.
    /// </summary>
    public KalmanRunResult? RunNow(string runId)
    {
        if (!ParametersByRunId.TryGetValue(runId, out var parameters))
        {
            return null;
        }

        var result = _runner(parameters);
        ResultsByRunId[runId] = result;
        return result;
    }

    /// <summary>
    /// An unknown source id is a silent no-op. Parameters already under toRunId are overwritten,
    /// but any result stored under toRunId is kept. For example, Duplicate("a", "b") leaves
    /// ResultsByRunId["b"] as it was.
    /// </summary>
    public void Duplicate(string fromRunId, string toRunId)
    {
        if (!ParametersByRunId.TryGetValue(fromRunId, out var source))
        {
            return;
        }

        var copy = CloneParameters(source);
        // The clone copies the source's RunId, so it is overwritten to keep the copy's id matching
        // its dictionary key.
        copy.RunId = toRunId;
        ParametersByRunId[toRunId] = copy;
    }

    /// <summary>
    /// A null factory does nothing. The result is removed even when no result exists, since Remove
    /// tolerates missing keys.
    /// </summary>
    public void Reset(string runId, Func<string, KalmanRunParameters> factory)
    {
        if (factory == null)
        {
            return;
        }

        ParametersByRunId[runId] = factory(runId);
        ResultsByRunId.Remove(runId);
    }

    /// <summary>
    /// Enum and numeric values are assigned directly, while the three configs are rebuilt through
    /// their clone helpers.
    /// </summary>
    private static KalmanRunParameters CloneParameters(KalmanRunParameters source)
    {
        return new KalmanRunParameters
        {
            RunId = source.RunId,
            Mode = source.Mode,
            PairsConfig = ClonePairsConfig(source.PairsConfig),
            SingleConfig = CloneSingleConfig(source.SingleConfig),
            SingleModel = source.SingleModel,
            SingleLevelSlopeConfig = CloneSingleLevelSlopeConfig(source.SingleLevelSlopeConfig),
            SingleLevelResponsiveness = source.SingleLevelResponsiveness,
            SingleTrendSensitivity = source.SingleTrendSensitivity
        };
    }

    private static KalmanHedgeConfig ClonePairsConfig(KalmanHedgeConfig source)
    {
        // A null config becomes a default instance rather than a copied null.
        if (source == null)
        {
            return new KalmanHedgeConfig();
        }

        return new KalmanHedgeConfig
        {
            WarmupPeriod = source.WarmupPeriod,
            UseLogs = source.UseLogs,
            AdaptR = source.AdaptR,
            HedgeModel = source.HedgeModel,
            AutoHedgeModel = source.AutoHedgeModel,
            InnovationBandMultiplier = source.InnovationBandMultiplier,
            RFloor = source.RFloor,
            RLambda = source.RLambda,
            QLambda = source.QLambda,
            QScale = source.QScale,
            QBetaMin = source.QBetaMin,
            QBetaMax = source.QBetaMax,
            BetaMin = source.BetaMin,
            BetaMax = source.BetaMax,
            MaxBetaStep = source.MaxBetaStep,
            P0Alpha = source.P0Alpha,
            P0Beta = source.P0Beta,
            QAlpha = source.QAlpha,
            QBeta = source.QBeta
        };
    }

    /// <summary>
    /// Null input yields defaults, as with the pairs config.
    /// </summary>
    private static KalmanSingleConfig CloneSingleConfig(KalmanSingleConfig source)
    {
        if (source == null)
        {
            return new KalmanSingleConfig();
        }

        return new KalmanSingleConfig
        {
            WarmupPeriod = source.WarmupPeriod,
            UseLogs = source.UseLogs,
            InnovationBandMultiplier = source.InnovationBandMultiplier,
            RFloor = source.RFloor,
            RScale = source.RScale,
            QScale = source.QScale,
            QFloor = source.QFloor,
            P0 = source.P0
        };
    }

    /// <summary>
    /// Null input yields defaults; otherwise each listed property is copied into a new instance.
    /// </summary>
    private static KalmanLevelSlopeConfig CloneSingleLevelSlopeConfig(KalmanLevelSlopeConfig source)
    {
        if (source == null)
        {
            return new KalmanLevelSlopeConfig();
        }

        return new KalmanLevelSlopeConfig
        {
            WarmupPeriod = source.WarmupPeriod,
            UseLogs = source.UseLogs,
            UseAdaptiveRQ = source.UseAdaptiveRQ,
            AdaptiveAlpha = source.AdaptiveAlpha,
            ZShock = source.ZShock,
            QShockBeta = source.QShockBeta,
            QDecay = source.QDecay,
            RFloor = source.RFloor,
            RMax = source.RMax,
            RScale = source.RScale,
            QScale = source.QScale,
            QFloor = source.QFloor,
            QSlopeScale = source.QSlopeScale,
            QSlopeFloor = source.QSlopeFloor,
            P0 = source.P0
        };
    }
}
