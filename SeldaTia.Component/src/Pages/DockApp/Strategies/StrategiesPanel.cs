/*
 * Shows the user's subscribed trading strategies as rows of a grid and turns grid actions into
 * calls on the strategy engine. On load it fetches one container per id in
 * WebContainer.Subscriptions, fills the grid, and subscribes to streamed updates. Row commands
 * such as start, toggle, stop, edit, clone and delete first change the grid row or open dialogs,
 * then call the engine. When the engine returns a config, that config is saved with
 * AddUpdateStrategy. WebContainer.Subscriptions and the grid reference captured during rendering
 * are the state that every handler shares, so handlers work only once the grid has rendered.
 * Adding a strategy runs a multi-step dialog flow that uses a sentinel result to step back to an
 * earlier dialog.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Strategies
{
    public class StrategiesPanel : CustomPage
    {
        #region Dependancy Injection

        /// <summary>
        /// Registers this grid's id for strategy updates once the rows are loaded.
        /// </summary>
        [Inject]
        private GridStateProvider _gridState { get; set; }

        /// <summary>
        /// Engine for configs and lifecycle calls; the same instance is also used through its
        /// streaming interface.
        /// </summary>
        [Inject]
        private IStrategyEngine _strategy { get; set; }

        [Inject]
        private ISnackbar _snack { get; set; }

        [Inject]
        private IDialogService _dialog { get; set; }

        #endregion

        /// <summary>
        /// Sentinel that the creation dialogs return as their result to mean "go back one step";
        /// the flow methods compare dialog data against it.
        /// </summary>
        private const string BackResult = "__back__";

        /// <summary>
        /// Holds the mouse event of the most recent row double-click.
        /// </summary>
        private MouseEventArgs _currentEvent = new MouseEventArgs();
        /// <summary>
        /// Set by the component reference capture in BuildRenderTree; every handler reads rows
        /// through it.
        /// </summary>
        private UIGrid<StrategyContainer> grid;
        /// <summary>
        /// Id of the last row whose selection was broadcast, so clicking the same row again sends
        /// nothing.
        /// </summary>
        private string selectedId { get; set; }

        private string data { get; set; }
        /// <summary>
        /// A C# "as" cast, so this is null when the injected engine does not also implement
        /// IStreamStrategyEngine.
        /// </summary>
        private IStreamStrategyEngine _streamStrategy => this._strategy as IStreamStrategyEngine;

        /// <summary>
        /// Expression-bodied, so every access builds a new list; header items bind to handlers that
        /// take no row id.
        /// </summary>
        private List<GridMenuItem> HeaderMenus => new()
        {
            new("Add Strategy", AddAction),
            new("Edit Panel", this.ShowEditPanel),
            new("Show All Strategy", ShowAllStrategyPopup)
        };
        /// <summary>
        /// Also rebuilt on each access; each handler receives the id string of the row the menu was
        /// opened on.
        /// </summary>
        private List<GridMenuItem> RowMenuItems => new()
        {
                new("Start Strategy", Start),
                new("Reset Strategy", Reset),
                new("QuickEdit", QuickEditAction),
                new("Edit Strategy", StrategyEditAction),
                new("Clone Strategy", StrategyCloneAction),
                new("View Strategy", StrategyViewAction),
                new("Close Strategy Positions", StrategyCloseAction),
                new("Remove Strategy", this.StrategyRemoveAction),
                new("Delete Strategy", StrategyDeleteAction)
        };

        /// <summary>
        /// Builds the grid and a floating add button in code rather than markup. Sequence numbers
        /// are literal constants, and each column uses its own block of ten, so they stay stable
        /// and unique for Blazor's diffing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<UIGrid<StrategyContainer>>(0);
            // Restores the layout saved earlier by UpdateLayoutSettings.
            builder.AddComponentParameter(1, "Webstate", WebContainer.UIGridConfig);
            builder.AddComponentParameter(2, "RowMenus", RowMenuItems);
            // Edits made in the columns marked Editable arrive here as an EditRequest.
            builder.AddComponentParameter(3, "OnEditComplete", new Action<EditRequest>(OnInlineEdit));
            builder.AddComponentParameter(4, "HeaderMenus", HeaderMenus);
            // A double-click passes the row id and the mouse event to RowEditAction.
            builder.AddComponentParameter(5, "OnDoubleClick", new Action<string, MouseEventArgs>(RowEditAction));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<UIColumn>(10);
                content.AddComponentParameter(11, "Header", "#");
                content.AddComponentParameter(12, "Field", "IsRunning");
                // The icon expression is passed as text for the grid to apply to each record:
                // 'schedule' when the strategy is not running but timer-queued, otherwise
                // 'directions_walk'. Clicking the button calls StopAction.
                content.AddComponentParameter(13, "ButtonIcon", "${!record.IsRunning && record.IsTimerQue?'schedule':'directions_walk'}");
                content.AddComponentParameter(14, "ButtonKey", "IsRunning");
                content.AddComponentParameter(15, "ButtonCommand", new Action<string>(StopAction));
                content.CloseComponent();

                content.OpenComponent<UIColumn>(20);
                content.AddComponentParameter(21, "Header", "CS");
                content.AddComponentParameter(22, "Render", "cross_order_function");
                content.AddComponentParameter(23, "Field", "CrossOrderState");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(30);
                content.AddComponentParameter(31, "Field", "PriceDiff");
                content.AddComponentParameter(32, "Align", UIAlign.Right);
                content.AddComponentParameter(33, "DecimalPoint", 2);
                content.AddComponentParameter(34, "Header", "+/-");
                content.CloseComponent();

                // Hidden column that marks Id as the grid's primary key.
                content.OpenComponent<UIColumn>(40);
                content.AddComponentParameter(41, "Header", "Id");
                content.AddComponentParameter(42, "PrimaryKey", true);
                content.AddComponentParameter(43, "Align", UIAlign.Left);
                content.AddComponentParameter(44, "Hidden", true);
                content.AddComponentParameter(45, "Field", "Id");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(50);
                content.AddComponentParameter(51, "Header", "Strategy");
                content.AddComponentParameter(52, "Align", UIAlign.Left);
                // Clicking the strategy name runs OnSelectionChanged with that row's key.
                content.AddComponentParameter(53, "ButtonCommand", new Action<string>(OnSelectionChanged));
                content.AddComponentParameter(54, "RowToolTip", "ToolTipData");
                content.AddComponentParameter(55, "Field", "Name");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(60);
                content.AddComponentParameter(61, "Header", "Step");
                content.AddComponentParameter(62, "Editable", true);
                content.AddComponentParameter(63, "Field", "StepVolume");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(70);
                content.AddComponentParameter(71, "Header", "Buy#");
                content.AddComponentParameter(72, "Editable", true);
                content.AddComponentParameter(73, "Align", UIAlign.Right);
                content.AddComponentParameter(74, "Field", "BuyVolume");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(80);
                content.AddComponentParameter(81, "Header", "Buy");
                content.AddComponentParameter(82, "Editable", true);
                content.AddComponentParameter(83, "Align", UIAlign.Right);
                content.AddComponentParameter(84, "Field", "BuyPrice");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(90);
                content.AddComponentParameter(91, "Header", "LE");
                content.AddComponentParameter(92, "ButtonCommand", new Action<string>(ToggleBuy));
                content.AddComponentParameter(93, "Align", UIAlign.Right);
                // Buy leg indicator: a filled circle when BuyActive is true; clicking it calls
                // ToggleBuy.
                content.AddComponentParameter(94, "ButtonIcon", "${record.BuyActive?'circle':'blur_circular'}");
                content.AddComponentParameter(95, "RowToolTip", "BuyState");
                content.AddComponentParameter(96, "ButtonKey", "BuyLeg");
                content.AddComponentParameter(97, "ClassId", "opacity-90");
                content.AddComponentParameter(98, "Field", "BuyActive");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(100);
                content.AddComponentParameter(101, "Header", "Bid#");
                content.AddComponentParameter(102, "Align", UIAlign.Right);
                content.AddComponentParameter(103, "Field", "BidVolume");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(110);
                content.AddComponentParameter(111, "Header", "Bid");
                content.AddComponentParameter(112, "Align", UIAlign.Right);
                content.AddComponentParameter(113, "Field", "Bid");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(120);
                content.AddComponentParameter(121, "Header", "Ask");
                content.AddComponentParameter(122, "Align", UIAlign.Right);
                content.AddComponentParameter(123, "Field", "Ask");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(130);
                content.AddComponentParameter(131, "Header", "EQ");
                content.AddComponentParameter(132, "Align", UIAlign.Center);
                // The number of decimals comes from each record's PriceTickLength field rather
                // than a fixed DecimalPoint.
                content.AddComponentParameter(133, "DecimalField", "PriceTickLength");
                content.AddComponentParameter(134, "Field", "AuctionPrice");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(140);
                content.AddComponentParameter(141, "Header", "Ask#");
                content.AddComponentParameter(142, "Align", UIAlign.Right);
                content.AddComponentParameter(143, "Field", "AskVolume");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(150);
                content.AddComponentParameter(151, "Header", "SE");
                content.AddComponentParameter(152, "ButtonCommand", new Action<string>(ToggleSell));
                // Mirror of the buy-leg column for the sell leg; clicking it calls ToggleSell.
                content.AddComponentParameter(153, "ButtonIcon", "${record.SellActive?'circle':'blur_circular'}");
                content.AddComponentParameter(154, "RowToolTip", "SellState");
                content.AddComponentParameter(155, "ButtonKey", "SellLeg");
                content.AddComponentParameter(156, "ClassId", "opacity-90");
                content.AddComponentParameter(157, "Field", "SellActive");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(160);
                content.AddComponentParameter(161, "Header", "Sell");
                content.AddComponentParameter(162, "Align", UIAlign.Right);
                content.AddComponentParameter(163, "Editable", true);
                content.AddComponentParameter(164, "Field", "SellPrice");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(170);
                content.AddComponentParameter(171, "Header", "Sell#");
                content.AddComponentParameter(172, "Editable", true);
                content.AddComponentParameter(173, "Align", UIAlign.Right);
                content.AddComponentParameter(174, "Field", "SellVolume");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(180);
                content.AddComponentParameter(181, "Header", "Z-Score");
                content.AddComponentParameter(182, "Render", "progress_function");
                content.AddComponentParameter(183, "Field", "ZScore");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(190);
                content.AddComponentParameter(191, "Header", "ZV-Score");
                content.AddComponentParameter(192, "Render", "progress_function");
                content.AddComponentParameter(193, "Field", "VolumeZScore");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(200);
                content.AddComponentParameter(201, "Header", "Pos");
                content.AddComponentParameter(202, "Field", "Position");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(210);
                content.AddComponentParameter(211, "Header", "Max#");
                content.AddComponentParameter(212, "Editable", true);
                content.AddComponentParameter(213, "Field", "MaxTrade");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(220);
                content.AddComponentParameter(221, "Header", "Buy F");
                content.AddComponentParameter(222, "DecimalPoint", 0);
                content.AddComponentParameter(223, "Field", "BuyTradeFill");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(230);
                content.AddComponentParameter(231, "Header", "Sell F");
                content.AddComponentParameter(232, "DecimalPoint", 0);
                content.AddComponentParameter(233, "Align", UIAlign.Right);
                content.AddComponentParameter(234, "Field", "SellTradeFill");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(240);
                content.AddComponentParameter(241, "Header", "Ratio");
                content.AddComponentParameter(242, "DecimalPoint", 4);
                content.AddComponentParameter(243, "Field", "Ratio");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(250);
                content.AddComponentParameter(251, "Header", "Profit");
                content.AddComponentParameter(252, "DecimalPoint", 2);
                content.AddComponentParameter(253, "Align", UIAlign.Right);
                content.AddComponentParameter(254, "Field", "Profit");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(260);
                content.AddComponentParameter(261, "Header", "%Nav");
                content.AddComponentParameter(262, "Align", UIAlign.Right);
                content.AddComponentParameter(263, "Field", "NavDis");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(270);
                content.AddComponentParameter(271, "Header", "VWAP");
                content.AddComponentParameter(272, "DecimalPoint", 2);
                content.AddComponentParameter(273, "Align", UIAlign.Right);
                content.AddComponentParameter(274, "Field", "Vwap");
                content.CloseComponent();

                content.OpenComponent<UIColumn>(280);
                content.AddComponentParameter(281, "Header", "Comment");
                content.AddComponentParameter(282, "Align", UIAlign.Left);
                content.AddComponentParameter(283, "Field", "Comment");
                content.CloseComponent();
            }));
            // Captures the rendered grid instance into the grid field, which all the later
            // handlers depend on.
            builder.AddComponentReferenceCapture(7, value => this.grid = (UIGrid<StrategyContainer>)value);
            builder.CloseComponent();

            // Small floating button pinned to the bottom-right corner, drawn from an inline SVG
            // plus-sign path. It opens the same add flow as the "Add Strategy" header menu.
            builder.OpenComponent<MudFab>(300);
            builder.AddComponentParameter(301, "Style", "right:0;bottom:0;position:absolute");
            builder.AddComponentParameter(302, "Size", Size.Small);
            builder.AddComponentParameter(303, "Color", Color.Transparent);
            builder.AddComponentParameter(304, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
            builder.AddComponentParameter(305, "IconSize", Size.Small);
            builder.AddComponentParameter(306, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAction));
            builder.CloseComponent();
        }

        /// <summary>
        /// Loads the containers for the subscribed ids, sorted by Name, into the grid. It then
        /// registers the grid and subscribes to streamed updates, in that order. When the engine
        /// returns null, the grid stays empty and neither subscription is made.
        /// </summary>
        public override async void OnLoaded()
        {
            base.OnLoaded();
            var containers = await _streamStrategy.GetStrategyContainers(WebContainer.Subscriptions.ToArray());
            if (containers != null)
            {
                await this.grid.SetData(containers.OrderBy(x => x.Name).ToList());
                this._gridState.SubscribeStrategy(this.grid.Id);
                await this._streamStrategy.SubscribeStrategies(this.WebContainer.Subscriptions.ToArray());
            }
        }

        private async void QuickEditAction(string id)
        {
            // Uses the container already held by the grid, not a fresh copy from the engine.
            var container = await this.grid.GetData(id);
            var parameters = new DialogParameters { ["Container"] = container };
            // Non-fullscreen dialog anchored bottom-right; its result is not awaited, so closing
            // it triggers nothing here.
            var options = new DialogOptions { FullScreen = false, FullWidth = false, MaxWidth = MaxWidth.Large, Position = DialogPosition.BottomRight };
            var dialogRef = await _dialog.ShowAsync<QuickEditPopup>("Edit", parameters, options);
        }

        /// <summary>
        /// Double-click handler. It fetches the current container from the engine, then opens a
        /// provider popup for synthetic strategies and the quick-edit dialog for all others.
        /// </summary>
        private async void RowEditAction(string id, MouseEventArgs eventArgs)
        {
            var container = await this._streamStrategy.GetStrategyContainer(id);
            _currentEvent = eventArgs;
            if (container.SyntheticStrategy)
            {
                var current = new DialogContainer<RowEditPopup>(new DialogParameters { ["Container"] = container }, container.Name);
                this.Provider.CreatePopup(current);
            }
            else
                this.QuickEditAction(id);
        }

        /// <summary>
        /// Drops the strategy from this panel only: the id leaves Subscriptions and the row leaves
        /// the grid. The engine keeps the strategy registered and stored, unlike in
        /// StrategyDeleteAction.
        /// </summary>
        private async void StrategyRemoveAction(string id)
        {
            WebContainer.Subscriptions.Remove(id);
            await this.grid.Remove(id);
        }

        /// <summary>
        /// Opens the editor on the stored config, then re-reads the container and refreshes the
        /// row. This refresh runs whether the editor was saved or canceled.
        /// </summary>
        private async void StrategyEditAction(string id)
        {
            var result = await _strategy.GetConfig(id);
            if (result.Success)
            {
                await EditStrategy(result.Data);
                var container = await this._streamStrategy.GetStrategyContainer(id);
                await this.grid.AddUpdateData(container);
            }
        }

        /// <summary>
        /// Clears Id so that saving the edited copy creates a new strategy, and appends " Clone" to
        /// the name. For example, "Pair A" becomes "Pair A Clone". The new id is subscribed and
        /// shown only when the editor returns a config.
        /// </summary>
        private async void StrategyCloneAction(string id)
        {
            var result = await _strategy.GetConfig(id);
            if (result.Success)
            {
                var config = result.Data;
                config.Id = null;
                config.Name += " Clone";
                var savedConfig = await EditStrategy(config);
                if (savedConfig != null)
                {
                    // Adds without the Contains check used elsewhere; the id returned for a new
                    // strategy is used as is.
                    this.WebContainer.Subscriptions.Add(savedConfig.Id);
                    var container = await this._streamStrategy.GetStrategyContainer(savedConfig.Id);
                    await this.grid.AddUpdateData(container);
                    await this._streamStrategy.SubscribeStrategies(savedConfig.Id);
                }
            }
        }

        /// <summary>
        /// Permanent delete after confirmation. The strategy is removed from Subscriptions and the
        /// grid first, then unregistered from the engine, then deleted. A missing row ends the
        /// method before the dialog opens.
        /// </summary>
        private async void StrategyDeleteAction(string id)
        {
            var container = await this.grid.GetData(id);
            if (container == null) return;
            var confirmed = await this._dialog.ShowMessageBox("Delete", $"Are you Sure to delete {container.Name}", "Yes", "No");
            // ShowMessageBox returns a nullable bool, so comparing to true treats both "No" and a
            // dismissed box as no.
            if (confirmed == true)
            {
                this.WebContainer.Subscriptions.Remove(container.Id);
                await this.grid.Remove(id);
                await _strategy.UnregisterStrategy(id);
                await this._strategy.DeleteStrategy(id);
            }

        }

        /// <summary>
        /// Opens an info popup that receives only the strategy id.
        /// </summary>
        private void StrategyViewAction(string id)
        {
            var current = new DialogContainer<StrategyDataPopup>(new DialogParameters { ["StrategyId"] = id }, "Strategy Info");
            this.Provider.CreatePopup(current);
        }

        /// <summary>
        /// Hands the dialog service and this grid to the base page's EditTabAction.
        /// </summary>
        private void ShowEditPanel()
        {
            this.EditTabAction<StrategyContainer>(this._dialog, this.grid);
        }

        /// <summary>
        /// Create-strategy wizard. The outer loop shows the search dialog. A string result is a
        /// category id and enters the inner loop, which asks for a creation mode. A back result
        /// from the mode dialog breaks out to the search dialog again. Canceling any dialog ends
        /// the method.
        /// </summary>
        private async void AddAction()
        {
            while (true)
            {
                var category = await _dialog.ShowAsync<StrategySearchPopup>("Create New Strategy", new DialogOptions { MaxWidth = MaxWidth.ExtraLarge });
                var categoryRes = await category.Result;
                if (categoryRes.Canceled)
                    return;

                // A search result can also carry a direct selection. For Existing,
                // StartExistingFlow runs first; if it returns false, control falls through to the
                // template flow for the same category. If that flow also returns false, the data
                // is not a string, so the next check exits the method.
                if (categoryRes.Data is StrategySearchSelection quickSelection)
                {
                    if (quickSelection.SelectionType == StrategySearchSelectionType.Existing)
                    {
                        if (await StartExistingFlow(quickSelection.CategoryId, quickSelection.ExistingId))
                            return;
                    }

                    if (await StartTemplateFlow(quickSelection.CategoryId))
                        return;
                }

                if (categoryRes.Data is not string categoryId) return;

                while (true)
                {
                    var modeDialog = await _dialog.ShowAsync<StrategyCreationModePopup>(
                        "Creation Mode",
                        new DialogParameters { ["CategoryId"] = categoryId },
                        new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = false });
                    var modeRes = await modeDialog.Result;
                    if (modeRes.Canceled)
                        return;

                    // Back from the mode dialog leaves the inner loop, and the outer loop shows
                    // the search dialog again.
                    if (modeRes.Data is string backResult && backResult == BackResult)
                        break;

                    // "Existing" mode shows the existing-strategy picker. Back from the picker
                    // continues the inner loop, which shows the mode dialog again. A chosen config
                    // is added and ends the wizard.
                    if (modeRes.Data is string selectionMode && selectionMode == "Existing")
                    {
                        var existingDialog = await _dialog.ShowAsync<StrategyExistingSelectionPopup>(
                            "Select Existing Strategy",
                            new DialogParameters { ["CategoryId"] = categoryId },
                            new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = false });
                        var existingRes = await existingDialog.Result;
                        await Task.Delay(100);
                        if (existingRes.Canceled)
                            return;

                        if (existingRes.Data is string existingBack && existingBack == BackResult)
                            continue;

                        if (existingRes.Data is StrategyConfig existingConfig)
                        {
                            await AddExistingToGrid(existingConfig);
                            return;
                        }
                    }

                    // "New" mode runs the template flow. A false result (back) repeats the mode
                    // dialog, and any other mode value also loops back to it.
                    if (modeRes.Data is string selectedMode && selectedMode == "New")
                    {
                        if (await StartTemplateFlow(categoryId))
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Template step. It returns true when the wizard should end (canceled, or a template was
        /// handled) and false only when the user chose back. A template without an Id is opened in
        /// the editor, saved, and registered before it is shown.
        /// </summary>
        private async Task<bool> StartTemplateFlow(string categoryId)
        {
            var templateDialog = await _dialog.ShowAsync<StrategyTemplateSelectionPopup>(
                "Select Template",
                new DialogParameters { ["CategoryId"] = categoryId },
                new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = false });
            var templateRes = await templateDialog.Result;
            await Task.Delay(100);
            if (templateRes.Canceled)
                return true;

            if (templateRes.Data is string templateBack && templateBack == BackResult)
                return false;

            if (templateRes.Data is StrategyConfig config)
            {
                // No Id means a new strategy from a template. Canceling the editor ends the wizard
                // without saving. A failed save sets config to null, so nothing is added, but true
                // is still returned.
                if (string.IsNullOrWhiteSpace(config.Id))
                {
                    config = await EditStrategy(config);
                    if (config == null)
                        return true;

                    var result = await _strategy.AddUpdateStrategy(config);
                    if (result.Success)
                        await _strategy.RegisterStrategy(config);
                    else
                        config = null;
                }

                // A config that already had an Id skips editing and saving and is only subscribed
                // and shown.
                if (config != null)
                {
                    var container = await this._streamStrategy.GetStrategyContainer(config.Id);
                    // When no container comes back, the id is neither subscribed nor added to the
                    // grid.
                    if (container != null)
                    {
                        // The Contains check keeps ids unique in Subscriptions if the strategy is
                        // already in the panel.
                        if (!WebContainer.Subscriptions.Contains(config.Id))
                            WebContainer.Subscriptions.Add(config.Id);
                        await this.grid.AddUpdateData(container);
                        await this._streamStrategy.SubscribeStrategies(config.Id);
                    }
                }

                return true;
            }
            return true;
        }

        /// <summary>
        /// Existing-strategy step with the same true/false meaning as StartTemplateFlow. A
        /// preselected id whose config loads successfully is added straight away, with no picker. A
        /// blank id or a failed load falls back to the picker dialog.
        /// </summary>
        private async Task<bool> StartExistingFlow(string categoryId, string existingId)
        {
            if (!string.IsNullOrWhiteSpace(existingId))
            {
                var existing = await _strategy.GetConfig(existingId);
                if (existing.Success)
                {
                    await AddExistingToGrid(existing.Data);
                    return true;
                }
            }

            var existingDialog = await _dialog.ShowAsync<StrategyExistingSelectionPopup>(
                "Select Existing Strategy",
                new DialogParameters { ["CategoryId"] = categoryId },
                new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = false });
            var existingRes = await existingDialog.Result;
            await Task.Delay(100);
            if (existingRes.Canceled)
                return true;

            if (existingRes.Data is string existingBack && existingBack == BackResult)
                return false;

            // Any other non-back data from the picker is ignored, but the wizard still ends.
            if (existingRes.Data is StrategyConfig existingConfig)
                await AddExistingToGrid(existingConfig);

            return true;
        }

        /// <summary>
        /// Shared path that puts a stored strategy into this panel. A null config or a blank Id
        /// does nothing. The id is added to Subscriptions at most once. The row is added only when
        /// the engine returns a container. The stream subscription is made in either case.
        /// </summary>
        private async Task AddExistingToGrid(StrategyConfig existingConfig)
        {
            if (existingConfig == null || string.IsNullOrWhiteSpace(existingConfig.Id))
                return;

            if (!WebContainer.Subscriptions.Contains(existingConfig.Id))
                WebContainer.Subscriptions.Add(existingConfig.Id);

            var existingContainer = await this._streamStrategy.GetStrategyContainer(existingConfig.Id);
            if (existingContainer != null)
                await this.grid.AddUpdateData(existingContainer);

            await this._streamStrategy.SubscribeStrategies(existingConfig.Id);
        }

        /// <summary>
        /// Shows the strategy editor and returns the config it closes with. Cancel, or any result
        /// that is not a StrategyConfig, gives null, which callers treat as "abandon".
        /// </summary>
        private async Task<StrategyConfig> EditStrategy(StrategyConfig config)
        {
            var contentPopup = await _dialog.ShowAsync<StrategyEdits.EditStrategyPage>("Edit Strategy", new DialogParameters { ["StrategyConfig"] = config }, new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = false });
            var result = await contentPopup.Result;
            if (!result.Canceled)
            {
                if (result.Data is StrategyConfig strategyConfig)
                    return strategyConfig;
            }
            return null;

        }

        /// <summary>
        /// After confirmation, asks the engine to close the strategy's positions and then refreshes
        /// the row from a freshly fetched container. Passing null as the "no" text leaves just OK
        /// and Cancel.
        /// </summary>
        private async void StrategyCloseAction(string id)
        {
            var container = await this.grid.GetData(id);
            var confirmed = await _dialog.ShowMessageBox("Warning Close Position", $"Are you sure to close all the position of the strategy {container.Name}?", "OK", null, "Cancel");
            if (confirmed == true)
            {
                await _strategy.CloseStrategyPosition(container);
                container = await this._streamStrategy.GetStrategyContainer(id);
                await this.grid.AddUpdateData(container);
            }
        }

        /// <summary>
        /// Turns both legs on and sets Side to Both. The grid row is updated before the engine
        /// call, so the change shows straight away. A config returned by StartStrategy is saved;
        /// null saves nothing.
        /// </summary>
        private async void Start(string id)
        {
            var container = await this.grid.GetData(id);
            if (container == null) return;
            container.Side = Side.Both;
            container.BuyActive = container.SellActive = true;
            container.IsRunning = true;
            container.DataStyle = container.GetStyle();
            await this.grid.UpdateData(new[] { container });
            var config = await _streamStrategy.StartStrategy(container);
            if (config != null)
                await this._strategy.AddUpdateStrategy(config);
        }

        /// <summary>
        /// Three-way choice: "Full" yields true and runs a full reset, "Partial" yields false and
        /// runs a partial reset. "Cancel" or dismissing yields null, and nothing happens.
        /// </summary>
        private async void Reset(string id)
        {
            var container = await this.grid.GetData(id);
            var confirmed = await _dialog.ShowMessageBox(
                "Warning Reset Strategy",
                $"Are you sure to close all the position of the strategy {container.Name}?",
                "Full", "Partial", "Cancel");
            if (confirmed != null)
            {
                if ((bool)confirmed)
                    await _strategy.ResetStrategy(id);
                else
                    await this._strategy.PartialResetStrategy(id);
            }
        }

        /// <summary>
        /// Flips only the buy leg and sends it to StartStrategy with Side set to Buy. Running is
        /// derived from both legs: if buy was on and sell off, toggling buy makes IsRunning false,
        /// yet StartStrategy is still called.
        /// </summary>
        private async void ToggleBuy(string id)
        {
            var container = await this.grid.GetData(id);
            container.Side = Side.Buy;
            container.BuyActive = !container.BuyActive;
            container.IsRunning = container.BuyActive || container.SellActive;
            container.DataStyle = container.GetStyle();
            await this.grid.UpdateData(new[] { container });
            var config = await _streamStrategy.StartStrategy(container);
            if (config != null)
                await this._strategy.AddUpdateStrategy(config);
        }

        /// <summary>
        /// Sell-side mirror of ToggleBuy: flips SellActive, sets Side to Sell, and recomputes
        /// IsRunning from both legs.
        /// </summary>
        private async void ToggleSell(string id)
        {
            var container = await this.grid.GetData(id);
            container.Side = Side.Sell;
            container.SellActive = !container.SellActive;
            container.IsRunning = container.BuyActive || container.SellActive;
            container.DataStyle = container.GetStyle();
            await this.grid.UpdateData(new[] { container });
            var config = await _streamStrategy.StartStrategy(container);
            if (config != null)
                await this._strategy.AddUpdateStrategy(config);
        }

        /// <summary>
        /// Clears both legs and the running flag and refreshes the row first, then stops the
        /// strategy in the engine. A config returned by the engine is saved.
        /// </summary>
        private async void StopAction(string id)
        {
            var container = await this.grid.GetData(id);
            container.IsRunning = false;
            container.BuyActive = container.SellActive = false;
            container.DataStyle = container.GetStyle();
            await this.grid.UpdateData(new[] { container });
            var config = await _streamStrategy.StopStrategy(id);
            if (config != null)
                await this._strategy.AddUpdateStrategy(config);
        }

        /// <summary>
        /// Lets the user pick from all strategies; a chosen config goes through AddExistingToGrid,
        /// which also covers ids already in the panel.
        /// </summary>
        private async void ShowAllStrategyPopup()
        {
            var contentPopup = await _dialog.ShowAsync<StrategyEdits.StrategyListPopup>("Current Strategies", new DialogOptions { FullScreen = false, FullWidth = true, MaxWidth = MaxWidth.ExtraLarge });
            var result = await contentPopup.Result;
            if (!result.Canceled)
            {
                if (result.Data is StrategyConfig strategyConfig)
                    await AddExistingToGrid(strategyConfig);
            }
        }

        /// <summary>
        /// Stores the grid's layout in UIGridConfig, which BuildRenderTree passes back to the grid
        /// as Webstate.
        /// </summary>
        public override async Task UpdateLayoutSettings()
        {
            this.WebContainer.UIGridConfig = await this.grid.SaveState();
        }

        /// <summary>
        /// Sends a cell edit to the streaming engine. Only a non-null config it returns is saved;
        /// null leaves the stored config untouched.
        /// </summary>
        private async void OnInlineEdit(EditRequest editRequest)
        {
            var result = await _streamStrategy.InlineUpdate(editRequest);
            if (result != null)
            {
                await this._strategy.AddUpdateStrategy(result);
            }
        }

        /// <summary>
        /// Broadcasts a row selection with the component's state value as the first argument.
        /// "grey" is first rewritten to "#808080". In that state, nothing is broadcast: state
        /// "grey" becomes "#808080", and the second check then fails. Clicking the same row twice
        /// broadcasts only once.
        /// </summary>
        private void OnSelectionChanged(string identifier)
        {
            if (WebContainer.componentState.state == "grey")
                WebContainer.componentState.state = "#808080";
            if (WebContainer.componentState.state != "#808080" && this.selectedId != identifier)
            {
                this.selectedId = identifier;
                this.Provider.TriggerSelectionUpdate(WebContainer.componentState.state, identifier);
            }
        }
    }
}
