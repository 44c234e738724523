/*
 * Holds the main node client and any extra node clients, and routes requests to them by node id.
 * Init must run first. It names the main client, creates, login-checks and optionally JS-streams
 * each extra node, and fills NodeIds. Any unknown or empty node id falls back to the main client.
 * A source-to-node map can be loaded with InitSources and queried with GetNodeIdViaSourceName.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;

namespace SeldaTia.Component.Helpers
{
    public class NodeFactory 
    {
        /// <summary>
        /// These are the node names in the order Init added them. After Init, the list holds at
        /// least one entry.
        /// </summary>
        public List<string> NodeIds { get; }

        private readonly NodeClient _mainClient;
        private readonly Dictionary<string, NodeClient> nodes;
        /// <summary>
        /// This maps source names to node names. Only InitSources fills it.
        /// </summary>
        private readonly Dictionary<string, string> sourceNames;

        public NodeFactory(NodeClient mainClient)
        {
            this._mainClient = mainClient;
            this.nodes = new();
            this.sourceNames = new();
            this.NodeIds = new List<string>();
        }

        public void SetToken(string token) => this._mainClient.SetLogin(token);

        public async Task Init(NodeConfig[] configs, bool reqJsStream)
        {
            // The main client is called "Main" unless a primary config renames it.
            if (string.IsNullOrEmpty(this._mainClient.NodeName))
            {
                this._mainClient.NodeName = "Main";
            }

            foreach (var config in configs)
            {
                // A primary config renames the main client and sets its sources. Its Url is
                // ignored.
                if (config.PrimaryNode == true)
                {
                    this._mainClient.NodeName = config.NodeName;
                    this._mainClient.SourceNames = config.SourceNames;
                    this.NodeIds.Add(this._mainClient.NodeName);
                }
                else if (!string.IsNullOrEmpty(config.Url))
                {
                    var node = await this._mainClient.Create(config);

                    if (node != null)
                    {
                        if (reqJsStream)
                        {
                            // When a JS stream is required, a node whose stream fails is left out
                            // of both nodes and NodeIds.
                            if (await node.InitializeJSDataStream() == false) continue;
                        }

                        // With a duplicate node name, the dictionary keeps the first client, but
                        // NodeIds gets the name again. AdminEngine.GetLogNames removes such
                        // repeats.
                        this.nodes.TryAdd(config.NodeName, node);
                        this.NodeIds.Add(config.NodeName);
                    }
                }
            }

            // When no config produced a node, the main client's name is used so that callers
            // always have one id.
            if (this.NodeIds.Count == 0)
            {
                this.NodeIds.Add(this._mainClient.NodeName);
            }
            if (reqJsStream) await this._mainClient.InitializeJSDataStream();
        }

        /// <summary>
        /// A null or unknown node id sends the request to the main client.
        /// </summary>
        public Task<ActionResponse<T>?> Request<T>(object? payload, string? nodeId, string api)
        {
            if (nodeId != null && this.nodes.TryGetValue(nodeId, out var node)) return node.Request<T>(payload, api);

            return this._mainClient.Request<T>(payload, api);
        }

        public Task<T?> RequestStream<T>(object? payload, string? nodeId, string handler)
        {
            var client = this.GetClient(nodeId);

            return client.RequestStream<T>(handler, payload);
        }

        internal Task<IDisposable?> Subscribe<T>(Func<T, Task> action, string name, string? nodeId = null)
        {
            var client = this.GetClient(nodeId);

            return client.Subscribe(action, name);
        }

        internal NodeClient GetClient(string? id)
        {
            if (string.IsNullOrEmpty(id)) return this._mainClient;

            if (this.nodes.TryGetValue(id, out var client)) return client;

            return this._mainClient;
        }

        internal string? GetNodeIdViaSourceName(string? sourceName)
        {
            if (string.IsNullOrEmpty(sourceName)) return null;
            if (this.sourceNames.TryGetValue(sourceName, out var nodeId)) return nodeId;

            return null;
        }

        internal Task<T?> SendLiveCommand<T>(object? payload, string command,  string nodeId)
        {
            var client = this.GetClient(nodeId);

            return client.SendLiveDataCommand<T>(command, payload);
        }

        internal void Dispose()
        {
            this._mainClient.Dispose();

            foreach (var node in this.nodes.Values)
            {
                node.Dispose();
            }
        }

        /// <summary>
        /// For a repeated source name, the first node mapping is kept. A null array is ignored.
        /// </summary>
        internal void InitSources(Lanrafen.Model.Node.SourceState[] data)
        {
            if ( data != null)
            {
                foreach (var item in data)
                {
                    this.sourceNames.TryAdd(item.Name, item.NodeName);
                }
            }
        }
    }
}
