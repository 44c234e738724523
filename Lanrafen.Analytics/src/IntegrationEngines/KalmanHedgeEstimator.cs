/*
 * Tracks a time-varying relation y = alpha + beta·x between a target and a hedge price series
 * (natural logs when UseLogs is set) with a two-state Kalman filter. Valid pairs are buffered
 * until WarmupPeriod is reached. A least-squares fit, or the mean spread for FixedBeta, then seeds
 * alpha, beta and the noise R. Each later pair runs a predict/update step in which alpha and beta
 * follow a random walk. After a step R adapts to the squared innovation; in the dynamic model
 * QBeta is also pulled toward R·QScale and the beta move is capped. All progress lives in
 * KalmanHedgeState, changed in place: Run and RunTrace reset it first, while Update continues from
 * wherever it stands.
 */
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;

namespace Lanrafen.Analytics.IntegrationEngines;

public sealed class KalmanHedgeConfig
{
    public HedgeModel HedgeModel { get; set; }    
    /// <summary>
    /// Number of valid pairs buffered before filtering starts. Pairs rejected by TryGetObservation
    /// do not count.
    /// </summary>
    public int WarmupPeriod { get; set; } = 500;
    public bool UseLogs { get; set; } = true;
    public bool AdaptR { get; set; } = true;
    public bool AutoHedgeModel { get; set; } = true;

    public double InnovationBandMultiplier { get; set; } = 2.0;
    public double RFloor { get; set; } = 1e-12;
    /// <summary>
    /// EWMA weight for R in UpdateR. A value of 0 or less holds R fixed, apart from the RFloor
    /// minimum.
    /// </summary>
    public double RLambda { get; set; } = 0.02;
    /// <summary>
    /// Fraction by which QBeta moves toward R·QScale on each dynamic step. Zero, or a non-positive
    /// QScale, leaves QBeta only clamped.
    /// </summary>
    public double QLambda { get; set; } = 0.001;
    public double QScale { get; set; } = 2e-5;
    /// <summary>
    /// QBeta values set by Reset, warmup and the dynamic update are clamped to [QBetaMin,
    /// QBetaMax]. FixedBeta steps set QBeta to 0 instead.
    /// </summary>
    public double QBetaMin { get; set; } = 1e-8;
    public double QBetaMax { get; set; } = 1e-5;
    /// <summary>
    /// Range applied to the proposed beta in ApplyBetaControls; MaxBetaStep then caps the change
    /// per step.
    /// </summary>
    public double BetaMin { get; set; } = -10.0;
    public double BetaMax { get; set; } = 10.0;
    public double MaxBetaStep { get; set; } = 0.001;
    /// <summary>
    /// Initial diagonal of the 2×2 state covariance, applied on Reset and again when warmup ends.
    /// </summary>
    public double P0Alpha { get; set; } = 0.01;
    public double P0Beta { get; set; } = 0.01;
    /// <summary>
    /// Process-noise variance added to alpha's variance each step. QBeta is only the starting beta
    /// value, and it is clamped.
    /// </summary>
    public double QAlpha { get; set; } = 1e-6;
    public double QBeta { get; set; } = 1e-6;
}

/// <summary>
/// Returned by every update. Alpha and Beta are the state after the step, and Residual is the
/// pre-update prediction error (NaN on skipped or warmup steps). Innovation and InnovationVar come
/// from the latest step that actually filtered.
/// </summary>
public readonly struct KalmanHedgeResult
{
    public KalmanHedgeResult(double alpha, double beta, double residual, double innovation, double innovationVar, double r, double qBeta)
    {
        Alpha = alpha;
        Beta = beta;
        Residual = residual;
        Innovation = innovation;
        InnovationVar = innovationVar;
        R = r;
        QBeta = qBeta;
    }

    public double Alpha { get; }
    public double Beta { get; }
    public double Residual { get; }
    public double Innovation { get; }
    public double InnovationVar { get; }
    public double R { get; }
    public double QBeta { get; }
}

