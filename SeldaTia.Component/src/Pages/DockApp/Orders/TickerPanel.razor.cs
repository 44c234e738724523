/*
 * Shows a tick-by-tick price table for one instrument over a chosen day, with the user's own trade
 * orders merged into the rows. The render tree builds a header with an instrument button and a
 * date picker above a grid. Picking an instrument (AddAction), changing the date (OnDateChanged)
 * or restoring a saved subscription at load (OnLoaded) all end in SetData. SetData loads history
 * through GetTickers, fills the grid and subscribes it to live updates for that instrument. The
 * chosen identifier is kept in WebContainer.Subscriptions and the grid layout in
 * WebContainer.UIGridConfig, which OnLoaded and the render tree read back.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Orders;

public class TickerPanel : CustomPage
{
    [Inject] private GridStateProvider _gridState { get; set; }
    [Inject] private NodeFactory _factory { get; set; }
    [Inject] private IHistoryEngine _history { get; set; }
    [Inject] private IInstrumentEngine _instrument { get; set; }
    [Inject] private IDialogService _dialog { get; set; }

    private UIGrid<PriceInfo> grid;

    /// <summary>
    /// Defaults to one hour before the current UTC time, and GetTickers starts its range at this
    /// exact moment rather than at midnight; AddAction later resets it to local midnight of today.
    /// </summary>
    private DateTime? CurrentDate = DateTime.UtcNow.AddHours(-1);
    /// <summary>
    /// While null, the button reads "Add Instrument", price columns fall back to 2 decimals and
    /// SetData does nothing.
    /// </summary>
    private InstrumentContainer Instrument = null;


    /// <summary>
    /// Resolved on each access with an "as" cast, so it is null when the injected engine does not
    /// implement the streaming interface.
    /// </summary>
    private IInstrumentStreamEngine _streamEngine => _instrument as IInstrumentStreamEngine;

    /// <summary>
    /// Holds the first row of the descending array, i.e. the newest tick, which SetData hands to
    /// SubscribeTicker.
    /// </summary>
    private PriceInfo CurrentInfo;

    /// <summary>
    /// A new list is built on every access, so each render passes a fresh menu to the grid.
    /// </summary>
    private List<GridMenuItem> headerMenus => new()
    {
        new GridMenuItem("Edit Panel", EditPanelAction)
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-fill flex-column overflow-hidden h-100");

        builder.OpenElement(2, "div");

        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAction));
        builder.AddComponentParameter(5, "Class", "my-auto");
        builder.AddComponentParameter(6, "Size", Size.Small);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(8, Instrument == null ? "Add Instrument" : Instrument.Symbol);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDatePicker>(10);
        builder.AddComponentParameter(11, "Class", "float-end mt-0");
        builder.AddComponentParameter(12, "Style", "margin-top:0px");
        builder.AddComponentParameter(13, "Variant", Variant.Text);
        builder.AddComponentParameter(14, "PickerVariant", PickerVariant.Dialog);
        // Two-way binding: the picker shows CurrentDate and reports changes through OnDateChanged,
        // which reloads the grid.
        builder.AddComponentParameter(15, "Date", CurrentDate);
        builder.AddComponentParameter(16, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnDateChanged));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "flex-grow-1 h-100");

        builder.OpenComponent<UIGrid<PriceInfo>>(20);
        // Restores the saved column layout; UpdateLayoutSettings writes it back here.
        builder.AddComponentParameter(21, "Webstate", WebContainer.UIGridConfig);
        builder.AddComponentParameter(22, "HeaderMenus", headerMenus);
        builder.AddComponentParameter(23, "WidthStyle", "inherit");
        builder.AddComponentParameter(24, "HeightStyle", "inherit");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(columns =>
        {
            // The hidden key column holds the tick's CreatedOn in ticks, so rows with distinct
            // timestamps get distinct keys.
            columns.OpenComponent<UIColumn>(26);
            columns.AddComponentParameter(27, "Hidden", true);
            columns.AddComponentParameter(28, "Header", "Ref");
            columns.AddComponentParameter(29, "Field", "Id");
            columns.AddComponentParameter(30, "PrimaryKey", true);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(32);
            columns.AddComponentParameter(33, "Field", "Date");
            columns.AddComponentParameter(34, "Header", "Date");
            columns.AddComponentParameter(35, "Align", UIAlign.Left);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(37);
            columns.AddComponentParameter(38, "Field", "Time");
            columns.AddComponentParameter(39, "Header", "Time");
            columns.AddComponentParameter(40, "Align", UIAlign.Left);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(42);
            columns.AddComponentParameter(43, "Field", "Last");
            columns.AddComponentParameter(44, "Header", "Trade");
            // Price columns take their decimal places from the instrument's PriceTickLength, so
            // the panel re-renders after an instrument is set and before data is loaded.
            columns.AddComponentParameter(45, "DecimalPoint", (int?)(Instrument?.PriceTickLength ?? 2));
            columns.AddComponentParameter(46, "Align", UIAlign.Right);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(48);
            columns.AddComponentParameter(49, "Field", "LastVolume");
            columns.AddComponentParameter(50, "Header", "Volume");
            columns.AddComponentParameter(51, "Align", UIAlign.Right);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(53);
            columns.AddComponentParameter(54, "Field", "BidVolume");
            columns.AddComponentParameter(55, "Header", "Bid#");
            columns.AddComponentParameter(56, "Align", UIAlign.Right);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(58);
            columns.AddComponentParameter(59, "Field", "Bid");
            columns.AddComponentParameter(60, "Header", "Bid");
            columns.AddComponentParameter(61, "DecimalPoint", (int?)(Instrument?.PriceTickLength ?? 2));
            columns.AddComponentParameter(62, "Align", UIAlign.Right);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(64);
            columns.AddComponentParameter(65, "Field", "Ask");
            columns.AddComponentParameter(66, "Header", "Ask");
            columns.AddComponentParameter(67, "DecimalPoint", (int?)(Instrument?.PriceTickLength ?? 2));
            columns.AddComponentParameter(68, "Align", UIAlign.Right);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(70);
            columns.AddComponentParameter(71, "Field", "AskVolume");
            columns.AddComponentParameter(72, "Header", "Ask#");
            columns.AddComponentParameter(73, "Align", UIAlign.Right);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(75);
            columns.AddComponentParameter(76, "Field", "UserTradePrice");
            columns.AddComponentParameter(77, "Header", "Traded");
            columns.AddComponentParameter(78, "Align", UIAlign.Left);
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(80);
            columns.AddComponentParameter(81, "Field", "UserTradeVolume");
            columns.AddComponentParameter(82, "Header", "Traded Vol");
            columns.AddComponentParameter(83, "Align", UIAlign.Left);
            columns.CloseComponent();
        }));
        // The grid field stays null until this capture runs on the first render, and SetData and
        // EditPanelAction use it.
        builder.AddComponentReferenceCapture(84, value => grid = (UIGrid<PriceInfo>)value);
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Only the first stored subscription is restored. The symbol and decimal places are rendered
    /// through StateHasChanged before SetData runs, with a one-second wait before reading the
    /// subscription and another after the re-render.
    /// </summary>
    public override async void OnLoaded()
    {
        base.OnLoaded();

        if (WebContainer.Subscriptions.Count > 0)
        {
            await Task.Delay(1000);
            var identfier = WebContainer.Subscriptions[0];
            Instrument = await _streamEngine.GetInstrumentContainer(identfier);

            await InvokeAsync(StateHasChanged);
            await Task.Delay(1000);

            SetData();
        }
    }

    private void OnDateChanged(DateTime? dateTime)
    {
        // A picked date replaces the whole range start, and the grid is reloaded with it.
        CurrentDate = dateTime;

        SetData();
    }

    private void EditPanelAction()
    {
        this.EditTabAction(_dialog, grid);
    }

    /// <summary>
    /// Fires and forgets: callers do not wait for the load. The grid is unsubscribed from any
    /// previous live feed first, so switching instrument or date does not leave the old feed
    /// writing into it.
    /// </summary>
    private async void SetData()
    {
        if (Instrument == null) return;

        // Uses the captured grid reference, so this runs only after the first render.
        _gridState.Unsubscribe(grid.Id);

        var data = await GetTickers(CurrentDate.Value, Instrument);

        if (data.Length > 0)
        {
            CurrentInfo = data.FirstOrDefault();

            // History is put into the grid before the live subscription starts, so streamed ticks
            // arrive on top of the loaded rows.
            await grid.SetData(data);

            // The grid is keyed to the feed name "Ticker_" followed by the instrument identifier.
            _gridState.SubscribeCustom("Ticker_" + Instrument.Identifier, grid.Id);
            await _streamEngine.SubscribeTicker(CurrentInfo);
        }
    }

    /// <summary>
    /// The search popup is limited to a single selection. If the dialog closes without an
    /// InstrumentConfig, nothing changes.
    /// </summary>
    private async void AddAction()
    {
        var parameters = new DialogParameters
        {
            ["SingleOnly"] = true
        };
        
        var dialog = await _dialog.ShowAsync<Instruments.InstrumentSearchPopup>("Instrument", parameters);
        var result = await dialog.Result;

        var data = result.Data;
        if (data is InstrumentConfig instrument)
        {
            Instrument = await _streamEngine.GetInstrumentContainer(instrument.Identifier);

            // Replaces any earlier choice, so Subscriptions holds exactly this identifier for
            // OnLoaded to restore.
            WebContainer.Subscriptions.Clear();
            WebContainer.Subscriptions.Add(instrument.Identifier);

            CurrentDate = DateTime.Today;

            await InvokeAsync(StateHasChanged);
            await Task.Delay(1000);

            SetData();
        }
    }

    /// <summary>
    /// Builds the table rows oldest to newest and returns them newest first. For example, 14:30 on
    /// a given day covers 14:30:00 to 23:59:59 of that day, and midnight covers the whole day.
    /// Prices and the user's trade orders come from the same request, and a failed result counts as
    /// empty.
    /// </summary>
    private async Task<PriceInfo[]> GetTickers(DateTime dateTime, InstrumentContainer container)
    {
        var list = new List<PriceInfo>();

        var start = dateTime;
        var end = dateTime.Date.AddDays(1).AddSeconds(-1);

        var config = new InstrumentConfig
        {
            Identifier = container.Identifier,
            Symbol = container.Symbol,
            SourceName = container.SourceName,
            ContainerName = "user"
        };

        var request = new HistoryRequest()
        {
            Start = start,
            End = end,
            Name = container.Identifier,
            Configs = [config]
        };

        var prices = await _history.GetPriceDatas(request);

        var orders = await _history.GetTradeOrderDatas(request);

        var priceArray = prices.Success ? prices.Data : [];
        var orderArray = orders.Success ? orders.Data : [];

        double lastPrice = 0;
        // Orders are consumed in the order the history engine returns them, one at a time.
        // nextTrade is null when there are none.
        var tradeEnumerator = orderArray.AsEnumerable().GetEnumerator();
        tradeEnumerator.MoveNext();

        var nextTrade = orderArray.Length == 0 ? null : tradeEnumerator.Current;
        var lastDate = DateTime.MinValue;
        // Ticks are walked oldest first. A row is emitted only when Last differs from the previous
        // emitted price, or when the pending trade is at or before the previous tick's time.
        foreach (var data in priceArray.OrderBy(x => x.CreatedOn))
        {
            // For the first tick, lastDate is its own time, so trades up to that moment attach to
            // the first row.
            if (lastDate == DateTime.MinValue) lastDate = data.CreatedOn;

            if (lastPrice != data.Last || (nextTrade != null && nextTrade.CreatedOn <= lastDate))
            {
                var info = new PriceInfo
                {
                    Id = data.CreatedOn.Ticks,
                    Identifier = container.Identifier,
                    Ask = data.Ask,
                    Bid = data.Bid,
                    AskVolume = data.AskVolume,
                    BidVolume = data.BidVolume,
                    Last = data.Last,
                    LastVolume = data.LastVolume,
                    Date = data.CreatedOn.ToShortDateString(),
                    Time = data.CreatedOn.ToString("HH:mm:ss.fff")
                };

                // State is null for an unchanged price, true for a rise and false for a fall.
                // Because lastPrice starts at 0, a first tick at 101.5 counts as a rise.
                if (lastPrice == data.Last)
                    info.State = null;
                else
                    info.State = lastPrice < data.Last;
                
                lastPrice = data.Last;

                // Each row takes at most one trade and the enumerator then advances. Several
                // trades due before one tick therefore spread over the following emitted rows.
                if (nextTrade != null && nextTrade.CreatedOn <= lastDate)
                {
                    info.Side = nextTrade is null ? Side.Undefined : nextTrade.Side;
                    info.UserTradePrice = nextTrade?.Price.ToString();
                    info.UserTradeVolume = nextTrade?.Volume.ToString();

                    if (tradeEnumerator.MoveNext())
                    {
                        nextTrade = tradeEnumerator.Current;
                    }
                    else
                    {
                        nextTrade = null;
                    }
                }

                info.UpdateStyle();
                list.Add(info);
            }

            // Updated after every tick, including ticks that produced no row, so trade matching
            // compares against the immediately previous tick.
            lastDate = data.CreatedOn;
        }

        // With no price history in range, one row is made from the instrument's current snapshot,
        // so the grid always gets at least one row.
        if (list.Count == 0)
        {
            list.Add(new PriceInfo
            {
                Id = container.LastPriceUpdate.Ticks,
                Identifier = container.Identifier,
                Ask = container.AskPrice,
                Bid = container.BidPrice,
                AskVolume = container.AskVolume,
                BidVolume = container.BidVolume,
                Last = container.LastPrice,
                LastVolume = container.LastVolume,
                Date = container.LastPriceUpdate.ToShortDateString(),
                Time = container.LastPriceUpdate.ToString("HH:mm:ss.fff")
            });
        }

        // Id is CreatedOn ticks, so this sorts newest first.
        return list.OrderByDescending(x => x.Id).ToArray();
    }

    /// <summary>
    /// Before the first render grid is null and the saved layout is left as it was.
    /// </summary>
    public override async Task UpdateLayoutSettings()
    {
        if (grid != null)
        {
            WebContainer.UIGridConfig = await grid.SaveState();
        }
    }
}
