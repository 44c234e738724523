// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace NodeServer.Controllers;

/// <summary>
/// IOrderEngine: the caller's orders. A placed order rests ON_MARKET until modified or cancelled
/// (or a later bar trades through it); each change is pushed to the caller as OnOrderData.
/// </summary>
public class OrderController(NodeState state, IHubContext<NodeHub> hub) : NodeController(state)
{
    /// <summary>The caller's live orders.</summary>
    [HttpGet]
    public ActionResponse<OrderData[]> GetOrderDatas()
    {
        lock (Caller) return new(Caller.Orders.Values.Where(x => x.OrderState != "DELETED").OrderBy(x => x.CreatedOn).ToArray());
    }

    [HttpPost]
    public async Task<ActionResponse<bool>> PlaceOrder([FromBody] OrderData order)
    {
        var error = State.Place(Caller, order);
        if (error != null) return new ActionResponse<bool>(error);
        await MarketPusher.Push(State, hub, Caller, "OnOrderData", new[] { order });
        return new ActionResponse<bool>(true);
    }

    /// <summary>New price and volume for a resting order.</summary>
    [HttpPost]
    public Task<ActionResponse<bool>> ModifyOrder([FromBody] OrderData order) => Change(order, stored =>
    {
        if (order.Volume <= 0) return "Invalid volume";
        stored.Price = order.Price;
        stored.Volume = stored.OpenVolume = order.Volume;
        return null;
    });

    [HttpPost]
    public Task<ActionResponse<bool>> CancelOrder([FromBody] OrderData order) => Change(order, stored =>
    {
        stored.OrderState = "DELETED";
        return null;
    });

    private async Task<ActionResponse<bool>> Change(OrderData order, Func<OrderData, string> change)
    {
        OrderData stored;
        lock (Caller)
        {
            if (!Caller.Orders.TryGetValue(order.Reference ?? "", out stored) || stored.OrderState != "ON_MARKET")
                return new ActionResponse<bool>("No such order on the market");
            var error = change(stored);
            if (error != null) return new ActionResponse<bool>(error);
        }
        await MarketPusher.Push(State, hub, Caller, "OnOrderData", new[] { stored });
        return new ActionResponse<bool>(true);
    }

    /// <summary>No source on this node swaps tokens.</summary>
    [HttpGet]
    public ActionResponse<InstrumentConfig[]> GetSwapTokens() => new([]);

    [HttpPost]
    public ActionResponse<SwapOrder> UpdateSwapOrder([FromBody] SwapOrder swapOrder) => new("No swap venue on this node");

    [HttpPost]
    public ActionResponse<bool> PlaceSwapOrder([FromBody] SwapOrder swapOrder) => new("No swap venue on this node");
}
