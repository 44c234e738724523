// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace NodeServer.Controllers;

/// <summary>
/// Handlers/AdminEngine.cs. Answers only a user whose role is Admin; anyone else gets 403.
/// The users are those of the node's user store; restarts are recorded, not carried out.
/// </summary>
[AdminOnly]
public class AdminController(NodeState state, LogStore logs, ILogger<AdminController> log) : NodeController(state)
{
    [HttpPost]
    public ActionResponse<bool> AcceptUser([FromBody] string user) => Change(user, x => x.IsAccepted = true);

    /// <summary>A blocked user is no longer accepted, so it cannot sign in.</summary>
    [HttpPost]
    public ActionResponse<bool> BlockUser([FromBody] string user) => Change(user, x => x.IsAccepted = false);

    [HttpPost]
    public ActionResponse<bool> MakeAdmin([FromBody] string user) => Change(user, x => x.Role = "Admin");

    [HttpPost]
    public ActionResponse<bool> RemoveAdmin([FromBody] string user) => Change(user, x => x.Role = "User");

    [HttpPost]
    public ActionResponse<bool> RemoveUser([FromBody] string user)
    {
        var found = State.FindByEmail(user);
        if (found == null || found == Caller) return new ActionResponse<bool>(found == null ? "No such user" : "An admin cannot remove itself");
        State.Users.TryRemove(found.UserId, out _);
        log.LogInformation("User {Email} removed by {Admin}", found.Email, Caller.Email);
        return new ActionResponse<bool>(true);
    }

    /// <summary>No container runs per user here: the restart is recorded.</summary>
    [HttpPost]
    public ActionResponse<bool> RestartUser([FromBody] string user)
    {
        if (State.FindByEmail(user) == null) return new ActionResponse<bool>("No such user");
        log.LogInformation("{Line}", State.Record("Restart of " + user, Caller));
        return new ActionResponse<bool>(true);
    }

    /// <summary>No mail server stands behind this node: the mail becomes a notification of the user.</summary>
    [HttpPost]
    public ActionResponse<bool> SendMail([FromBody] string user)
    {
        var found = State.FindByEmail(user);
        if (found == null) return new ActionResponse<bool>("No such user");
        State.Notify(found.Email, "Account", found.IsAccepted ? "Your account is accepted" : "Your account waits for acceptance");
        return new ActionResponse<bool>(true);
    }

    [HttpGet]
    public ActionResponse<CurrentUser[]> GetAllUser() => new(State.Users.Values.OrderBy(x => x.Email).Select(x => x.ToCurrentUser(null)).ToArray());

    [HttpPost]
    public ActionResponse<CurrentUser> GetUserInformations([FromBody] string user) =>
        State.FindByEmail(user) is { } found ? new(found.ToCurrentUser(null)) : new("No such user");

    /// <summary>The user's own instruments and strategies are not kept by this part of the node yet.</summary>
    [HttpPost]
    public ActionResponse<InstrumentConfig[]> GetUserInstruments([FromBody] string user) =>
        State.FindByEmail(user) != null ? new ActionResponse<InstrumentConfig[]>([]) : new("No such user");

    [HttpPost]
    public ActionResponse<StrategyInfo[]> GetUserStrategies([FromBody] string user) =>
        State.FindByEmail(user) != null ? new ActionResponse<StrategyInfo[]>([]) : new("No such user");

    [HttpGet]
    public ActionResponse<AdminState> GetAdminState() => new(State.SampleAdminState());

    [HttpGet]
    public ActionResponse<string> Restart()
    {
        var line = State.Record("Restart", Caller);
        log.LogInformation("{Line}", line);
        return new ActionResponse<string>(line, null);
    }

    [HttpGet]
    public ActionResponse<CustomSetting[]> GetAdminSettings()
    {
        lock (State.AdminSettings) return new(State.AdminSettings.Values.ToArray());
    }

    [HttpPost]
    public ActionResponse<bool> SaveSettings([FromBody] CustomSetting[] settings)
    {
        lock (State.AdminSettings)
        {
            foreach (var setting in settings.Where(x => x.Key != null))
            {
                if (setting.Id == Guid.Empty) setting.Id = State.AdminSettings.GetValueOrDefault(setting.Key)?.Id ?? Guid.NewGuid();
                State.AdminSettings[setting.Key] = setting;
            }
        }
        return new ActionResponse<bool>(true);
    }

    /// <summary>The node's price feed is its data folder: the instruments that have bars.</summary>
    [HttpGet]
    public ActionResponse<InstrumentConfig[]> GetCurrentMillistreamSymbols() => new(State.Instruments.Where(x => State.Bars(x.Identifier).Count > 0).ToArray());

    [HttpGet]
    public ActionResponse<InstrumentConfig[]> ResetMillistreamSymbols()
    {
        log.LogInformation("{Line}", State.Record("Feed symbol reset", Caller));
        return GetCurrentMillistreamSymbols();
    }

    [HttpGet]
    public ActionResponse<bool> ResetMillistreamFeed()
    {
        log.LogInformation("{Line}", State.Record("Feed restart", Caller));
        return new ActionResponse<bool>(true);
    }

    [HttpGet]
    public ActionResponse<InstrumentConfig[]> GetAllRunningInstrument() => new(State.Instruments.ToArray());

    [HttpGet]
    public ActionResponse<LogData[]> GetLogNames() => new([LogName(true), LogName(false)]);

    [HttpPost]
    public ActionResponse<LogLine[]> GetLogs([FromBody] LogData file) =>
        file.FileName == LogName(file.Info).FileName ? new(logs.Read(file.Info)) : new("No such log");

    private LogData LogName(bool info) => new()
    {
        DateTime = State.Started, NodeName = State.Settings.NodeName, Info = info,
        FileName = info ? "NodeServer-info.log" : "NodeServer-error.log", Path = info ? "memory/info" : "memory/error",
    };

    private ActionResponse<bool> Change(string email, Action<NodeUser> change)
    {
        var user = State.FindByEmail(email);
        if (user == null) return new ActionResponse<bool>("No such user");
        lock (user) change(user);
        log.LogInformation("User {Email} changed by {Admin}", user.Email, Caller.Email);
        return new ActionResponse<bool>(true);
    }
}

/// <summary>Refuses (403) a caller whose role is not Admin.</summary>
public class AdminOnlyAttribute : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        if ((context.HttpContext.Items[nameof(NodeUser)] as NodeUser)?.Role != "Admin") context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }
}
