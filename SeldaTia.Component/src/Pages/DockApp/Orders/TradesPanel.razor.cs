/*
 * Shows trade orders in a grid by loading recent history and then merging batches pushed live from
 * each node subscription. OnLoaded subscribes OnTradeOrderData for every node and then runs
 * InitData, which reads a day count from the "TradeDuration" setting, fetches history, applies the
 * filter list and fills the grid. While InitData runs, pushed batches are queued in _pending under
 * _pendingLock. Once the grid is filled, the queue is taken, and queued rows not already loaded
 * are inserted; later pushes go straight into the grid. The filter dialog rewrites the shared
 * subscription list, clears the grid and reruns InitData, which opens the queue again.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Orders
{
    /// <summary>
    /// Receives pushed trade order batches through OnTradeOrderData, the handler passed to each
    /// node subscription in OnLoaded.
    /// </summary>
    public class TradesPanel : CustomPage, ITradeOrderDataHub
    {
        #region Injection

        [Inject] private IDashboardEngine _dash { get; set; } = default!;
        [Inject] private IHistoryEngine _history { get; set; } = default!;
        [Inject] private IDialogService _dialog { get; set; } = default!;
        [Inject] private Helpers.NodeFactory _factory { get; set; } = default!;

        #endregion Injection

        /// <summary>
        /// Assigned by the reference capture during rendering; every method that calls grid needs
        /// the component to have rendered first.
        /// </summary>
        private UIGrid<TradeOrderData> grid = null!;

        /// <summary>
        /// A row passes when its Symbol or its StrategyName exactly equals an entry. An empty array
        /// turns filtering off.
        /// </summary>
        private string[] Filters = [];
        private bool ShowFilterArea = false;
        private readonly object _pendingLock = new();
        /// <summary>
        /// Non-null while a load is in progress, and pushed batches are appended to it instead of
        /// reaching the grid. Null means pushes are inserted directly. It is read and swapped only
        /// under _pendingLock.
        /// </summary>
        private List<TradeOrderData[]>? _pending = new();
        private string FilterText;

        /// <summary>
        /// A property, so each render builds a new list of the three header actions.
        /// </summary>
        private List<GridMenuItem> HeaderMenus => new List<GridMenuItem>
        {
            new GridMenuItem("Edit Panel", EditPopAction),
            new GridMenuItem("Filter", GroupAction),
            new GridMenuItem("Clear", ClearAction)
        };

        #region Layout

        /// <summary>
        /// Builds the grid and the filter dialog by hand. The sequence numbers are fixed literals
        /// so that Blazor's diffing matches the same frames on every render; keep each number
        /// stable at its position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<UIGrid<TradeOrderData>>(0);
            builder.AddComponentParameter(1, "OnDoubleClick", new Action<string, MouseEventArgs>(OnDoubleClick));
            // Restores saved grid layout; UpdateLayoutSettings writes the current state back to
            // the same field.
            builder.AddComponentParameter(2, "Webstate", WebContainer.UIGridConfig);
            builder.AddComponentParameter(3, "HeaderMenus", HeaderMenus);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(columns =>
            {
                // TradeId is the hidden primary key column. InitData also uses TradeId to drop
                // queued rows that the history load already returned.
                columns.OpenComponent<UIColumn>(5);
                columns.AddComponentParameter(6, "Field", "TradeId");
                columns.AddComponentParameter(7, "Header", "Id");
                columns.AddComponentParameter(8, "Hidden", true);
                columns.AddComponentParameter(9, "PrimaryKey", true);
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(11);
                columns.AddComponentParameter(12, "Field", "CreatedTime");
                columns.AddComponentParameter(13, "Align", UIAlign.Left);
                columns.AddComponentParameter(14, "Hidden", true);
                columns.AddComponentParameter(15, "RowToolTip", "CreatedOn");
                columns.AddComponentParameter(16, "Header", "Created On");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(18);
                columns.AddComponentParameter(19, "Field", "Symbol");
                // An ordinary string literal, not C# interpolation, so "${record.Flag}" reaches
                // the grid unchanged.
                columns.AddComponentParameter(20, "ButtonIcon", "logos/${record.Flag}.png");
                columns.AddComponentParameter(21, "Align", UIAlign.Left);
                columns.AddComponentParameter(22, "IconAlign", UIAlign.Left);
                columns.AddComponentParameter(23, "Header", "Symbol");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(25);
                columns.AddComponentParameter(26, "Field", "SourceName");
                columns.AddComponentParameter(27, "Align", UIAlign.Left);
                columns.AddComponentParameter(28, "Header", "Source");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(30);
                columns.AddComponentParameter(31, "Field", "Price");
                columns.AddComponentParameter(32, "Align", UIAlign.Right);
                columns.AddComponentParameter(33, "Header", "Price");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(35);
                columns.AddComponentParameter(36, "Field", "Volume");
                columns.AddComponentParameter(37, "Align", UIAlign.Right);
                columns.AddComponentParameter(38, "Header", "Volume");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(40);
                columns.AddComponentParameter(41, "Field", "Side");
                columns.AddComponentParameter(42, "Header", "Side");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(44);
                columns.AddComponentParameter(45, "Field", "StrategyName");
                columns.AddComponentParameter(46, "Align", UIAlign.Left);
                columns.AddComponentParameter(47, "Header", "Strategy");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(49);
                columns.AddComponentParameter(50, "Field", "StrategyReference");
                columns.AddComponentParameter(51, "Align", UIAlign.Left);
                columns.AddComponentParameter(52, "Header", "Ext");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(54);
                columns.AddComponentParameter(55, "Field", "AccountNo");
                columns.AddComponentParameter(56, "Align", UIAlign.Left);
                columns.AddComponentParameter(57, "Header", "Accounts");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(59);
                columns.AddComponentParameter(60, "Field", "Liquidity");
                columns.AddComponentParameter(61, "Header", "Aggressor");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(63);
                columns.AddComponentParameter(64, "Field", "Slippage");
                columns.AddComponentParameter(65, "DecimalPoint", (int?)2);
                columns.AddComponentParameter(66, "Header", "Slippage");
                columns.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(67, value => grid = (UIGrid<TradeOrderData>)value);
            builder.CloseComponent();

            builder.OpenComponent<MudDialog>(69);
            builder.AddComponentParameter(70, "Visible", ShowFilterArea);
            // Keeps ShowFilterArea in step when the dialog closes itself, so the next render does
            // not reopen it.
            builder.AddComponentParameter(71, "VisibleChanged",
                EventCallback.Factory.Create<bool>(this, value => ShowFilterArea = value));
            builder.AddAttribute(72, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(73);
                title.AddComponentParameter(74, "Typo", Typo.h6);
                title.AddAttribute(75, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenComponent<MudIcon>(76);
                    text.AddComponentParameter(77, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
                    text.AddComponentParameter(78, "Class", "mr-3");
                    text.CloseComponent();
                    text.AddContent(79, " Edit Filters");
                }));
                title.CloseComponent();
            }));
            builder.AddAttribute(80, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudTextField<string>>(81);
                content.AddComponentParameter(82, "Label", "Filter (Comma Seperated)");
                content.AddComponentParameter(83, "Clearable", true);
                content.AddComponentParameter(84, "Value", FilterText);
                // Writes edits back into FilterText, which FilterData splits when the Filter
                // button is pressed.
                content.AddComponentParameter(85, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => FilterText = value));
                content.CloseComponent();
            }));
            builder.AddAttribute(86, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(87);
                actions.AddComponentParameter(88, "Variant", Variant.Filled);
                actions.AddComponentParameter(89, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, FilterData));
                actions.AddComponentParameter(90, "Color", Color.Primary);
                actions.AddAttribute(91, "ChildContent", (RenderFragment)(label => label.AddContent(92, "Filter")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        #endregion Layout

        #region  Life Cycle

        /// <summary>
        /// Subscriptions are awaited one node at a time in NodeIds order, and the initial load
        /// starts only after all of them.
        /// </summary>
        public override async void OnLoaded()
        {
            base.OnLoaded();
            // Node subscriptions are opened before the initial load. Pushes that arrive while a
            // load is pending are held and added once the history rows are set.
            // One subscription per known node. Each client is handed to AddDisposable so it is
            // released with the page.
            foreach (var nodeId in _factory.NodeIds)
            {
                var client = await _factory.Subscribe<TradeOrderData[]>(
                    OnTradeOrderData,
                    "OnTradeOrderData",
                    nodeId);

                AddDisposable(client);
            }
            await InitData();
        }

        #endregion Life Cycle

        private async Task InitData()
        {
            lock (_pendingLock)
            {
                // After a previous load, _pending is null. Recreating it here makes pushes queue
                // during this reload, and ??= keeps any batches already queued.
                _pending ??= new();
            }

            // Filters is a copy of the shared list. FilterText holds the same entries
            // comma-joined as the editable text in the filter dialog.
            Filters = WebContainer.Subscriptions.ToArray();
            FilterText = string.Join(',', Filters);
            // Falls back to 1 day when the setting call fails or carries no data. Math.Max raises
            // 0 or negative values to 1.
            int time = 1;
            var res = await _dash.GetSetting("TradeDuration");
            if (res.Success && res.Data.Data != null)
            {
                time = res.Data.IntData;
            }
            int duration = Math.Max(1, time);

            // Start is today's UTC midnight minus the duration. With duration 1, the range runs
            // from yesterday 00:00 UTC to now, which is between 24 and 48 hours.
            var req = new HistoryRequest
            {
                Start = DateTime.UtcNow.Date.AddDays(-duration),
                End = DateTime.UtcNow
            };

            // Waits 2.5 seconds before requesting history. Pushes that arrive meanwhile are queued
            // like any other during the load.
            await Task.Delay(2500);
            var r = await _history.GetTradeOrderDatas(req);
            // A failed request gives an empty list. Rows are sorted newest first. The query is
            // deferred, so it is enumerated again when the ids are collected below.
            IEnumerable<TradeOrderData> orders = (r.Success ? r.Data : []).OrderByDescending(x => x.CreatedOn);
            if (Filters.Length > 0)
            {
                orders = orders.Where(x => Filters.Contains(x.Symbol) || Filters.Contains(x.StrategyName));
            }

            await grid.SetData(orders);

            List<TradeOrderData[]>? buffered;
            lock (_pendingLock)
            {
                // Taking the queue and setting it to null happens in one locked step. Any batch
                // pushed before the swap is handled here, and any batch pushed after it goes
                // directly to the grid, so none is dropped.
                buffered = _pending;
                _pending = null;
            }
            if (buffered != null && buffered.Count > 0)
            {
                // Example: history holds trades A and B and the queue holds B and C. Only C is
                // inserted, and only if it passes the same filter as the history rows.
                var ids = orders.Select(x => x.TradeId).ToHashSet();
                var missed = buffered.SelectMany(x => x)
                    .Where(x => !ids.Contains(x.TradeId))
                    .Where(x => Filters.Length == 0 || Filters.Contains(x.Symbol) || Filters.Contains(x.StrategyName))
                    .ToArray();
                if (missed.Length > 0)
                {
                    await grid.InsertData(missed);
                }
            }
        }

        #region Service

        /// <summary>
        /// Returns without touching the grid while a load is queuing. Otherwise it inserts the
        /// batch, filtered when Filters is non-empty.
        /// </summary>
        public async Task OnTradeOrderData(TradeOrderData[] tradeOrderData)
        {
            lock (_pendingLock)
            {
                if (_pending != null)
                {
                    _pending.Add(tradeOrderData);
                    return;
                }
            }
            if (Filters.Length == 0)
            {
                await grid.InsertData(tradeOrderData);
            }
            else
            {
                var items = tradeOrderData
                    .Where(x => Filters.Contains(x.Symbol) || Filters.Contains(x.StrategyName));
                await grid.InsertData(items.ToArray());
            }
        }

        #endregion Service

        #region Action

        /// <summary>
        /// Empties only the grid. Filters and subscriptions stay, so new pushes keep arriving.
        /// </summary>
        private async void ClearAction()
        {
            await grid.SetData(Array.Empty<TradeOrderData>());
        }

        /// <summary>
        /// Looks up the row by the id the grid passes and opens OrderHistoryPopup with that row's
        /// Reference as "OrderReference". Nothing happens when no row is found.
        /// </summary>
        private async void OnDoubleClick(string id, MouseEventArgs eventArgs)
        {
            var item = await grid.GetData(id);
            if (item != null)
            {
                var parameters = new DialogParameters
                {
                    ["OrderReference"] = item.Reference
                };
                await _dialog.ShowAsync<OrderHistoryPopup>("Order", parameters);
            }
        }

        /// <summary>
        /// Opens the filter dialog. StateHasChanged is sent through InvokeAsync so the rerender
        /// runs on the component's dispatcher.
        /// </summary>
        private async void GroupAction()
        {
            ShowFilterArea = true;
            await InvokeAsync(StateHasChanged);
        }

        private void EditPopAction()
        {
            this.EditTabAction(_dialog, grid);
        }

        /// <summary>
        /// Example: " ES, ,NQ " splits into ES and NQ, because blank entries are removed and spaces
        /// are trimmed. The shared subscription list is replaced, the grid is cleared, and InitData
        /// reloads history under the new filter.
        /// </summary>
        private async void FilterData()
        {
            ShowFilterArea = false;
            var items = FilterText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            WebContainer.Subscriptions.Clear();
            WebContainer.Subscriptions.AddRange(items);
            await grid.SetData(Array.Empty<TradeOrderData>());
            await InitData();
        }

        #endregion Action

        /// <summary>
        /// Saves the grid's current state into WebContainer.UIGridConfig, which is passed back as
        /// Webstate on the next render.
        /// </summary>
        public override async Task UpdateLayoutSettings()
        {
            WebContainer.UIGridConfig = await grid.SaveState();
        }
    }
}
