/*
 * Tracks price level and per-step velocity with a two-state Kalman filter whose process noise is
 * fixed and whose measurement noise adapts. The first 30 valid prices feed a running mean and
 * variance; when the 30th arrives, the level starts at their mean and R at their sample variance.
 * Each later Update predicts, corrects and refreshes R from the squared innovation. It also counts
 * towards IsReady, which needs five completed updates after initialization. Invalid prices and
 * degenerate innovation variances leave all state unchanged.
 */
namespace Lanrafen.Analytics.IntegrationEngines;

public sealed class KalmanLevelVelocityEstimator
{
    /// <summary>
    /// Warmup length in valid prices, and number of completed filter updates needed after it before
    /// IsReady turns true.
    /// </summary>
    private const int WarmupPeriod = 30;
    private const int ReadyPeriod = 5;

    /// <summary>
    /// Fixed process noise added to the level and velocity variances each prediction.
    /// </summary>
    private const double QLevel = 1e-6;
    private const double QVelocity = 1e-4;
    private const double RFloor = 1e-12;
    /// <summary>
    /// Bounds applied to R both at warmup end and on every adaptive refresh.
    /// </summary>
    private const double RCeiling = 1e12;
    private const double RLambda = 0.02;

    private const double P0Level = 1.0;
    private const double P0Velocity = 1.0;

    private int _observationCount;
    private int _readyCount;

    /// <summary>
    /// Welford running mean and sum of squared deviations over warmup prices.
    /// </summary>
    private double _warmupMean;
    private double _warmupM2;
    private int _warmupCount;

    private double _level;
    private double _velocity;

    private double _p11;
    private double _p12;
    private double _p22;

    private double _r;

    private bool _isInitialized;

    private double _innovation;
    private double _innovationVariance;
    private double _normalizedInnovation;

    public KalmanLevelVelocityEstimator()
    {
        Reset();
    }

    public double Level => _level;
    public double Velocity => _velocity;
    public double Innovation => _innovation;
    public double InnovationVariance => _innovationVariance;
    public double NormalizedInnovation => _normalizedInnovation;
    public bool IsReady => _isInitialized && _readyCount >= ReadyPeriod;
    public int WarmupCount => _warmupCount;
    public int WarmupTarget => WarmupPeriod;
    public int ReadyCount => _readyCount;
    public int ReadyTarget => ReadyPeriod;
    public bool IsInitialized => _isInitialized;

    public void Reset()
    {
        _observationCount = 0;
        _readyCount = 0;
        _warmupMean = 0.0;
        _warmupM2 = 0.0;
        _warmupCount = 0;
        _level = 0.0;
        _velocity = 0.0;
        _p11 = P0Level;
        _p12 = 0.0;
        _p22 = P0Velocity;
        _r = RFloor;
        _isInitialized = false;
        _innovation = double.NaN;
        _innovationVariance = double.NaN;
        _normalizedInnovation = double.NaN;
    }

    public void Update(double price)
    {
        // Only NaN and infinities are rejected; zero and negative prices are accepted.
        if (!IsValid(price))
        {
            return;
        }

        _observationCount++;

        if (!_isInitialized)
        {
            UpdateWarmup(price);
            return;
        }

        var levelPred = _level + _velocity;
        var velocityPred = _velocity;

        // Covariance predicted as F P F' + Q for F = [[1,1],[0,1]].
        var p11Pred = _p11 + 2.0 * _p12 + _p22 + QLevel;
        var p12Pred = _p12 + _p22;
        var p22Pred = _p22 + QVelocity;

        var innovation = price - levelPred;
        var innovationVariance = p11Pred + _r;

        // A degenerate variance returns before any state change, so the ready count does not
        // advance.
        if (!IsValid(innovationVariance) || innovationVariance <= RFloor)
        {
            return;
        }

        var kLevel = p11Pred / innovationVariance;
        var kVel = p12Pred / innovationVariance;

        _level = levelPred + kLevel * innovation;
        _velocity = velocityPred + kVel * innovation;

        // P − K·S·K' written out entry by entry.
        _p11 = p11Pred - (p11Pred * p11Pred) / innovationVariance;
        _p12 = p12Pred - (p11Pred * p12Pred) / innovationVariance;
        _p22 = p22Pred - (p12Pred * p12Pred) / innovationVariance;

        // R is refreshed after the correction, so the new value first takes effect on the next
        // update.
        _r = UpdateR(innovation);

        _innovation = innovation;
        _innovationVariance = innovationVariance;
        _normalizedInnovation = (IsValid(innovationVariance) && innovationVariance > 0)
            ? innovation / Math.Sqrt(innovationVariance)
            : double.NaN;

        _readyCount++;
    }

    private void UpdateWarmup(double price)
    {
        // Example: prices 10 then 12 give mean 10 and M2 0, then delta 2, mean 11, delta2 1 and M2
        // 2, a sample variance of 2.
        _warmupCount++;
        var delta = price - _warmupMean;
        _warmupMean += delta / _warmupCount;
        var delta2 = price - _warmupMean;
        _warmupM2 += delta * delta2;

        if (_warmupCount < WarmupPeriod)
        {
            return;
        }

        // This is the variance of price levels over the warmup, not of their changes.
        var variance = _warmupCount > 1 ? _warmupM2 / (_warmupCount - 1) : 0.0;

        _r = Clamp(variance, RFloor, RCeiling);
        _level = _warmupMean;
        _velocity = 0.0;
        _p11 = P0Level;
        _p12 = 0.0;
        _p22 = P0Velocity;
        _isInitialized = true;
        _readyCount = 0;
    }

    private double UpdateR(double innovation)
    {
        // EWMA with weights 0.98 and RLambda 0.02. Example: R 1 and innovation 2 give 0.98 + 0.08
        // = 1.06; an overflowing square becomes infinity and is clamped to RCeiling.
        var updated = 0.98 * _r + RLambda * (innovation * innovation);
        return Clamp(updated, RFloor, RCeiling);
    }

    private static bool IsValid(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// A NaN value passes through unchanged because both comparisons are false.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;

        return value;
    }
}
