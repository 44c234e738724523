// Part of the trading-server stand-in, see Program.cs.
using System.Diagnostics;
using Lanrafen.Model.App;
using Lanrafen.Model.Node;

namespace NodeServer;

/// <summary>
/// What the admin keeps on the node: its settings, and the restart and build requests, which are
/// only recorded here (nothing is restarted or built).
/// </summary>
public partial class NodeState
{
    public readonly Dictionary<string, CustomSetting> AdminSettings = [];
    public readonly List<string> AdminRequests = [];
    /// <summary>CPU samples taken at each state request, as the admin page charts them.</summary>
    public readonly AdminState AdminState = new();
    private TimeSpan _lastCpu;
    private DateTime _lastSample;

    /// <summary>Records a restart or build request and answers the line that reports it.</summary>
    public string Record(string what, NodeUser by)
    {
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {what} requested by {by.Email}; recorded only, nothing is {(what == "Build" ? "built" : "restarted")} on this node";
        lock (AdminRequests) AdminRequests.Add(line);
        return line;
    }

    /// <summary>The node's process figures now, with the CPU use since the last request.</summary>
    public AdminState SampleAdminState()
    {
        var process = Process.GetCurrentProcess();
        var now = DateTime.UtcNow;
        lock (AdminState)
        {
            var cpu = _lastSample == default ? 0 : (process.TotalProcessorTime - _lastCpu).TotalMilliseconds * 100
                / Math.Max(1, (now - _lastSample).TotalMilliseconds) / Environment.ProcessorCount;
            _lastCpu = process.TotalProcessorTime;
            _lastSample = now;
            AdminState.Push(Math.Round(cpu, 2));
            AdminState.CpuUsage = $"{Math.Round(cpu, 2)} %";
            AdminState.MemoryUsage = $"{process.WorkingSet64 / (1024 * 1024)} MB";
            AdminState.TotalThreades = process.Threads.Count;
            AdminState.CurrentVersion = Settings.Version.ToString();
            AdminState.StartTime = Started;
            AdminState.NodeName = Settings.NodeName;
            AdminState.ReminingSpace = $"{new DriveInfo(AppContext.BaseDirectory).AvailableFreeSpace / (1024 * 1024 * 1024)} GB";
            AdminState.ActiveConnection = Connections.Count;
            AdminState.ConnectionPool = Connections.Values.GroupBy(x => Users.GetValueOrDefault(x.UserId)?.Email ?? x.UserId)
                .ToDictionary(x => x.Key, x => (double)x.Count());
            lock (AdminRequests) AdminState.BuildMessage = AdminRequests.LastOrDefault(x => x.Contains(" Build "));
            return AdminState;
        }
    }
}
