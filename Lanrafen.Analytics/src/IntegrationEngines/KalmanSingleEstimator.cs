/*
 * Runs a one-state Kalman filter on the level of a price series modeled as a random walk, with its
 * configuration, result, state and trace types. KalmanSingleEstimator buffers the first
 * WarmupPeriod accepted observations and seeds level, R and Q from them. Each later step adds Q to
 * the variance, can adapt R from an EWMA of squared innovations, corrects the level, then can
 * decay or shock-boost Q. Update returns a KalmanSingleResult, and RunTrace resets the filter and
 * records one KalmanSingleTracePoint per price through the same UpdateInternal path.
 */
using MathNet.Numerics.Statistics;

namespace Lanrafen.Analytics.IntegrationEngines;

public sealed class KalmanSingleConfig
{
    /// <summary>
    /// Number of accepted observations buffered before the filter starts. At 1 or less the first
    /// accepted observation initializes it, and R falls to RFloor because no differences exist yet.
    /// </summary>
    public int WarmupPeriod { get; set; } = 60;
    public double InnovationBandMultiplier { get; set; } = 2;
    /// <summary>
    /// Enable adaptive Q/R estimation for time-varying volatility.
    /// </summary>
    public bool UseAdaptiveRQ { get; set; } = true;
    /// <summary>
    /// EWMA factor for innovation variance smoothing (0 &lt; alpha &lt;= 1).
    /// </summary>
    public double AdaptiveAlpha { get; set; } = 0.02;
    /// <summary>
    /// Normalized innovation threshold above which Q receives a temporary shock boost.
    /// </summary>
    public double ZShock { get; set; } = 2.5;
    /// <summary>
    /// Multiplier controlling how quickly Q scales with shock severity above ZShock.
    /// </summary>
    public double QShockBeta { get; set; } = 5.0;
    /// <summary>
    /// Decay factor applied to Q each update to gradually relax back to baseline volatility.
    /// </summary>
    public double QDecay { get; set; } = 0.995;
    /// <summary>
    /// Floor for R to prevent numerical degeneracy.
    /// </summary>
    public double RFloor { get; set; } = 1e-8;
    /// <summary>
    /// Ceiling for R to keep observation noise from exploding.
    /// </summary>
    public double RMax { get; set; } = 1e6;
    /// <summary>
    /// Process noise floor to prevent complete freeze.
    /// </summary>
    public double QFloor { get; set; } = 1e-10;
    /// <summary>
    /// Scale factor applied to observation noise R during warmup initialization.
    /// </summary>
    public double RScale { get; set; } = 1.0;
    /// <summary>
    /// Scale factor applied to process noise Q relative to observation noise R.
    /// </summary>
    public double QScale { get; set; } = 1e-4;
    /// <summary>
    /// Initial estimate covariance P0 for single-variable filter.
    /// </summary>
    public double P0 { get; set; } = 1e-3;
    /// <summary>
    /// When true, prices are replaced by their natural log and non-positive prices are skipped.
    /// </summary>
    public bool UseLogs { get; set; }
}

/// <summary>
/// Snapshot of one update; when an input is skipped, still warming up or gated out, the values come
/// from the last completed update.
/// </summary>
public readonly struct KalmanSingleResult
{
    /// <summary>
    /// This form leaves PredictedLevelStd as NaN.
    /// </summary>
    public KalmanSingleResult(
        double level,
        double innovation,
        double innovationVar,
        double normalizedInnovation,
        double r,
        double q)
        : this(level, innovation, innovationVar, normalizedInnovation, r, q, double.NaN)
    {
    }

    public KalmanSingleResult(
        double level,
        double innovation,
        double innovationVar,
        double normalizedInnovation,
        double r,
        double q,
        double predictedLevelStd)
    {
        Level = level;
        Innovation = innovation;
        InnovationVar = innovationVar;
        NormalizedInnovation = normalizedInnovation;
        R = r;
        Q = q;
        PredictedLevelStd = predictedLevelStd;
    }

    public double Level { get; }
    public double Innovation { get; }
    public double InnovationVar { get; }
    public double NormalizedInnovation { get; }
    public double R { get; }
    public double Q { get; }
    public double PredictedLevelStd { get; }
}

