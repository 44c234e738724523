/*
 * Holds this node's local settings, meaning its storage folders, node name, the known nodes and
 * the remote database, and derives the local database file path.
 */
using System.Text.Json.Serialization;

namespace Lanrafen.Model.App;

public class LocalConfig
{
    public string LocalAppPath { get; set; }
    public string HistoryPath { get; set; }
    public string NodeName { get; set; }

    public NodeConfig[] Nodes { get; set; } = [];

    public string RemoteDB { get; set; }

    public int MaxHistoricalData { get; set; }
    /// <summary>
    /// Derived and not serialized; Path.Combine throws if LocalAppPath is null.
    /// </summary>
    [JsonIgnore] public string LocalDB => Path.Combine(LocalAppPath, "lanrafen.db");

    public LocalConfig()
    {
    }

    /// <summary>
    /// Uses one folder for both app data and history.
    /// </summary>
    public LocalConfig(string path)
    {
        LocalAppPath = path;
        HistoryPath = path;
    }
}

public class NodeConfig
{
    public string Url { get; set; }
    public string NodeName { get; set; }
    public bool PrimaryNode { get; set; }
    public string[] SourceNames { get; set; }
}