/// <summary>
/// Per-pair record for RunTrace that holds both the predicted (before update) and filtered (after
/// update) views of the fit.
/// </summary>
public readonly struct KalmanHedgeTracePoint
{
    /// <summary>
    /// In this shorter form, yHat maps to YHat, alpha and beta to the filtered Alpha and Beta, and
    /// residual to the predicted Residual. YHatFiltered, AlphaPred, BetaPred and ResidualFiltered
    /// are set to NaN.
    /// </summary>
    public KalmanHedgeTracePoint(
        double target,
        double hedge,
        double y,
        double x,
        double yHat,
        double alpha,
        double beta,
        double residual,
        double innovation,
        double innovationVar,
        double normalizedInnovation,
        double r,
        double qBeta,
        double betaStd,
        bool isInitialized)
        : this(target, hedge, y, x, yHat, double.NaN, double.NaN, double.NaN, alpha, beta, residual, double.NaN, innovation, innovationVar, normalizedInnovation, r, qBeta, betaStd, isInitialized)
    {
    }

    public KalmanHedgeTracePoint(
        double target,
        double hedge,
        double y,
        double x,
        double yHatPred,
        double yHatFiltered,
        double alphaPred,
        double betaPred,
        double alphaFiltered,
        double betaFiltered,
        double residualPred,
        double residualFiltered,
        double innovation,
        double innovationVar,
        double normalizedInnovation,
        double r,
        double qBeta,
        double betaStd,
        bool isInitialized)
    {
        Target = target;
        Hedge = hedge;
        Y = y;
        X = x;
        // YHat and Residual hold predicted values and the filtered ones carry a Filtered suffix,
        // whereas Alpha and Beta hold filtered estimates.
        YHat = yHatPred;
        YHatFiltered = yHatFiltered;
        AlphaPred = alphaPred;
        BetaPred = betaPred;
        Alpha = alphaFiltered;
        Beta = betaFiltered;
        Residual = residualPred;
        ResidualFiltered = residualFiltered;
        Innovation = innovation;
        InnovationVar = innovationVar;
        NormalizedInnovation = normalizedInnovation;
        R = r;
        QBeta = qBeta;
        BetaStd = betaStd;
        IsInitialized = isInitialized;
    }

    public double Target { get; }
    public double Hedge { get; }
    public double Y { get; }
    public double X { get; }
    public double YHat { get; }
    public double YHatFiltered { get; }
    public double AlphaPred { get; }
    public double BetaPred { get; }
    public double Alpha { get; }
    public double Beta { get; }
    public double Residual { get; }
    public double ResidualFiltered { get; }
    public double Innovation { get; }
    public double InnovationVar { get; }
    public double NormalizedInnovation { get; }
    public double R { get; }
    public double QBeta { get; }
    public double BetaStd { get; }
    public bool IsInitialized { get; }
}

public sealed class KalmanHedgeTraceResult
{
    public KalmanHedgeTraceResult(IReadOnlyList<KalmanHedgeTracePoint> points)
    {
        // A null list becomes an empty array, so Points is never null.
        Points = points ?? Array.Empty<KalmanHedgeTracePoint>();
    }

    public IReadOnlyList<KalmanHedgeTracePoint> Points { get; }
}

/// <summary>
/// Mutable filter state; the setters are internal, so outside code can read it but not assign it.
/// State is [alpha, beta], and Covariance is its 2×2 error covariance.
/// </summary>
public sealed class KalmanHedgeState
{
    public Vector<double> State { get; internal set; } = Vector<double>.Build.Dense(2);
    public Matrix<double> Covariance { get; internal set; } = Matrix<double>.Build.DenseIdentity(2);
    public double R { get; internal set; }
    public double QAlpha { get; internal set; }
    public double QBeta { get; internal set; }
    /// <summary>
    /// Counts valid pairs, warmup included; rejected pairs are not counted.
    /// </summary>
    public int ObservationCount { get; internal set; }
    public bool IsInitialized { get; internal set; }
}

