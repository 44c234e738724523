/*
 * Renders the trading dashboard page in code: an app bar with menus for adding panels and
 * switching layouts, a navigation drawer, and a GoldenLayout host that holds the docked panels. On
 * the first render it prepares the provider's nodes and fetches the layout list. It then picks a
 * layout from the parameter, else local storage, else the first entry, and loads it. Only after
 * that does it give the GoldenLayout reference to the provider and start the streams. Loading
 * turns the stored web layout JSON into render fragments keyed by component id, resolving each
 * panel type by its full name or by its short name. The goldenLayout field is filled by a
 * reference capture during rendering, so LoadConfig and OpenContainer work only after the first
 * render has finished.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Accounts;
using SeldaTia.Component.Pages.DockApp.Charts;
using SeldaTia.Component.Pages.DockApp.Instruments;
using SeldaTia.Component.Pages.DockApp.Orderbooks;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.DockApp.Strategies;
using SeldaTia.Component.Pages.Shared;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using System.Reflection;
using System.Text.Json;

namespace SeldaTia.Component.Pages.DockApp.Dashboard
{
    public class Main : ComponentBase, IDisposable
    {
        /// <summary>
        /// SVG path markup passed as the Icon or StartIcon parameter of the app bar buttons and
        /// menus.
        /// </summary>
        private const string MenuIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 18h18v-2H3v2zm0-5h18v-2H3v2zm0-7v2h18V6H3z\"/>";
        private const string PanelsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 18.54l-7.37-5.73L3 14.07l9 7 9-7-1.63-1.27-7.38 5.74zM12 16l7.36-5.73L21 9l-9-7-9 7 1.63 1.27L12 16z\"/>";
        private const string LayoutIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.99 18.54l-7.37-5.73L3 14.07l9 7 9-7-1.63-1.27zM12 16l7.36-5.73L21 9l-9-7-9 7 1.63 1.27L12 16zm0-11.47L17.74 9 12 13.47 6.26 9 12 4.53z\"/>";
        private const string OpenNewIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>";
        private const string LoadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>";

        /// <summary>
        /// Starts empty so the layout menu loop and the FirstOrDefault lookups work before the
        /// fetch returns, or if it fails.
        /// </summary>
        private LayoutInfo[] LayoutInfos = [];

        private bool _drawerOpen;
        /// <summary>
        /// Assigned by AddComponentParameter's reference capture in BuildRenderTree, so it is null
        /// until the first render has built the tree.
        /// </summary>
        private GoldenLayout goldenLayout;

        /// <summary>
        /// Name of the layout to show. When empty on first render it is filled from storage or the
        /// layout list, and LoadConfig overwrites it with the loaded root's name; it also labels
        /// the layout menu.
        /// </summary>
        [Parameter]
        public string CurrentLayout { get; set; }

        /// <summary>
        /// async void, so the renderer does not await it: everything after the first await runs
        /// after the initial paint, once goldenLayout has been captured.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                await _provider.InitializeNodes(true);

                // If the request fails, LayoutInfos stays empty, so the fallbacks below yield a
                // null name.
                var response = await _layout.GetLayoutInfos();
                if (response.Success)
                    LayoutInfos = response.Data;

                if (!string.IsNullOrEmpty(CurrentLayout))
                {
                    await LoadConfig(CurrentLayout);
                }
                else
                {
                    // Example: with no parameter and "Trading" stored under LayoutRoot, "Trading"
                    // is loaded. With nothing stored, the first listed layout's name is used. With
                    // no layouts at all, null reaches LoadConfig.
                    CurrentLayout = await _localStore.GetItemAsync<string>("LayoutRoot");
                    if (string.IsNullOrEmpty(CurrentLayout))
                        CurrentLayout = LayoutInfos.FirstOrDefault()?.Name;

                    await LoadConfig(CurrentLayout);
                }    

                // Re-render so the layout menu shows the fetched list and the resolved
                // CurrentLayout as its label.
                await InvokeAsync(StateHasChanged);

                // The provider receives the layout only after its containers exist, and streams
                // start last.
                _provider.InitializeLayout(goldenLayout);
                await _provider.InitializeStreams();
            }

        }

        /// <summary>
        /// Tears down the current layout before anything else, so a failed fetch below leaves the
        /// host empty rather than showing the old layout.
        /// </summary>
        private async Task LoadConfig(string name)
        {
            await goldenLayout.Destroy();

            LayoutInfo? info = LayoutInfos.FirstOrDefault(x => x.Name == name);
            // An unknown name falls back to the first layout. Example: "Scalping" not in the list
            // loads the first entry's Id instead.
            if (info == default(LayoutInfo))
                info = LayoutInfos.FirstOrDefault();

            // info is null when the list is empty, and then a null id is requested.
            string id = info?.Id;
            ActionResponse<LayoutRoot?> layout = await _layout.GetLayoutRoot(id);
            if (layout.Success == false) return;
            

            LayoutRoot? result = layout.Data;
            // Taken from the loaded root, so after a fallback CurrentLayout names the layout
            // actually shown.
            CurrentLayout = result.Name;
            
            WebContainer? webLayout = JsonSerializer.Deserialize<WebContainer>(result.RawWebLayout);
            Dictionary<string, RenderFragment> fragments = [];

            List<WebContainer> items = [];
            // items is handed to UIHelper.GetWebContainers along with the deserialized tree; only
            // containers that end up in items get a fragment.
            UIHelper.GetWebContainers(webLayout, items);

            // Candidate panel types for the short-name fallback: concrete classes in this assembly
            // whose direct base is CustomPage. Classes that derive from CustomPage through another
            // class are not matched.
            var types = Assembly.GetAssembly(typeof(Main)).GetTypes().Where(x => x.BaseType == typeof(CustomPage) && !x.IsAbstract).ToArray();

            foreach (WebContainer? item in items)
            {
                if (item.componentState != null && !string.IsNullOrWhiteSpace(item.componentState.panelType))
                {
                    // The stored name is tried as is first. If that fails, its last dotted segment
                    // is matched against the candidates. Example: "Old.Ns.OrdersPanel" falls back
                    // to the candidate named "OrdersPanel".
                    Type? type = Type.GetType(item.componentState.panelType);
                    if (type == null)
                    {
                        string shortName = item.componentState.panelType.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                        type = types.FirstOrDefault(x => x.Name == shortName);
                    }

                    if(type != null)
                    {
                        // The container passed to the component carries the resolved full name,
                        // not the stale stored one.
                        item.componentState.panelType = type.FullName;
                        var fragment = CreateComponent(type, item);
                        // Containers whose type cannot be resolved get no fragment. With duplicate
                        // ids, TryAdd keeps the first fragment.
                        fragments.TryAdd(item.componentState.id, fragment);
                    }
                }
            }

            await goldenLayout.CreateContainer(result, fragments);
        }

        /// <summary>
        /// Adds a single new panel to the live layout: builds a container descriptor, its fragment,
        /// and the JSON form, and hands all three to GoldenLayout.
        /// </summary>
        public async void OpenContainer(Type type)
        {
            // The first segment of a GUID's default string form is 8 hex characters, used as both
            // the container id and the component id.
            string containerID = Guid.NewGuid().ToString().Split('-')[0];

            WebContainer item = new()
            {
                id = containerID,
                type = "component",
                componentState = new WebComponent(containerID, type.Name.Replace("Panel", ""), type.FullName),
                componentName = "idComponent"
            };

            RenderFragment component = CreateComponent(type, item);
            string raw = JsonSerializer.Serialize(item);

            await goldenLayout.AddContainer(item.componentState.id, raw, component);
        }

        [Inject] private ISourceEngine _source { get; set; }
        [Inject] private IPlatformService _platform { get; set; }
        [Inject] private ILocalStorageService _localStore { get; set; }
        [Inject] private ILayoutEngine _layout { get; set; }
        [Inject] private NodeFactory _factory { get; set; }
        [Inject] private UserStateProvider _provider { get; set; }
        [Inject] private NavigationManager navMan { get; set; }

        /// <summary>
        /// Returns a fragment that renders the given type with the container as its WebContainer
        /// parameter, or null for a null type. Blazor rejects a component that has no such
        /// parameter when it renders.
        /// </summary>
        private static RenderFragment CreateComponent(Type type, WebContainer container)
        {
            if (type != null)
            {
                // Subscriptions is set before the closure captures the container, so the panel
                // never receives a null list.
                container.Subscriptions ??= [];

                return builder =>
                {
                    builder.OpenComponent(0, type);

                    builder.AddAttribute(1, "WebContainer", container);

                    builder.CloseComponent();
                };
            }

            return null;
        }

        private void ShowSwapOrder()
        {
            // The popup is handed to the provider to show, not rendered by this component.
            DialogContainer<SwapOrderPopup> panel = new(new(), "Swap Order");
            _provider.CreatePopup(panel);
        }

        public void SaveSettings()
        {
            // Saving is delegated wholly to the provider, which holds the layout handed over in
            // OnAfterRender.
            _provider.SaveCurrentLayout();
        }

        private async void DrawerToggle()
        {
            // The drawer's OpenChanged callback also writes this field, so the button and the
            // drawer stay in step.
            _drawerOpen = !_drawerOpen;
            await InvokeAsync(StateHasChanged);
        }

        public void Reload()
        {
            // Navigates within the app to the current layout by query string, without a forced
            // reload.
            navMan.NavigateTo("/app?layout=" + CurrentLayout, false, false);
        }

        public void OpenNewLayout(string name)
        {
            // Opens the named layout under its own path through the platform service rather than
            // the navigation manager.
            _platform.NavigateToNew("/app/" + name);
        }

        public async void OpenLayout(string name)
        {
            // Writes the same LayoutRoot key that OnAfterRender reads. The forced reload of plain
            // "/app" then has no layout parameter, so the new page instance picks this name from
            // storage.
            await _localStore.SetItemAsync<string>("LayoutRoot", name);
            navMan.NavigateTo("/app", true);
        }

        public void Dispose()
        {
            // Releases the provider state that was set up in OnAfterRender.
            _provider.Disose();
        }

        /// <summary>
        /// Hand-written render tree. Sequence numbers are fixed literals so diffing can match
        /// frames between renders, and any new frame needs its own unused number.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudLayout>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(layout =>
            {
                layout.OpenComponent<MudAppBar>(2);
                layout.AddComponentParameter(3, "Dense", true);
                layout.AddAttribute(4, "ChildContent", (RenderFragment)(bar =>
                {
                    bar.OpenComponent<MudIconButton>(5);
                    bar.AddComponentParameter(6, "Icon", MenuIcon);
                    bar.AddComponentParameter(7, "Color", Color.Inherit);
                    bar.AddComponentParameter(8, "Edge", Edge.Start);
                    bar.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => DrawerToggle()));
                    bar.CloseComponent();

                    bar.OpenComponent<MudImage>(11);
                    bar.AddComponentParameter(12, "Width", (int?)100);
                    bar.AddComponentParameter(13, "Src", "_content/SeldaTia.Component/images/logo.svg");
                    bar.CloseComponent();

                    bar.OpenComponent<MudMenu>(15);
                    bar.AddComponentParameter(16, "Class", "ml-5");
                    bar.AddComponentParameter(17, "StartIcon", PanelsIcon);
                    bar.AddComponentParameter(18, "Label", "Panels");
                    bar.AddAttribute(19, "ChildContent", (RenderFragment)(panels =>
                    {
                        panels.OpenComponent<MudMenu>(20);
                        panels.AddComponentParameter(21, "Label", "Instrument");
                        panels.AddAttribute(22, "ChildContent", (RenderFragment)(menu =>
                        {
                            // Each AddPanelItem call uses its start number through start+3, so the
                            // starts step by 5 (23, 28, 33, 38) to keep numbers from overlapping.
                            AddPanelItem(menu, 23, "Instruments", typeof(InstrumentPanel));
                            AddPanelItem(menu, 28, "Advanced Instruments", typeof(AdvancedInstrumentPanel));
                            AddPanelItem(menu, 33, "Digital Markets", typeof(DigitalMarketsPanel));
                            AddPanelItem(menu, 38, "Funding", typeof(FundingRatePanel));
                        }));
                        panels.CloseComponent();

                        panels.OpenComponent<MudMenu>(43);
                        panels.AddComponentParameter(44, "Label", "Charts");
                        panels.AddAttribute(45, "ChildContent", (RenderFragment)(menu =>
                        {
                            AddPanelItem(menu, 46, "Charts", typeof(MultiChartPanel));
                            AddPanelItem(menu, 51, "Indicator Charts", typeof(IndicatorChartPanel));
                        }));
                        panels.CloseComponent();

                        panels.OpenComponent<MudMenu>(56);
                        panels.AddComponentParameter(57, "Label", "Account");
                        panels.AddAttribute(58, "ChildContent", (RenderFragment)(menu =>
                        {
                            AddPanelItem(menu, 59, "Accounts", typeof(AccountsPanel));
                            AddPanelItem(menu, 64, "Orders", typeof(OrdersPanel));
                            AddPanelItem(menu, 69, "Orderbook", typeof(OrderbookPanel));
                            AddPanelItem(menu, 74, "Advanced Orders", typeof(VirtualStrategyPanel));
                            AddPanelItem(menu, 79, "Tickers", typeof(TickerPanel));
                            AddPanelItem(menu, 84, "Trades", typeof(TradesPanel));
                            AddPanelItem(menu, 89, "Trade Position", typeof(TradePositionPanel));
                        }));
                        panels.CloseComponent();

                        panels.OpenComponent<MudMenu>(94);
                        panels.AddComponentParameter(95, "Label", "Strategy");
                        panels.AddAttribute(96, "ChildContent", (RenderFragment)(menu =>
                        {
                            AddPanelItem(menu, 97, "Strategies", typeof(StrategiesPanel));
                            AddPanelItem(menu, 102, "Portfolio", typeof(PortfolioPanel));
                        }));
                        panels.CloseComponent();

                        panels.OpenComponent<MudMenuItem>(107);
                        panels.AddComponentParameter(108, "Class", "py-2");
                        // News has no submenu, so its item is built inline rather than through
                        // AddPanelItem.
                        panels.AddComponentParameter(109, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenContainer(typeof(NewsPanel))));
                        panels.AddAttribute(110, "ChildContent", (RenderFragment)(content => content.AddContent(111, "News")));
                        panels.CloseComponent();
                    }));
                    bar.CloseComponent();

                    bar.OpenComponent<MudMenu>(113);
                    // Shows the active layout name, which is null until OnAfterRender resolves it.
                    bar.AddComponentParameter(114, "Label", CurrentLayout);
                    bar.AddComponentParameter(115, "StartIcon", LayoutIcon);
                    bar.AddComponentParameter(116, "AnchorOrigin", (Origin?)Origin.BottomCenter);
                    bar.AddComponentParameter(117, "TransformOrigin", Origin.TopCenter);
                    bar.AddAttribute(118, "ChildContent", (RenderFragment)(layouts =>
                    {
                        // Every row reuses sequence numbers 119 to 135. Blazor accepts repeated
                        // sequences in a loop and matches rows by position.
                        foreach (LayoutInfo item in LayoutInfos)
                        {
                            layouts.OpenComponent<MudStack>(119);
                            layouts.AddComponentParameter(120, "Spacing", 0);
                            layouts.AddComponentParameter(121, "Row", true);
                            layouts.AddComponentParameter(122, "Class", "flex-grow-1 mx-2");
                            layouts.AddAttribute(123, "ChildContent", (RenderFragment)(row =>
                            {
                                row.OpenComponent<MudText>(124);
                                row.AddComponentParameter(125, "Class", "flex-grow-1 my-auto");
                                row.AddAttribute(126, "ChildContent", (RenderFragment)(content => content.AddContent(127, item.Name)));
                                row.CloseComponent();

                                row.OpenComponent<MudIconButton>(129);
                                row.AddComponentParameter(130, "Icon", OpenNewIcon);
                                // Each row's callbacks capture their own item, because a foreach
                                // variable is new on each iteration.
                                row.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNewLayout(item.Name)));
                                row.CloseComponent();

                                row.OpenComponent<MudIconButton>(133);
                                row.AddComponentParameter(134, "Icon", LoadIcon);
                                row.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLayout(item.Name)));
                                row.CloseComponent();
                            }));
                            layouts.CloseComponent();
                        }

                        layouts.OpenComponent<MudDivider>(136);
                        layouts.CloseComponent();

                        layouts.OpenComponent<MudMenuItem>(138);
                        // Save stores the current arrangement through the provider rather than the
                        // listed layout.
                        layouts.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
                        layouts.AddAttribute(140, "ChildContent", (RenderFragment)(content => content.AddContent(141, "Save")));
                        layouts.CloseComponent();
                    }));
                    bar.CloseComponent();

                    // Spacer that grows to push DashboardPanel to the right end of the bar.
                    bar.AddMarkupContent(142, "<div class=\"flex-grow-1\"></div>");
                    bar.OpenComponent<DashboardPanel>(143);
                    bar.CloseComponent();
                }));
                layout.CloseComponent();

                layout.OpenComponent<MudDrawer>(145);
                layout.AddComponentParameter(146, "ClipMode", DrawerClipMode.Always);
                layout.AddComponentParameter(147, "Elevation", 2);
                layout.AddComponentParameter(148, "Open", _drawerOpen);
                // Keeps _drawerOpen in step when the drawer closes itself, for example on an
                // outside click.
                layout.AddComponentParameter(149, "OpenChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { _drawerOpen = value; }));
                layout.AddAttribute(150, "ChildContent", (RenderFragment)(drawer =>
                {
                    drawer.OpenComponent<DockNavMenu>(151);
                    drawer.CloseComponent();
                }));
                layout.CloseComponent();

                layout.OpenComponent<MudMainContent>(153);
                layout.AddAttribute(154, "ChildContent", (RenderFragment)(main =>
                {
                    main.OpenComponent<MudPaper>(155);
                    main.AddComponentParameter(156, "Square", true);
                    main.AddComponentParameter(157, "Class", "app_body");
                    main.AddAttribute(158, "ChildContent", (RenderFragment)(paper =>
                    {
                        paper.OpenComponent<GoldenLayout>(159);
                        // This capture is the only place goldenLayout is assigned.
                        paper.AddComponentReferenceCapture(160, value => goldenLayout = (GoldenLayout)value);
                        paper.CloseComponent();
                    }));
                    main.CloseComponent();
                }));
                layout.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds one menu item that opens a panel of the given type. It uses sequence numbers
        /// sequence through sequence+3, and the lambda captures type and label for the click and
        /// the text.
        /// </summary>
        private void AddPanelItem(RenderTreeBuilder builder, int sequence, string label, Type type)
        {
            builder.OpenComponent<MudMenuItem>(sequence);
            builder.AddComponentParameter(sequence + 1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenContainer(type)));
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 3, label)));
            builder.CloseComponent();
        }
    }   
}
