/*
 * Declares one asynchronous callback that receives a batch of trade order data.
 */
using Lanrafen.Model.Core;

namespace SeldaTia.Component.Interfaces
{
    public interface ITradeOrderDataHub
    {
        Task OnTradeOrderData(TradeOrderData[] orderDatas);
    }
}