public sealed class KalmanHedgeEstimator
{
    private readonly KalmanHedgeConfig _config;
    /// <summary>
    /// Innovation and variance from the latest step that completed the Kalman update. LastResult
    /// reports them when a step is skipped, and they are NaN until the first such step.
    /// </summary>
    private double _lastInnovation;
    private double _lastInnovationVariance;
    /// <summary>
    /// Transformed warmup values, filled only until initialization and cleared by Reset.
    /// </summary>
    private readonly List<double> _warmupX = new();
    private readonly List<double> _warmupY = new();
    /// <summary>
    /// Identity used in the covariance update (I − K·H)·P.
    /// </summary>
    private readonly Matrix<double> _identity = Matrix<double>.Build.DenseIdentity(2);

    /// <summary>
    /// A null config uses the defaults, and Reset applies the config to the new state so Update can
    /// be called at once.
    /// </summary>
    public KalmanHedgeEstimator(KalmanHedgeConfig? config = null)
    {
        _config = config ?? new KalmanHedgeConfig();
        State = new KalmanHedgeState();
        Reset();
    }

    public KalmanHedgeState State { get; }
    public bool EnableDebugTrace { get; set; }

    /// <summary>
    /// Replaces State and Covariance with new objects. For FixedBeta, beta is pinned to 1 with zero
    /// variance and zero cross-covariance, so no gain can reach it. R starts at RFloor, and the
    /// last innovation values become NaN.
    /// </summary>
    public void Reset()
    {
        _warmupX.Clear();
        _warmupY.Clear();

        State.State = Vector<double>.Build.Dense(2);
        State.Covariance = Matrix<double>.Build.DenseDiagonal(2, 2, i => i == 0 ? _config.P0Alpha : _config.P0Beta);
        if (_config.HedgeModel == HedgeModel.FixedBeta)
        {
            State.State[1] = 1.0;
            State.Covariance[1, 1] = 0.0;
            State.Covariance[0, 1] = 0.0;
            State.Covariance[1, 0] = 0.0;
        }
        State.R = _config.RFloor;
        State.QAlpha = _config.QAlpha;
        State.QBeta = ClampQBeta(_config.QBeta);
        State.ObservationCount = 0;
        State.IsInitialized = false;
        _lastInnovation = double.NaN;
        _lastInnovationVariance = double.NaN;
    }

    /// <summary>
    /// Feeds one price pair. During warmup, or for a rejected pair, the returned residual is NaN.
    /// </summary>
    public KalmanHedgeResult Update(double targetClose, double hedgeClose)
    {
        return UpdateInternal(targetClose, hedgeClose, captureTrace: false, out _);
    }

    /// <summary>
    /// Resets, then feeds pairs up to the shorter array's length; extra elements of the longer
    /// array are ignored. Warmup steps report the reset beta (0 for the dynamic model, 1 for
    /// FixedBeta). The step that completes warmup reports the fitted beta with a NaN residual. Null
    /// or empty input returns empty arrays without touching the state.
    /// </summary>
    public (double[] Betas, double[] Residuals) Run(double[] targetClose, double[] hedgeClose)
    {
        if (targetClose == null || hedgeClose == null)
        {
            return (Array.Empty<double>(), Array.Empty<double>());
        }

        var n = Math.Min(targetClose.Length, hedgeClose.Length);
        if (n == 0)
        {
            return (Array.Empty<double>(), Array.Empty<double>());
        }

        Reset();

        var betas = new double[n];
        var residuals = new double[n];

        for (int i = 0; i < n; i++)
        {
            var result = Update(targetClose[i], hedgeClose[i]);
            betas[i] = result.Beta;
            residuals[i] = result.Residual;
        }

        return (betas, residuals);
    }

    /// <summary>
    /// Same flow as Run, but records one point per pair, rejected and warmup pairs included, so the
    /// list length equals the shorter array's length.
    /// </summary>
    public KalmanHedgeTraceResult RunTrace(double[] targetClose, double[] hedgeClose)
    {
        if (targetClose == null || hedgeClose == null)
        {
            return new KalmanHedgeTraceResult(Array.Empty<KalmanHedgeTracePoint>());
        }

        var n = Math.Min(targetClose.Length, hedgeClose.Length);
        if (n == 0)
        {
            return new KalmanHedgeTraceResult(Array.Empty<KalmanHedgeTracePoint>());
        }

        Reset();
        var points = new List<KalmanHedgeTracePoint>(n);

        for (int i = 0; i < n; i++)
        {
            UpdateInternal(targetClose[i], hedgeClose[i], captureTrace: true, out var tracePoint);
            points.Add(tracePoint);
        }

        return new KalmanHedgeTraceResult(points);
    }

