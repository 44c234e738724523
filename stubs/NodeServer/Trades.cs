using Lanrafen.Model.Core;

namespace NodeServer;

/// <summary>
/// The trades of the user's orders, newest last. What the History controller exports (ExportTrades)
/// and what CreateExportAction writes for "Export Trade".
/// </summary>
public partial class NodeUser
{
    public readonly List<TradeOrderData> TradeOrders = [];
}
