using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for order operations.
    /// </summary>
    public interface IOrderEngine
    {
        /// <summary>
        /// Gets all order datas.
        /// </summary>
        Task<ActionResponse<OrderData[]>> GetOrderDatas();

        /// <summary>
        /// Places an order.
        /// </summary>
        Task<ActionResponse<bool>> PlaceOrder(OrderData orderData);
        
        /// <summary>
        /// Modifies an existing order.
        /// </summary>
        Task<ActionResponse<bool>> ModifyOrder(OrderData orderData);
        
        /// <summary>
        /// Cancels an order.
        /// </summary>
        Task<ActionResponse<bool>> CancelOrder(OrderData orderData);
        
        
        /// <summary>
        /// Gets the tokens available for swaps.
        /// </summary>
        Task<ActionResponse<InstrumentConfig[]>> GetSwapTokens();
        
        /// <summary>
        /// Updates a swap order and returns it in the response.
        /// </summary>
        Task<ActionResponse<SwapOrder>> UpdateSwapOrder(SwapOrder swapOrder);
        
        /// <summary>
        /// Places a swap order.
        /// </summary>
        Task<ActionResponse<bool>> PlaceSwapOrder(SwapOrder swapOrder);
    }
}
