/*
 * Forwards instrument requests through BaseEngine under the "Instrument" controller and keeps a
 * thread-safe cache of instrument configs keyed by identifier. Config lookups, updates and deletes
 * keep that cache in step, but only on success. GetCachedConfig requests only the identifiers not
 * yet cached. Calls on a config or container also pass the node id that GetNodeIdViaSourceName
 * gives for its source name; the others pass only their argument.
 */
using System.Collections.Concurrent;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;

namespace SeldaTia.Component.Handlers
{
    /// <summary>
    /// Instrument configs, groups and market data. Configs the server answers are cached by
    /// identifier, so other engines can find an instrument's source without a request.
    /// </summary>
    internal class InstrumentEngine(NodeFactory nodeFactory) : BaseEngine(nodeFactory), IInstrumentEngine, IInstrumentStreamEngine
    {
        /// <summary>
        /// Filled only from successful answers; a later config with the same identifier overwrites
        /// the earlier one, and nothing here expires entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, InstrumentConfig> _configs = new();

        protected override string Controller => "Instrument";

        public async Task<InstrumentConfig[]> GetCachedConfig(string[] identifiers)
        {
            // Null identifiers are skipped in both steps. Example: for ["A", null, "B"] with only
            // A cached, only ["B"] is requested, and the result is [A, B] if the server returned B
            // or [A] if it did not. The input's order and duplicates are kept, and a null array
            // throws from Where.
            var missing = identifiers.Where(x => x != null && !_configs.ContainsKey(x)).ToArray();
            if (missing.Length > 0) await GetSelectedConfigs(missing);
            return identifiers.Where(x => x != null && _configs.ContainsKey(x)).Select(x => _configs[x]).ToArray();
        }

        private ActionResponse<InstrumentConfig[]> Cache(ActionResponse<InstrumentConfig[]> res)
        {
            // On failure the response is returned untouched and the cache stays as it was.
            if (res.Success)
                foreach (var config in res.Data) _configs[config.Identifier] = config;
            return res;
        }

        /// <summary>
        /// A null config passes a null source name to the factory instead of throwing here.
        /// </summary>
        private string NodeOf(InstrumentConfig config) => _factory.GetNodeIdViaSourceName(config?.SourceName);

        /// <summary>
        /// Search results are not cached; only the config getters below go through Cache.
        /// </summary>
        public Task<ActionResponse<InstrumentConfig[]>> SearchInstrument(string searchText) => SendRequest<InstrumentConfig[]>(searchText);

        public Task<ActionResponse<InstrumentConfig[]>> SearchSourceInstrument(string searchText) => SendRequest<InstrumentConfig[]>(searchText);

        public async Task<ActionResponse<bool>> AddUpdateInstrumentConfig(InstrumentConfig config)
        {
            var res = await SendRequest<bool>(config, NodeOf(config));
            // The cache keeps the config as it was sent, and only once the server reports success.
            if (res.Success) _configs[config.Identifier] = config;
            return res;
        }

        public Task<ActionResponse<bool>> SubscribeInstrument(InstrumentConfig config) => SendRequest<bool>(config, NodeOf(config));

        public Task<ActionResponse<bool>> UnsubscribeInstrument(InstrumentConfig config) => SendRequest<bool>(config, NodeOf(config));

        public Task<ActionResponse<bool>> SubscribeOrderbook(string identifier) => SendRequest<bool>(identifier);

        public async Task<ActionResponse<InstrumentConfig[]>> GetInstrumentConfigs() => Cache(await SendRequest<InstrumentConfig[]>());

        public async Task<ActionResponse<InstrumentConfig[]>> GetSelectedConfigs(string[] identifiers) => Cache(await SendRequest<InstrumentConfig[]>(identifiers));

        public async Task<ActionResponse<InstrumentConfig>> GetInstrumentConfig(string identifier)
        {
            var res = await SendRequest<InstrumentConfig>(identifier);
            // Stored under the identifier of the returned config, not the one that was asked for.
            if (res.Success) _configs[res.Data.Identifier] = res.Data;
            return res;
        }

