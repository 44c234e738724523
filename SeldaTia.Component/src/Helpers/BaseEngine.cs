/*
 * Builds request routes for derived engines and forwards them to the shared NodeFactory. The route
 * is api/{Controller}/{calling member name}, so a subclass method's own name becomes the endpoint.
 * The stream and live-command variants pass only the bare member name to the factory.
 */
using System.Runtime.CompilerServices;
using Lanrafen.Model.Configs;

namespace SeldaTia.Component.Helpers;

internal abstract class BaseEngine
{
    protected NodeFactory _factory;
    protected abstract string Controller { get; }

    internal BaseEngine(NodeFactory nodeFactory)
    {
        _factory = nodeFactory;
    }

    protected Task<ActionResponse<T>> SendRequest<T>(object? payload = null, string? nodeId = null, [CallerMemberName] string name = "")
    {
        var api = $"api/{this.Controller}/{name}";
        return _factory.Request<T>(payload, nodeId, api);
    }

    protected async Task<ActionResponse<T>> SendRequestAll<T>(object? payload = null, [CallerMemberName] string name = "")
    {
        var api = $"api/{this.Controller}/{name}";
        ActionResponse<T> resp = null;
        // Nodes are called one after another, and each call is awaited. Only the last response is
        // returned, or null when NodeIds is empty.
        foreach (var nodeId in _factory.NodeIds)
        {
            resp = await _factory.Request<T>(payload, nodeId, api);
        }
        return resp;
    }


    protected Task<T?> SendRequestStream<T>(object payload, string? nodeId = null, [CallerMemberName] string name = "")
    {
        return _factory.RequestStream<T>(payload, nodeId, name);
    }

    protected Task<T?> SendLiveCommand<T>(object payload, string nodeId, [CallerMemberName] string name = "")
    {
        return _factory.SendLiveCommand<T>(payload, name, nodeId);
    }

}
