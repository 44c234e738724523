/*
 * Snapshot of a strategy's saved trading state: main and hedge PNL, open level positions and order
 * ids.
 */
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Configs;

public class StrategySaveState
{
    public PNL Pnl { get; set; }
    public PNL HedgePnl { get; set; }
    public double CurrentPnl { get; set; }
    public List<LevelPosition> Positions { get; set; } = [];
    public string[] OrderIds { get; set; }
    public Side Side { get; set; }
}

/// <summary>
/// One open position at a level, with entry and trade prices, open versus traded volume and its own
/// Pnl.
/// </summary>
public class LevelPosition
{
    public string Id { get; set; }
    public string Symbol { get; set; }
    public string Identifier { get; set; }
    public double Pnl { get; set; }
    public double EntryPrice { get; set; }
    public double TradePrice { get; set; }
    public double OpenVolume { get; set; }
    public double TradedVolume { get; set; }
    public DateTime OpenTime { get; set; }
    public Side Side { get; set; }
}