    /// <summary>
    /// Rejects a pair if either price is zero, NaN, infinite or subnormal. With UseLogs both prices
    /// must also be positive, and the transformed values must pass the same normal-number check.
    /// </summary>
    private bool TryGetObservation(double targetClose, double hedgeClose, out double y, out double x)
    {
        y = x = 0.0;
        if (!double.IsNormal(targetClose) || !double.IsNormal(hedgeClose))
        {
            return false;
        }

        if (_config.UseLogs)
        {
            if (targetClose <= 0 || hedgeClose <= 0)
            {
                return false;
            }
            y = Math.Log(targetClose);
            x = Math.Log(hedgeClose);
        }
        else
        {
            y = targetClose;
            x = hedgeClose;        
        }
      
        return double.IsNormal(y) && double.IsNormal(x);
    }

    /// <summary>
    /// A rejected pair leaves state and counters unchanged. A warmup pair is buffered; when the
    /// buffer reaches WarmupPeriod it triggers initialization but is not itself filtered. Later
    /// pairs go to the fixed- or dynamic-beta step. With WarmupPeriod of 1 or less, the first valid
    /// pair initializes.
    /// </summary>
    private KalmanHedgeResult UpdateInternal(double targetClose, double hedgeClose, bool captureTrace, out KalmanHedgeTracePoint tracePoint)
    {
        tracePoint = default;
        if (!TryGetObservation(targetClose, hedgeClose, out var y, out var x))
        {
            if (captureTrace)
            {
                tracePoint = CreateTracePoint(targetClose, hedgeClose, double.NaN, double.NaN, double.NaN, double.NaN,
                    double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
                    double.NaN, double.NaN, double.NaN, double.NaN, false);
            }
            return LastResult();
        }

        State.ObservationCount++;
        if (!State.IsInitialized)
        {
            _warmupX.Add(x);
            _warmupY.Add(y);
            if (_warmupX.Count >= _config.WarmupPeriod)
            {
                InitializeFromWarmup();
            }

            if (captureTrace)
            {
                tracePoint = CreateTracePoint(targetClose, hedgeClose, y, x, double.NaN, double.NaN, double.NaN, double.NaN,
                    double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
                    State.R, State.QBeta, double.NaN, State.IsInitialized);
            }
            return LastResult();
        }
        if (_config.HedgeModel == HedgeModel.FixedBeta)
        {
            return UpdateFixedBeta(targetClose, hedgeClose, y, x, captureTrace, out tracePoint);
        }
        else
        {
            return UpdateDynamicBeta(targetClose, hedgeClose, y, x, captureTrace, out tracePoint);
        }
    }

