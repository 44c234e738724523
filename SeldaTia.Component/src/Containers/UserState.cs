/*
 * Coordinates a user's live session: it registers desktop and mobile pages, subscribes to a
 * per-node user-state stream, and refreshes every page when the current node sends an update.
 * InitializeNodes configures the node factory from source data. InitializeStreams then marks pages
 * loaded, opens the busy gate and subscribes to each node. Latency is measured at most every 15
 * seconds during updates. Layout saving reads the Golden Layout JSON and writes each registered
 * page's settings into its panel.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Handlers;
using System.Linq;
using SeldaTia.Component.Interfaces;
using System.Collections.Concurrent;
using Lanrafen.Model.Node;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Pages.Shared;
using System.Threading.Tasks;
using Lanrafen.Model.App;

namespace SeldaTia.Component.Containers
{
    /// <summary>
    /// Payload of the per-node subscription. Its arrival, not its content, triggers the refresh in
    /// OnUserStateUpdate.
    /// </summary>
    public class UserState
    {
        public DateTime UpdateTime { get; set; }
    }


    class UserStateProvider(NodeFactory nodeFactory, ISourceEngine source, IPlatformService platform)
    {
        private readonly NodeFactory nodeFactory = nodeFactory;
        private readonly ISourceEngine source = source;
        private readonly IPlatformService platform = platform;

        /// <summary>
        /// Keyed by page id. TryAdd keeps the first page registered under an id and ignores later
        /// ones.
        /// </summary>
        private readonly ConcurrentDictionary<string, CustomPage> Pages = new();
        private readonly ConcurrentDictionary<string, MobilePage> MobilePages = new();

        private GoldenLayout _layout;
        /// <summary>
        /// Starts true, so updates arriving before InitializeStreams are dropped. Afterwards it
        /// stops a second update pass from starting while one runs.
        /// </summary>
        private bool _isBusy = true;
        private bool _loaded;

        public string UserName => CurrentUser.UserName;

        public string Latency {  get; internal set; }
        public string FullName => CurrentUser.FullName;

        public string EmailAddress => CurrentUser.EmailAddress;

        public string CurrentNode { get; internal set; }
        public IEnumerable<string> Nodes => nodeFactory.NodeIds;
        public double MainNodeLatency { get; private set; }

        public CurrentUser CurrentUser { get; internal set; }

        public void InitializeLayout(GoldenLayout layout)
        {
            _layout = layout;
        }

        /// <summary>
        /// Pages already registered get OnLoaded here. Pages registered later get it from
        /// Subscribe, because _loaded is now true. The current node is taken from the client
        /// returned for a null id.
        /// </summary>
        public async Task InitializeStreams()
        {
            foreach (var item in Pages)
            {
                item.Value.OnLoaded();
            }

            _loaded = true;
            _isBusy = false;

            if(source is IStreamSourceEngine streamer)
                await streamer.SetStreamDelay(platform.GetStreamDelay());

            var client = nodeFactory.GetClient(null);
            CurrentNode = client.NodeName;

            foreach (var node in nodeFactory.NodeIds)
            {
                await nodeFactory.Subscribe<UserState>(
                    x => OnUserStateUpdate(node, x),
                    nameof(OnUserStateUpdate),
                    node);
            }
        }

        /// <summary>
        /// Node configs are applied only when their request succeeds. User source states are passed
        /// to InitSources whatever the result.
        /// </summary>
        internal async Task InitializeNodes(bool reqJsStream)
        {
            // node factory
            var nodeRes = await source.GetNodeConfigs();
            if (nodeRes.Success)
            {
                await nodeFactory.Init(nodeRes.Data, reqJsStream);
            }

            var userNodeRes = await source.GetUserSourceStates();
            nodeFactory.InitSources(userNodeRes.Data);
        }

        /// <summary>
        /// Updates from nodes other than CurrentNode, and any that arrive mid-pass, are dropped,
        /// not queued. Each page's refresh has its own catch, so one failing page does not stop the
        /// rest.
        /// </summary>
        public async Task OnUserStateUpdate(string node, UserState userState)
        {
            if (_isBusy || node != CurrentNode)
                return;
            _isBusy = true;
            try
            {
                await CheckLatency();
            }
            catch (Exception)
            {

            }

            foreach (var item in Pages)
            {
                try
                {
                    await item.Value.UpdateUI();
                }
                catch (Exception)
                {

                }
            }

            foreach (var item in MobilePages)
            {
                try
                {
                    await item.Value.UpdateUI();
                }
                catch (Exception)
                {

                }
            }


            _isBusy = false;
        }

        private System.Text.StringBuilder builder = new();
        private DateTime _lastSync;

        /// <summary>
        /// Runs at most once every 15 seconds. _lastSync starts at the default DateTime, so the
        /// first call measures. Latency is half the round trip: a 80 ms check gives 40 ms. Nodes
        /// whose check fails are left out of the text, and MainNodeLatency keeps its previous
        /// value.
        /// </summary>
        private async Task CheckLatency()
        {
            var seconds = (DateTime.UtcNow - _lastSync).TotalSeconds;
            if (seconds < 15)
                return;
            _lastSync = DateTime.UtcNow;

            builder.Clear();
            var streamSrc = source as IStreamSourceEngine;

            foreach (var node in Nodes)
            {
                var now = DateTime.UtcNow;
                var result = await streamSrc.CheckStream(node);
                if (result)
                {
                    var elapsed = DateTime.UtcNow - now;
                    var latencyMs = (int)(elapsed.TotalMilliseconds / 2);
                    if (node == CurrentNode)
                        MainNodeLatency = latencyMs;
                    builder.AppendLine($"Node {node}, Latency {latencyMs}ms");
                }
            }

            Latency = builder.ToString();

            builder.Clear();
        }

        /// <summary>
        /// Only registered desktop pages are changed, and an unknown id is ignored.
        /// </summary>
        internal void UpdateState(string id, string state)
        {
            if (Pages.TryGetValue(id, out var page))
            {
                page.WebContainer.componentState.state = state;
                return;
            }
        }

        /// <summary>
        /// A page registered after streams start gets OnLoaded after a 100 ms delay, since
        /// InitializeStreams has already passed over the existing pages.
        /// </summary>
        internal async void Subscribe(CustomPage customPage)
        {
            Pages.TryAdd(customPage.ID, customPage);
            if (_loaded)
            {
                await Task.Delay(100);
                customPage.OnLoaded();
            }
        }

        internal void Subscribe(MobilePage mobilePage)
        {
            if (mobilePage == null)
                return;
            MobilePages.TryAdd(mobilePage.MobilePageId, mobilePage);
        }

        internal void Unsubscribe(string id)
        {
            if(!string.IsNullOrEmpty(id))
                Pages.TryRemove(id, out var _);
        }

        internal void UnsubscribeMobile(string id)
        {
            if (!string.IsNullOrEmpty(id))
                MobilePages.TryRemove(id, out var _);
        }

        internal async void UpdateName(WebContainer container)
        {
            if(_layout != null)
                await _layout.UpdateName(container);
        }

        public void CreatePopup(DialogContainer container)
        {
            _layout?.AddPopup(container);
        }

        /// <summary>
        /// Needs InitializeLayout first, because it reads the id, name and container name from the
        /// stored layout.
        /// </summary>
        public async void SaveCurrentLayout()
        {
            var layout = await GetLayout(_layout.LayoutId, _layout.Name);
            layout.ContainerName = _layout.ContainerName;
            _layout.SaveLayout(layout);
        }

        /// <summary>
        /// The layout JSON is deserialized twice: once as a dictionary that keeps unrecognized
        /// keys, and once as typed content for walking panels. Each panel matched to a registered
        /// page first refreshes that page's settings, then receives its title, type, subscriptions
        /// and configs. A missing title falls back to the class name without "Panel", so
        /// "OrdersPanel" gives "Orders".
        /// </summary>
        public async Task<Lanrafen.Model.App.LayoutRoot> GetLayout(string id = null, string name = "")
        {
            var data = await _layout.GetLayout();
            var jsDict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(data);
            var tempContent = System.Text.Json.JsonSerializer.Deserialize<GoldenReturnSetting>(data);
            var panels = new List<WebContainer>();
            UIHelper.GetWebContainers(tempContent.content[0], panels);
            foreach (var panel in panels)
            {
                if (panel.componentState != null)
                {
                    var page = Pages.Values.FirstOrDefault(x => x.WebContainer?.id == panel.componentState.id);
                    if (page != null)
                    {
                        await page.UpdateLayoutSettings();

                        panel.id = panel.componentState.id;
                        if (string.IsNullOrEmpty(page.WebContainer.componentState.title))
                            page.WebContainer.componentState.title = page.GetType().Name.Replace("Panel", "");

                        panel.componentState.title = page.WebContainer.componentState.title;
                        panel.componentState.panelType = page.WebContainer.componentState.panelType;
                        panel.Subscriptions = page.WebContainer.Subscriptions;
                        panel.UIGridConfig = page.WebContainer.UIGridConfig;
                        panel.PanelConfigs = page.WebContainer.PanelConfigs;
                    }
                }
            }

            jsDict["content"] = tempContent.content;

            return new LayoutRoot
            {
                Id = id,
                Name = name,
                RawWebLayout = System.Text.Json.JsonSerializer.Serialize(jsDict)
            };
        }

        /// <summary>
        /// Broadcast only to desktop pages; mobile pages are not notified.
        /// </summary>
        internal void TriggerSelectionUpdate(string state, string id)
        {
            foreach (var item in Pages.Values)
            {
                item.OnStateUpdate(state, id);
            }
        }

        /// <summary>
        /// Disposes the node factory first, then every desktop and mobile page.
        /// </summary>
        internal void Disose()
        {
            nodeFactory.Dispose();

            foreach (var item in Pages.Values)
            {
                item.Dispose();
            }

            foreach (var item in MobilePages.Values)
            {
                item.Dispose();
            }
        }
    }
}
