/*
 * Shows portfolio strategies in a Blazor dock panel, either as a grid of position rows or as a
 * treemap, depending on CurrentTab. OnLoaded restores the saved tab and fetches position data for
 * each saved subscription id. For each strategy it builds one head row that carries that
 * strategy's leg rows under a "children" key in StyleData. The header and row menus add, edit,
 * start, stop, reset, close, remove and delete strategies through the strategy engine, keeping the
 * grid and WebContainer.Subscriptions in step. Each tab change ends with UpdateSubscriptions,
 * which wires streaming updates to the grid only while the grid tab is selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;



namespace SeldaTia.Component.Pages.DockApp.Strategies
{
    public class PortfolioPanel : CustomPage
    {
        [Inject] GridStateProvider _gridState { get; set; }

        [Inject] IStrategyEngine _strategy { get; set; }
        [Inject] IDialogService _dialog { get; set; }

        private UIGrid<PositionData> grid;
        public string CurrentTab { get; set; } = PortfolioTab;

        /// <summary>
        /// The four tab keys are constants, which are compile-time values, so referencing them here
        /// before their declarations still yields the strings.
        /// </summary>
        public readonly static string[] PortfolioTabs = new[] { PortfolioTab, GrossExpTab, InstrumentTab, StrategyTab };

        public const string PortfolioTab = "PortfolioTab";
        public const string GrossExpTab = "GrossExp";
        public const string InstrumentTab = "InstrumentTab";
        public const string StrategyTab = "StrategyTab";

        private TreemapChartComponent? treemapChart;

        /// <summary>
        /// The `as` cast gives null when the injected engine does not implement
        /// IStreamStrategyEngine; every method that calls through this property assumes it does.
        /// </summary>
        IStreamStrategyEngine _streamStrategy => _strategy as IStreamStrategyEngine;
        /// <summary>
        /// Each read builds a new list, so every render of BuildRenderTree passes fresh menu
        /// instances to the grid.
        /// </summary>
        private List<GridMenuItem> HeaderMenus => new List<GridMenuItem>
        {
            new GridMenuItem("Add Portfolio", AddAction),
            new GridMenuItem("Edit Panel", EditPopAction),
            new GridMenuItem("Portfolio Map", ViewTreeMap),

        };

        /// <summary>
        /// Each row action receives the id of the clicked row and looks the row up through
        /// grid.GetData. StopAction is not listed here; it is bound to the IsRunning column button
        /// instead.
        /// </summary>
        private List<GridMenuItem> RowMenus => new List<GridMenuItem>
        {
            new GridMenuItem("Modify Position", ModPositionAction),
            new GridMenuItem("Start Portfolio", StartAction),
            new GridMenuItem("Edit Portfolio", EditAction),
            new GridMenuItem("Reset Portfolio", ResetAction),
            new GridMenuItem("Remove Portfolio", RemoveAction),
            new GridMenuItem("Delete Portfolio Strategy", DeleteAction),
            new GridMenuItem("Close Portfolio", CloseAction)
        };


        public override async void OnLoaded()
        {
            base.OnLoaded();
            // Defaults to the grid tab when no tab was saved through OnTreemapChanged.
            CurrentTab = WebContainer.GetConfigItem("CurrentTab", PortfolioTab);
            if (WebContainer.Subscriptions.Count > 0)
            {
                var dataSet = new List<PositionData>();
                var existList = new List<string>();
                foreach (var item in WebContainer.Subscriptions)
                {
                    // Fetches run one at a time in subscription order, each awaited before the
                    // next starts.
                    var dataRs = await _streamStrategy.GetPositionDatas(item);
                    if (dataRs != null && dataRs.Length > 0)
                    {
                        // The head is the row whose Id equals its StrategyId, and every other row
                        // is a leg. For example, rows {Id S1, StrategyId S1} and {Id L1,
                        // StrategyId S1} yield head S1 with one leg, L1.
                        var head = dataRs.FirstOrDefault(x => x.Id == x.StrategyId);
                        // existList skips repeats. If Subscriptions holds "S1" twice, only the
                        // first fetch adds a row. Because head.Id equals head.StrategyId, checking
                        // one and storing the other match.
                        if (head != null && !existList.Contains(head.Id))
                        {
                            var legs = dataRs.Where(x => x.Id != x.StrategyId).ToArray();
                            head = FillHead(head, legs);
                            existList.Add(head.StrategyId);
                            dataSet.Add(head);
                        }
                    }
                }

                // Subscriptions is rewritten to only the ids that produced a head row, so ids that
                // returned no data or no head are dropped. If none produced one, Subscriptions is
                // left as it was and the grid gets no data.
                if (existList.Count > 0)
                {
                    WebContainer.Subscriptions.Clear();
                    WebContainer.Subscriptions.AddRange(existList);
                    await grid.SetData(dataSet.OrderBy(x => x.StrategyName).ToArray());
                }
            }

            // Runs even when nothing was loaded, so the grid is still registered for updates on
            // the grid tab.
            UpdateSubscriptions();

            await InvokeAsync(() => StateHasChanged());

        }

        /// <summary>
        /// Attaches the legs to the head row. A JsonElement StyleData is first turned into a
        /// dictionary so its existing keys survive beside "children". Any other StyleData value,
        /// including null, is replaced by a dictionary holding only "children". Dictionary.Add
        /// throws if the JSON already has a "children" key.
        /// </summary>
        private PositionData FillHead(PositionData head, PositionData[] legs)
        {

            if (head.StyleData is JsonElement stData)
            {
                var jsonObject = JsonSerializer.Deserialize<Dictionary<string, object>>(stData);

                jsonObject.Add("children", legs);
                head.StyleData = jsonObject;
            }
            else
            {
                var jsonObject = new Dictionary<string, object> { { "children", legs } };
                head.StyleData = jsonObject;
            }
            return head;

        }


        /// <summary>
        /// After the search popup returns a StrategyConfig, it saves the config, registers it, and
        /// fetches its positions. It then adds the head row and subscribes to the new id. When the
        /// popup is cancelled or the save fails, nothing changes.
        /// </summary>
        private async void AddAction()
        {
            var dialog = await _dialog.ShowAsync<PortfolioSearchPopup>();

            var res = await dialog.Result;
            await Task.Delay(100);
            if (!res.Canceled && res.Data is StrategyConfig config)
            {

                var info = await _strategy.AddUpdateStrategy(config);
                if (info.Success)
                {
                    // Copies the stored id onto the config before RegisterStrategy, so
                    // registration and the following fetch use the same id.
                    config.Id = info.Data.Id;
                    await _strategy.RegisterStrategy(config);

                    var dataRs = await _streamStrategy.GetPositionDatas(info.Data.Id);
                    if (dataRs != null)
                    {
                        var head = dataRs.FirstOrDefault(x => x.Id == x.StrategyId);
                        if (head != null)
                        {
                            var legs = dataRs.Where(x => x.Id != x.StrategyId).ToArray();
                            head = FillHead(head, legs);

                            await grid.AddData(head);
                            // Unlike OnLoaded, this does not check Subscriptions for the id before
                            // adding it.
                            WebContainer.Subscriptions.Add(head.StrategyId);
                            await _streamStrategy.SubscribePortfolios(head.StrategyId);
                        }
                    }

                }
            }

        }


        /// <summary>
        /// Only drops the row and its subscription id. The strategy stays registered and stored,
        /// unlike DeleteAction.
        /// </summary>
        private async void RemoveAction(string id)
        {
            var container = await grid.GetData(id);
            if (container == null) return;

            await grid.Remove(container.StrategyId);
            WebContainer.Subscriptions.Remove(container.StrategyId);
        }

        private async void DeleteAction(string id)
        {
            var container = await grid.GetData(id);
            if (container == null) return;

            bool? result = await _dialog.ShowMessageBox("Delete", "Are you Sure to delete " + container.StrategyName, "Yes", "No");
            // The message box yields null when dismissed, so only an explicit Yes deletes.
            if (result != null && result.Value)
            {
                // The subscription id is removed first, then the strategy is unregistered and
                // deleted, and the grid row goes last.
                WebContainer.Subscriptions.Remove(container.StrategyId);
                await _strategy.UnregisterStrategy(container.StrategyId);
                await _strategy.DeleteStrategy(container.StrategyId);
                await grid.Remove(container.StrategyId);
            }
        }



        private async void ModPositionAction(string id)
        {
            var container = await grid.GetData(id);
            if (container != null)
            {
                var prm = new DialogParameters
                {
                 { "PositionData", container }
                };

                // Opens through Provider.CreatePopup rather than the dialog service, passing the
                // row under "PositionData".
                var popup = new DialogContainer<ModPositionPopup>(prm, $"Modify {container.Symbol}");
                Provider.CreatePopup(popup);
            }
        }



        /// <summary>
        /// Marks the row running in the grid before calling the engine, so the grid shows the
        /// change before the engine call returns. A config returned by the engine is saved back.
        /// </summary>
        public async void StartAction(string id)
        {
            var container = await grid.GetData(id);

            container.IsRunning = true;
            await grid.UpdateData([container]);

            // The container carries only the strategy id.
            var config = await _streamStrategy.StartStrategy(new StrategyContainer() { Id = container.StrategyId });

            if (config != null) await _strategy.AddUpdateStrategy(config);

        }

        /// <summary>
        /// Bound to the IsRunning column button in BuildColumns. It mirrors StartAction but calls
        /// StopStrategy.
        /// </summary>
        private async void StopAction(string id)
        {
            var container = await grid.GetData(id);

            container.IsRunning = false;
            await grid.UpdateData([container]);

            var config = await _streamStrategy.StopStrategy(container.StrategyId);

            if (config != null) await _strategy.AddUpdateStrategy(config);

        }


        private async void EditAction(string id)
        {
            var container = await grid.GetData(id);

            if (container == null) return;

            DialogParameters prm = new DialogParameters
            {
                {"StrategyId", container.StrategyId }
            };

            var dialog = await _dialog.ShowAsync<PortfolioSearchPopup>("Portfolio", prm);
            var res = await dialog.Result;
            if (!res.Canceled && res.Data is StrategyConfig config)
            {
                // The row is removed before saving, so when info.Success is false the strategy is
                // no longer shown in the grid.
                await grid.Remove(container.StrategyId);
                var info = await _strategy.AddUpdateStrategy(config);

                if (info.Success)
                {
                    config.Id = info.Data.Id;
                    await _strategy.RegisterStrategy(config);
                    // Replaces the row with the engine's total portfolio position. Unlike
                    // AddAction, it does not pass through FillHead, so no "children" are attached.
                    container = await _streamStrategy.GetTotalPortfolioPosition(config.Id);
                    await grid.AddUpdateData(container);
                }
            }
        }


        private async void ResetAction(string id)
        {
            var container = await grid.GetData(id);
            if (container == null) return;

            // Only the engine is called; the grid row is left for streamed updates to refresh.
            await _strategy.ResetStrategy(container.StrategyId);

        }



        private async void CloseAction(string id)
        {
            var container = await grid.GetData(id);
            if (container == null) return;

            // The container carries only the strategy id, as in StartAction.
            var strategy = new StrategyContainer() { Id = container.StrategyId };

            await _strategy.CloseStrategyPosition(strategy);
        }

        private void EditPopAction()
        {
            // Hands the dialog service and grid to the inherited EditTabAction.
            EditTabAction<PositionData>(_dialog, grid);
        }




        public override async Task UpdateLayoutSettings()
        {
            await base.UpdateLayoutSettings();
            // Saves the grid state after the base settings. BuildRenderTree passes this value back
            // to the grid as Webstate.
            WebContainer.UIGridConfig = await grid.SaveState();
        }

        private async void ViewTreeMap()
        {
            // Switches to the GrossExp tab without saving it via SetItem, unlike OnTreemapChanged.
            CurrentTab = GrossExpTab;
            await InvokeAsync(() => StateHasChanged());
            UpdateSubscriptions();
        }

        /// <summary>
        /// Called through the treemap's CurrentTabChanged callback. It saves the chosen tab so
        /// OnLoaded restores it.
        /// </summary>
        private async void OnTreemapChanged(string tab)
        {
            CurrentTab = tab;
            WebContainer.SetItem("CurrentTab", CurrentTab);
            await InvokeAsync(() => StateHasChanged());
            UpdateSubscriptions();
        }

        /// <summary>
        /// On the grid tab it subscribes the streaming engine to every saved id and registers the
        /// grid for portfolio updates. On other tabs it only unregisters the grid; the engine
        /// subscriptions are kept.
        /// </summary>
        private async void UpdateSubscriptions()
        {
            if (CurrentTab == PortfolioTab)
            {
                await _streamStrategy.SubscribePortfolios(WebContainer.Subscriptions.ToArray());
                _gridState.SubscribePortfolio(grid.Id);
            }
            else
            {

                _gridState.Unsubscribe(grid.Id);
            }
        }

        /// <summary>
        /// Forwards refreshes to the treemap only while it is the visible tab and its reference has
        /// been captured.
        /// </summary>
        public override async Task UpdateUI()
        {
            if (CurrentTab != PortfolioTab && treemapChart != null)
            {
                await treemapChart.UpdateUI();
            }
        }

        /// <summary>
        /// The grid and treemap are both rendered on every pass, and the grid is hidden through
        /// IsVisible instead. This keeps the grid reference, which every action uses, set while the
        /// treemap tab is shown. The add button is rendered only on the grid tab.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<UIGrid<PositionData>>(0);
            builder.AddComponentParameter(1, "Webstate", WebContainer.UIGridConfig);
            builder.AddComponentParameter(2, "RowMenus", RowMenus);
            builder.AddComponentParameter(3, "IsVisible", CurrentTab == PortfolioTab);
            builder.AddComponentParameter(4, "HeaderMenus", HeaderMenus);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildColumns);
            // The grid field is set only after the first render, so actions and
            // UpdateSubscriptions rely on that render having happened.
            builder.AddComponentReferenceCapture(6, value => grid = (UIGrid<PositionData>)value);
            builder.CloseComponent();

            builder.OpenComponent<TreemapChartComponent>(10);
            builder.AddComponentParameter(11, "WebContainer", WebContainer);
            builder.AddComponentParameter(12, "CurrentTab", CurrentTab);
            builder.AddComponentParameter(13, "CurrentTabChanged", EventCallback.Factory.Create<string>(this, OnTreemapChanged));
            builder.AddComponentReferenceCapture(14, value => treemapChart = (TreemapChartComponent)value);
            builder.CloseComponent();

            if (CurrentTab == PortfolioTab)
            {
                builder.OpenComponent<MudFab>(20);
                builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAction));
                builder.AddComponentParameter(22, "Size", Size.Small);
                builder.AddComponentParameter(23, "Class", "m-2");
                builder.AddComponentParameter(24, "StartIcon", Icons.Material.Filled.Add);
                builder.AddComponentParameter(25, "Color", Color.Transparent);
                builder.AddComponentParameter(26, "Style", "right:0;bottom:0;position:absolute");
                builder.CloseComponent();
            }
        }

        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<UIColumn>(0);
            builder.AddComponentParameter(1, "Header", "#");
            builder.AddComponentParameter(2, "Field", "IsRunning");
            // A template the grid evaluates per record: it shows a blank for non-strategy rows and
            // the security icon for strategy rows.
            builder.AddComponentParameter(3, "ButtonIcon", "${!record.IsStrategy?' ':'security'}");
            builder.AddComponentParameter(4, "ButtonKey", "IsRunning");
            builder.AddComponentParameter(5, "ClassId", "ms-2");
            builder.AddComponentParameter(6, "ButtonCommand", new System.Action<string>(StopAction));
            builder.CloseComponent();

            builder.OpenComponent<UIColumn>(10);
            builder.AddComponentParameter(11, "Field", "Symbol");
            builder.AddComponentParameter(12, "Align", UIAlign.Left);
            builder.AddComponentParameter(13, "RowToolTip", "LastUpdate");
            builder.AddComponentParameter(14, "Header", "Symbol");
            builder.CloseComponent();

            builder.OpenComponent<UIColumn>(20);
            builder.AddComponentParameter(21, "Field", "Id");
            builder.AddComponentParameter(22, "Align", UIAlign.Left);
            builder.AddComponentParameter(23, "Hidden", true);
            // The hidden Id column is marked as the primary key. The row menus pass that id to the
            // action methods.
            builder.AddComponentParameter(24, "PrimaryKey", true);
            builder.AddComponentParameter(25, "Header", "Id");
            builder.CloseComponent();

            BuildValueColumn(builder, "Pnl", "PNL", 2);
            BuildValueColumn(builder, "PnlTod", "Pnl(Tod)", 2);
            BuildValueColumn(builder, "TotalPnl", "Pnl(Tot.)", 2);
            BuildValueColumn(builder, "UnrealizedPNL", "u-Pnl", 2);
            BuildValueColumn(builder, "RealizedPNL", "r-PNL", 2);
            // Passing null omits DecimalPoint, so the Position column uses the grid's default
            // formatting.
            BuildValueColumn(builder, "Quantity", "Position", null);
            BuildValueColumn(builder, "MarketValue", "MarketVal", 1);
            BuildValueColumn(builder, "Slippage", "Slippage", 2);
            BuildValueColumn(builder, "Beta", "Beta", 2);
            BuildValueColumn(builder, "GrossExposure", "Gross", 2);
        }

        /// <summary>
        /// Every value column reuses sequence numbers 30 to 34. DecimalPoint is added only when a
        /// value is given, so columns built with null simply lack that parameter.
        /// </summary>
        private static void BuildValueColumn(RenderTreeBuilder builder, string field, string header, int? decimalPoint)
        {
            builder.OpenComponent<UIColumn>(30);
            builder.AddComponentParameter(31, "Field", field);
            if (decimalPoint != null)
            {
                builder.AddComponentParameter(32, "DecimalPoint", decimalPoint);
            }
            builder.AddComponentParameter(33, "Align", UIAlign.Right);
            builder.AddComponentParameter(34, "Header", header);
            builder.CloseComponent();
        }


    }
}
