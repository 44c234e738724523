/*
 * Declares the asynchronous contract for managing strategies. Starting, stopping and inline
 * editing a strategy each return a StrategyConfig. The other calls fetch strategy data,
 * containers, PnL, positions and PnL trees by id, and subscribe to strategies or portfolios.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace SeldaTia.Component.Interfaces
{
    public interface IStreamStrategyEngine
    {
        public Task<StrategyConfig> StartStrategy(StrategyData container);
        public Task<StrategyConfig> StopStrategy(string id);
        public Task<StrategyConfig> InlineUpdate(EditRequest request);
        public Task<StrategyData[]> GetStrategyDatas(string[] ids);
        public Task<StrategyContainer[]> GetStrategyContainerViaType(string strategyType);
        /// <summary>
        /// When a caller omits maxCount, the default of 30 is passed to the implementation.
        /// </summary>
        public Task<StrategyContainer[]> GetRunningStrategyContainers(int maxCount = 30);
        public Task<PNL[]> GetPnlDatas(string id); 
        public Task<StrategyContainer[]> GetVirtualStrategies();
        public Task<StrategyContainer> GetStrategyContainer(string id);
        public Task<StrategyContainer[]> GetStrategyContainers(string[] ids);
        public Task<PositionData> GetTotalPortfolioPosition(string id);
        public Task<PositionData[]> GetPositionDatas(string id);
        public Task<TreePnl> GetTotalPortfolioPnlTree(string[] ids);
        /// <summary>
        /// Both subscribe methods take params arrays, so callers can list ids inline; a call with
        /// no ids passes an empty array.
        /// </summary>
        public Task<string[]> SubscribeStrategies(params string[] ids);
        public Task<string[]> SubscribePortfolios(params string[] ids);
    }
}
