/*
 * Holds a run's sample count, optional half-life and optional Ljung-Box test result.
 */
using Lanrafen.Analytics.IntegrationEngines;

namespace SeldaTia.Component.Pages.Tests;

public sealed class KalmanDiagnosticsSummary
{
    public int SampleCount { get; set; }
    public double? HalfLife { get; set; }
    public LjungBoxResult? LjungBox { get; set; }
}