        public Task<ActionResponse<InstrumentGroup[]>> GetInstrumentGroups() => SendRequest<InstrumentGroup[]>();

        public Task<ActionResponse<NewsData[]>> GetNewsByInstrument(string identifier) => SendRequest<NewsData[]>(identifier);

        public Task<ActionResponse<SourceInstrumentGroup[]>> GetNordnetInstrumentGroup() => SendRequest<SourceInstrumentGroup[]>();

        public Task<ActionResponse<SourceInstrumentGroup>> ExpandInstrumentGroup(SourceInstrumentGroup sourceInstrumentGroup) => SendRequest<SourceInstrumentGroup>(sourceInstrumentGroup);

        public Task<ActionResponse<InstrumentGroup>> AddUpdateInstrumentGroup(InstrumentGroup group) => SendRequest<InstrumentGroup>(group);

        public Task<ActionResponse<bool>> DeleteInstrumentGroup(InstrumentGroup group) => SendRequest<bool>(group);

        public async Task<ActionResponse<bool>> DeleteInstrumentConfig(InstrumentConfig config)
        {
            var res = await SendRequest<bool>(config, NodeOf(config));
            // The cached entry is dropped only after a successful delete, so a failed call leaves
            // it findable.
            if (res.Success) _configs.TryRemove(config.Identifier, out _);
            return res;
        }

        public Task<ActionResponse<AllMarketInfo[]>> GetAllMarketInfo(string[] symbols) => SendRequest<AllMarketInfo[]>(symbols);

        public Task<ActionResponse<InstrumentConfig[]>> GetNordnetUnderlyings() => SendRequest<InstrumentConfig[]>();

        public Task<ActionResponse<InstrumentConfig[]>> GetDeivatives(string symbol) => SendRequest<InstrumentConfig[]>(symbol);

        public Task<ActionResponse<DividentData[]>> GetNordnetDividents() => SendRequest<DividentData[]>();

        /// <summary>
        /// The stream calls below return the bare value, with no ActionResponse to check for
        /// success.
        /// </summary>
        public Task<InstrumentContainer> GetInstrumentContainer(string identifier) => SendRequestStream<InstrumentContainer>(identifier);

        public Task<InstrumentContainer[]> GetInstrumentContainers(string[] identifiers) => SendRequestStream<InstrumentContainer[]>(identifiers);

        public Task<DigitalMarketContainer[]> GetDigitalMarkets(string[] identifiers) => SendRequestStream<DigitalMarketContainer[]>(identifiers);

        /// <summary>
        /// The container is read directly for its source name, so it must not be null.
        /// </summary>
        public Task<OrderBookData?> GetOrderbookData(InstrumentContainer container) => SendRequestStream<OrderBookData>(container, _factory.GetNodeIdViaSourceName(container.SourceName));

        public Task<Bucket[]> GetCurrentBucket(List<InstrumentConfig> configs) => SendRequestStream<Bucket[]>(configs);

        public Task<string[]> SubscribeInstruments(string[] identifiers) => SendRequestStream<string[]>(identifiers);

        public Task<InstrumentContainer?> SubscribeInstrumentsAggregated(AggreatedInstrumentConfig data) => SendRequestStream<InstrumentContainer>(data);

        public Task<bool> SubscribeTicker(PriceInfo priceInfo) => SendRequestStream<bool>(priceInfo);

        public Task<DigitalStrategyStatus> ActivateDigitalStrategy(DigitalStrategyRequest request) => SendRequestStream<DigitalStrategyStatus>(request);

        public Task<DigitalStrategyStatus> DeactivateDigitalStrategy(string strategyId) => SendRequestStream<DigitalStrategyStatus>(strategyId);

        /// <summary>
        /// Passes null as the payload, since the call takes no argument.
        /// </summary>
        public Task<DigitalStrategyStatus[]> GetDigitalStrategyStatuses() => SendRequestStream<DigitalStrategyStatus[]>(null);
    }
}
