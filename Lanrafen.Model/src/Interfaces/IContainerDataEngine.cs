/*
 * Declares the storage contract for containers. It covers user setup and removal, container
 * configs, the instruments, sources, strategies and time templates read for a given config,
 * per-user settings, cache data, trades, orders and funding payments. Most members return a Task.
 * SaveSettings, EnqueOrders, EnqueTrades and DeleteInstruments return void, so callers get no
 * completion to await from those four.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;

namespace Lanrafen.Model.Interfaces
{
    public interface IContainerDataEngine
    {
        Task InitiateUser(ContainerConfig config);
        Task AddUpdateContainerConfig(ContainerConfig container);
        Task<CurrentUser[]> GetCurrentUsers();
        Task<ContainerConfig[]> GetContainerConfigAsync();
        /// <summary>
        /// Overload that takes a single id and returns one config; the parameterless overload
        /// returns an array.
        /// </summary>
        Task<ContainerConfig> GetContainerConfigAsync(string id);
        Task<InstrumentConfig[]> GetInstrumentsAsync(ContainerConfig config);
        Task<SourceConfig[]> GetSourceAsync(ContainerConfig config);
        Task<StrategyConfig[]> GetStrategiesAsync(ContainerConfig config);
        Task<TimeTemplate[]> GetTimeTemplates(ContainerConfig config);
        Task<CustomSetting> GetSettings(string user, string key, object defData);
        /// <summary>
        /// Because of params, callers may pass any number of settings, including none.
        /// </summary>
        void SaveSettings(params CustomSetting[] settings);
        Task<CustomSetting[]> GetAllSettings(string user);
        void EnqueOrders(List<OrderData> orders);
        void EnqueTrades(List<TradeOrderData> trades);
        Task Cleanup();
        Task DeleteStrategy(StrategyConfig config);
        Task BatchStrategyUpdate(StrategyConfig[] strategyConfigs);
        Task BatchInstrumentUpdate(InstrumentConfig[] instrumentConfigs);
        Task<TradeOrderData[]> GetTrades(DataPoint dataPoint);
        Task DeleteUser(string id);
        Task<CacheData> GetCacheData(string key);
        Task DeleteSource(string id);
        Task AddUpdateCacheData(CacheData data);
        Task EnsureInit();
        void DeleteInstruments(InstrumentConfig[] configs);
        Task BatchFundingPaymentUpdate(FundingPaymentData[] fundingPaymentDatas);
    }
}
