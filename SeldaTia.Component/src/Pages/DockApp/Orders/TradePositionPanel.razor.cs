/*
 * Shows today's trade positions per instrument in a grid, first built from trade history and then
 * kept current by live node subscriptions. OnLoaded fetches orders since UTC midnight, resolves
 * their instrument containers, applies the stored identifier filter and fills tradePos keyed by
 * identifier. Trade batches then update or add rows, and periodic UpdateUI calls refresh PnL at
 * most every ten seconds. Loading, trade updates and refreshes all follow their grid write with a
 * recomputed summary row. Choosing sources rewrites the stored filter and reruns the load.
 */
using System.Collections.Concurrent;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Orders;

public class TradePositionPanel : CustomPage, ITradeOrderDataHub
{
    [Inject] private NodeFactory _factory {  get; set; }
    [Inject] private IInstrumentEngine _instrument { get; set; }
    [Inject] private IHistoryEngine _history { get; set; }
    [Inject] private IDialogService _dialog { get; set; }
    /// <summary>
    /// Set by the reference capture in BuildRenderTree once the component has rendered; every
    /// method that writes rows goes through it.
    /// </summary>
    UIGrid<TradePositionContainer> grid;
    /// <summary>
    /// Instrument filter parsed from the "identifiers" config item; when it is empty, every
    /// instrument passes.
    /// </summary>
    List<string> identifiers = new();
    // Trade updates run off the render context while refreshes enumerate it.
    ConcurrentDictionary<string, TradePositionContainer> tradePos = new();
    /// <summary>
    /// Starts at DateTime.MinValue, so the first refresh always passes the ten-second check.
    /// </summary>
    DateTime LastUpdate;

    /// <summary>
    /// The `as` cast yields null when the injected instrument engine does not also implement
    /// IInstrumentStreamEngine.
    /// </summary>
    private IInstrumentStreamEngine _streamEngine => _instrument as IInstrumentStreamEngine;

    /// <summary>
    /// Gates trade updates and refreshes until a load has filled the grid; cleared while a source
    /// reselection reloads.
    /// </summary>
    bool _loaded;
    /// <summary>
    /// Lets a rerun of OnLoaded skip subscribing a second time.
    /// </summary>
    bool _subscribed;

    #region Layout

