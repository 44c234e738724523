/*
 * Tracks the level and per-step slope of a price series with a two-state Kalman filter whose
 * transition adds the slope to the level each step. Accepted prices, optionally taken as
 * logarithms, first go into a warmup list. Once WarmupPeriod observations have arrived,
 * InitializeFromWarmup seeds the level from their mean and the noise terms from the variance of
 * their differences. Each later Update predicts, can adapt R, corrects level and slope, and can
 * decay or shock-boost Q. It stores the last innovation figures so LastResult can answer for
 * rejected or warmup inputs.
 */
using MathNet.Numerics.Statistics;

namespace Lanrafen.Analytics.IntegrationEngines;

public sealed class KalmanLevelSlopeEstimator
{
    private readonly KalmanLevelSlopeConfig _config;
    /// <summary>
    /// Accepted observations held until warmup completes; Reset clears them.
    /// </summary>
    private readonly List<double> _warmup = new();

    /// <summary>
    /// Innovation figures from the last completed update, NaN until one happens; LastResult reports
    /// these when an input is rejected, still in warmup or gated out.
    /// </summary>
    private double _lastInnovation;
    private double _lastInnovationVariance;
    private double _lastPredictedLevelStd;
    private double _lastNormalizedInnovation;
    /// <summary>
    /// Exponentially weighted mean of squared innovations used for adaptive R; while it is NaN, the
    /// next update seeds it with the raw squared innovation.
    /// </summary>
    private double _innovationEwma;
    /// <summary>
    /// Lower bounds that QLevel and QSlope decay toward; they are recomputed from R at warmup end
    /// and on each adaptive update.
    /// </summary>
    private double _baselineQLevel;
    private double _baselineQSlope;

    public KalmanLevelSlopeEstimator(KalmanLevelSlopeConfig? config = null)
    {
        _config = config ?? new KalmanLevelSlopeConfig();
        State = new KalmanLevelSlopeState();
        Reset();
    }

    public KalmanLevelSlopeState State { get; }

    public void Reset()
    {
        _warmup.Clear();
        State.Level = 0;
        State.Slope = 0;
        State.Covariance00 = _config.P0;
        State.Covariance01 = 0;
        State.Covariance11 = _config.P0;
        State.R = _config.RFloor;
        // These P0-based baselines never reach a filter step, because InitializeFromWarmup
        // replaces both Q values before the first prediction.
        _baselineQLevel = Math.Max(_config.QFloor, _config.P0);
        _baselineQSlope = Math.Max(_config.QSlopeFloor, _config.P0 * _config.QSlopeScale);
        State.QLevel = _baselineQLevel;
        State.QSlope = _baselineQSlope;
        State.ObservationCount = 0;
        State.IsInitialized = false;
        _lastInnovation = double.NaN;
        _lastInnovationVariance = double.NaN;
        _lastPredictedLevelStd = double.NaN;
        _lastNormalizedInnovation = double.NaN;
        _innovationEwma = double.NaN;
    }

