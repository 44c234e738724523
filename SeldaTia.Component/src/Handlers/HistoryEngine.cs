/*
 * Answers history queries by fanning them out to the nodes known to the node factory. Most Get
 * methods pick target nodes through FilterSourceNames, send the same request to each with
 * SendRequest, and merge the successful replies, sometimes removing duplicates and sorting. A few
 * stop at the first node that answers, or send straight to a node named in the request.
 * TradeOrders is a shared in-memory list: InitTrades or InitTradesForMobile fills it from
 * GetTradeOrderDatas, and OnTradeOrderData then adds subscribed pushes at its front.
 */
using Lanrafen.Analytics.Helpers;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using System.Linq;

namespace SeldaTia.Component.Handlers
{
    internal class HistoryEngine : BaseEngine, IHistoryEngine, IStreamHistoryEngine, ITradeOrderDataHub
    {
        /// <summary>
        /// Only GetInstrumentHandlers uses this, through an as-cast to InstrumentEngine, so that
        /// method needs the injected instance to be an InstrumentEngine or the cast yields null.
        /// </summary>
        IInstrumentEngine _instrumentEngine;

        public HistoryEngine(NodeFactory nodeFactory, IInstrumentEngine instrumentEngine) : base(nodeFactory)
        {
            this._instrumentEngine = instrumentEngine;
            // The list is created once and the property has no setter. InitTrades only appends to
            // it, while InitTradesForMobile clears and refills it.
            this.TradeOrders = new List<TradeOrderData>();
        }

        protected override string Controller => "History";

        public List<TradeOrderData> TradeOrders { get; }

        #region Trades
        /// <summary>
        /// Makes InitTradesForMobile do its work at most once per instance.
        /// </summary>
        bool _mobileTradesInitialized;

        /// <summary>
        /// Being async void, callers cannot await this, so TradeOrders may still be empty when the
        /// call returns. The window runs from midnight UTC of the current day up to now.
        /// </summary>
        public async void InitTrades()
        {
            HistoryRequest request = new HistoryRequest()
            {
                Start = DateTime.UtcNow.Date,
                End = DateTime.UtcNow,
            };
            var results = await this.GetTradeOrderDatas(request);
            if(results.Success)
            {
                // Stored newest first, so that OnTradeOrderData prepending later pushes at index 0
                // keeps the newest entries at the front.
                this.TradeOrders.AddRange(results.Data.OrderByDescending(x => x.CreatedOn));
            }

            // subscribe
            await this._factory.Subscribe<TradeOrderData[]>(OnTradeOrderData, nameof(OnTradeOrderData));
        }

        public async void InitTradesForMobile()
        {
            // The flag is set before the first await, so a second call made while the fetch is
            // pending returns at once instead of starting another fetch.
            if(!this._mobileTradesInitialized)
            {
                this._mobileTradesInitialized = true;

                DateTime now = DateTime.UtcNow;
                // Uses a rolling 24-hour window rather than the calendar day. At 03:00 UTC it
                // covers 03:00 UTC of the previous day up to now.
                HistoryRequest request = new HistoryRequest()
                {
                    Start = now.AddHours(-24),
                    End = now
                };

                var results = await this.GetTradeOrderDatas(request);
                if(results.Success)
                {
                    // Clearing happens only on success, so a failed fetch leaves the earlier
                    // contents in place.
                    this.TradeOrders.Clear();
                    this.TradeOrders.AddRange(results.Data.OrderByDescending(x => x.CreatedOn));
                }

                if(!this._mobileTradeSubscriptionsInitialized)
                {
                    this._mobileTradeSubscriptionsInitialized = true;
                    // Subscribes once per distinct node id, so repeated ids in NodeIds do not
                    // register the same push handler twice.
                    foreach(var nodeId in this._factory.NodeIds.Distinct())
                    {
                        await this._factory.Subscribe<TradeOrderData[]>(OnTradeOrderData, nameof(OnTradeOrderData), nodeId);
                    }
                }
            }
        }

        private bool _mobileTradeSubscriptionsInitialized;
        #endregion

        /// <summary>
        /// Each pushed batch goes in front as a block, in the order it arrived. It is not checked
        /// against orders already in the list.
        /// </summary>
        public Task OnTradeOrderData(TradeOrderData[] data)
        {
            this.TradeOrders.InsertRange(0, data);
            return Task.CompletedTask;
        }

        public Task<ActionResponse<string>> CreateExportAction(HistoryRequest request)
        {
            // Sent only to the node named in request.Node.
            return this.SendRequest<string>(request, request.Node);
        }

        /// <summary>
        /// Request and merge all available handlers across nodes.
        /// </summary>
        public async Task<ActionResponse<ChartHandler[]>> GetChartHandler(ChartHandler[] names)
        {
            List<ChartHandler> all = new List<ChartHandler>();
            // Each node is asked in turn, and nodes that fail are skipped. When every node fails,
            // the result wraps an empty array.
            foreach(var nodeId in this._factory.NodeIds)
            {
                var result = await this.SendRequest<ChartHandler[]>(names, nodeId);
                if(result.Success)
                {
                    all.AddRange(result.Data);
                }
            }
            return new ActionResponse<ChartHandler[]>(all.ToArray());
        }