    /// <summary>
    /// Filter step with beta held at 1, so only alpha is estimated. The prediction is alpha + x,
    /// and the innovation variance reduces to P00 + QAlpha + R.
    /// </summary>
    private KalmanHedgeResult UpdateFixedBeta(double targetClose, double hedgeClose, double y, double x, bool captureTrace, out KalmanHedgeTracePoint tracePoint)
    {
        tracePoint = default;

        const double beta = 1.0;
        double alphaPrev = State.State[0];
        double yHatPred = alphaPrev + x;
        double residualPred = y - yHatPred;
        double innovationRaw = residualPred;

        var H = Vector<double>.Build.Dense(new double[] { 1.0, x });

        // Process noise goes to alpha only. The beta row and column are zeroed so that beta's
        // entry in P·Hᵀ, and hence beta's gain, is exactly 0.
        var P_pred = State.Covariance + Matrix<double>.Build.DenseDiagonal(2, 2, i => i == 0 ? State.QAlpha : 0.0);
        P_pred[1, 1] = 0.0;
        P_pred[0, 1] = 0.0;
        P_pred[1, 0] = 0.0;

        var Hp = H.ToRowMatrix();
        var PHt = P_pred * H.ToColumnMatrix();
        var innovationVar = (Hp * PHt)[0, 0] + State.R;


        // A non-finite innovation variance, or one no larger than RFloor, skips the update: state,
        // R and the last innovation stay as they were.
        if (!double.IsNormal(innovationVar) || innovationVar <= _config.RFloor)
        {
            if (captureTrace)
            {
                tracePoint = CreateTracePoint(targetClose, hedgeClose, y, x, yHatPred, double.NaN, alphaPrev, beta,
                    double.NaN, beta, residualPred, double.NaN, innovationRaw, innovationVar,
                    double.NaN, State.R, State.QBeta, 0.0, State.IsInitialized);
            }
            return LastResult();
        }

        // Gain K = P·Hᵀ / S. For example, P00 = 0.01, QAlpha = 1e-6 and R = 1e-4 give S ≈
        // 0.010101, so alpha takes about 99% of the innovation.
        var K = PHt / innovationVar;
        var stateNew = State.State + K.Column(0) * innovationRaw;
        stateNew[1] = beta;
        var IminusKH = _identity - K * Hp;
        var PNew = IminusKH * P_pred;
        PNew[1, 1] = 0.0;
        PNew[0, 1] = 0.0;
        PNew[1, 0] = 0.0;

        State.State = stateNew;
        State.Covariance = PNew;
        State.R = UpdateR(innovationRaw);
        // In this model QBeta is reported as 0, below the clamp range used elsewhere.
        State.QBeta = 0.0;

        _lastInnovation = innovationRaw;
        _lastInnovationVariance = innovationVar;

        double alphaFiltered = stateNew[0];
        double betaFiltered = beta;
        double yHatFiltered = alphaFiltered + x;
        double residualFiltered = y - yHatFiltered;

        if (captureTrace)
        {
            tracePoint = CreateTracePoint(targetClose, hedgeClose, y, x, yHatPred, yHatFiltered, alphaPrev, beta,
                alphaFiltered, betaFiltered, residualPred, residualFiltered, innovationRaw, innovationVar,
                SafeNormalizeInnovation(innovationRaw, innovationVar), State.R, State.QBeta, 0.0, State.IsInitialized);
        }

        WriteDebugTrace(y, x, alphaPrev, beta, yHatPred, residualPred, yHatFiltered, residualFiltered, innovationRaw);
        // The residual reported is the pre-update prediction error, which equals the innovation.
        return CreateResult(residualPred, innovationRaw, innovationVar);
    }