/// <summary>
/// One row of RunTrace output: Price is the raw input, Observed the value after the optional log,
/// and NaN fields mark steps where no correction ran.
/// </summary>
public readonly struct KalmanSingleTracePoint
{
    /// <summary>
    /// This form leaves PredictedLevelStd as NaN.
    /// </summary>
    public KalmanSingleTracePoint(
        double price,
        double observed,
        double level,
        double levelStd,
        double innovation,
        double innovationVar,
        double normalizedInnovation,
        double r,
        double q,
        bool isInitialized)
        : this(price, observed, level, levelStd, innovation, innovationVar, normalizedInnovation, r, q, isInitialized, double.NaN)
    {
    }

    public KalmanSingleTracePoint(
        double price,
        double observed,
        double level,
        double levelStd,
        double innovation,
        double innovationVar,
        double normalizedInnovation,
        double r,
        double q,
        bool isInitialized,
        double predictedLevelStd)
    {
        Price = price;
        Observed = observed;
        Level = level;
        LevelStd = levelStd;
        Innovation = innovation;
        InnovationVar = innovationVar;
        NormalizedInnovation = normalizedInnovation;
        R = r;
        Q = q;
        IsInitialized = isInitialized;
        PredictedLevelStd = predictedLevelStd;
    }

    public double Price { get; }
    public double Observed { get; }
    public double Level { get; }
    public double LevelStd { get; }
    public double Innovation { get; }
    public double InnovationVar { get; }
    public double NormalizedInnovation { get; }
    public double R { get; }
    public double Q { get; }
    public bool IsInitialized { get; }
    public double PredictedLevelStd { get; }
}

public sealed class KalmanSingleTraceResult
{
    public KalmanSingleTraceResult(IReadOnlyList<KalmanSingleTracePoint> points)
    {
        // A null list becomes an empty array so Points is never null.
        Points = points ?? Array.Empty<KalmanSingleTracePoint>();
    }

    public IReadOnlyList<KalmanSingleTracePoint> Points { get; }
}

/// <summary>
/// Setters are internal, so code outside the assembly can read but not change the filter state.
/// </summary>
public sealed class KalmanSingleState
{
    public double Level { get; internal set; }
    public double Covariance { get; internal set; }
    public double R { get; internal set; }
    public double Q { get; internal set; }
    public int ObservationCount { get; internal set; }
    public bool IsInitialized { get; internal set; }
}

public sealed class KalmanSingleEstimator
{
    private readonly KalmanSingleConfig _config;
    private readonly List<double> _warmup = new();

    private double _lastInnovation;
    private double _lastInnovationVariance;
    private double _lastPredictedLevelStd;
    /// <summary>
    /// EWMA of squared innovations for adaptive R; NaN means the next update seeds it with the raw
    /// squared innovation.
    /// </summary>
    private double _innovationEwma;
    /// <summary>
    /// Lower bound that Q decays toward, derived from R at warmup end and on each adaptive update.
    /// </summary>
    private double _baselineQ;

    public KalmanSingleEstimator(KalmanSingleConfig? config = null)
    {
        _config = config ?? new KalmanSingleConfig();
        State = new KalmanSingleState();
        Reset();
    }

    public KalmanSingleState State { get; }

    public void Reset()
    {
        _warmup.Clear();
        State.Level = 0.0;
        State.Covariance = _config.P0;
        State.R = _config.RFloor;
        // This P0-based Q is replaced by InitializeFromWarmup before any filter step uses it.
        State.Q = Math.Max(_config.QFloor, _config.P0);
        State.ObservationCount = 0;
        State.IsInitialized = false;
        _lastInnovation = double.NaN;
        _lastInnovationVariance = double.NaN;
        _lastPredictedLevelStd = double.NaN;
        _innovationEwma = double.NaN;
        _baselineQ = State.Q;
    }

    public KalmanSingleResult Update(double price)
    {
        // Same path as RunTrace, with the trace point discarded.
        return UpdateInternal(price, captureTrace: false, out _);
    }

    /// <summary>
    /// Null or empty input returns an empty trace without resetting. Otherwise the filter is reset
    /// first, which discards state from earlier Update calls, and it is left at the end of the
    /// series afterward.
    /// </summary>
    public KalmanSingleTraceResult RunTrace(double[] prices)
    {
        if (prices is null || prices.Length == 0)
        {
            return new KalmanSingleTraceResult(Array.Empty<KalmanSingleTracePoint>());
        }

        Reset();
        var trace = new List<KalmanSingleTracePoint>(prices.Length);

        for (var i = 0; i < prices.Length; i++)
        {
            UpdateInternal(prices[i], captureTrace: true, out var point);
            // Every price adds exactly one point, rejected ones included, so Points lines up index
            // by index with prices.
            trace.Add(point);
        }

        return new KalmanSingleTraceResult(trace);
    }

