/*
 * Immutable Ljung–Box test output, holding the Q statistic, its p-value, lag, sample size and
 * autocorrelations; a null autocorrelation array is stored as empty.
 */
namespace Lanrafen.Analytics.IntegrationEngines;

public readonly struct LjungBoxResult
{
    public LjungBoxResult(double q, double pValue, int lag, int sampleSize, double[] autocorrelations)
    {
        Q = q;
        PValue = pValue;
        Lag = lag;
        SampleSize = sampleSize;
        Autocorrelations = autocorrelations ?? Array.Empty<double>();
    }

    public double Q { get; }
    public double PValue { get; }
    public int Lag { get; }
    public int SampleSize { get; }
    public double[] Autocorrelations { get; }
}