    /// <summary>
    /// Full two-state step: alpha and beta are predicted unchanged, and the covariance grows by
    /// diag(QAlpha, QBeta). The update uses S = H·P·Hᵀ + R with H = [1, x], so a larger |x| gives
    /// beta uncertainty more weight.
    /// </summary>
    private KalmanHedgeResult UpdateDynamicBeta(double targetClose, double hedgeClose, double y, double x, bool captureTrace, out KalmanHedgeTracePoint tracePoint)
    {
        tracePoint = default;

        var H = Vector<double>.Build.Dense(new double[] { 1.0, x });
        var P_pred = State.Covariance + Matrix<double>.Build.DenseDiagonal(2, 2, i => i == 0 ? State.QAlpha : State.QBeta);

        double alpha_prev = State.State[0];
        double beta_prev = State.State[1];
        double yHatPred = alpha_prev + beta_prev * x;
        double residualPred = y - yHatPred;
        double innovationRaw = residualPred;

        var Hp = H.ToRowMatrix();
        var PHt = P_pred * H.ToColumnMatrix();
        var innovationVar = (Hp * PHt)[0, 0] + State.R;

        if (!double.IsNormal(innovationVar) || innovationVar <= _config.RFloor)
        {
            if (captureTrace)
            {
                tracePoint = CreateTracePoint(targetClose, hedgeClose, y, x, yHatPred, double.NaN, alpha_prev, beta_prev,
                    double.NaN, double.NaN, residualPred, double.NaN, innovationRaw, innovationVar,
                    double.NaN, State.R, State.QBeta, double.NaN, State.IsInitialized);
            }
            return LastResult();
        }

        var K = PHt / innovationVar;
        var stateNew = State.State + K.Column(0) * innovationRaw;
        // The covariance uses the unconstrained gain; the beta controls below change only the
        // state, not PNew.
        var PNew = (_identity - K * Hp) * P_pred;

        // Caps the beta move after the update, while alpha keeps its full correction.
        stateNew[1] = ApplyBetaControls(State.State[1], stateNew[1]);

        State.State = stateNew;
        State.Covariance = PNew;
        // R must be updated first because UpdateQBeta uses the new R as its target scale.
        State.R = UpdateR(innovationRaw);
        State.QBeta = UpdateQBeta(State.R);

        _lastInnovation = innovationRaw;
        _lastInnovationVariance = innovationVar;

        double alphaFiltered = stateNew[0];
        double betaFiltered = stateNew[1];
        double yHatFiltered = alphaFiltered + betaFiltered * x;
        double residualFiltered = y - yHatFiltered;
        // Beta's standard deviation from the updated covariance, with a negative diagonal from
        // rounding floored at 0.
        double betaStd = Math.Sqrt(Math.Max(0.0, PNew[1, 1]));

        if (captureTrace)
        {
            tracePoint = CreateTracePoint(targetClose, hedgeClose, y, x, yHatPred, yHatFiltered, alpha_prev, beta_prev,
                alphaFiltered, betaFiltered, residualPred, residualFiltered, innovationRaw, innovationVar,
                SafeNormalizeInnovation(innovationRaw, innovationVar), State.R, State.QBeta, betaStd, State.IsInitialized);
        }

        WriteDebugTrace(y, x, alpha_prev, beta_prev, yHatPred, residualPred, yHatFiltered, residualFiltered, innovationRaw);
        return CreateResult(residualPred, innovationRaw, innovationVar);
    }

    /// <summary>
    /// FixedBeta seeds alpha as mean(y − x) with beta 1; otherwise a least-squares line gives alpha
    /// as intercept and beta as slope. R becomes the sample variance of the fit residuals, and at
    /// least RFloor; a single point leaves R at RFloor. Covariance and Q are reset from config
    /// before IsInitialized is set.
    /// </summary>
    private void InitializeFromWarmup()
    {
        if (_warmupX.Count == 0 || _warmupY.Count == 0)
        {
            return;
        }

        double alpha;
        double beta = 1.0;

        var x = _warmupX.ToArray();
        var y = _warmupY.ToArray();

        if (_config.HedgeModel == HedgeModel.FixedBeta)
        {
            alpha = y.Select((value, i) => value - x[i]).Average();
            beta = 1.0;
        }
        else
        {
            // Fit.Line returns (intercept, slope).
            var line = Fit.Line(x, y);
            alpha = line.Item1;
            beta = line.Item2;
        }

        var residuals = y.Select((value, i) =>
        {
            var fit = alpha + beta * x[i];
            return value - fit;
        }).ToArray();

        var variance = 0.0;
        if (residuals.Length > 1)
        {
            variance = Statistics.Variance(residuals);
        }

        State.R = Math.Max(_config.RFloor, variance);
        State.State = Vector<double>.Build.Dense(new double[] { alpha, beta });

        State.Covariance = Matrix<double>.Build.DenseDiagonal(2, 2, i => i == 0 ? _config.P0Alpha : _config.P0Beta);
        if (_config.HedgeModel == HedgeModel.FixedBeta)
        {
            State.Covariance[1, 1] = 0.0;
            State.Covariance[0, 1] = 0.0;
            State.Covariance[1, 0] = 0.0;
        }
        State.QAlpha = _config.QAlpha;
        State.QBeta = ClampQBeta(_config.QBeta);
        State.IsInitialized = true;
    }

    /// <summary>
    /// Exponentially weighted mean of squared innovations, never below RFloor. With RLambda 0.02, R
    /// = 1e-4 and innovation 0.02, R becomes 0.98·1e-4 + 0.02·4e-4 = 1.06e-4.
    /// </summary>
    private double UpdateR(double innovation)
    {
        if (!_config.AdaptR || _config.RLambda <= 0)
        {
            return Math.Max(_config.RFloor, State.R);
        }

        var rNew = (1.0 - _config.RLambda) * State.R + _config.RLambda * (innovation * innovation);
        return Math.Max(_config.RFloor, rNew);
    }

