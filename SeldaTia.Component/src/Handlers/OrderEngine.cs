/*
 * Keeps an in-memory map of orders keyed by Reference and sends order and swap requests to nodes.
 * InitOrders subscribes OnOrderData on every node and then loads a snapshot from all nodes through
 * GetOrderDatas, so Data is changed by both the initial load and pushed updates. Requests for a
 * single order pick the node from the order's SourceName. Swap requests pass null as the node.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using System.Threading.Tasks;

namespace SeldaTia.Component.Handlers
{
    internal class OrderEngine (NodeFactory nodeFactory) : BaseEngine(nodeFactory), IOrderEngine, IOrderDataHub
    {
        protected override string Controller { get; } = "Order";

        /// <summary>
        /// Map from order Reference to order. Entries are added by InitOrders and added, updated in
        /// place or removed by OnOrderData.
        /// </summary>
        public Dictionary<string, OrderData> Data { get; } = [];

        public async void InitOrders()
        {
            // Subscriptions are made before the snapshot is fetched, so OnOrderData may already
            // have stored some references when the loop below runs.
            foreach (var node in _factory.NodeIds)
            {
                await _factory.Subscribe<OrderData[]>(OnOrderData, nameof(OnOrderData), node);
            }
            var response = await GetOrderDatas();
            if (response.Success)
            {
                foreach (var odata in response.Data)
                {
                    // TryAdd leaves a reference that is already present untouched, so a snapshot
                    // entry never replaces one stored by OnOrderData.
                    Data.TryAdd(odata.Reference, odata);
                }
            }
        }
        public Task<ActionResponse<bool>> CancelOrder(OrderData orderData)
        {
            var node = _factory.GetNodeIdViaSourceName(orderData.SourceName);
            return SendRequest<bool>(orderData, node);
        }

        public async Task<ActionResponse<OrderData[]>> GetOrderDatas()
        {
            List<OrderData> all = [];
            // Each node is queried in turn and a node whose response is not successful adds
            // nothing. For example, node A returning two orders while node B fails gives a
            // two-order result.
            foreach (var node in _factory.NodeIds)
            {
                var response = await this.SendRequest<OrderData[]>(null, node);
                if (response.Success) all.AddRange(response.Data);
            }
            return new ActionResponse<OrderData[]> ([.. all]);
        }

        public Task<ActionResponse<bool>> ModifyOrder(OrderData orderData)
        {
            var node = _factory.GetNodeIdViaSourceName(orderData.SourceName);
            return SendRequest<bool>(orderData, node);
        }

        public Task<ActionResponse<bool>> PlaceOrder(OrderData orderData)
        {
            var node = _factory.GetNodeIdViaSourceName(orderData.SourceName);
            return SendRequest<bool>(orderData, node);
        }
        /// <summary>
        /// Each entry is handled in sequence. A "DELETED" state removes the reference, and this
        /// does nothing if it is absent. A known reference is updated in place, so the stored
        /// object stays the same. An unknown reference is added. If one batch holds the same new
        /// reference twice, the first entry is added and the second updates it.
        /// </summary>
        public Task OnOrderData(Lanrafen.Model.Core.OrderData[] orderDatas)
        {
            foreach (var orderData in orderDatas)
            {
                if (orderData.OrderState == "DELETED")
                {
                    Data.Remove(orderData.Reference);
                }
                else if (Data.TryGetValue(orderData.Reference, out var current))
                {
                    current.Update(orderData);
                }
                else
                {
                    Data.Add(orderData.Reference, orderData);
                }
            }
            return Task.CompletedTask;
        }

        public Task<ActionResponse<InstrumentConfig[]>> GetSwapTokens()
        {
            return SendRequest<InstrumentConfig[]>(null, null);
        }

        public Task<ActionResponse<SwapOrder>> UpdateSwapOrder(SwapOrder swapOrder)
        {
            return SendRequest<SwapOrder>(swapOrder, null);
        }

        public Task<ActionResponse<bool>> PlaceSwapOrder(SwapOrder swapOrder)
        {
            return SendRequest<bool>(swapOrder, null);
        }
    }
}
