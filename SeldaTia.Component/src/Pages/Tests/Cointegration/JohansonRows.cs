using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Model.App;

namespace SeldaTia.Component.Pages.Tests.Cointegration;

/// <summary>
/// One row of the OU panel: the mean-reversion fit of one result's spread.
/// </summary>
public sealed class JohansonOuRow
{
    public string Name { get; set; }
    public double Kappa { get; set; }
    public double Mu { get; set; }
    public double SigmaStationary { get; set; }
    public double HalfLife { get; set; }
    public double R2 { get; set; }
    public double TBeta { get; set; }
    public JohansonResult Source { get; set; }
    public SpreadOuModel Model { get; set; }
}

/// <summary>
/// One leg of the selected result's eigenvector, with its share of the absolute weights.
/// </summary>
public sealed class JohansonStructureWeightRow
{
    public string Symbol { get; set; }
    public double Weight { get; set; }
    public double AbsWeight { get; set; }
    public double AbsSharePct { get; set; }
}
