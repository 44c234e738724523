/*
 * Base class for orderbook table components. It carries the panel config and a place-order
 * callback, formats price and volume cells, and can cancel orders after a confirmation dialog.
 * Dragging an order row onto another price level changes that order's price: OnDrag stores the
 * order and OnDrop applies the new price, so a drop only acts after a drag.
 */
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.DockApp.Orderbooks
{
    public abstract class CommonTableComponent : ComponentBase
    {

        [Parameter]
        public OrderbookPanelConfig Config { get; set; }

        [Parameter]
        public EventCallback<OrderbookSide> OnPlaceOrderEvent { get; set; }

        [Inject]
        public Interfaces.IOrderEngine _order { get; set; }

        [Inject]
        public MudBlazor.IDialogService _dialogService { get; set; }

        /// <summary>
        /// Null when the injected engine is some other IOrderEngine type, yet CancelOrders reads
        /// Data through it.
        /// </summary>
        internal Handlers.OrderEngine OrderEngine => _order as Handlers.OrderEngine;

        Lanrafen.Model.Core.OrderData _draggedOrder;

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
        }
        public abstract void OnDataRecieved();

        protected void ShowVolumePopup(double price, Lanrafen.Model.Core.Side side)
        {
        }
        protected void PlaceOrder(double price, double volume, Lanrafen.Model.Core.Side side)
        {
            OnPlaceOrderEvent.InvokeAsync(new OrderbookSide
            {
                Price = price,
                Volume = volume,
                Side = side
            });
        }

        /// <summary>
        /// Sets the dragged order's price in place and starts ModifyOrder without awaiting it; the
        /// field is cleared either way, so a drop with no drag before it does nothing.
        /// </summary>
        protected void OnDrop(OrderbookSide side)
        {
            if (_draggedOrder != null)
            {
                _draggedOrder.Price = side.Price;

                _ = _order.ModifyOrder(_draggedOrder);
            }

            _draggedOrder = null;

        }
        protected void OnDrag(OrderbookSide side)
        {
            _draggedOrder = side.CurrentOrder;
        }

        /// <summary>
        /// Zero gives an empty cell; other values keep up to six decimals, e.g. 0.1234567 gives
        /// "0.123457" and 1.5 gives "1.5".
        /// </summary>
        protected string GetVolume(double data)
        {

            if (data == 0)
                return string.Empty;

            return data.ToString("0.######");
        }
        protected string GetPrice(double data)
        {
            return data.ToString(Config.FloatingData);
        }
        protected async void CancelOrders(Lanrafen.Model.Core.Side side)
        {
            // Takes orders on the given side for the current instrument; when Instrument is null
            // the match is against a null identifier.
            var orders = OrderEngine.Data.Values.Where(x => x.Identifier == Config.Instrument?.Identifier && x.Side == side).ToArray();
            if (orders.Length == 0) return;

            // The message box result is a nullable bool, so only an explicit OK cancels; cancels
            // then run one after another.
            var result = await _dialogService.ShowMessageBox($"Cancel all {side}?", $"Sure to cancel all orders from {side} Side", yesText: "OK", cancelText: "Cancel");

            if (result == true)
            {
                foreach (var item in orders)
                    await _order.CancelOrder(item);
            }
        }
        protected async void CancelOrder(Lanrafen.Model.Core.OrderData order)
        {
            await _order.CancelOrder(order);

        }

    }
}
