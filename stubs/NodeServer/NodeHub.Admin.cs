// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.Configs;

namespace NodeServer;

public partial class NodeHub
{
    // IAdminServerEngine

    /// <summary>Nothing is built on this node: an admin's request is recorded and reported.</summary>
    public ActionResponse<string> Build() =>
        User.Role == "Admin" ? new ActionResponse<string>(state.Record("Build", User), null) : new ActionResponse<string>("Forbidden");
}