    /// <summary>
    /// Moves QBeta a QLambda fraction toward R·QScale, then clamps it. With the defaults and R =
    /// 1e-4, the target 2e-9 lies below QBetaMin, so QBeta drifts down to 1e-8 and stays there.
    /// </summary>
    private double UpdateQBeta(double r)
    {
        if (_config.QLambda <= 0 || _config.QScale <= 0)
        {
            return ClampQBeta(State.QBeta);
        }

        var qNew = (1.0 - _config.QLambda) * State.QBeta + _config.QLambda * (r * _config.QScale);
        return ClampQBeta(qNew);
    }

    /// <summary>
    /// Clamps the proposal to [BetaMin, BetaMax], then limits the change from betaPrev to
    /// ±MaxBetaStep. For example, betaPrev 1.0 and proposal 1.5 with step 0.001 give 1.001. The
    /// range applies to the proposal, so a previous beta outside it moves back by at most one step
    /// per update.
    /// </summary>
    private double ApplyBetaControls(double betaPrev, double betaNew)
    {
        var clamped = Math.Clamp(betaNew, _config.BetaMin, _config.BetaMax);
        var bounded = Math.Clamp(clamped - betaPrev, -_config.MaxBetaStep, _config.MaxBetaStep);
        return betaPrev + bounded;
    }

    /// <summary>
    /// Used for skipped and warmup steps: returns the current state with a NaN residual and the
    /// last filtered innovation.
    /// </summary>
    private KalmanHedgeResult LastResult()
    {
        return CreateResult(double.NaN, _lastInnovation, _lastInnovationVariance);
    }

    /// <summary>
    /// Reads alpha, beta, R and QBeta from State at call time, so it must run after the step's
    /// state writes.
    /// </summary>
    private KalmanHedgeResult CreateResult(double residual, double innovation, double innovationVar)
    {
        return new KalmanHedgeResult(
            State.State[0],
            State.State[1],
            residual,
            innovation,
            innovationVar,
            State.R,
            State.QBeta);
    }

    private double ClampQBeta(double value)
    {
        return Math.Clamp(value, _config.QBetaMin, _config.QBetaMax);
    }

    /// <summary>
    /// Expresses the innovation in standard deviations: 0.02 with variance 1e-4 gives 2.0. Returns
    /// NaN unless the variance is a positive normal number.
    /// </summary>
    private static double SafeNormalizeInnovation(double innovation, double variance)
    {
        if (!double.IsNormal(variance) || variance <= 0.0)
        {
            return double.NaN;
        }

        return innovation / Math.Sqrt(variance);
    }

    private void WriteDebugTrace(double y, double x, double alphaPred, double betaPred, double yHatPred, double residualPred,
        double yHatFiltered, double residualFiltered, double innovation)
    {
        if (!EnableDebugTrace)
        {
            return;
        }

        if (double.IsFinite(y) && double.IsFinite(x))
        {
            _ = Math.Abs(y - x);
        }
    }

    /// <summary>
    /// Passes its arguments, in the same order, to the full KalmanHedgeTracePoint constructor.
    /// </summary>
    private static KalmanHedgeTracePoint CreateTracePoint(
        double target,
        double hedge,
        double y,
        double x,
        double yHatPred,
        double yHatFiltered,
        double alphaPred,
        double betaPred,
        double alphaFiltered,
        double betaFiltered,
        double residualPred,
        double residualFiltered,
        double innovation,
        double innovationVar,
        double normalizedInnovation,
        double r,
        double qBeta,
        double betaStd,
        bool isInitialized)
    {
        return new KalmanHedgeTracePoint(
            target,
            hedge,
            y,
            x,
            yHatPred,
            yHatFiltered,
            alphaPred,
            betaPred,
            alphaFiltered,
            betaFiltered,
            residualPred,
            residualFiltered,
            innovation,
            innovationVar,
            normalizedInnovation,
            r,
            qBeta,
            betaStd,
            isInitialized);
    }
}
