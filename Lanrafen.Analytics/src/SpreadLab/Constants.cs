/*
 * String constants naming SpreadLab analysis handlers and job states. JobStatus values are literal
 * strings equal to their names.
 */
namespace Lanrafen.Analytics.SpreadLab;

public static class HandlerKey
{
    /// <summary>
    /// nameof keeps each key equal to its identifier, so renaming a member also changes the string
    /// it stands for.
    /// </summary>
    public const string Johansen            = nameof(Johansen);
    public const string ADF                 = nameof(ADF);
    public const string JohansenSearch      = nameof(JohansenSearch);
    public const string Correlation         = nameof(Correlation);
    public const string Kalman              = nameof(Kalman);
    public const string KalmanSingle        = nameof(KalmanSingle);
    public const string AdfSpreadSeries     = nameof(AdfSpreadSeries);
    public const string JohansenSpreadSeries = nameof(JohansenSpreadSeries);
}

public static class JobStatus
{
    public const string Pending   = "Pending";
    public const string Running   = "Running";
    public const string Complete  = "Complete";
    public const string Cancelled = "Cancelled";
    public const string Failed    = "Failed";
    public const string Busy      = "Busy";
}