        public Task<ChartContent> GetCurrentData(ChartHandler handler)
        {
            // Streamed from the node named by the handler's NodeName.
            return this.SendRequestStream<ChartContent>(handler, handler.NodeName);
        }

        public async Task<ActionResponse<ChartContent[]>> GetHistoryDatas(ChartHandler handler)
        {
            var result = await this.SendRequest<ChartContent[]>(handler, handler.NodeName);

            // Failed replies, and handlers with a BucketSize of 60 or less, are returned as
            // delivered. A BucketSize of 300 goes through BucketEngine.Compress before returning.
            if(!result.Success || handler.BucketSize <= 60)
            {
                return result;
            }

            return new ActionResponse<ChartContent[]>(BucketEngine.Compress(result.Data, handler.BucketSize).ToArray());
        }

        /// <summary>
        /// Instruments are scattered across nodes, so resolve the owning node from source name before fetching local handlers.
        /// </summary>
        public async Task<ActionResponse<ChartHandler[]>> GetInstrumentHandlers(string identifier)
        {
            // If no cached config matches, sourceName is null and that null is what gets passed to
            // GetNodeIdViaSourceName.
            var configs = await (this._instrumentEngine as InstrumentEngine).GetCachedConfig([identifier]);
            string sourceName = configs.FirstOrDefault()?.SourceName;
            string nodeId = this._factory.GetNodeIdViaSourceName(sourceName);

            return await this.SendRequest<ChartHandler[]>(identifier, nodeId);
        }

        public async Task<ActionResponse<OrderData[]>> GetOrderDatas(HistoryRequest request)
        {
            var sourceNames = this.FilterSourceNames(request);
            ActionResponse<OrderData[]> result = null;
            // Nodes are tried in order until one returns a non-empty array. If none does, the last
            // node's reply is returned, and with no nodes at all the result is null.
            foreach (var node in sourceNames)
            {
                result = await this.SendRequest<OrderData[]>(request, node);
                if (result.Success == true && result.Data.Length > 0 == true) { break; }
            }
            return result;
        }

        public async Task<ActionResponse<Bucket[]>> GetPriceBuckets(HistoryRequest request)
        {
            var node_names = this.FilterSourceNames(request);
            List<Bucket> all = new List<Bucket>();
            foreach (var node in node_names)
            {
                // Up to 10 configs go out in one request per node. Beyond that, they are split
                // into chunks of 10: 23 configs become chunks of 10, 10 and 3, so three requests
                // per node. Every node receives all configs, not only those whose source resolved
                // to it.
                if (request.Configs == null || request.Configs.Length <= 10) // not exceed 10
                {
                    var result = await this.SendRequest<Bucket[]>(request, node);
                    if (result.Success == true)
                    {
                        all.AddRange(result.Data);
                    }
                } else
                {
                    var chunks = MathHelper.ChunkBy(request.Configs, 10);
                    foreach(var chunk in chunks)
                    {
                        // The request is cloned per chunk so the caller's request keeps its full
                        // Configs array.
                        HistoryRequest data = request.Clone();
                        data.Configs = chunk.ToArray();
                        var result = await this.SendRequest<Bucket[]>(data, node);
                        if (result.Success == true)
                        {
                            all.AddRange(result.Data);
                        }
                    }
                }
            }
            return new ActionResponse<Bucket[]>(all.ToArray());
        }

        public async Task<ActionResponse<Lanrafen.Model.Core.PriceData[]>> GetPriceDatas(HistoryRequest request)
        {
            var node_names = this.FilterSourceNames(request);
            List<Lanrafen.Model.Core.PriceData> all = new List<Lanrafen.Model.Core.PriceData>();
            foreach (var node in node_names)
            {
                // Unlike GetPriceBuckets, this chunks whenever any configs are present, so even 4
                // configs are sent as one chunk through a cloned request.
                if (request.Configs == null || request.Configs.Length == 0)
                {
                    var result = await this.SendRequest<Lanrafen.Model.Core.PriceData[]>(request, node);
                    if (result.Success == true)
                    {
                        all.AddRange(result.Data);
                    }
                }
                else
                {
                    var chunks = MathHelper.ChunkBy(request.Configs, 10);
                    foreach (var chunk in chunks)
                    {
                        HistoryRequest data = request.Clone();
                        data.Configs = chunk.ToArray();
                        var result = await this.SendRequest<Lanrafen.Model.Core.PriceData[]>(data, node);
                        if (result.Success == true)
                        {
                            all.AddRange(result.Data);
                        }
                    }
                }
            }
            return new ActionResponse<Lanrafen.Model.Core.PriceData[]>(all.ToArray());
        }

