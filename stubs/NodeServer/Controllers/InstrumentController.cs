namespace NodeServer.Controllers;

/// <summary>
/// Handlers/InstrumentEngine.cs. Partial: each part of the UI brings the calls it needs in its own file.
/// </summary>
public partial class InstrumentController(NodeState state) : NodeController(state)
{
}
