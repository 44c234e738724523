/*
 * Shows a grid of funding-rate comparisons, one row per symbol and pair of market sources, and
 * lets the user add rows through a search dialog and delete them from a row menu. Row ids live in
 * WebContainer.Subscriptions; on first render they are turned into FundingInfoRow objects, and the
 * subscription list is rebuilt from the rows that could be created. UpdateUI refreshes the rows
 * from the instrument engine at most every 15 seconds, then hands the grid a copy sorted by net
 * edge. The IsBusy flag from the base page keeps a refresh, the initial load and the symbol search
 * from overlapping. The grid reference captured at render must exist before any SetData or Remove
 * call.
 */
using Lanrafen.Model;
using Lanrafen.Model.Core;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.DockApp.Instruments
{
    public class FundingRatePanel : CustomPage
    {
        //---------------------------------------------------------------------------------------------
        [Inject]
        private IDialogService _dialog { get; set; } = default!;

        [Inject]
        private ISourceEngine _source { get; set; } = default!;

        [Inject]
        private IInstrumentEngine _instrument { get; set; } = default!;
        //-------------------------------------------------------------------
        private DateTime LastUpdate = DateTime.MinValue;
        /// <summary>
        /// Dialog selections: the symbol from the autocomplete and the two sources from the
        /// selects. AddItem joins all three into a row id.
        /// </summary>
        private string SelectedSymbol = string.Empty;
        private string SelectedSourceA = string.Empty;
        private string SelectedSourceB = string.Empty;

        /// <summary>
        /// Symbols offered by the search box. It is fetched on the first non-empty search and
        /// reused afterwards; it stays empty if that fetch fails, so the next search tries again.
        /// </summary>
        private string[] AllSymbols = Array.Empty<string>();
        /// <summary>
        /// Rows in the order they were added. The grid gets a sorted copy on refresh, so this list
        /// itself is never reordered.
        /// </summary>
        private readonly List<FundingInfoRow> FundingInfoRows = [];
        /// <summary>
        /// Source names for both selects. It holds only sources that are active for the user and
        /// also known to AllMarketInfo.MarketNames.
        /// </summary>
        private List<string> MarketNames = [];
        /// <summary>
        /// True while the search dialog is open. UpdateUI skips refreshing while it is set.
        /// </summary>
        private bool showFilter;

        //-------------------------------------------------------------------
        // Optional: tweak config here
        private readonly FundingMetricsConfig MetricsConfig = FundingMetricsConfig.Default;

        //---------------------------------------------------------------------------------------------
        UIGrid<FundingInfoRow> grid;
        /// <summary>
        /// Logo buttons for the Best Pair column. The paths are plain strings, not interpolated C#
        /// strings (there is no $ prefix), so the ${record...} text is passed to the grid
        /// unchanged.
        /// </summary>
        private List<GridButton> buttons = new List<GridButton>
        {
            new GridButton("symbolA", null, "logos/${record.SymbolASource}.png","ms-2"),
            new GridButton("symbolB", null, "logos/${record.SymbolBSource}.png",""),
        };

        //---------------------------------------------------------------------------------------------
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<UIGrid<FundingInfoRow>>(0);
            builder.AddComponentParameter(1, "RowMenus", RowMenus);
            builder.AddComponentParameter(2, "HeaderMenus", HeaderMenus);
            // The saved layout from UpdateLayoutSettings is fed back to the grid here, so column
            // state survives reloads.
            builder.AddComponentParameter(3, "Webstate", WebContainer.UIGridConfig);
            builder.AddAttribute(4, "ChildContent", new RenderFragment(BuildGridColumns));
            // Stores the grid instance. OnAfterRender, UpdateGrid, AddItem, RemoveFilter and
            // UpdateLayoutSettings all call through this field.
            builder.AddComponentReferenceCapture(60, reference => grid = (UIGrid<FundingInfoRow>)reference);
            builder.CloseComponent();

            builder.OpenComponent<MudDialog>(62);
            builder.AddComponentParameter(63, "Class", "border border-secondary rounded-xl");
            builder.AddComponentParameter(64, "Visible", showFilter);
            // Keeps showFilter in step when the dialog closes itself, so the 15-second refresh in
            // UpdateUI resumes.
            builder.AddComponentParameter(65, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { showFilter = value; }));
            builder.AddAttribute(66, "TitleContent", new RenderFragment(title =>
            {
                title.OpenComponent<MudText>(67);
                title.AddAttribute(68, "ChildContent", new RenderFragment(text => text.AddContent(69, "Search")));
                title.CloseComponent();
            }));
            builder.AddAttribute(70, "DialogContent", new RenderFragment(BuildSearchContent));
            builder.CloseComponent();
        }

        private void BuildGridColumns(RenderTreeBuilder columns)
        {
            columns.OpenComponent<UIColumn>(5);
            columns.AddComponentParameter(6, "Field", "Id");
            // The Id column is the hidden primary key. RemoveFilter passes the same id string to
            // grid.Remove.
            columns.AddComponentParameter(7, "PrimaryKey", true);
            columns.AddComponentParameter(8, "Sortable", true);
            columns.AddComponentParameter(9, "Hidden", true);
            columns.AddComponentParameter(10, "Align", UIAlign.Left);
            columns.AddComponentParameter(11, "Header", "ID");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(13);
            columns.AddComponentParameter(14, "Field", "GroupName");
            columns.AddComponentParameter(15, "Sortable", true);
            columns.AddComponentParameter(16, "RowToolTip", "Tooltip");
            columns.AddComponentParameter(17, "Align", UIAlign.Left);
            columns.AddComponentParameter(18, "IconAlign", UIAlign.Left);
            columns.AddComponentParameter(19, "HeaderToolTip", "Instrument base symbol");
            columns.AddComponentParameter(20, "Header", "Symbol");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(22);
            columns.AddComponentParameter(23, "Field", "BestVenuePair");
            columns.AddComponentParameter(24, "Sortable", true);
            columns.AddComponentParameter(25, "Buttons", (IEnumerable<GridButton>)buttons);
            columns.AddComponentParameter(26, "Align", UIAlign.Left);
            columns.AddComponentParameter(27, "HeaderToolTip", "Short/Long venues for the edge");
            columns.AddComponentParameter(28, "Header", "Best Pair");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(30);
            columns.AddComponentParameter(31, "Field", "NetFundingEdge");
            columns.AddComponentParameter(32, "Sortable", true);
            columns.AddComponentParameter(33, "DecimalPoint", (int?)2);
            columns.AddComponentParameter(34, "Align", UIAlign.Right);
            columns.AddComponentParameter(35, "HeaderToolTip", "Net edge after fees, slippage, basis");
            columns.AddComponentParameter(36, "Header", "Net Edge");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(38);
            columns.AddComponentParameter(39, "Field", "DailyFundingBps");
            columns.AddComponentParameter(40, "Sortable", true);
            columns.AddComponentParameter(41, "DecimalPoint", (int?)2);
            columns.AddComponentParameter(42, "Align", UIAlign.Right);
            columns.AddComponentParameter(43, "HeaderToolTip", "Gross funding per day (bps)");
            columns.AddComponentParameter(44, "Header", "FΔ/day");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(46);
            columns.AddComponentParameter(47, "Field", "PxBps");
            columns.AddComponentParameter(48, "Sortable", true);
            columns.AddComponentParameter(49, "DecimalPoint", (int?)2);
            columns.AddComponentParameter(50, "Align", UIAlign.Right);
            columns.AddComponentParameter(51, "HeaderToolTip", "Basis carry (bps)");
            columns.AddComponentParameter(52, "Header", "Basis");
            columns.CloseComponent();

            columns.OpenComponent<UIColumn>(54);
            columns.AddComponentParameter(55, "Field", "CarryBreakdown");
            columns.AddComponentParameter(56, "Align", UIAlign.Center);
            // The CarryBreakdown value is drawn as a progress bar rather than as text.
            columns.AddComponentParameter(57, "Render", "progress_bar");
            columns.AddComponentParameter(58, "HeaderToolTip", "Carry split between funding and basis");
            columns.AddComponentParameter(59, "Header", "Carry %");
            columns.CloseComponent();
        }

        private void BuildSearchContent(RenderTreeBuilder content)
        {
            content.OpenComponent<MudAutocomplete<string>>(71);
            content.AddComponentParameter(72, "Variant", Variant.Outlined);
            content.AddComponentParameter(73, "Margin", Margin.Dense);
            // Shows a spinner while OnSearch is loading the symbol list, since OnSearch sets
            // IsBusy during that fetch.
            content.AddComponentParameter(74, "ShowProgressIndicator", IsBusy);
            content.AddComponentParameter(75, "ProgressIndicatorColor", Color.Primary);
            content.AddComponentParameter(76, "ResetValueOnEmptyText", true);
            content.AddComponentParameter(77, "Clearable", true);
            content.AddComponentParameter(78, "Label", "Search Symbol");
            content.AddComponentParameter(79, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(OnSearch));
            content.AddComponentParameter(80, "Value", SelectedSymbol);
            // Only the symbol is stored here. The source selects stay disabled until it is
            // non-blank, and ShowFilterPanel clears it each time the dialog opens.
            content.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { SelectedSymbol = value; }));
            content.CloseComponent();

            content.OpenComponent<MudGrid>(83);
            content.AddComponentParameter(84, "Spacing", 1);
            content.AddComponentParameter(85, "Class", "mt-5 mb-2");
            content.AddAttribute(86, "ChildContent", new RenderFragment(row =>
            {
                row.OpenComponent<MudItem>(87);
                row.AddComponentParameter(88, "xs", 5);
                row.AddAttribute(89, "ChildContent", new RenderFragment(cell =>
                {
                    cell.OpenComponent<MudSelect<string>>(90);
                    cell.AddComponentParameter(91, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(92, "Margin", Margin.Dense);
                    cell.AddComponentParameter(93, "Label", "Source A");
                    cell.AddComponentParameter(94, "Disabled", IsSymbolMissing);
                    cell.AddComponentParameter(95, "Value", SelectedSourceA);
                    cell.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { SelectedSourceA = value; }));
                    cell.AddAttribute(97, "ChildContent", new RenderFragment(items =>
                    {
                        // Both selects list the same names, so A and B can be set to the same
                        // source. AddItem does not reject that case.
                        foreach (var item in MarketNames)
                        {
                            items.OpenComponent<MudSelectItem<string>>(98);
                            items.AddComponentParameter(99, "Value", item);
                            items.AddAttribute(100, "ChildContent", new RenderFragment(text => text.AddContent(101, item)));
                            items.CloseComponent();
                        }
                    }));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudItem>(103);
                row.AddComponentParameter(104, "xs", 5);
                row.AddAttribute(105, "ChildContent", new RenderFragment(cell =>
                {
                    cell.OpenComponent<MudSelect<string>>(106);
                    cell.AddComponentParameter(107, "Variant", Variant.Outlined);
                    cell.AddComponentParameter(108, "Margin", Margin.Dense);
                    cell.AddComponentParameter(109, "Label", "Source B");
                    cell.AddComponentParameter(110, "Disabled", IsSymbolMissing);
                    cell.AddComponentParameter(111, "Value", SelectedSourceB);
                    cell.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { SelectedSourceB = value; }));
                    cell.AddAttribute(113, "ChildContent", new RenderFragment(items =>
                    {
                        foreach (var item in MarketNames)
                        {
                            items.OpenComponent<MudSelectItem<string>>(114);
                            items.AddComponentParameter(115, "Value", item);
                            items.AddAttribute(116, "ChildContent", new RenderFragment(text => text.AddContent(117, item)));
                            items.CloseComponent();
                        }
                    }));
                    cell.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudItem>(119);
                row.AddComponentParameter(120, "xs", 2);
                row.AddAttribute(121, "ChildContent", new RenderFragment(cell =>
                {
                    cell.OpenComponent<MudIconButton>(122);
                    cell.AddComponentParameter(123, "Class", "float-end");
                    cell.AddComponentParameter(124, "Icon", Icons.Material.Filled.Add);
                    // AddItem does its own checks as well. Disabled only covers a missing symbol,
                    // not missing sources.
                    cell.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddItem));
                    cell.AddComponentParameter(126, "Disabled", IsSymbolMissing);
                    cell.CloseComponent();
                }));
                row.CloseComponent();
            }));
            content.CloseComponent();
        }

        //---------------------------------------------------------------------------------------------
        private bool IsSymbolMissing => string.IsNullOrWhiteSpace(SelectedSymbol);
        //--------------------------------------------------------------------------------------------------
        private List<GridMenuItem> HeaderMenus =>
        [
          new GridMenuItem("Edit Panel", ShowEditPanel),
          new GridMenuItem("Search", ShowFilterPanel)
        ];
        //---------------------------------------------------------------------------------------------
        private List<GridMenuItem> RowMenus =>
        [
          new GridMenuItem("Delete",  RemoveFilter),
        ];
        //---------------------------------------------------------------------------------------------
        protected override async void OnAfterRender(bool firstRender)
        {
            // Loading runs only once, after the first render. By then the reference capture has
            // set grid, which SetData below needs.
            base.OnAfterRender(firstRender);
            if (firstRender) 
            {
                IsBusy = true;
                var rtn = await _source.GetUserSourceStates();
         
                // If the source query fails, MarketNames stays empty and both source selects have
                // nothing to offer.
                if (rtn.Success)
                    foreach (var src in rtn.Data)
                        if (src.IsActive && AllMarketInfo.MarketNames.Contains(src.Name))
                            MarketNames.Add(src.Name);
                foreach (var id in WebContainer.Subscriptions)
                {
                    // Ids saved from an earlier session become rows. An id that Create rejects
                    // (null) is dropped here and, through the rebuild below, from Subscriptions
                    // too.
                    var row = FundingInfoRow.Create(id);
                    if (row != null) FundingInfoRows.Add(row);
                }

                await grid.SetData(FundingInfoRows);
                // Subscriptions is rewritten to match the rows that were created, so it and
                // FundingInfoRows hold the same ids from here on.
                WebContainer.Subscriptions.Clear();
                WebContainer.Subscriptions.AddRange(FundingInfoRows.Select((x) => x.Id));
                IsBusy = false;
            }
        }

        public override Task UpdateUI()
        {
             // While busy, the method returns without calling base.UpdateUI.
             if(IsBusy) return Task.CompletedTask;
            //update ui every 15 seconds
            if (!showFilter)
            {
                // The refresh is throttled by elapsed time. With LastUpdate at 10:00:00, a call at
                // 10:00:10 does nothing and one at 10:00:16 refreshes. After AddItem sets
                // MinValue, the gap is huge, so the next call refreshes.
                if ((DateTime.UtcNow - LastUpdate).TotalSeconds > 15)
                {
                    LastUpdate = DateTime.UtcNow;
                    UpdateGrid();
                }
            }
            return base.UpdateUI();
        }
        /// <summary>
        /// Refreshes every row from one market-info request and re-sorts the grid. The IsBusy check
        /// and set keep a second call from overlapping this one.
        /// </summary>
        private async void UpdateGrid()
        {
            if (IsBusy) return;
            IsBusy = true;
            // Several rows can share a symbol with different source pairs, so names are
            // de-duplicated before the request. For example, rows BTC_A_B and BTC_A_C ask for BTC
            // once.
            var names = FundingInfoRows.Select((x)=> x.GroupName).Distinct().ToArray();
            var rtn = await _instrument.GetAllMarketInfo(names);
            if (rtn.Success)
            {
                bool changed = false;
                foreach (var ticker in FundingInfoRows)
                {
                    var info = rtn.Data.FirstOrDefault((x) => x.Symbol == ticker.GroupName);
                    // A row is updated only when its symbol came back and both of its sources have
                    // a ticker. Otherwise it keeps its old values and does not count as a change.
                    if (info is not null && info.TickerInfo.TryGetValue(ticker.SymbolASource, out var quoteA) && info.TickerInfo.TryGetValue(ticker.SymbolBSource, out var quoteB))
                    {
                        // The result of TryGetValue is ignored. When the pair key is absent, pairs
                        // is left at its default and still passed to Update.
                        info.FundingPairs.TryGetValue(AllMarketInfo.GetPairKey(ticker.SymbolASource, ticker.SymbolBSource), out var pairs);
                        ticker.Update(quoteA, quoteB, pairs, MetricsConfig);
                        changed = true;
                    }
                }
                if (changed)
                {
                    // The grid receives a new list sorted by NetFundingEdge, highest first.
                    // FundingInfoRows keeps insertion order, so AddItem shows the unsorted list
                    // until the next refresh.
                    var update = FundingInfoRows.OrderByDescending((x) => x.NetFundingEdge).ToList();
                    await grid.SetData(update);
                }
            }
            // IsBusy is cleared on both the success and the failure path of the request.
            IsBusy = false;
        }
        private void ShowEditPanel()
            => this.EditTabAction(_dialog, grid);

        private async void ShowFilterPanel()
        {
           // Clearing the symbol disables the source selects and the add button until a new symbol
           // is chosen. The two source choices from last time are kept.
           SelectedSymbol = string.Empty;
            showFilter = true;
            await InvokeAsync(StateHasChanged);
            
        }

        private async Task<IEnumerable<string>> OnSearch(string searchText, CancellationToken ct)
        {
            // Blank input returns no suggestions and does not trigger the symbol fetch.
            if (string.IsNullOrWhiteSpace(searchText)) return Array.Empty<string>(); 

            if (AllSymbols == null || AllSymbols.Length == 0)
            {
                IsBusy = true;
                // The request is made with an empty name array, and the symbols it returns become
                // the full search list.
                var rtn = await _instrument.GetAllMarketInfo(Array.Empty<string>());
                IsBusy = false;
                if (rtn.Success)
                    AllSymbols = rtn.Data.Select((x) => x.Symbol).ToArray();
            }
      
            // Case-insensitive prefix match. For example, "bt" matches "BTC" but not "WBTC".
            return AllSymbols.Where((x) => x.StartsWith(searchText, StringComparison.InvariantCultureIgnoreCase));
        }

        private async void AddItem()
        {
            if (string.IsNullOrEmpty(SelectedSymbol))
                return;

            if(string.IsNullOrEmpty(SelectedSourceA) || string.IsNullOrEmpty(SelectedSourceB))
                return;

            // The id is symbol, source A and source B joined by underscores, for example
            // "BTC_A_B". Order matters, so "BTC_B_A" counts as a different row.
            var id = $"{SelectedSymbol}_{SelectedSourceA}_{SelectedSourceB}";

            // Duplicates are detected through Subscriptions, which OnAfterRender keeps in step
            // with FundingInfoRows.
            if(WebContainer.Subscriptions.Contains(id)) return;
            var info = FundingInfoRow.Create(id);
            // An id that FundingInfoRow.Create rejects is not added to either list.
            if (info == null) return;
            FundingInfoRows.Add(info);
            WebContainer.Subscriptions.Add(id);
            await grid.SetData(FundingInfoRows);
            // Forces the next UpdateUI to fetch data for the new row right away, unless the dialog
            // is still open or the page is busy.
            LastUpdate = DateTime.MinValue;
        }



        /// <summary>
        /// The row menu passes the row id. It is removed from the subscriptions, the local rows and
        /// the grid, so the three stay consistent.
        /// </summary>
        private async void RemoveFilter(string data)
        {
            WebContainer.Subscriptions.Remove(data);
            var row = FundingInfoRows.FirstOrDefault((x)=> x.Id == data);
            if (row != null) FundingInfoRows.Remove(row);
           
            await grid.Remove(data);
        }

        /// <summary>
        /// Saves the grid layout into WebContainer.UIGridConfig, which BuildRenderTree passes back
        /// in as Webstate.
        /// </summary>
        public override async Task UpdateLayoutSettings()
                => WebContainer.UIGridConfig = await grid.SaveState();

        /// <summary>
        /// Yields each unordered pair of names once, in array order. For [a, b, c] it yields (a,b),
        /// (a,c) and (b,c), so n names give n(n-1)/2 pairs, and fewer than two names give none.
        /// Results are produced lazily as they are enumerated.
        /// </summary>
        private IEnumerable<(string A, string B)> GetExchangePairs(string[] names)
        {
           
            for (int i = 0; i < names.Length; i++)
                for (int j = i + 1; j < names.Length; j++)
                    yield return (names[i], names[j]);
        }



    }
}
