/*
 * Data shapes for a digital trading strategy. The status reports run state, position, profit
 * figures, the suggested action, the current contract and any error. The request carries the
 * underlying, tenor, minimum edge and volume to run with.
 */
namespace Lanrafen.Model.Core;

public sealed class DigitalStrategyStatus
{
    public string Id { get; set; }
    public string Underlying { get; set; }
    public string Tenor { get; set; }
    public bool IsRunning { get; set; }
    public double Position { get; set; }
    public double Profit { get; set; }
    public double CurrentPnl { get; set; }
    public double TotalPnl { get; set; }
    public double MinNetEdge { get; set; }
    public double TradeVolume { get; set; }
    public string SuggestedAction { get; set; }
    public string CurrentContractId { get; set; }
    public string Error { get; set; }
}

public sealed class DigitalStrategyRequest
{
    public string Underlying { get; set; }
    public string Tenor { get; set; }
    public double MinEdge { get; set; }
    public double Volume { get; set; }
}
