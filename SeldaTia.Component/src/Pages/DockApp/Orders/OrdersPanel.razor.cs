/*
 * Shows orders in a grid that switches between a live view of active orders and a historical view
 * of deleted ones. On load it restores the filter mode from the container config, fills the grid
 * through LoadData, then subscribes to order pushes from each node, which OnOrderData merges into
 * the grid. While LoadData runs, IsBusy is set, and pushes arriving in that time are dropped. The
 * filter dialog edits copies of the filter state, and UpdateConfig copies them back and reloads.
 * The render tree is built by hand, and grid is assigned by the component reference capture made
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Orders;

public class OrdersPanel : CustomPage, IOrderDataHub
{
    [Inject] private NodeFactory _factory { get; set; }
    [Inject] private ISnackbar _snack { get; set; }
    [Inject] private IOrderEngine _order { get; set; }
    [Inject] private IHistoryEngine _history { get; set; }
    [Inject] private IDialogService _dialog { get; set; }

    private UIGrid<OrderData> grid;

    //General Filter Mode
    const string FilterModeLive = "Live";
    const string FilterModeHistorical = "Historical";
    /// <summary>
    /// Serves two purposes: it validates the mode read back from config in OnLoaded, and it
    /// supplies the options of the dialog's select box.
    /// </summary>
    private static string[] FilterModes = [FilterModeLive, FilterModeHistorical];
    /// <summary>
    /// Decides which branch LoadData and OnOrderData take, and whether edit and cancel are allowed.
    /// </summary>
    private string SelectedFilterMode;
    
    //Filter Config
    private string FilterReference;
    /// <summary>
    /// These popup fields hold the dialog's unsaved edits and reach the real filter state only
    /// through UpdateConfig. ShowFilterDialog reseeds them each time the dialog opens, so edits
    /// made before closing without clicking Update Filter are lost.
    /// </summary>
    string PopupFilterMode;
    string PopupFilterReference;
    bool ShowDialog;

    /// <summary>
    /// Being expression-bodied, this builds a new list on each access, which includes every render.
    /// </summary>
    List<GridMenuItem> headerMenus =>
    [
        new GridMenuItem("Edit Panel",       EditPanelAction),
        new GridMenuItem("Filter Config",    ShowFilterDialog),
        new GridMenuItem("Show Pro orders",   StrategyHistoryAction),
    ];

    List<GridButton> gridButtons =>
    [
        new GridButton("edit", EditClick, "edit", "text-secondary"),
        new GridButton("cancel", CancelClick, "delete", "text-danger"),
    ];



    /// <summary>
    /// A stored mode that is not in FilterModes falls back to Live; for example, "Daily" becomes
    /// "Live". Subscriptions start only after the first LoadData has finished, and each one goes to
    /// AddDisposable.
    /// </summary>
    public override async void OnLoaded()
    {
        base.OnLoaded();

        var mode = WebContainer.GetConfigItem("SelectedFilterMode", FilterModeLive);
        SelectedFilterMode = FilterModes.Contains(mode) ? mode : FilterModeLive;

        await LoadData();
        
        foreach (var id in _factory.NodeIds)
        {
            var sub = await _factory.Subscribe<OrderData[]>(OnOrderData, "OnOrderData", id);
            AddDisposable(sub);
        }

    }

    /// <summary>
    /// Replaces the whole grid contents through SetData instead of merging them.
    /// </summary>
    async Task LoadData()
    {
        // OnOrderData checks this flag and drops pushes while the flag is set, so a push cannot
        // interleave with the SetData below.
        IsBusy = true;
        try
        {

        if (SelectedFilterMode == FilterModeLive)
        {
            var res = await _order.GetOrderDatas();
            if (res.Success)
            {
                // The live view drops deleted orders; the historical branch keeps only those.
                var items = res.Data
                    .Where(x => x.OrderState != "DELETED");

                if (!string.IsNullOrEmpty(FilterReference))
                    items = items.Where(x => x.Symbol.StartsWith(FilterReference, StringComparison.InvariantCultureIgnoreCase)
              || x.StrategyName.StartsWith(FilterReference, StringComparison.InvariantCultureIgnoreCase));
                
                await grid.SetData(items);
            }
        }
        else if (SelectedFilterMode == FilterModeHistorical)
        {
            // The window runs from the start of the previous UTC day until now; at 09:30 UTC it
            // covers 33.5 hours.
            var req = new HistoryRequest 
            {
                Start = DateTime.UtcNow.Date.AddDays(-1),
                End = DateTime.UtcNow,
                Name = string.Empty
            };

            var res = await _history.GetOrderDatas(req);

            if (res.Success && res.Data != null)
            {
                var items = res.Data.Where(x => x.OrderState == "DELETED");
                await grid.SetData(items);
            }
        }

        }
        finally
        {
            // Reset even when a call above throws, so later pushes are handled again.
            IsBusy = false;
        }
    }

    

    /// <summary>
    /// Applies one push incrementally, unlike LoadData, which replaces all rows. In live mode it
    /// first removes the rows of deleted orders by Reference, then adds or updates the remaining
    /// orders that pass the reference filter.
    /// </summary>
    public async Task OnOrderData(OrderData[] orderDatas)
    {
        if(IsBusy) return;

        if(SelectedFilterMode == FilterModeLive)
        {
            // These are Reference values, which match the hidden column marked as PrimaryKey in
            // BuildRenderTree.
            var deletedRefs = orderDatas.Where(x=>x.OrderState == "DELETED").Select(x=>x.Reference).ToList();
            await grid.Remove(deletedRefs);

            var items = orderDatas.Where(x=> x.OrderState != "DELETED");
            if (!string.IsNullOrEmpty(FilterReference))
                items = items.Where(x => x.Symbol.StartsWith(FilterReference, StringComparison.InvariantCultureIgnoreCase)
          || x.StrategyName.StartsWith(FilterReference, StringComparison.InvariantCultureIgnoreCase));

            await grid.AddUpdateDatas(items.ToList());
        }
        else if (SelectedFilterMode == FilterModeHistorical)
        {
            // Historical pushes add deleted orders only when Volume is above zero, and they ignore
            // FilterReference, as the historical branch of LoadData does.
            var items = orderDatas.Where(x => x.OrderState == "DELETED" && x.Volume > 0).ToList();

            await grid.AddUpdateDatas(items);
        }


    }

    /// <summary>
    /// Looks up the row by id and opens OrderEditPopup with the full OrderData. Nothing opens when
    /// the id has no row.
    /// </summary>
    async void EditClick(string id)
    {
        // Edit and cancel act only on live orders.
        if (SelectedFilterMode != FilterModeLive)
        {
            _snack.Add("Invalid Filter Mode", Severity.Error);
            return;
        }

        var data = await grid.GetData(id);
        if(data is not null)
        {
            var para = new DialogParameters { { "OrderData", data } };
            await _dialog.ShowAsync<OrderEditPopup>("Edit Order", para);
        }

    }

    /// <summary>
    /// Uses the same live-mode guard and row lookup as EditClick, then hands the order to the order
    /// engine.
    /// </summary>
    async void CancelClick(string id)
    {
        if (SelectedFilterMode != FilterModeLive)
        {
            _snack.Add("Invalid Filter Mode", Severity.Error);
            return;
        }

        var data = await grid.GetData(id);
        if (data is not null)
            await _order.CancelOrder(data);
    }

    /// <summary>
    /// Seeds the popup fields from the current state, so the dialog opens showing the active
    /// filter. The re-render is routed through InvokeAsync so it runs on the component's
    /// dispatcher.
    /// </summary>
    async void ShowFilterDialog()
    {
        PopupFilterMode = SelectedFilterMode;
        PopupFilterReference = FilterReference;
        ShowDialog = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The dialog is closed and re-rendered before the reload, so it disappears while the data
    /// loads. The new values are stored in config only when UpdateLayoutSettings runs.
    /// </summary>
    async void UpdateConfig()
    {
        // 1. Update backing state
        SelectedFilterMode = PopupFilterMode;
        FilterReference = PopupFilterReference;

        // 2. Close the dialog
        ShowDialog = false;
        await InvokeAsync(StateHasChanged);

        await LoadData();
    }

    #region HeaderMenu Action

    void EditPanelAction()
    {
        // Passes both the dialog service and the grid to the shared EditTabAction helper.
        this.EditTabAction<OrderData>(_dialog, grid);
    }

    /// <summary>
    /// The stored keys are the field names, so the "SelectedFilterMode" key written here is the
    /// same one OnLoaded reads. The grid's saved state becomes the Webstate handed to the grid on
    /// the next render.
    /// </summary>
    public override async Task UpdateLayoutSettings()
    {
        WebContainer.SetItem(nameof(FilterReference), FilterReference);
        WebContainer.SetItem(nameof(SelectedFilterMode), SelectedFilterMode);
        WebContainer.UIGridConfig = await grid.SaveState();
    }

    async void StrategyHistoryAction()
    {
        await _dialog.ShowAsync<VirtualStrategyHistoryPopup>();
    }

    #endregion

    #region Double Click Setup
    /// <summary>
    /// Opens the order's history popup, keyed by Reference rather than by the clicked id; nothing
    /// happens when the id has no row.
    /// </summary>
    async void OnDoubleClick(string id, MouseEventArgs eventArgs)
    {
        var data = await grid.GetData(id);
        if(data is not null)
        {
            var para = new DialogParameters { { "OrderReference", data.Reference } };
            await _dialog.ShowAsync<OrderHistoryPopup>("Order", para);         
        }
    }
    #endregion

    #region Layout

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can diff frames. Inside the option loop,
    /// numbers 84–87 repeat for each item, which Blazor accepts for loop bodies.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<UIGrid<OrderData>>(0);
        builder.AddComponentParameter(1, "Webstate", WebContainer.UIGridConfig);
        builder.AddComponentParameter(2, "OnDoubleClick", (Action<string, MouseEventArgs>)OnDoubleClick);
        builder.AddComponentParameter(3, "HeaderMenus", headerMenus);
        builder.AddComponentParameter(4, "WidthStyle", "inherit");
        builder.AddComponentParameter(5, "HeightStyle", "inherit");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(columns =>
        {
            columns.OpenComponent<UIColumn>(7);
            // This hidden column holds Reference and is marked as the primary key, so Reference
            // identifies each row.
            columns.AddComponentParameter(8, "Hidden", true);
            columns.AddComponentParameter(9, "Header", "Ref");
            columns.AddComponentParameter(10, "Field", "Reference");
            columns.AddComponentParameter(11, "PrimaryKey", true);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(12);
            columns.AddComponentParameter(13, "Field", "OrderState");
            columns.AddComponentParameter(14, "Header", "S");
            columns.AddComponentParameter(15, "RowToolTip", "OrderState");
            columns.AddComponentParameter(16, "IconSize", 12);
            columns.AddComponentParameter(17, "ButtonIcon", "circle");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(18);
            columns.AddComponentParameter(19, "Field", "CreatedTime");
            columns.AddComponentParameter(20, "Align", UIAlign.Left);
            columns.AddComponentParameter(21, "RowToolTip", "CreatedOn");
            columns.AddComponentParameter(22, "Header", "Created On");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(23);
            columns.AddComponentParameter(24, "Field", "Symbol");
            columns.AddComponentParameter(25, "Align", UIAlign.Left);
            // The placeholder text is passed to UIGrid unchanged, and UIGrid handles any
            // substitution.
            columns.AddComponentParameter(26, "ButtonIcon", "logos/${record.Flag}.png");
            columns.AddComponentParameter(27, "IconAlign", UIAlign.Left);
            columns.AddComponentParameter(28, "Header", "Symbol");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(29);
            columns.AddComponentParameter(30, "Field", "Price");
            columns.AddComponentParameter(31, "Align", UIAlign.Right);
            columns.AddComponentParameter(32, "Header", "Price");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(33);
            columns.AddComponentParameter(34, "Field", "Volume");
            columns.AddComponentParameter(35, "Align", UIAlign.Right);
            columns.AddComponentParameter(36, "Header", "Volume");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(37);
            columns.AddComponentParameter(38, "Field", "Side");
            columns.AddComponentParameter(39, "Align", UIAlign.Left);
            columns.AddComponentParameter(40, "Header", "Side");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(41);
            columns.AddComponentParameter(42, "Field", "StrategyName");
            columns.AddComponentParameter(43, "Align", UIAlign.Left);
            columns.AddComponentParameter(44, "Header", "Strategy");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(45);
            columns.AddComponentParameter(46, "Field", "StrategyReference");
            columns.AddComponentParameter(47, "Header", "Ext");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(48);
            columns.AddComponentParameter(49, "Field", "OrderType");
            columns.AddComponentParameter(50, "Header", "Type");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(51);
            columns.AddComponentParameter(52, "Field", "AccountNo");
            columns.AddComponentParameter(53, "Header", "Accounts");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(54);
            columns.AddComponentParameter(55, "Field", "Diff");
            columns.AddComponentParameter(56, "Header", "Diff");
            columns.AddComponentParameter(57, "Align", UIAlign.Right);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(58);
            columns.AddComponentParameter(59, "Field", "OrderId");
            // The edit and cancel buttons sit in the OrderId column; the cast matches the
            // parameter's type.
            columns.AddComponentParameter(60, "Buttons", (IEnumerable<GridButton>)gridButtons);
            columns.AddComponentParameter(61, "Header", "Action");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(62);
            columns.AddComponentParameter(63, "Field", "Progress");
            columns.AddComponentParameter(64, "Header", "Filled (%)");
            columns.AddComponentParameter(65, "Render", "progress_circle");
            columns.CloseComponent();
        }));
        // This is the only place grid is assigned, so every method that uses grid depends on this
        // capture.
        builder.AddComponentReferenceCapture(66, value => grid = (UIGrid<OrderData>)value);
        builder.CloseComponent();

        builder.OpenComponent<MudDialog>(67);
        builder.AddComponentParameter(68, "Class", "border border-1 border-secondary rounded-xl");
        builder.AddComponentParameter(69, "Visible", ShowDialog);
        // Keeps ShowDialog in step when the dialog closes itself; otherwise the next render would
        // pass Visible as true and reopen it.
        builder.AddComponentParameter(70, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => ShowDialog = value));
        builder.AddAttribute(71, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(72);
            title.AddComponentParameter(73, "Typo", Typo.h5);
            title.AddAttribute(74, "ChildContent", (RenderFragment)(text => text.AddContent(75, "Orders Filter")));
            title.CloseComponent();
        }));
        builder.AddAttribute(76, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudSelect<string>>(77);
            content.AddComponentParameter(78, "Variant", Variant.Outlined);
            content.AddComponentParameter(79, "Dense", true);
            content.AddComponentParameter(80, "Margin", Margin.Dense);
            content.AddComponentParameter(81, "Value", PopupFilterMode);
            content.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, value => PopupFilterMode = value));
            content.AddAttribute(83, "ChildContent", (RenderFragment)(options =>
            {
                foreach (var item in FilterModes)
                {
                    options.OpenComponent<MudSelectItem<string>>(84);
                    options.AddComponentParameter(85, "Value", item);
                    options.AddAttribute(86, "ChildContent", (RenderFragment)(text => text.AddContent(87, item)));
                    options.CloseComponent();
                }
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(88);
            content.AddComponentParameter(89, "Label", "Filter");
            content.AddComponentParameter(90, "Class", "mt-1");
            content.AddComponentParameter(91, "Variant", Variant.Outlined);
            content.AddComponentParameter(92, "Margin", Margin.Dense);
            content.AddComponentParameter(93, "Value", PopupFilterReference);
            content.AddComponentParameter(94, "ValueChanged", EventCallback.Factory.Create<string>(this, value => PopupFilterReference = value));
            content.CloseComponent();
        }));
        builder.AddAttribute(95, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(96);
            actions.AddComponentParameter(97, "Color", Color.Primary);
            actions.AddComponentParameter(98, "Variant", Variant.Filled);
            // The button ignores the click arguments and calls UpdateConfig, which applies the
            // popup values.
            actions.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateConfig));
            actions.AddAttribute(100, "ChildContent", (RenderFragment)(text => text.AddContent(101, "Update Filter")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    #endregion
}