        public async Task<ActionResponse<ChartHandler[]>> GetStrategyHandlers(string strategyId)
        {
            ActionResponse<ChartHandler[]> response= null;
            // Returns the first successful reply. If all nodes fail, the last failure is returned,
            // and with no nodes the result is null.
            foreach(var node in this._factory.NodeIds)
            {
                response = await this.SendRequest<ChartHandler[]>(strategyId, node);
                if(response.Success == true) { break;}
            }
            return response;
        }

        public async Task<ActionResponse<Bucket[]>> GetTradeBuckets(HistoryRequest request)
        {
            var node_names = this.FilterSourceNames(request);
            List<Bucket> all = new List<Bucket>();
            foreach (var node in node_names)
            {
                // Sent whole to each node with no chunking, and the merged buckets keep node order
                // unsorted.
                var result = await this.SendRequest<Bucket[]>(request, node);
                if (result.Success == true)
                {
                    all.AddRange(result.Data);
                }
            }
            return new ActionResponse<Bucket[]>(all.ToArray());
        }

        public async Task<ActionResponse<TradeOrderData[]>> GetTradeOrderDatas(HistoryRequest request)
        {
            var node_names = this.FilterSourceNames(request);
            List<TradeOrderData> all = new List<TradeOrderData>();
            foreach (var node in node_names)
            {
                var result = await this.SendRequest<TradeOrderData[]>(request, node);
                if (result.Success == true)
                {
                    all.AddRange(result.Data);
                }
            }
            // DistinctBy keeps the first entry per Id in node order, then the result is sorted
            // newest first by CreatedOn.
            return new ActionResponse<TradeOrderData[]>(all.DistinctBy(x=>x.Id)
                                                           .OrderByDescending(x=>x.CreatedOn).ToArray());
        }

        public async Task<ActionResponse<FundingPaymentData[]>> GetFundingPaymentDatas(HistoryRequest request)
        {
            var node_names = this.FilterSourceNames(request);
            List<FundingPaymentData> all = new List<FundingPaymentData>();
            foreach (var node in node_names)
            {
                var result = await this.SendRequest<FundingPaymentData[]>(request, node);
                if (result.Success == true)
                {
                    all.AddRange(result.Data);
                }
            }
            // Same merge as trade orders: one entry per Id, newest first.
            return new ActionResponse<FundingPaymentData[]>(all.DistinctBy(x => x.Id)
                                                               .OrderByDescending(x => x.CreatedOn).ToArray());
        }
        public async Task<ActionResponse<TickerInfo[]>> GetTickerInfos(HistoryRequest request)
        {
            var node_names = this.FilterSourceNames(request);
            List<TickerInfo> all = new List<TickerInfo>();
            foreach (var node in node_names)
            {
                var result = await this.SendRequest<TickerInfo[]>(request, node);
                // Successful replies with null Data are skipped here, which the other merges do
                // not check.
                if (result.Success == true && result.Data != null)
                {
                    all.AddRange(result.Data);
                }
            }
            // Sorted ascending by DateTime, the opposite of the trade and funding merges.
            return new ActionResponse<TickerInfo[]>(all.OrderBy(x=>x.DateTime).ToArray());
        }

        public async Task<ActionResponse<ChartHandler[]>> SearchChartHandler(string searchText)
        {
            List<ChartHandler> all = new List<ChartHandler>();
            foreach (var nodeId in this._factory.NodeIds)
            {
                var result = await this.SendRequest<ChartHandler[]>(searchText, nodeId);
                if (result.Success)
                {
                    all.AddRange(result.Data);
                }
            }
            // Duplicates are dropped by DisplayName, so when several nodes return the same name,
            // the earliest node's handler is kept.
            return new ActionResponse<ChartHandler[]>(all.DistinctBy(x => x.DisplayName).ToArray());
        }

        // Strategy-scoped orders are routed to the node named in the strategy info.
        public Task<ActionResponse<OrderData[]>> GetStrategyOrderDatas(StrategyInfo info)
        {
            // Sent only to the node named in info.Node.
            return this.SendRequest<OrderData[]>(info, info.Node);
        }

        private IEnumerable<string> FilterSourceNames(HistoryRequest request)
        {
            // With no configs, every node id is targeted.
            if (request.Configs == null || request.Configs.Length == 0) { return this._factory.NodeIds; }
            var source_names = request.Configs.Select(x => x.SourceName).Distinct().ToArray();
            // Source names are mapped to node ids and deduplicated again because several sources
            // can share a node. Sources A and B on node1 and C on node2 give node1 and node2.
            return source_names.Select(this._factory.GetNodeIdViaSourceName).Distinct().ToArray();
        }

        public Task<ActionResponse<TradeInformation[]>> ExportTrades(HistoryRequest historyRequest)
        {
            // Sent only to the node named in historyRequest.Node.
            return this.SendRequest<TradeInformation[]>(historyRequest, historyRequest.Node);
        }
    }
}
