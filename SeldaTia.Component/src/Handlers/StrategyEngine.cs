/*
 * Wraps the strategy requests under the "Strategy" controller. The methods returning
 * ActionResponse use SendRequest and leave the success check to the caller, while those returning
 * a bare value, from StartStrategy on, use SendRequestStream. None of them keeps state, and only
 * CloseStrategyPosition passes a node id, taken from its container's source name.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;

namespace SeldaTia.Component.Handlers
{
    /// <summary>
    /// Serves both IStrategyEngine and IStreamStrategyEngine, so one instance answers both the
    /// request calls and the stream calls.
    /// </summary>
    internal class StrategyEngine(NodeFactory nodeFactory) : BaseEngine(nodeFactory), IStrategyEngine, IStreamStrategyEngine
    {
        protected override string Controller => "Strategy";

        public Task<ActionResponse<StrategyConfig[]>> GetDefaultConfigs() => SendRequest<StrategyConfig[]>();

        public Task<ActionResponse<StrategyData[]>> ListStrategy() => SendRequest<StrategyData[]>();

        public Task<ActionResponse<StrategyConfig[]>> GetVirtaulStrategiesHistory() => SendRequest<StrategyConfig[]>();

        public Task<ActionResponse<StrategyData[]>> Search(string search) => SendRequest<StrategyData[]>(search);

        public Task<ActionResponse<StrategyConfig[]>> GetConfigsByStrategyType(string typeName) => SendRequest<StrategyConfig[]>(typeName);

        public Task<ActionResponse<StrategyConfig[]>> GetDefaultConfigsByStrategyType(string typeName) => SendRequest<StrategyConfig[]>(typeName);

        public Task<ActionResponse<StrategyConfig>> GetConfig(string id) => SendRequest<StrategyConfig>(id);

        public Task<ActionResponse<bool>> RegisterStrategy(StrategyConfig strategy) => SendRequest<bool>(strategy);

        /// <summary>
        /// Registering sends the whole config, while unregistering sends only the id.
        /// </summary>
        public Task<ActionResponse<bool>> UnregisterStrategy(string id) => SendRequest<bool>(id);

        public Task<ActionResponse<StrategyInfo>> AddUpdateStrategy(StrategyConfig strategy) => SendRequest<StrategyInfo>(strategy);

        public Task<ActionResponse<bool>> DeleteStrategy(string id) => SendRequest<bool>(id);

        /// <summary>
        /// The container's SourceName is read directly, so a null container throws here before any
        /// request is sent.
        /// </summary>
        public Task<ActionResponse<bool>> CloseStrategyPosition(StrategyContainer container) => SendRequest<bool>(container, _factory.GetNodeIdViaSourceName(container.SourceName));

        public Task<ActionResponse<bool>> ResetStrategy(string id) => SendRequest<bool>(id);

        public Task<ActionResponse<bool>> PartialResetStrategy(string id) => SendRequest<bool>(id);

        public Task<ActionResponse<bool>> PositionModRequest(PositionRequest request) => SendRequest<bool>(request);

        public Task<ActionResponse<StrategyInfo>> QuickUpdate(StrategyConfig strategy) => SendRequest<StrategyInfo>(strategy);

        /// <summary>
        /// From here on the calls return the value itself, and there is no ActionResponse here to
        /// report a failure.
        /// </summary>
        public Task<StrategyConfig> StartStrategy(StrategyData container) => SendRequestStream<StrategyConfig>(container);

        public Task<StrategyConfig> StopStrategy(string id) => SendRequestStream<StrategyConfig>(id);

        public Task<StrategyConfig> InlineUpdate(EditRequest request) => SendRequestStream<StrategyConfig>(request);

        public Task<StrategyData[]> GetStrategyDatas(string[] ids) => SendRequestStream<StrategyData[]>(ids);

        public Task<StrategyContainer[]> GetStrategyContainerViaType(string strategyType) => SendRequestStream<StrategyContainer[]>(strategyType);

        /// <summary>
        /// maxCount defaults to 30 and is sent as the whole payload.
        /// </summary>
        public Task<StrategyContainer[]> GetRunningStrategyContainers(int maxCount = 30) => SendRequestStream<StrategyContainer[]>(maxCount);

        public Task<PNL[]> GetPnlDatas(string id) => SendRequestStream<PNL[]>(id);

        /// <summary>
        /// Passes null as the payload, since the call takes no argument.
        /// </summary>
        public Task<StrategyContainer[]> GetVirtualStrategies() => SendRequestStream<StrategyContainer[]>(null);

        public Task<StrategyContainer> GetStrategyContainer(string id) => SendRequestStream<StrategyContainer>(id);

        public Task<StrategyContainer[]> GetStrategyContainers(string[] ids) => SendRequestStream<StrategyContainer[]>(ids);

        public Task<PositionData> GetTotalPortfolioPosition(string id) => SendRequestStream<PositionData>(id);

        public Task<PositionData[]> GetPositionDatas(string id) => SendRequestStream<PositionData[]>(id);

        public Task<TreePnl> GetTotalPortfolioPnlTree(string[] ids) => SendRequestStream<TreePnl>(ids);

        /// <summary>
        /// With params, callers can pass ids one by one or as an array; with no ids an empty array
        /// is sent, not null.
        /// </summary>
        public Task<string[]> SubscribeStrategies(params string[] ids) => SendRequestStream<string[]>(ids);

        public Task<string[]> SubscribePortfolios(params string[] ids) => SendRequestStream<string[]>(ids);
    }
}
