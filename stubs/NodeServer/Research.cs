using Lanrafen.Model.Configs;

namespace NodeServer;

public partial class NodeUser
{
    /// <summary>The user's instrument groups (GetInstrumentGroups).</summary>
    public readonly List<InstrumentGroup> InstrumentGroups = [];
}
