/*
 * Code-behind for a mobile accounts tab. After the first render it loads accounts from the
 * injected source engine and selects the first one, and Refresh fetches updated info for that
 * account. Order actions either open an edit dialog or cancel the order and mark it pending
 * locally, then re-render. Order and trade lists are read by casting the injected engines to their
 * concrete types.
 */
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Handlers;
using SeldaTia.Component.Pages.DockApp.Orders;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanrafen.Model.Core;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Containers;
using System.Collections.Concurrent;


namespace SeldaTia.Component.Pages.Mobile.Home
{
    public partial class AccountsTab
    {
        [Inject]
        IDialogService _dialog { get; set; }
        [Inject]
        IHistoryEngine _history { get; set; }
        [Inject]
        IOrderEngine _order { get; set; }
        [Inject] 
        ISourceEngine _source { get; set; }

        [Inject]
        MobileUINavigator _mobileNav { get; set; }

        /// <summary>
        /// Starts empty so the view can render before the accounts arrive.
        /// </summary>
        Account[] Accounts = [];
        Account CurrentAccount;
        Account? UpdateAccount = null;
        int TabIndex = 0;

        ICollection<OrderData> _orderDatas => (_order as OrderEngine).Data.Values;
        ICollection<TradeOrderData> _tradeDatas => (_history as HistoryEngine).TradeOrders;

        private IStreamSourceEngine _sourceStream => _source as IStreamSourceEngine;

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                var accountResp = await _source.GetAccounts(String.Empty);
                if (accountResp.Success)
                {
                    Accounts = accountResp.Data;
                    // Stays null when the source returns no accounts, and Refresh then skips the
                    // update.
                    CurrentAccount = Accounts.FirstOrDefault();
                }
            }
        }

        public async Task Refresh()
        {
            if (TabIndex == 0 && CurrentAccount != null)
            {
                // Fetched only while the first tab is selected; on other tabs Refresh just
                // re-renders.
                UpdateAccount = await _sourceStream.GetUpdatedAccountInfo(CurrentAccount);
            }
            await InvokeAsync(StateHasChanged);
            // Callers awaiting Refresh are held for two seconds after the re-render.
            await Task.Delay(2000); //wait 2s
        }

        private async void EditOrderAction(OrderData orderData)
        {
            var parameters = new DialogParameters() { ["OrderData"] = orderData };
            await _dialog.ShowAsync<OrderEditPopup>("Edit Order",parameters);
            return;
        }

        private async void DeleteOrderAction(OrderData orderData)
        {
            await _order.CancelOrder(orderData);
            // Set once the cancel call returns, so the re-render shows the order as pending.
            orderData.OrderState = "INS_PEND";
            await InvokeAsync(StateHasChanged);
        }
    }
}