    private KalmanSingleResult UpdateInternal(double price, bool captureTrace, out KalmanSingleTracePoint tracePoint)
    {
        tracePoint = default;

        if (!TryGetObservation(price, out var observation))
        {
            if (captureTrace)
            {
                // A rejected price records NaN for everything but R and Q and marks the point
                // uninitialized whatever the filter state.
                tracePoint = CreateTracePoint(
                    price, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
                    State.R, State.Q, isInitialized: false, predictedLevelStd: double.NaN);
            }

            return LastResult();
        }

        State.ObservationCount++;

        if (!State.IsInitialized)
        {
            _warmup.Add(observation);
            if (_warmup.Count >= _config.WarmupPeriod)
            {
                InitializeFromWarmup();
            }

            if (captureTrace)
            {
                // The price that completes warmup yields a point with IsInitialized true but a NaN
                // level, since no correction has run yet.
                tracePoint = CreateTracePoint(
                    price, observation, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
                    State.R, State.Q, State.IsInitialized, double.NaN);
            }

            return LastResult();
        }

        var levelPred = State.Level;
        // Random-walk prediction leaves the level unchanged and grows the variance by Q. Example:
        // covariance 0.001 and Q 0.0001 give 0.0011 and a predicted std of about 0.0332.
        var covariancePred = State.Covariance + State.Q;
        var predictedLevelStd = Math.Sqrt(Math.Max(0.0, covariancePred));
        var innovation = observation - levelPred;

        if (_config.UseAdaptiveRQ)
        {
            // The clamp keeps the EWMA weight in (0, 1]; a weight of 1 uses only the latest
            // squared innovation.
            var alpha = Math.Clamp(_config.AdaptiveAlpha, 1e-6, 1.0);
            var innovationSquared = innovation * innovation;
            _innovationEwma = IsFinite(_innovationEwma)
                ? ((1.0 - alpha) * _innovationEwma + alpha * innovationSquared)
                : innovationSquared;

            // Innovation power minus predicted variance estimates measurement noise. Example: EWMA
            // 0.5 and predicted variance 0.1 give 0.4; a negative result is clamped up to RFloor.
            var candidateR = _innovationEwma - covariancePred;
            if (!IsFinite(candidateR))
                candidateR = State.R;

            State.R = Clamp(candidateR, _config.RFloor, _config.RMax);
        }

        var innovationVariance = covariancePred + State.R;
        // When this gate trips, level and covariance are untouched and the trace keeps the
        // innovation and its variance, although R and the EWMA were already adapted above.
        if (!double.IsNormal(innovationVariance) || innovationVariance <= _config.RFloor)
        {
            _lastPredictedLevelStd = predictedLevelStd;
            if (captureTrace)
            {
                tracePoint = CreateTracePoint(
                    price, observation, double.NaN, double.NaN, innovation, innovationVariance, double.NaN,
                    State.R, State.Q, State.IsInitialized, predictedLevelStd);
            }

            return LastResult();
        }

        // Scalar gain P/(P+R). Example: predicted variance 1 and R 3 give gain 0.25, so an
        // innovation of 2 moves the level by 0.5 and the variance drops to 0.75.
        var kGain = covariancePred / innovationVariance;
        var newLevel = levelPred + kGain * innovation;
        var newCovariance = (1.0 - kGain) * covariancePred;
        var normalizedInnovation = SafeNormalizeInnovation(innovation, innovationVariance);

        State.Level = newLevel;
        State.Covariance = newCovariance;
        _lastInnovation = innovation;
        _lastInnovationVariance = innovationVariance;
        _lastPredictedLevelStd = predictedLevelStd;

        var levelStd = Math.Sqrt(Math.Max(0.0, newCovariance));

        if (_config.UseAdaptiveRQ)
        {
            // The baseline follows the current R, so the Q floor scales with measurement noise.
            _baselineQ = Math.Max(_config.QFloor, State.R * _config.QScale);

            // Example with QDecay 0.995: a Q of 0.01 above a baseline of 0.001 becomes 0.00995
            // after one update.
            var qDecay = Math.Max(_baselineQ, State.Q * _config.QDecay);
            if (IsFinite(normalizedInnovation))
            {
                var absNormalized = Math.Abs(normalizedInnovation);
                if (absNormalized > _config.ZShock)
                {
                    // With the default ZShock 2.5 and QShockBeta 5, |z| = 3 gives shock 3.5, so Q
                    // becomes at least 3.5 times baseline and later decays by QDecay per update.
                    var shock = 1.0 + _config.QShockBeta * (absNormalized - _config.ZShock);
                    qDecay = Math.Max(qDecay, _baselineQ * shock);
                }
            }

            if (!IsFinite(qDecay))
                qDecay = _baselineQ;

            State.Q = Math.Max(_config.QFloor, qDecay);
        }

        // The point carries Q after this update's decay or shock, while this step's variance used
        // the previous Q.
        if (captureTrace)
        {
            tracePoint = CreateTracePoint(
                price,
                observation,
                newLevel,
                levelStd,
                innovation,
                innovationVariance,
                normalizedInnovation,
                State.R,
                State.Q,
                State.IsInitialized,
                predictedLevelStd);
        }

        return new KalmanSingleResult(
            newLevel,
            innovation,
            innovationVariance,
            normalizedInnovation,
            State.R,
            State.Q,
            predictedLevelStd);
    }

