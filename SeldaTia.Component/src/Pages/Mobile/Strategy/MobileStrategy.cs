/*
 * Shows one strategy on a mobile page and lets the user edit, start, stop and favourite it. After
 * the first render it loads the strategy container for the Id parameter, first loading nodes,
 * streams, orders and trades if no nodes are loaded yet. UpdateUI then refreshes the container,
 * its PnL rows and the orders and trades whose StrategyName matches the container's name. The
 * handlers open MudBlazor dialogs, send commands through the stream strategy engine, or store the
 * favourite flag under the "MobileStrategies" setting.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Handlers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.DockApp.Strategies;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Mobile.Strategy;

public partial class MobileStrategy
{
    [Parameter]
    public string? Id { get; set; }
    private StrategyContainer Container = new StrategyContainer();
    private PNL[] StrategyPosition = [];
    private OrderData[] OrderDatas = [];
    private TradeOrderData[] TradeOrderDatas = [];
    private bool IsFavourite;

    /// <summary>
    /// These cast views are read again on every access, so they follow the injected services, and
    /// they are null when a service is not of that concrete type.
    /// </summary>
    private IStreamStrategyEngine? _streamStrat => _stratEngine as IStreamStrategyEngine;
    [Inject] private IHistoryEngine _history { get; set; } = null!;
    private OrderEngine? _orderEngine => _order as OrderEngine;
    private HistoryEngine? _historyEngine => _history as HistoryEngine;
    [Inject] private IOrderEngine _order { get; set; } = null!;
    [Inject] private IDialogService _dialog { get; set; } = null!;
    [Inject] private IStrategyEngine _stratEngine { get; set; } = null!;

    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        // The container loads once, after the first render, and is then drawn; an empty Id leaves
        // the default container.
        if (firstRender && !string.IsNullOrEmpty(Id))
        {
            // Opened by its address (/Mobile/strategy/{Id}), no dashboard has loaded the nodes,
            // started the streams or loaded the orders and trades yet.
            if (!Provider.Nodes.Any())
            {
                await Provider.InitializeNodes(false);
                await Provider.InitializeStreams();
                _orderEngine?.InitOrders();
                _historyEngine?.InitTrades();
            }
            var container = await _streamStrat!.GetStrategyContainer(Id);
            // A null lookup keeps the previous container, so an unknown Id leaves the default
            // container in place.
            this.Container =container is null ? this.Container : container;
            var stratSetting = Navigator.GetSettings("MobileStrategies");
            // The page is a favourite when the saved "MobileStrategies" setting contains this
            // container's Id.
            IsFavourite = stratSetting.Contains(this.Container.Id);
            await InvokeAsync(StateHasChanged);
        }
    }

    public override async Task UpdateUI()
    {
        // UpdateUI does nothing until a container with an Id has been set, which for the default
        // container means after a successful lookup.
        if (Container != null && Container.Id != null)
        {
            var container = await _streamStrat!.GetStrategyContainer(Container.Id);
            this.Container = container is null ? this.Container : container;
            var pnlData = await _streamStrat!.GetPnlDatas(Container.Id);
            StrategyPosition = pnlData is null ? [] : pnlData;
            // Orders and trades are matched by strategy name rather than Id and copied into
            // arrays, so the page renders a snapshot rather than the engine's collections.
            OrderDatas = [.. _orderEngine!.Data.Values.Where(x => x.StrategyName == Container.Name)];
            TradeOrderDatas = [.. _historyEngine!.TradeOrders.Where(x => x.StrategyName == Container.Name)];
            await InvokeAsync(StateHasChanged);
        }
    }

    private async void QuickEditAction()
    {
        var parameters = new DialogParameters { ["Container"] = this.Container };

        var options = new DialogOptions { FullScreen = false, FullWidth = false, MaxWidth = MaxWidth.ExtraSmall, Position = DialogPosition.BottomRight };

        await _dialog.ShowAsync<QuickEditPopup>("Edit", parameters, options);
    }

    private async void RowEditAction()
    {
        // Synthetic strategies get the centred row editor. Other strategies fall back to the
        // bottom-right quick-edit dialog.
        if (this.Container.SyntheticStrategy)
        {
            DialogOptions options = new()
            {
                NoHeader = true,
                Position = DialogPosition.Center,
                MaxWidth = MaxWidth.ExtraSmall,
            };
            DialogParameters parameters = new() { ["Container"] = this.Container };
            await _dialog.ShowAsync<RowEditPopup>(string.Empty, parameters, options);
        }
        else
        {
            QuickEditAction();
        }
    }

    /// <summary>
    /// Send Stop Strategy Command
    /// </summary>
    private async void StopStrategy()
    {
        await _streamStrat!.StopStrategy(this.Container.Id);
    }

    /// <summary>
    /// Send Start Strategy Command
    /// </summary>
    /// <param name="side">side to start strategy</param>
    private async void StartStrategy(Side side)
    {
        // The side is written onto the container before it is sent, because StartStrategy receives
        // only the container.
        Container.Side = side;        
        await _streamStrat!.StartStrategy(this.Container);
    }

    /// <summary>
    /// Send Start Strategy Command
    /// </summary>
    private async void ToggleBuy()
    {
        // IsRunning follows the two flags. For example, with Buy on and Sell off, toggling Buy
        // gives false || false, so the strategy stops running. The start command is still sent,
        // carrying the new flags.
        this.Container.BuyActive = !this.Container.BuyActive;
        this.Container.IsRunning = this.Container.BuyActive || this.Container.SellActive;
        this.Container.Side = Side.Buy;
        await _streamStrat!.StartStrategy(this.Container);
    }

    /// <summary>
    /// Send Start Strategy Command
    /// </summary>
    private async void ToggleSell()
    {
        // Side is set before the flip here and after it in ToggleBuy; the order does not matter
        // because the fields are independent.
        this.Container.Side = Side.Sell;
        this.Container.SellActive = !this.Container.SellActive;
        this.Container.IsRunning = this.Container.BuyActive || this.Container.SellActive;
        await _streamStrat!.StartStrategy(this.Container);
    }

    private void SetFavourite(bool isFavourite)
    {
        IsFavourite = isFavourite;
        // Each favourite is stored as this container's Id under the "MobileStrategies" key.
        if (isFavourite)
            Navigator.SetSettings("MobileStrategies", Container.Id);
        else
            Navigator.RemoveSettings("MobileStrategies", Container.Id);
    }

    private async void EditOrderAction(OrderData orderData)
    {
        DialogParameters parameters = new() { ["OrderData"] = orderData };
        await _dialog.ShowAsync<OrderEditPopup>("Edit Order", parameters);
    }

    private async void DeleteOrderAction(OrderData orderData)
    {
        await _order.CancelOrder(orderData);
        // The state is set locally right after the cancel request, so the row shows the pending
        // cancel before the next refresh.
        orderData.OrderState = "INS_PEND";
        await InvokeAsync(StateHasChanged);
    }
}
