// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.SignalR;

namespace NodeServer;

/// <summary>
/// The hub at /signalHub: the stream methods the UI's engines invoke (by method name) and the pushes
/// it subscribes to. Partial, so each engine's stream methods can live in their own file.
/// </summary>
public partial class NodeHub(NodeState state) : Hub
{
    private NodeUser User => (NodeUser)Context.GetHttpContext()!.Items[nameof(NodeUser)];

    public override Task OnConnectedAsync()
    {
        state.Connections[Context.ConnectionId] = new HubClient { UserId = User.UserId, Delay = state.Settings.StreamDelay };
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        state.Connections.TryRemove(Context.ConnectionId, out _);
        return base.OnDisconnectedAsync(exception);
    }

    // IStreamSourceEngine

    public SourceState[] GetSourceStates() => Controllers.SourceController.States(state, User);

    public Account GetUpdatedAccountInfo(Account account)
    {
        var user = User;
        lock (user)
        {
            var stored = user.Accounts.FirstOrDefault(x => x.SourceName == account.SourceName && x.AccountNumber == account.AccountNumber);
            return stored == null ? null : state.Positions(user, stored, DateTime.UtcNow);
        }
    }

    /// <summary>Sets how often this connection gets OnUserStateUpdate, in milliseconds.</summary>
    public bool SetStreamDelay(int delay)
    {
        if (delay <= 0 || !state.Connections.TryGetValue(Context.ConnectionId, out var client)) return false;
        client.Delay = delay;
        return true;
    }

    /// <summary>True when the node asked for is this one.</summary>
    public bool CheckStream(string node) => node == state.Settings.NodeName;
}

/// <summary>The push the UI's UserStateProvider subscribes to (SeldaTia.Component.Containers.UserState).</summary>
public class UserState
{
    public DateTime UpdateTime { get; set; }
}

/// <summary>Sends OnUserStateUpdate to each hub connection at its stream delay.</summary>
public class UserStatePusher(NodeState state, IHubContext<NodeHub> hub) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            foreach (var (id, client) in state.Connections)
            {
                if ((now - client.LastPush).TotalMilliseconds < client.Delay) continue;
                client.LastPush = now;
                await hub.Clients.Client(id).SendAsync("OnUserStateUpdate", new UserState { UpdateTime = now }, stoppingToken);
            }
            await Task.Delay(50, stoppingToken).ContinueWith(_ => { });
        }
    }
}
