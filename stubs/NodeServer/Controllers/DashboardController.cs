// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Mvc;

namespace NodeServer.Controllers;

/// <summary>
/// Handlers/DashboardEngine.cs: the caller's settings and notifications, and the node's own log.
/// </summary>
public class DashboardController(NodeState state, LogStore logs, ILogger<DashboardController> log) : NodeController(state)
{
    /// <summary>A signed-in user's state is ready once the admin has accepted the user.</summary>
    [HttpGet]
    public ActionResponse<bool> CheckForState() => Caller.IsAccepted ? new(true) : new("Account is not accepted");

    /// <summary>Nothing runs in a container here; the restart is only logged.</summary>
    [HttpGet]
    public ActionResponse<bool> RestartContainer()
    {
        log.LogInformation("Restart requested by {Email}", Caller.Email);
        return new ActionResponse<bool>(true);
    }

    [HttpGet]
    public ActionResponse<LogData[]> GetLogNames() => new([LogName(true), LogName(false)]);

    [HttpPost]
    public ActionResponse<LogLine[]> GetLogs([FromBody] LogData file)
    {
        if (file.FileName != LogName(file.Info).FileName) return new ActionResponse<LogLine[]>("No such log");
        return new ActionResponse<LogLine[]>(logs.Read(file.Info));
    }

    /// <summary>A setting never saved is answered with no data.</summary>
    [HttpPost]
    public ActionResponse<CustomSetting> GetSetting([FromBody] string name)
    {
        lock (Caller) return new(Caller.Settings.GetValueOrDefault(name) ?? new CustomSetting(name, null) { UserId = Caller.UserId });
    }

    [HttpPost]
    public ActionResponse<CustomSetting[]> GetSettings([FromBody] string[] names)
    {
        lock (Caller) return new(names.Where(Caller.Settings.ContainsKey).Select(x => Caller.Settings[x]).ToArray());
    }

    [HttpPost]
    public ActionResponse<bool> SaveSettings([FromBody] CustomSetting[] settings)
    {
        var user = Caller;
        lock (user)
        {
            foreach (var setting in settings.Where(x => x.Key != null))
            {
                setting.UserId = user.UserId;
                if (setting.Id == Guid.Empty) setting.Id = user.Settings.GetValueOrDefault(setting.Key)?.Id ?? Guid.NewGuid();
                user.Settings[setting.Key] = setting;
            }
        }
        return new ActionResponse<bool>(true);
    }

    [HttpGet]
    public ActionResponse<Notification[]> GetNotifications()
    {
        lock (Caller) return new(Caller.Notifications.OrderByDescending(x => x.CreatedOn).ToArray());
    }

    [HttpPost]
    public ActionResponse<bool> RemoveNotification([FromBody] Notification notification)
    {
        lock (Caller) return new(Caller.Notifications.RemoveAll(x => x.NotifyId == notification.NotifyId) > 0);
    }

    [HttpGet]
    public ActionResponse<bool> ClearNotifications()
    {
        lock (Caller) Caller.Notifications.Clear();
        return new ActionResponse<bool>(true);
    }

    private LogData LogName(bool info) => new()
    {
        DateTime = State.Started, NodeName = State.Settings.NodeName, Info = info,
        FileName = info ? "NodeServer-info.log" : "NodeServer-error.log", Path = info ? "memory/info" : "memory/error",
    };
}
