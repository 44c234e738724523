/*
 * Declares the contract for a market connection. Login is the only member that receives the
 * ISourceListener and SourceConfig, and it returns whether it succeeded. Other members subscribe
 * instruments and order books, search instruments, and place, modify or delete orders per account.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Interfaces;

public interface IDataSource
{
    // Market data
    void Subscribe(IList<InstrumentConfig> instruments);
    void Unsubscribe(IList<InstrumentConfig> instruments);
    void SubscribeOrderbook(InstrumentConfig config);
    void UnsubscribeOrderbook(InstrumentConfig config);
    // Connection management
    Task<bool> Login(ISourceListener sourceListener, SourceConfig sourceConfig);
    Task Logout();
    Task<List<InstrumentConfig>?> SearchInstruments(string data);
    // Account & order data
    Task<List<Account?>> GetAccounts();
    Task<OrderReply?> PlaceOrder(OrderData orderData);
    /// <summary>
    /// The new price and volume are passed separately from the existing order data.
    /// </summary>
    Task<OrderReply?> ModifyOrder(OrderData orderData, double price, double volume);
    Task<OrderReply?> DeleteOrder(OrderData orderData);
    Task<List<OrderData>?> GetOrderDatas(Account item);
    Task UpdateAccount(Account? account);
    Task<int> PingAsync();
}
