using Lanrafen.Model.Core;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Callback interface through which NodeServer pushes batches of order data.
    /// </summary>
    public interface IOrderDataHub
    {
        /// <summary>
        /// Called when a new order data arrives from NodeServer.
        /// </summary>
        Task OnOrderData(OrderData[] orderDatas);
    }
}
