/*
 * Declares the callbacks that a data source reports its events through. These cover price, trade,
 * order, funding, order book, tick size, forex, news and connection-state updates, plus logging.
 * It also answers queries that read back stored orders, prices and a container name.
 */
using System.Runtime.CompilerServices;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Interfaces;

public interface ISourceListener
{
    void OnPriceChange(PriceData priceData);
    void OnTrade(TradeData tradeData);
    /// <summary>
    /// When the caller omits name, CallerMemberName fills it with the calling member's name.
    /// </summary>
    void OnOrderData(OrderData orderData, [CallerMemberName] string name = "");
    void OnTradeOrder(TradeOrderData orderData);
    void OnFundingPayment(FundingPaymentData[] fundingPaymentDatas);
    void OnSocketStateChanged(bool socketState);
    void Info(string message);
    void LogError(Exception ex);
    void OnOrderBookData(string identifier, List<Amount> asks, List<Amount> bids);
    void NotifyLog(string obj, bool isInfo);
    void OnTickSizeUpdate(string identifier, TickSize size);
    void OnInstrumentConfig(InstrumentConfig[] configs);
    void OnForexRateUpdate(string identifier, double price);
    void OnLockedSymbolResponse(string identifier);
    void OnNewsUpdate(NewsData news);
    void OnDeleteRequested(InstrumentConfig[] instrumentConfigs);
    // Data query
    OrderData? GetOrderData(string identifier, string reference);
    OrderData[] GetAllOrders();
    PriceData GetPriceData(string identifier);
    string GetContainerName();
}
