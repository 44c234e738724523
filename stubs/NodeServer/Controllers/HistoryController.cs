namespace NodeServer.Controllers;

/// <summary>
/// Handlers/HistoryEngine.cs. Partial: each part of the UI brings the calls it needs in its own file.
/// </summary>
public partial class HistoryController(NodeState state) : NodeController(state)
{
}