    /// <summary>
    /// Each pair becomes one right-aligned column with two decimals, in this order after Symbol.
    /// </summary>
    private static readonly (string Field, string Header)[] ValueColumns =
    {
        ("NetVolume", "Net Volume"),
        ("AvgBuy", "Avg Buy"),
        ("AvgSell", "Avg Sell"),
        ("BuyVol", "Buy Volume"),
        ("SellVol", "Sell Volume"),
        ("NetValue", "Net Value"),
        ("BuyValue", "Buy Value"),
        ("SellValue", "Sell Value"),
        ("MktValue", "Mkt Value"),
        ("RealizedPnl", "r-PNL"),
        ("UnRealizedPnl", "u-PNL"),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<UIGrid<TradePositionContainer>>(0);
        builder.AddComponentParameter(1, "RowMenus", RowMenus);
        builder.AddComponentParameter(2, "HeaderMenus", HeaderMenus);
        builder.AddComponentParameter(3, "Webstate", WebContainer.UIGridConfig);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildColumns);
        // Stores the rendered grid instance so the panel can push data to it directly.
        builder.AddComponentReferenceCapture(5, value => grid = (UIGrid<TradePositionContainer>)value);
        builder.CloseComponent();
    }

    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<UIColumn>(0);
        builder.AddComponentParameter(1, "Hidden", true);
        builder.AddComponentParameter(2, "PrimaryKey", true);
        builder.AddComponentParameter(3, "Field", "Identifier");
        builder.AddComponentParameter(4, "Header", "Identifier");
        builder.CloseComponent();

        builder.OpenComponent<UIColumn>(10);
        builder.AddComponentParameter(11, "Field", "Symbol");
        // A plain string, not C# interpolation; the `${record.Flag}` text is handed to the column
        // as written.
        builder.AddComponentParameter(12, "ButtonIcon", "logos/${record.Flag}.png");
        builder.AddComponentParameter(13, "Align", UIAlign.Left);
        builder.AddComponentParameter(14, "IconAlign", UIAlign.Left);
        builder.AddComponentParameter(15, "Sortable", true);
        builder.AddComponentParameter(16, "Header", "Symbol");
        builder.CloseComponent();

        // Every pass reuses sequence numbers 20 to 24, since Blazor sequence numbers mark source
        // positions, not instances.
        foreach (var (field, header) in ValueColumns)
        {
            builder.OpenComponent<UIColumn>(20);
            builder.AddComponentParameter(21, "Field", field);
            builder.AddComponentParameter(22, "Header", header);
            builder.AddComponentParameter(23, "Align", UIAlign.Right);
            builder.AddComponentParameter(24, "DecimalPoint", (int?)2);
            builder.CloseComponent();
        }
    }

    #endregion

    #region Panel operation

    /// <summary>
    /// Getter builds a new list on each access, so each render passes fresh menu items.
    /// </summary>
    List<GridMenuItem> HeaderMenus => new List<GridMenuItem>()
        {
            new GridMenuItem("Edit Panel",ShowEditPanel),
            new GridMenuItem("Select Sources",ShowSelectSource),
        };

    List<GridMenuItem> RowMenus => new List<GridMenuItem>()
    {
        new GridMenuItem("Reset Instrument",ResetAction),
    };

    public override async void OnLoaded()
    {
        base.OnLoaded();

        // The window runs from today's UTC midnight to now, so earlier trades are never counted.
        var requests = new HistoryRequest()
        {
            Start = DateTime.UtcNow.Date,
            End = DateTime.UtcNow,
        };
        var resp = await _history.GetTradeOrderDatas(requests);

        // A failed history call is treated as no trades, which leads to an empty grid.
        var tradeOrders = resp.Success ? resp.Data:Array.Empty<TradeOrderData>();

        // One entry per distinct identifier, used to fetch each instrument container once.
        var instrumentIds = tradeOrders.GroupBy(x => x.Identifier).Select(x=>x.Key).ToArray();

        var instruments = await _streamEngine.GetInstrumentContainers(instrumentIds);

        // On null, the method returns before touching the grid or subscribing, and _loaded keeps
        // its current value.
        if (instruments != null)
        {
            // A missing config item gives an empty string, which splits to no entries and
            // therefore no filter.
            var ids = WebContainer.GetConfigItem("identifiers", string.Empty);
            // Both are cleared so that a reload rebuilds rows from scratch rather than merging
            // with the old set.
            identifiers.Clear();
            tradePos.Clear();
            identifiers.AddRange(ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

            foreach (var tradeGr in tradeOrders.GroupBy(x => x.Identifier))
            {
                // Trades whose instrument was not returned produce no row.
                var ins = instruments.FirstOrDefault(x => x.Identifier == tradeGr.Key);
                if (ins != null)
                {
                    //filter
                    if (identifiers.Count <= 0 || identifiers.Contains(tradeGr.Key))
                    {
                        // Orders are handed over oldest first.
                        var tradeRow = new TradePositionContainer(ins, tradeGr.OrderBy(x => x.CreatedOn));

                        tradePos.TryAdd(tradeRow.Identifier, tradeRow);
                    }
                }
            }

            // Rows are sorted by Symbol before the whole grid is replaced.
            var filteredData = tradePos.Values.OrderBy(x => x.Symbol).ToList();

            await grid.SetData(filteredData);
            // The total is the grid's summary row, not part of tradePos.
            await grid.SetSummary(new TradePositionContainer[] { GetTotal() });
        }
        else
            return;

        // A reload (Select Sources) keeps the subscriptions it made the first time.
        if (!_subscribed)
            foreach (var nodeId in _factory.NodeIds)
            {
                // One subscription per node; each handle is registered through AddDisposable.
                AddDisposable(await _factory.Subscribe<TradeOrderData[]>(OnTradeOrderData, "OnTradeOrderData", nodeId));
            }
        _subscribed = true;

        // Set last, so trade batches that arrive during loading are dropped in HandleTradeUpdate.
        _loaded = true;
    }

    /// <summary>
    /// Adds up each numeric column across all rows, averages included; for example, rows with
    /// AvgBuy 10 and 20 give a total AvgBuy of 30.
    /// </summary>
    TradePositionContainer GetTotal()
    {
        return new TradePositionContainer()
        {
            AvgBuy = tradePos.Values.Sum(x => x.AvgBuy),
            AvgSell = tradePos.Values.Sum(x=> x.AvgSell),
            RealizedPnl=  tradePos.Values.Sum(x=> x.RealizedPnl),
            BuyValue = tradePos.Values.Sum(x=> x.BuyValue),
            BuyVol= tradePos.Values.Sum(x=> x.BuyVol),
            MktValue = tradePos.Values.Sum(x => x.MktValue),
            NetValue = tradePos.Values.Sum(x => x.NetValue),
            NetVolume = tradePos.Values.Sum(x => x.NetVolume),
            SellValue= tradePos.Values.Sum(x=> x.SellValue),
            SellVol=  tradePos.Values.Sum(x=> x.SellVol),
            UnRealizedPnl = tradePos.Values.Sum (x => x.UnRealizedPnl),
            Symbol= "Total",
            Identifier="Total",
            SourceName= "main",
        };

    }

    /// <summary>
    /// Returns at once; HandleTradeUpdate runs on without being awaited.
    /// </summary>
    public Task OnTradeOrderData(TradeOrderData[] tradeOrderData)
    {
        HandleTradeUpdate(tradeOrderData);

        return Task.CompletedTask;
    }

    private async void HandleTradeUpdate(TradeOrderData[] tradeOrderDatas)
    {
        if (!_loaded)
            return;

        // The rest runs after 100 ms and, with ConfigureAwait(false), not necessarily on the
        // renderer's context.
        await Task.Delay(100).ConfigureAwait(false);

        List<TradePositionContainer> all = new List<TradePositionContainer>();

        var instrumentIds = tradeOrderDatas.Select(x => x.Identifier).Distinct().ToArray();

        var contaners = await _streamEngine.GetInstrumentContainers(instrumentIds);

        // A failed instrument lookup drops the whole batch.
        if(contaners == null) return;

        bool isAdded = false;

        foreach (var tradeOrderData in tradeOrderDatas)
        {
            var instrumentCont = contaners.FirstOrDefault(x => x.Identifier == tradeOrderData.Identifier);

            if (instrumentCont != null)
            {
                //filter
                if (identifiers.Count <= 0 || identifiers.Contains(tradeOrderData.Identifier))
                {
                    // An existing row is updated in place and collected, so that only the changed
                    // rows are pushed.
                    if (tradePos.TryGetValue(tradeOrderData.Identifier,out var position))
                    {
                        position.Update(tradeOrderData, instrumentCont);
                        all.Add(position);
                    }
                    else
                    {
                        // A new row starts from this single order.
                        var tradeRow = new TradePositionContainer(instrumentCont, [tradeOrderData]);

                        tradePos.TryAdd(tradeRow.Identifier, tradeRow);
                        isAdded = true;
                    }
                }
            }
        }

        // When an instrument appears for the first time, the whole grid is rebuilt so the new row
        // lands in Symbol order. Otherwise only the touched rows are pushed. The summary follows
        // either way.
        if(isAdded)
        {
            var filteredData = tradePos.Values.OrderBy(x => x.Symbol).ToList();

            await grid.SetData(filteredData);
            await grid.SetSummary(new TradePositionContainer[] { GetTotal() });
        }
        else
        {
            await grid.UpdateData(all);
            await grid.SetSummary(new TradePositionContainer[] { GetTotal() });
        }
    }

    /// <summary>
    /// Does nothing until a load has completed.
    /// </summary>
    public override async Task UpdateUI()
    {
        if (!_loaded)
            return;

        await UpdatePanael();
    }

    /// <summary>
    /// IsBusy keeps periodic refreshes from overlapping. The finally clears it on every exit path,
    /// or refreshing would stop for good.
    /// </summary>
    private async Task UpdatePanael()
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            // With no rows there is nothing to reprice, so the throttle timestamp is left alone.
            if (tradePos.Count > 0)
            {
                // Throttle: after a refresh at 12:00:00, a call at 12:00:08 does nothing and one
                // at 12:00:11 refreshes. The stamp is set before fetching, so a failed fetch also
                // waits ten seconds.
                if ((DateTime.UtcNow - LastUpdate).TotalSeconds > 10)
                {
                    LastUpdate = DateTime.UtcNow;
                    var instrumentCont = await _streamEngine.GetInstrumentContainers(tradePos.Keys.ToArray());

                    // The finally block still clears IsBusy on this early return.
                    if (instrumentCont == null)
                        return;

                    foreach (var pos in tradePos.Values)
                    {
                        var ins = instrumentCont.FirstOrDefault(x => x.Identifier == pos.Identifier);
                        if (ins != null)
                            pos.UpdatePnl(ins);
                    }

                    // Pushes every row, since each may have repriced.
                    await grid.UpdateData(tradePos.Values);
                    await grid.SetSummary(new TradePositionContainer[] { GetTotal() });
                }
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ShowEditPanel()
    {
        EditTabAction(_dialog, grid);
    }

    private async void ShowSelectSource()
    {
        var popup = await _dialog.ShowAsync<SourceSelectionPopup>();

        var result = await popup.Result;
        // Only a confirmed dialog returning a string array changes anything.
        if (!result.Canceled && result.Data is string[] sources)
        {
            // Stops trade updates and refreshes while the filter and rows are rebuilt.
            _loaded = false;

            var resp = await _instrument.GetInstrumentConfigs();
            if (resp.Success)
            {
                // Keeps identifiers whose configured SourceName is one of the chosen sources; this
                // local shadows the identifiers field.
                var identifiers = resp.Data.Where(x=> sources.Contains(x.SourceName)).Select(x=> x.Identifier).ToArray();
                var ids = string.Join(",", identifiers);
                // OnLoaded reads this value back as the new filter.
                WebContainer.SetItem("identifiers", ids);
                // OnLoaded is async void, so this returns before the reload ends; OnLoaded sets
                // _loaded again when it succeeds.
                OnLoaded();
            }
            else
            {
                // The config lookup failed, so the panel resumes with its existing filter and
                // rows.
                _loaded = true;
            }
        }
    }

    /// <summary>
    /// Pushes the row's current state to the grid unchanged; an unknown id does nothing.
    /// </summary>
    private async void ResetAction(string id)
    {
        if(tradePos.TryGetValue(id,out var position))
            await grid.UpdateData(new TradePositionContainer[] {position});
    }
    #endregion

    #region Save
    public override async Task UpdateLayoutSettings()
    {
        // The saved state is what BuildRenderTree passes back to the grid as Webstate.
        WebContainer.UIGridConfig = await grid.SaveState();
    }
    #endregion
}
