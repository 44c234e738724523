/*
 * Runs a dynamic linear regression of a target series on an input series with a two-state Kalman
 * filter. The states are a time-varying input coefficient and an intercept, both following random
 * walks. ProcessInputData picks the target from the input type unless yData is given. Test filters
 * every point and, after warmupPeriod steps, adapts observation noise ve and state noise delta
 * from an EWMA of squared prediction errors. Its outputs, trimmed of their first two entries, go
 * into KFData with residuals, input-to-target ratios and timestamps.
 */
namespace Lanrafen.Analytics.IntegrationEngines;

public class KFTest
{
    public enum InputDataType
    {
        Spread,
        Ratio,
        Single,
    }

    /// <summary>
    /// Spread targets the input itself, Ratio targets its reciprocal (an input of 2 gives 0.5) and
    /// Single targets a constant 1.
    /// </summary>
    private static (double[] xData, double[] yData) ProcessInputData(double[] inputData, InputDataType inputType)
    {
        return inputType switch
        {
            InputDataType.Spread => (inputData, inputData),
            InputDataType.Ratio => (inputData, inputData.Select(x => 1 / x).ToArray()),
            InputDataType.Single => (inputData, Enumerable.Repeat(1.0, inputData.Length).ToArray()),
            _ => throw new ArgumentException($"Invalid input data type: {inputType}")
        };
    }

    /// <summary>
    /// A supplied yData must have at least as many entries as inputData, because the loop indexes
    /// it by the input's length; an empty input fails at yData[0].
    /// </summary>
    public static KFData Test(
        double[] inputData, double ve = 0.1, double delta = 0.0001, 
        InputDataType inputType = InputDataType.Spread, double[]? yData = null,
        int warmupPeriod = 30, double adaptFactor = 0.05)
    {
        var (xData, processedYData) = ProcessInputData(inputData, inputType);
        yData ??= processedYData;

        var length = xData.Length;

        // Design matrix rows are [x_t, 1], so each prediction is beta1·x_t + beta2.
        var x = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(length, 2, (i, j) => j == 0 ? xData[i] : 1);
        var yhat = yData[0];
        // Column t holds the state after step t; column 0 starts at zero coefficients.
        var targetMeans = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(2, length);
        targetMeans[0, 0] = 0;
        targetMeans[1, 0] = 0;

        var predMeans = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(length);
        predMeans[0] = yhat;

        var errPred = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(length);
        var qvar = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(length, 0.00001);

        var P = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseIdentity(2) * 0.0001;
        var Wt = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseIdentity(2) * delta;

        double squaredErrorEwma = 0.0;

        for (var t = 1; t < length; t++)
        {
            var s = targetMeans.Column(t - 1);
            // Predicted state covariance is the previous posterior plus random-walk noise delta·I.
            var R = P + Wt;

            predMeans[t] = x.Row(t).DotProduct(s);
            // Prediction variance is x R x' + ve. Example: R = identity and x_t = 2 give 2·2 + 1·1
            // + ve = 5 + ve.
            qvar[t] = (x.Row(t).ToRowMatrix() * R * x.Row(t).ToColumnMatrix())[0, 0] + ve;
            errPred[t] = yData[t] - predMeans[t];

            var kalmanGain = R * x.Row(t).ToColumnMatrix() / qvar[t];

            var err = kalmanGain * errPred[t];
            targetMeans.SetColumn(t, s + err.Column(0));

            // Posterior covariance R − K x R, which becomes the base for the next step's
            // prediction.
            P = R - kalmanGain * x.Row(t).ToRowMatrix() * R;

            // A 0.05-weighted EWMA of the squared prediction error; it runs through every step,
            // not only during warmup.
            squaredErrorEwma = (1 - 0.05) * squaredErrorEwma + 0.05 * errPred[t] * errPred[t];
            // Adaptation starts only after warmupPeriod steps; ve moves toward the error EWMA and
            // delta toward one thousandth of it, each by adaptFactor.
            if (t > warmupPeriod)
            {
                ve = ((1 - adaptFactor) * ve) + adaptFactor * squaredErrorEwma;
                delta = ((1 - adaptFactor) * delta) + adaptFactor * (squaredErrorEwma * 0.001);
                Wt = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseIdentity(2) * delta;
            }
        }

        // Index 0 is never filtered and index 1 is the first update, so both are dropped, leaving
        // length − 2 entries; qvar is turned into standard deviations.
        var beta1 = targetMeans.Row(0).Skip(2).ToArray();
        var beta2 = targetMeans.Row(1).Skip(2).ToArray();
        var errPredF = errPred.Skip(2).ToArray();
        var qvarF = qvar.Skip(2).Select(Math.Sqrt).ToArray();
        
        var spreadList = new List<double>();
        var actualSpreadList = new List<double>();
        for (var i = 2; i < length; i++)
        {
            // Residual against the coefficients after step i's correction, not the prior
            // prediction error stored in errPred.
            var spread = yData[i] - (x.Row(i).DotProduct(targetMeans.Column(i)));
            spreadList.Add(spread);
            // Input over target, which is exactly 1 in Spread mode where both series are the same.
            actualSpreadList.Add(xData[i] / yData[i]);
        }

        // Timestamps are one second apart, starting at the current UTC time, with one per input
        // point rather than per trimmed output.
        var time = new DateTime[length];
        var utcNow = DateTime.UtcNow;
        for (var i = 0; i < length; i++)
        {
            time[i] = utcNow.AddSeconds(i);
        }

        return new KFData(
            yData, beta1, beta2, errPredF, qvarF, 
            spreadList.ToArray(), actualSpreadList.ToArray(), 
            time
            );
    }
}

/// <summary>
/// Test fills YData and Time with one entry per input point and the other arrays with two fewer; E3
/// receives the prediction errors and Q4 their predicted standard deviations.
/// </summary>
public class KFData
{
    public KFData(
        double[] yData, double[] b1, double[] b2, double[] e3, double[] q4, 
        double[] spread, double[] actualSpread, DateTime[] time)
    {
        YData = yData;
        ActualSpread = actualSpread;
        Beta1 = b1;
        Beta2 = b2;
        E3 = e3;
        Q4 = q4;
        Spread = spread;
        Time = time;
    }

    public double[] YData { get; }
    public double[] ActualSpread { get; }
    public double[] Beta1 { get; }
    public double[] Beta2 { get; }
    public double[] E3 { get; }
    public double[] Q4 { get; }
    public double[] Spread { get; }
    public DateTime[] Time { get; }
}