    /// <summary>
    /// double.IsNormal rejects NaN, infinities, zero and subnormal prices. Under UseLogs
    /// non-positive prices are rejected, and so is a price of exactly 1, whose log is 0.
    /// </summary>
    private bool TryGetObservation(double price, out double observation)
    {
        observation = default;

        if (!double.IsNormal(price))
            return false;

        if (_config.UseLogs)
        {
            if (price <= 0)
                return false;

            observation = Math.Log(price);
        }
        else
        {
            observation = price;
        }

        return double.IsNormal(observation);
    }

    /// <summary>
    /// The level starts at the warmup mean and covariance at P0; with fewer than three values R
    /// falls to RFloor and Q to its floor-or-scaled baseline.
    /// </summary>
    private void InitializeFromWarmup()
    {
        if (_warmup.Count == 0)
        {
            return;
        }

        var values = _warmup.ToArray();
        var mean = values.Mean();
        var diffVariance = EstimateDiffVariance(values);

        State.R = Math.Max(_config.RFloor, diffVariance * _config.RScale);
        _baselineQ = Math.Max(_config.QFloor, State.R * _config.QScale);
        State.Q = _baselineQ;
        State.Level = mean;
        State.Covariance = _config.P0;
        State.IsInitialized = true;
    }

    /// <summary>
    /// Sample variance of first differences, which needs at least three values. Example: [1, 2, 4]
    /// gives differences [1, 2] and variance 0.5.
    /// </summary>
    private static double EstimateDiffVariance(double[] values)
    {
        if (values.Length < 2)
        {
            return 0.0;
        }

        var diffs = new double[values.Length - 1];
        for (var i = 1; i < values.Length; i++)
        {
            diffs[i - 1] = values[i] - values[i - 1];
        }

        return diffs.Length <= 1 ? 0.0 : diffs.Variance();
    }

    /// <summary>
    /// The normalized innovation is recomputed from the stored values, so it stays NaN until the
    /// first completed update.
    /// </summary>
    private KalmanSingleResult LastResult()
    {
        return new KalmanSingleResult(
            State.Level,
            _lastInnovation,
            _lastInnovationVariance,
            SafeNormalizeInnovation(_lastInnovation, _lastInnovationVariance),
            State.R,
            State.Q,
            _lastPredictedLevelStd);
    }

    private static double SafeNormalizeInnovation(double innovation, double variance)
    {
        if (!double.IsNormal(variance) || variance <= 0)
        {
            return double.NaN;
        }

        return innovation / Math.Sqrt(variance);
    }

    private static KalmanSingleTracePoint CreateTracePoint(
        double price,
        double observation,
        double level,
        double levelStd,
        double innovation,
        double innovationVar,
        double normalizedInnovation,
        double r,
        double q,
        bool isInitialized,
        double predictedLevelStd = double.NaN)
    {
        return new KalmanSingleTracePoint(
            price,
            observation,
            level,
            levelStd,
            innovation,
            innovationVar,
            normalizedInnovation,
            r,
            q,
            isInitialized,
            predictedLevelStd);
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Non-finite input and an inverted range both return min.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (!IsFinite(value))
        {
            return min;
        }

        if (max < min)
            return min;

        return Math.Min(max, Math.Max(min, value));
    }
}
