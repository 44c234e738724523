/*
 * Forwards dashboard operations (state checks, notifications, logs, settings and container
 * restarts) through the base engine's request helpers, each call passing its own method name as
 * the action. Most calls go to one target through SendRequest with an optional node name, while
 * ClearNotifications and RestartContainer use SendRequestAll. GetLogNames alone loops over the
 * factory's node ids and merges their answers.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;

namespace SeldaTia.Component.Handlers;

internal class DashboardEngine : BaseEngine, IDashboardEngine
{
    public DashboardEngine(NodeFactory nodeFactory) : base(nodeFactory)
    {
    }

    protected override string Controller => "Dashboard";

    public Task<ActionResponse<bool>> CheckForState()
    {
        return SendRequest<bool>(null, null, nameof(CheckForState));
    }

    public Task<ActionResponse<bool>> ClearNotifications()
    {
        return SendRequestAll<bool>(null, nameof(ClearNotifications));
    }

    public async Task<ActionResponse<LogData[]>> GetLogNames()
    {
        List<LogData> all = [];
        // Node ids are deduplicated ignoring case, so "node1" and "NODE1" produce one request.
        // With no ids known, a single "Main" entry is queried.
        string[] nodes = _factory.NodeIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (nodes.Length == 0)
            nodes = ["Main"];
        foreach (string node in nodes)
        {
            // "Main" is sent as a null node name, so a node actually named Main is handled the
            // same way.
            ActionResponse<LogData[]> response = await SendRequest<LogData[]>(null, node == "Main" ? null : node, nameof(GetLogNames));
            // Failed node responses are dropped without being reported, so the merged array holds
            // entries only from nodes that answered successfully.
            if (response.Success)
            {
                foreach (LogData item in response.Data) {
                    // Blank names are filled with the queried node so that GetLogs can route the
                    // entry back to it.
                    if (string.IsNullOrWhiteSpace(item.NodeName))
                        item.NodeName = node;
                    all.Add(item);
                }
            }
        }
        return new ActionResponse<LogData[]>(all.ToArray());
    }

    public Task<ActionResponse<LogLine[]>> GetLogs(LogData logPage)
    {
        return SendRequest<LogLine[]>(logPage, logPage.NodeName, nameof(GetLogs));
    }

    public Task<ActionResponse<Notification[]>> GetNotifications()
    {
        return SendRequest<Notification[]>(null, null, nameof(GetNotifications));
    }

    public Task<ActionResponse<CustomSetting>> GetSetting(string name)
    {
        return SendRequest<CustomSetting>(name, null, nameof(GetSetting));
    }

    public Task<ActionResponse<CustomSetting[]>> GetSettings(params string[] name)
    {
        return SendRequest<CustomSetting[]>(name, null, nameof(GetSettings));
    }

    public Task<ActionResponse<bool>> RemoveNotification(Notification notification)
    {
        return SendRequest<bool>(notification, notification.NodeName, nameof(RemoveNotification));
    }

    public Task<ActionResponse<bool>> RestartContainer()
    {
        return SendRequestAll<bool>(null, nameof(RestartContainer));
    }

    public Task<ActionResponse<bool>> SaveSettings(params CustomSetting[] settings)
    {
        return SendRequest<bool>(settings, null, nameof(SaveSettings));
    }
}
