/*
 * Defines the settings, a read-only per-step result and the mutable state for a level-and-slope
 * estimate. The state keeps its 2×2 covariance as three scalars, together with an R value and
 * separate Q values for level and slope.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;

namespace Lanrafen.Analytics.IntegrationEngines;

public sealed class KalmanLevelSlopeConfig
{
    public bool UseLogs { get; set; } = false;
    public int WarmupPeriod { get; set; } = 60;

    public bool UseAdaptiveRQ { get; set; } = true;
    public double AdaptiveAlpha { get; set; } = 0.02;

    public double ZShock { get; set; } = 2.5;
    public double QShockBeta { get; set; } = 5.0;
    public double QDecay { get; set; } = 0.995;

    public double RFloor { get; set; } = 1e-8;
    public double RMax { get; set; } = 1e6;

    public double RScale { get; set; } = 1.0;
    public double QScale { get; set; } = 1e-4;
    public double QFloor { get; set; } = 1e-10;

    public double QSlopeScale { get; set; } = 1e-6;
    public double QSlopeFloor { get; set; } = 1e-12;

    public double P0 { get; set; } = 1e-3;
}

public readonly struct KalmanLevelSlopeResult
{
    /// <summary>
    /// Copies each argument to the property of the same name; the struct cannot be changed
    /// afterward.
    /// </summary>
    public KalmanLevelSlopeResult(
        double level,
        double slope,
        double levelStd,
        double slopeStd,
        double predictedLevelStd,
        double innovation,
        double innovationVar,
        double normalizedInnovation,
        double r,
        double qLevel,
        double qSlope)
    {
        Level = level;
        Slope = slope;
        LevelStd = levelStd;
        SlopeStd = slopeStd;
        PredictedLevelStd = predictedLevelStd;
        Innovation = innovation;
        InnovationVar = innovationVar;
        NormalizedInnovation = normalizedInnovation;
        R = r;
        QLevel = qLevel;
        QSlope = qSlope;
    }

    public double Level { get; }
    public double Slope { get; }
    public double LevelStd { get; }
    public double SlopeStd { get; }
    public double PredictedLevelStd { get; }
    public double Innovation { get; }
    public double InnovationVar { get; }
    public double NormalizedInnovation { get; }
    public double R { get; }
    public double QLevel { get; }
    public double QSlope { get; }
}

/// <summary>
/// The setters are internal, so code outside this assembly can read the state but not change it.
/// </summary>
public sealed class KalmanLevelSlopeState
{
    public double Level { get; internal set; }
    public double Slope { get; internal set; }

    // P = [[P00,P01],[P10,P11]]
    public double Covariance00 { get; internal set; }
    /// <summary>
    /// Only one off-diagonal term is stored, so P10 is taken to equal P01 and the covariance is
    /// symmetric by construction.
    /// </summary>
    public double Covariance01 { get; internal set; }
    public double Covariance11 { get; internal set; }

    public double R { get; internal set; }
    public double QLevel { get; internal set; }
    public double QSlope { get; internal set; }

    /// <summary>
    /// A new instance starts with a count of 0 and IsInitialized false.
    /// </summary>
    public int ObservationCount { get; internal set; }
    public bool IsInitialized { get; internal set; }
}