    public KalmanLevelSlopeResult Update(double price)
    {
        if (!TryGetObservation(price, out var observation))
        {
            return LastResult();
        }

        // Counts every accepted observation, warmup ones included; rejected prices are not
        // counted.
        State.ObservationCount++;

        if (!State.IsInitialized)
        {
            // No filter step runs during warmup, so the returned result still carries NaN
            // innovation figures.
            _warmup.Add(observation);
            if (_warmup.Count >= _config.WarmupPeriod)
            {
                InitializeFromWarmup();
            }

            return LastResult();
        }

        // Predict with transition [[1,1],[0,1]]: covariance becomes F P F' plus diagonal Q.
        // Example: P = identity, QLevel 0.1 and QSlope 0.01 give p00 = 1+0+1+0.1 = 2.1, p01 = 1
        // and p11 = 1.01.
        var levelPred = State.Level + State.Slope;
        var slopePred = State.Slope;
        var p00 = State.Covariance00 + 2.0 * State.Covariance01 + State.Covariance11 + State.QLevel;
        var p01 = State.Covariance01 + State.Covariance11;
        var p11 = State.Covariance11 + State.QSlope;
        var predictedLevelStd = Math.Sqrt(Math.Max(0.0, p00));

        var innovation = observation - levelPred;

        if (_config.UseAdaptiveRQ)
        {
            // The clamp keeps the EWMA weight in (0, 1]; a weight of 1 makes the EWMA just the
            // latest squared innovation.
            var alpha = Math.Clamp(_config.AdaptiveAlpha, 1e-6, 1.0);
            var innovationSquared = innovation * innovation;
            _innovationEwma = IsFinite(_innovationEwma)
                ? ((1.0 - alpha) * _innovationEwma + alpha * innovationSquared)
                : innovationSquared;

            // Observed innovation power minus predicted level variance estimates measurement
            // noise. Example: EWMA 0.5 with p00 0.1 gives candidate R 0.4, which is then clamped
            // into [RFloor, RMax], so a negative candidate lands on RFloor.
            var candidateR = _innovationEwma - p00;
            if (!IsFinite(candidateR))
                candidateR = State.R;

            State.R = Clamp(candidateR, _config.RFloor, _config.RMax);
        }

        var innovationVariance = p00 + State.R;
        // When this gate trips, level, slope and covariance stay as they were and only the
        // predicted std is stored, although the adaptive step above has already changed R and the
        // EWMA.
        if (!double.IsNormal(innovationVariance) || innovationVariance <= _config.RFloor)
        {
            _lastPredictedLevelStd = predictedLevelStd;
            return LastResult();
        }

        // Example: p00 2 and R 2 give variance 4 and kLevel 0.5, so an innovation of 1 moves the
        // level by 0.5; the slope moves by p01/4 times the same innovation.
        var kLevel = p00 / innovationVariance;
        var kSlope = p01 / innovationVariance;

        var newLevel = levelPred + kLevel * innovation;
        var newSlope = slopePred + kSlope * innovation;

        // Covariance update (I − K H) P with H = [1, 0]; the lower-left entry equals p01, so only
        // three entries are kept.
        var newP00 = (1.0 - kLevel) * p00;
        var newP01 = (1.0 - kLevel) * p01;
        var newP11 = p11 - kSlope * p01;

        // Non-finite entries fall back to initial values and the diagonal is floored at 0 so the
        // square roots below stay real.
        if (!IsFinite(newP00)) newP00 = _config.P0;
        if (!IsFinite(newP01)) newP01 = 0.0;
        if (!IsFinite(newP11)) newP11 = _config.P0;

        newP00 = Math.Max(0.0, newP00);
        newP11 = Math.Max(0.0, newP11);

        var normalizedInnovation = SafeNormalizeInnovation(innovation, innovationVariance);

        var levelStd = Math.Sqrt(Math.Max(0.0, newP00));
        var slopeStd = Math.Sqrt(Math.Max(0.0, newP11));

        State.Level = newLevel;
        State.Slope = newSlope;
        State.Covariance00 = newP00;
        State.Covariance01 = newP01;
        State.Covariance11 = newP11;

        _lastInnovation = innovation;
        _lastInnovationVariance = innovationVariance;
        _lastPredictedLevelStd = predictedLevelStd;
        _lastNormalizedInnovation = normalizedInnovation;

        if (_config.UseAdaptiveRQ)
        {
            // The baselines follow the current R, so the Q floors scale with measurement noise.
            _baselineQLevel = Math.Max(_config.QFloor, State.R * _config.QScale);
            _baselineQSlope = Math.Max(_config.QSlopeFloor, State.R * _config.QSlopeScale);

            // Q shrinks by the QDecay factor each update but never below its baseline.
            var qDecay = Math.Max(_baselineQLevel, State.QLevel * _config.QDecay);
            var slopeQDecay = Math.Max(_baselineQSlope, State.QSlope * _config.QDecay);

            if (IsFinite(normalizedInnovation))
            {
                var absNormalized = Math.Abs(normalizedInnovation);
                if (absNormalized > _config.ZShock)
                {
                    // Example with ZShock 2.5 and QShockBeta 5: |z| = 3 gives shock 1 + 5·0.5 =
                    // 3.5, raising each Q to at least 3.5 times its baseline.
                    var shock = 1.0 + _config.QShockBeta * (absNormalized - _config.ZShock);
                    qDecay = Math.Max(qDecay, _baselineQLevel * shock);
                    slopeQDecay = Math.Max(slopeQDecay, _baselineQSlope * shock);
                }
            }

            if (!IsFinite(qDecay)) qDecay = _baselineQLevel;
            if (!IsFinite(slopeQDecay)) slopeQDecay = _baselineQSlope;

            State.QLevel = Math.Max(_config.QFloor, qDecay);
            State.QSlope = Math.Max(_config.QSlopeFloor, slopeQDecay);
        }

        return new KalmanLevelSlopeResult(
            newLevel,
            newSlope,
            levelStd,
            slopeStd,
            predictedLevelStd,
            innovation,
            innovationVariance,
            normalizedInnovation,
            State.R,
            State.QLevel,
            State.QSlope
        );
    }

    /// <summary>
    /// double.IsNormal rejects NaN, infinities, zero and subnormal prices. Under UseLogs
    /// non-positive prices are rejected, and so is a price of exactly 1, because its log is 0.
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
    /// With fewer than three warmup values the difference variance is 0 and R falls to RFloor;
    /// covariance restarts at P0 on the diagonal and the slope at 0.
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
        _baselineQLevel = Math.Max(_config.QFloor, State.R * _config.QScale);
        _baselineQSlope = Math.Max(_config.QSlopeFloor, State.R * _config.QSlopeScale);
        State.QLevel = _baselineQLevel;
        State.QSlope = _baselineQSlope;

        State.Level = mean;
        State.Slope = 0.0;
        State.Covariance00 = _config.P0;
        State.Covariance01 = 0.0;
        State.Covariance11 = _config.P0;
        State.IsInitialized = true;
    }

    /// <summary>
    /// Level and slope std come from the current covariance, while the innovation fields are those
    /// stored by the last completed update.
    /// </summary>
    private KalmanLevelSlopeResult LastResult()
    {
        var levelStd = Math.Sqrt(Math.Max(0.0, State.Covariance00));
        var slopeStd = Math.Sqrt(Math.Max(0.0, State.Covariance11));

        return new KalmanLevelSlopeResult(
            State.Level,
            State.Slope,
            levelStd,
            slopeStd,
            _lastPredictedLevelStd,
            _lastInnovation,
            _lastInnovationVariance,
            _lastNormalizedInnovation,
            State.R,
            State.QLevel,
            State.QSlope
        );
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

    private static double SafeNormalizeInnovation(double innovation, double variance)
    {
        if (!double.IsNormal(variance) || variance <= 0)
        {
            return double.NaN;
        }

        return innovation / Math.Sqrt(variance);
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
