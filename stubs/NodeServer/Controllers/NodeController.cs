// Part of the trading-server stand-in, see Program.cs.
using Microsoft.AspNetCore.Mvc;

namespace NodeServer.Controllers;

/// <summary>
/// Base of the engine controllers: routes api/{Controller}/{Method} and gives the signed-in user.
/// </summary>
[Route("api/[controller]/[action]")]
public abstract class NodeController(NodeState state) : ControllerBase
{
    protected NodeState State { get; } = state;

    /// <summary>The user of the request's bearer token; null only on the anonymous user calls.</summary>
    protected NodeUser Caller => (NodeUser)HttpContext.Items[nameof(NodeUser)];

    protected string Token => (string)HttpContext.Items["token"];
}
