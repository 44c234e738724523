/*
 * Shows one trading account's summary and its positions in a grid, and refreshes them when trade
 * orders for that account arrive. OnLoaded picks the account named by the stored "SourceName" and
 * "AccountNumber" config items, renders, then subscribes OnTradeOrderData on each node id the
 * factory lists. A matching trade leads to UpdateUI, which throttles by allowedDelay and the
 * IsBusy flag before UpdateAccount pulls fresh data from a streaming source. UpdateAccount pushes
 * that data into the grid and summary component captured during render. The search popup replaces
 * the account and stores the new choice in config, and the menus route to order, close-position
 * and dialog actions.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.Shared;

using Lanrafen.Model.Core;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Accounts
{
    public class AccountsPanel : CustomPage, ITradeOrderDataHub
    {
        /// <summary>
        /// SVG path markup passed as the StartIcon of the add button shown while no account is
        /// selected.
        /// </summary>
        private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";

        [Inject] private NodeFactory _factory { get; set; }
        [Inject] private ISourceEngine _source { get; set; }
        [Inject] private IDialogService _dialog { get; set; }

        /// <summary>
        /// Stays null until OnLoaded finds a match or the search popup returns an account; while
        /// null, the render shows the add prompt and UpdateUI and UpdateLayoutSettings do nothing.
        /// </summary>
        private Account Account;
        /// <summary>
        /// Set by the reference capture in BuildRenderTree; UpdateAccount and UpdateLayoutSettings
        /// call into it.
        /// </summary>
        private UIGrid<PositionData> grid;
        /// <summary>
        /// Set by reference capture during render so UpdateAccount can push a new Account into the
        /// summary directly.
        /// </summary>
        private AccountsDataComponent accountsData;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first UpdateUI call with an account always passes
        /// the throttle.
        /// </summary>
        private DateTime LastUpdate;
        /// <summary>
        /// Minimum seconds between refreshes in UpdateUI; HandleTrade lowers it to 10 and
        /// UpdateAccount sets it back to 30 when the source is a stream engine.
        /// </summary>
        private int allowedDelay = 30;

        /// <summary>
        /// Expression-bodied, so a new list is built each time the render reads it.
        /// </summary>
        private List<GridMenuItem> HeaderMenus =>
            [
                new ("Edit Panel", EditMenuAction),
                new ("Search Account", OpenPopup),
                new ("Funding History", ShowFundingHistory)
            ];
        /// <summary>
        /// OpenOrder and ClosePosition take a string that they match against PositionData.Symbol,
        /// the column marked PrimaryKey below.
        /// </summary>
        private List<GridMenuItem> RowMenuItems =>
            [
                new("Open Order", OpenOrder),
                new("Close Position", ClosePosition),
                new("Close All Position", CloseAllPosition),
                new("Swap Order", ShowSwapOrder)
            ];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // This branch adds the prompt, but the layout below is rendered in both cases, so the
            // summary and grid exist even while Account is null.
            if (Account is null)
            {
                builder.OpenComponent<MudStack>(0);
                builder.AddComponentParameter(1, "Row", true);
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(3);
                    stack.AddComponentParameter(4, "Class", "m-2");
                    stack.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(6, "Add (+) an account to fill Position");
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudFab>(8);
                    stack.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPopup));
                    stack.AddComponentParameter(10, "Size", Size.Small);
                    stack.AddComponentParameter(11, "Class", "m-2 float-end me-0 ms-auto");
                    stack.AddComponentParameter(12, "StartIcon", AddIcon);
                    stack.AddComponentParameter(13, "Color", Color.Transparent);
                    stack.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // Sequence numbers are fixed literals so Blazor's diff can match the same frames
            // across renders.
            builder.OpenComponent<MudElement>(14);
            builder.AddComponentParameter(15, "HtmlTag", "div");
            builder.AddComponentParameter(16, "Class", "d-flex flex-column");
            builder.AddComponentParameter(17, "Style", "height:inherit; overflow-y:hidden");
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(19, "div");
                content.AddAttribute(20, "class", "h-auto");
                content.OpenComponent<AccountsDataComponent>(21);
                content.AddComponentParameter(22, "Account", Account);
                content.AddComponentReferenceCapture(23, value => accountsData = (AccountsDataComponent)value);
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(25, "div");
                content.AddAttribute(26, "class", "flex-fill overflow-hidden");
                content.OpenComponent<UIGrid<PositionData>>(27);
                content.AddComponentParameter(28, "HeightStyle", "100%");
                content.AddComponentParameter(29, "RowMenus", RowMenuItems);
                // Grid layout comes from stored config and is written back by
                // UpdateLayoutSettings.
                content.AddComponentParameter(30, "Webstate", WebContainer.UIGridConfig);
                content.AddComponentParameter(31, "HeaderMenus", HeaderMenus);
                content.AddAttribute(32, "ChildContent", (RenderFragment)(columns =>
                {
                    // Symbol is the hidden key column; the visible column headed "Symbol" shows
                    // Title.
                    columns.OpenComponent<UIColumn>(33);
                    columns.AddComponentParameter(34, "Field", "Symbol");
                    columns.AddComponentParameter(35, "PrimaryKey", true);
                    columns.AddComponentParameter(36, "Hidden", true);
                    columns.AddComponentParameter(37, "Header", "Name");
                    columns.CloseComponent();

                    columns.OpenComponent<UIColumn>(39);
                    columns.AddComponentParameter(40, "Field", "Title");
                    columns.AddComponentParameter(41, "Sortable", true);
                    columns.AddComponentParameter(42, "Align", UIAlign.Left);
                    columns.AddComponentParameter(43, "Header", "Symbol");
                    columns.CloseComponent();

                    columns.OpenComponent<UIColumn>(45);
                    columns.AddComponentParameter(46, "Field", "Quantity");
                    columns.AddComponentParameter(47, "Header", "Qty");
                    columns.AddComponentParameter(48, "Align", UIAlign.Right);
                    columns.CloseComponent();

                    columns.OpenComponent<UIColumn>(50);
                    columns.AddComponentParameter(51, "Field", "EntryPrice");
                    columns.AddComponentParameter(52, "Header", "AcqPrice");
                    columns.AddComponentParameter(53, "DecimalPoint", (int?)2);
                    columns.AddComponentParameter(54, "Align", UIAlign.Right);
                    columns.CloseComponent();

                    columns.OpenComponent<UIColumn>(56);
                    columns.AddComponentParameter(57, "Field", "Pnl");
                    columns.AddComponentParameter(58, "Header", "PNL");
                    columns.AddComponentParameter(59, "DecimalPoint", (int?)2);
                    columns.AddComponentParameter(60, "Align", UIAlign.Right);
                    columns.CloseComponent();

                    columns.OpenComponent<UIColumn>(62);
                    columns.AddComponentParameter(63, "Field", "MaintainanceMargin");
                    columns.AddComponentParameter(64, "Header", "Main#");
                    columns.AddComponentParameter(65, "DecimalPoint", (int?)3);
                    columns.AddComponentParameter(66, "Align", UIAlign.Right);
                    columns.CloseComponent();

                    columns.OpenComponent<UIColumn>(68);
                    columns.AddComponentParameter(69, "Field", "MarketValue");
                    columns.AddComponentParameter(70, "Header", "Market#");
                    columns.AddComponentParameter(71, "DecimalPoint", (int?)3);
                    columns.AddComponentParameter(72, "Align", UIAlign.Right);
                    columns.CloseComponent();

                    columns.OpenComponent<UIColumn>(74);
                    columns.AddComponentParameter(75, "Field", "LiquadationPrice");
                    columns.AddComponentParameter(76, "Header", "Liq.");
                    columns.AddComponentParameter(77, "DecimalPoint", (int?)3);
                    columns.AddComponentParameter(78, "Align", UIAlign.Right);
                    columns.CloseComponent();

                    columns.OpenComponent<UIColumn>(80);
                    columns.AddComponentParameter(81, "Field", "FundingPayment");
                    columns.AddComponentParameter(82, "Header", "Funding");
                    columns.AddComponentParameter(83, "DecimalPoint", (int?)3);
                    columns.AddComponentParameter(84, "Align", UIAlign.Right);
                    columns.CloseComponent();
                }));
                content.AddComponentReferenceCapture(85, value => grid = (UIGrid<PositionData>)value);
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and an exception here is not returned to
        /// them. If GetAccounts fails or no account matches both stored values, Account keeps its
        /// current value and the prompt stays.
        /// </summary>
        public override async void OnLoaded()
        {
            base.OnLoaded();

            string sourceName = WebContainer.GetConfigItem("SourceName", string.Empty);
            string accountNumber = WebContainer.GetConfigItem("AccountNumber", string.Empty);
            var accounts = await _source.GetAccounts(string.Empty);

            if (accounts.Success)
            {
                // only for specified account else do nothing i.e no loading.
                Account = accounts.Data.FirstOrDefault(x => x.AccountNumber == accountNumber && x.SourceName == sourceName);
            }

            // Re-renders before subscribing so the grid and summary reflect the chosen account
            // first.
            await InvokeAsync(StateHasChanged);

            foreach (var nodeId in _factory.NodeIds)
            {
                // One subscription per node id; each handler is registered with AddDisposable so
                // it is released with the page.
                var handler = _factory.Subscribe<TradeOrderData[]>(OnTradeOrderData, nameof(OnTradeOrderData), nodeId);
                AddDisposable(handler);
            }
        }

        /// <summary>
        /// Refreshes only with an account and when more than allowedDelay seconds have passed: with
        /// allowedDelay 30, a call 20 s after the last refresh does nothing, one at 31 s refreshes.
        /// </summary>
        public override async Task UpdateUI()
        {
            // this is to optimize mass update from hub subscribed items 
            if ((DateTime.UtcNow - LastUpdate).TotalSeconds > allowedDelay && Account is not null)
            {
                // Stamped before the busy check, so a call dropped because a refresh is running
                // still restarts the wait window.
                LastUpdate = DateTime.UtcNow;

                if (IsBusy)
                    return;

                IsBusy = true;
                // finally clears IsBusy even if UpdateAccount throws, so later calls are not
                // blocked.
                try
                {
                    await UpdateAccount();
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Does nothing unless the source implements IStreamSourceEngine; a null result leaves the
        /// current account, grid and summary untouched.
        /// </summary>
        private async Task UpdateAccount()
        {
            if (_source is IStreamSourceEngine streamEngine)
            {
                // Restores the normal 30-second throttle after a trade has shortened it to 10.
                allowedDelay = 30;
                var updatedAccount = await streamEngine.GetUpdatedAccountInfo(Account);

                if (updatedAccount is not null)
                {
                    Account = updatedAccount;
                    // Styles are loaded on the new account before its positions reach the grid.
                    updatedAccount.LoadPositionStyles();
                    await grid.SetData(Account.Positions);
                    accountsData.Update(Account);
                }
            }
        }

        /// <summary>
        /// Returns at once and leaves HandleTrade running without being awaited, so the subscriber
        /// is not held up by its 250 ms delay.
        /// </summary>
        public Task OnTradeOrderData(TradeOrderData[] orderData)
        {
            HandleTrade(orderData);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the first order whose AccountNo equals the current account's number triggers work;
        /// break makes a batch with several matches cause one refresh. It waits 250 ms, then calls
        /// UpdateUI with a 10-second window: a refresh 12 s after the last one goes through, one
        /// after 5 s is skipped.
        /// </summary>
        private async void HandleTrade(TradeOrderData[] tradeOrderDatas)
        {
            foreach (TradeOrderData order in tradeOrderDatas)
            {
                if (Account is not null && order.AccountNo == Account?.AccountNumber)
                {
                    await Task.Delay(250);
                    allowedDelay = 10;
                    await UpdateUI();
                    break;
                }
            }
        }

        /// <summary>
        /// Prefills the order popup from the matching position; an unknown symbol does nothing.
        /// </summary>
        private void OpenOrder(string symbol)
        {
            PositionData position = Account.Positions.FirstOrDefault(x => x.Symbol == symbol);
            if (position is null)
                return;
            DialogContainer<PlaceOrderPopup> container = new(new DialogParameters
            {
                { nameof(PlaceOrderPopup.Identifier), position.Identifier },
                { nameof(PlaceOrderPopup.Volume), Math.Abs((decimal)position.Quantity) },
                { nameof(PlaceOrderPopup.AccountNumber), position.AccountNo }
            }, "Place Order");

            Provider.CreatePopup(container);
        }

        /// <summary>
        /// Closes the matching position with no confirmation, unlike CloseAllPosition.
        /// </summary>
        private async void ClosePosition(string symbol)
        {
            PositionData position = Account.Positions.FirstOrDefault(x => x.Symbol == symbol);
            if (position is null)
                return;
            await _source.ClosePositions([position]);
        }

        private async void CloseAllPosition()
        {
            var result = await _dialog.ShowMessageBox("Close All?", "Are you sure to delete all Positions", "Ok", "No");
            // Result is a nullable bool: only "Ok" (true) closes; "No" or dismissing the box does
            // nothing.
            if (result.HasValue && result.Value)
                await _source.ClosePositions([.. Account.Positions]);
        }

        /// <summary>
        /// Nothing changes if the dialog is cancelled or returns something other than an Account.
        /// </summary>
        private async void OpenPopup()
        {
            var dialog = await _dialog.ShowAsync<AccountsSearchPopup>();
            var result = await dialog.Result;

            if (!result.Canceled)
            {
                if (result.Data is Account account)
                {
                    Account = account;  // no validations; 
                    // Clears the stored subscriptions, then saves the new selection under the same
                    // keys OnLoaded reads, so the choice is restored on the next load.
                    WebContainer.Subscriptions.Clear(); 
                    WebContainer.SetItem("SourceName", account.SourceName);
                    WebContainer.SetItem("AccountNumber", account.AccountNumber);

                    await InvokeAsync(StateHasChanged);
                    // Calls UpdateAccount directly, skipping UpdateUI's throttle and busy flag, so
                    // the new account is fetched at once.
                    await UpdateAccount();
                }
            }
        }

        private void EditMenuAction()
        {
            // Passes the captured grid to the base-class edit action.
            EditTabAction(_dialog, grid);
        }

        private void ShowSwapOrder()
        {
            // Opens the swap popup with no parameters and an empty title.
            DialogContainer<SwapOrderPopup> container = new(null, "");
            Provider.CreatePopup(container);
        }

        private async void ShowFundingHistory()
        {
            // Opens funding history as a full-width, extra-extra-large dialog.
            DialogOptions options = new()
            {
                MaxWidth = MaxWidth.ExtraExtraLarge,
                FullWidth = true
            };

            var dialog = await _dialog.ShowAsync<FundingPaymentPopup>("Funding History", options);
        }

        public override async Task UpdateLayoutSettings()
        {
            // Saves the grid layout only while an account is shown.
            if (Account is not null)
                WebContainer.UIGridConfig = await grid.SaveState();
        }

    }
}
