/*
 * Sends source, account, news and node-configuration requests to nodes in three ways: to the node
 * found from a record's SourceName, to every node in turn with the results merged or checked, or
 * with a null node. SendRequest gives an ActionResponse, while SendRequestStream gives the bare
 * value or null. Source states from all nodes are merged by FullClassName, and a running state is
 * preferred over one already stored.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Lanrafen.Model.App;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using MudBlazor;
using System.Threading.Tasks;

namespace SeldaTia.Component.Handlers
{
    internal class SourceEngine(NodeFactory nodeFactory) : BaseEngine(nodeFactory), ISourceEngine, IStreamSourceEngine
    {
        protected override string Controller { get; } = "Source";

        public Task<ActionResponse<bool>> ClearNews()
        {
            return SendRequest<bool>(null, null);
        }

        public async Task<ActionResponse<bool>> ClosePositions(Lanrafen.Model.Core.PositionData[] positionDatas)
        {
            // An empty array returns a response built from "Invalid Response" without sending
            // anything. Otherwise only the first position's SourceName picks the node, and the
            // whole array goes to that one node.
            if (positionDatas.Length == 0) return new ActionResponse<bool>("Invalid Response");
            var nodeName = _factory.GetNodeIdViaSourceName(positionDatas[0].SourceName);
            return await SendRequest<bool>(positionDatas, nodeName);
        }

        public async Task<ActionResponse<Lanrafen.Model.Core.Account[]>> GetAccounts(string sourceName)
        {
            // Null is turned into an empty string, so null and "" both query every node and send
            // "" as the payload. Any other name is routed to a single node.
            sourceName ??= string.Empty;
            if (string.IsNullOrEmpty(sourceName))
            {
                List<Lanrafen.Model.Core.Account> accounts = [];
                foreach (var node in _factory.NodeIds)
                {
                    var res = await SendRequest<Lanrafen.Model.Core.Account[]>(sourceName, node);
                    if (res.Success) accounts.AddRange(res.Data);
                }
                return new ActionResponse<Lanrafen.Model.Core.Account[]> ([.. accounts]);
            }
            else
            {
                var nodeId = _factory.GetNodeIdViaSourceName(sourceName);
                return await SendRequest<Lanrafen.Model.Core.Account[]>(sourceName, nodeId);
            }
        }

        public async Task<ActionResponse<NewsData[]>> GetAllNews()
        {
            // News from all nodes is merged in node order, and nodes whose response is not
            // successful are skipped.
            List<NewsData> list = [];
            foreach (var node in _factory.NodeIds)
            {
                var res = await SendRequest<NewsData[]>(null, node);
                if (res.Success) list.AddRange(res.Data);
            }
            return new ActionResponse<NewsData[]>([.. list]);
        }

        public Task<ActionResponse<NewsData>> GetFullNews(NewsData newsData)
        {
            var nodeId = _factory.GetNodeIdViaSourceName(newsData.SourceName);
            return SendRequest<NewsData>(newsData, nodeId);
        }

        /// <summary>
        /// Uses the stream path, so the caller gets the account or null instead of an
        /// ActionResponse.
        /// </summary>
        public Task<Lanrafen.Model.Core.Account?> GetUpdatedAccountInfo(Lanrafen.Model.Core.Account account)
        {
            var nodeId = _factory.GetNodeIdViaSourceName(account.SourceName);
            return SendRequestStream<Lanrafen.Model.Core.Account>(account, nodeId);
        }

        public async Task<ActionResponse<SourceState[]>> GetUserSourceStates()
        {
            // States are merged by FullClassName. The first state seen is stored, and a later one
            // replaces it only if NodeRunning is set. For example, A stopped and B running keeps
            // B's state. A running and B stopped keeps A's. If both are running, the later node
            // wins. The stored state's NodeName is set to the node it came from.
            Dictionary<string, SourceState> allStates = [];
            foreach (var nodeId in _factory.NodeIds)
            {
                var client = _factory.GetClient(nodeId);
                var response = await SendRequest<SourceState[]>(null, nodeId);
                if (response.Success)
                {
                    foreach (var state in response.Data)
                    {
                        // Null states and states without a class name cannot be keyed, so they are
                        // skipped.
                        if (state?.FullClassName is null) continue;
                        if (allStates.TryGetValue(state.FullClassName, out var state2))
                        {
                            if (state.NodeRunning)
                            {
                                allStates[state.FullClassName] = state;
                                state.NodeName = nodeId;
                            }
                        }
                        else
                        {
                            allStates[state.FullClassName] = state;
                            state.NodeName = nodeId;
                        }
                    }
                }
            }
            return new ActionResponse<SourceState[]>([.. allStates.Select(x => x.Value)]);
        }

        public Task<ActionResponse<SourceConfig>> GetSourceConfig(string id)
        {
            return SendRequest<SourceConfig>(id, null);
        }

        public Task<ActionResponse<SourceConfig>> AddUpdateConfig(SourceConfig sourceConfig)
        {
            var nodeId = _factory.GetNodeIdViaSourceName(sourceConfig.SourceName);
            return SendRequest<SourceConfig>(sourceConfig, nodeId);
        }

        public async Task<SourceState[]> GetSourceStates()
        {
            // This merges the same way as GetUserSourceStates, but NodeName is set only when a
            // running state replaces an earlier one. A state seen first keeps the NodeName it
            // arrived with, and entries with no class name are dropped.
            Dictionary<string, SourceState> allStates = [];
            foreach (var nodeId in _factory.NodeIds)
            {
                var client = _factory.GetClient(nodeId);
                // A node whose stream call returns null adds no states.
                var states = await SendRequestStream<SourceState[]>(null, nodeId);
                if (states is not null)
                {
                    foreach (var state in states)
                    {
                        if (state?.FullClassName is null) continue;
                        if (allStates.TryGetValue(state.FullClassName, out var s))
                        {
                            if (state.NodeRunning)
                            {
                                allStates[state.FullClassName] = state; // Override with the running state
                                state.NodeName = nodeId;
                            }
                        }
                        else
                        {
                            allStates[state.FullClassName] = state;
                        }
                    }
                }
            }
            return [.. allStates.Values];
        }

        public async Task<ActionResponse<bool>> SetSourceState(SourceState state)
        {
            ActionResponse<bool>? result = null;
            // The same state is sent to each node in order, and the loop stops at the first
            // response whose Data is false. That response is returned, otherwise the last node's
            // response. For example, with nodes A, B and C, if B returns false then C is never
            // called.
            foreach (var nodeId in _factory.NodeIds)
            {
                result = await SendRequest<bool>(state, nodeId);
                if (!result.Data)
                {
                    break;
                }
            }
            return result!;
        }

        public Task<ActionResponse<bool>> UpdateDefaultAccount(Lanrafen.Model.Core.Account account)
        {
            var nodeId = _factory.GetNodeIdViaSourceName(account.SourceName);
            return SendRequest<bool>(account, nodeId);
        }

        public async Task<bool> SetStreamDelay(int delay)
        {
            var success = true;
            foreach (var nodeId in _factory.NodeIds)
            {
                // The && short-circuits, so once one node returns false the delay is not sent to
                // the remaining nodes and the result stays false.
                success = success && await SendRequestStream<bool>(delay, nodeId);
            }
            return success;
        }

        public Task<ActionResponse<bool>> DeleteAccount(SourceConfig config)
        {
            var nodeId = _factory.GetNodeIdViaSourceName(config.SourceName);
            return SendRequest<bool>(config, nodeId);
        }

        public Task<ActionResponse<Lanrafen.Model.App.NodeConfig[]>> GetNodeConfigs()
        {
            // The null node is passed here as in the other calls that are not tied to a source.
            return SendRequest<Lanrafen.Model.App.NodeConfig[]>(null, null);
        }

        public Task<bool> CheckStream(string node)
        {
            // The node id is used as both the payload and the target node.
            return SendRequestStream<bool>(node, node);
        }
    }
}
