/*
 * Renders the trade history page: a sticky filter bar, then tabs for a trade grid and a
 * performance dashboard, all built in code with RenderTreeBuilder. The first render loads nodes,
 * picks the first node and calls SetTrades. SetTrades fetches trades for the chosen date range and
 * node, feeds them to the shared PortfolioMetrics instance and redraws the PnL chart. The symbol
 * and strategy selects only recompute metrics over the loaded trades. Changing dates or node has
 * no effect until the refresh button calls SetTrades again. The grid and chart are reached through
 * captured component references, so the export and chart actions depend on the grid having
 * rendered.
 */
using Lanrafen.Analytics.Helpers;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using System.Linq.Expressions;
using System.Text;

namespace SeldaTia.Component.Pages.Histories;

[Route("/trades")]
[Microsoft.AspNetCore.Components.Layout(typeof(SeldaTia.Component.Pages.Shared.UserLayout))]
public class TradesPage: ComponentBase
{
    /// <summary>
    /// Starts empty so the grid and CSV export have an array before the first load. SetTrades swaps
    /// in an empty array again whenever the history request fails.
    /// </summary>
    private TradeInformation[] tradeOrders = Array.Empty<TradeInformation>();
    /// <summary>
    /// Starts true so the three action buttons stay disabled and the grid shows its loading state
    /// until the first SetTrades call finishes.
    /// </summary>
    private bool isBusy = true;
    /// <summary>
    /// An empty string in either field means "all". SetTrades clears both, and each select handler
    /// clears the other, so at most one holds a value.
    /// </summary>
    private string? SelectedSymbol, SelectedStrategy;

    //Filtering
    private DateTime? Startime = DateTime.UtcNow.Date.AddDays(-7);
    /// <summary>
    /// The default range runs from UTC midnight seven days back up to the current UTC time. The
    /// pickers write here directly, and SetTrades reads the values with .Value, so both must be
    /// non-null when a load runs.
    /// </summary>
    private DateTime? EndTime = DateTime.UtcNow;

    [Inject] UserStateProvider _provider { get; set; } = default!;
    [Inject] NodeFactory _factory { get; set; } = default!;
    [Inject] IPlatformService _platform { get; set; } = default!;
    [Inject] IHistoryEngine _history { get; set; } = default!;
    [Inject] IDialogService _dialog { get; set; } = default!;

    /// <summary>
    /// Assigned by the reference capture in BuildTradesGrid. ShowTradePnl reads its filtered rows
    /// and filter definitions.
    /// </summary>
    private MudDataGrid<TradeInformation> TradeGrid = default!;

    //Pnl
    private TradingViewChart? _pnlChart;
    /// <summary>
    /// Set once, on the first UpdatePnlChart call that finds a chart. It makes only that call wait
    /// before drawing.
    /// </summary>
    private bool _pnlChartInitialized;
    /// <summary>
    /// Chosen from the factory's node ids in OnAfterRender, then changed by the Node select. It is
    /// only sent to the history engine on the next SetTrades call.
    /// </summary>
    private string? SelectedNode;

    /// <summary>
    /// Shared by every part of the dashboard. Init loads the trade set, ComputeMetrics refreshes
    /// the derived values, and all KPI, metric, attribution and select-option rendering reads from
    /// it.
    /// </summary>
    private PortfolioMetrics metrics = new PortfolioMetrics();
    /// <summary>
    /// Series settings reused on every redraw. It plots on the chart's default scale.
    /// </summary>
    private readonly ChartHandler _cumulativeHandler = new ChartHandler
    {
        DisplayName = "Cumulative PnL",
        Color = MudBlazor.Colors.Cyan.Lighten1,
        Precision = 2
    };

    /// <summary>
    /// Placed on the left scale with a fixed range, so drawdown percentages sit apart from the
    /// cumulative PnL values.
    /// </summary>
    private readonly ChartHandler _drawdownHandler = new ChartHandler
    {
        DisplayName = "Drawdown",
        Color = MudBlazor.Colors.Red.Accent2,
        Precision = 2,
        IsLeftScale = true,
        IsDynamicScale = false
    };

    /// <summary>
    /// SVG path markup handed straight to MudIconButton's Icon parameter for the three filter-bar
    /// buttons.
    /// </summary>
    private const string ExportIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 3L5 6.99h3V14h2V6.99h3L9 3zm7 14.01V10h-2v7.01h-3L15 21l4-3.99h-3z\"/>";
    private const string ChartIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-7h2v7zm4 0h-2V7h2v10zm4 0h-2v-4h2v4z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    /// <summary>
    /// Shared inline styles: section titles, attribution table headers, and the numeric attribution
    /// cells, which use tabular numerals so digits line up.
    /// </summary>
    private const string SectionTitleStyle = "color: #6f7b88; font-size: 12px; font-weight: 500; letter-spacing: 0.3px;";
    private const string TableHeaderStyle = "font-size: 11px; font-weight: 500; color: #7d8a99; letter-spacing: 0.2px;";
    private const string TableCellStyle = "font-variant-numeric: tabular-nums; font-size: 12px; font-weight: 500;";

    /// <summary>
    /// The top level has two siblings, the filter paper and the tabs. Each child builder starts its
    /// own sequence numbers at 0, because a RenderFragment gets a fresh frame scope.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "sticky-top bg-dark rounded p-3");
        builder.AddComponentParameter(2, "Style", "z-index: 10; background: #0f141a; box-shadow: none;");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFilterBar);
        builder.CloseComponent();

        builder.OpenComponent<MudTabs>(4);
        builder.AddComponentParameter(5, "Color", Color.Surface);
        builder.AddComponentParameter(6, "Class", "mt-2");
        // Keeps inactive panels rendered, so the chart and grid component references stay valid
        // when the user switches tabs.
        builder.AddComponentParameter(7, "KeepPanelsAlive", true);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<MudTabPanel>(0);
            tabs.AddComponentParameter(1, "Text", "Trades");
            tabs.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildTradesGrid);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(3);
            tabs.AddComponentParameter(4, "Class", "h-100");
            tabs.AddComponentParameter(5, "Text", "Performance");
            tabs.AddComponentParameter(6, "ChildContent", (RenderFragment)BuildPerformance);
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Inputs fall into two groups. The date and node controls only store a value for the next
    /// refresh. The symbol and strategy selects call handlers that recompute metrics at once.
    /// </summary>
    private void BuildFilterBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Class", "align-items-center gap-2");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(bar =>
        {
            bar.OpenComponent<MudDatePicker>(0);
            bar.AddComponentParameter(1, "Label", "Start");
            bar.AddComponentParameter(2, "Margin", Margin.Dense);
            bar.AddComponentParameter(3, "Variant", Variant.Outlined);
            bar.AddComponentParameter(4, "Style", "min-width: 140px;");
            bar.AddComponentParameter(5, "Date", Startime);
            // Only the field is updated here. No reload happens until the refresh button is
            // pressed.
            bar.AddComponentParameter(6, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => Startime = value));
            bar.CloseComponent();

            bar.OpenComponent<MudDatePicker>(7);
            bar.AddComponentParameter(8, "Label", "End");
            bar.AddComponentParameter(9, "Margin", Margin.Dense);
            bar.AddComponentParameter(10, "Variant", Variant.Outlined);
            bar.AddComponentParameter(11, "Style", "min-width: 140px;");
            bar.AddComponentParameter(12, "Date", EndTime);
            bar.AddComponentParameter(13, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => EndTime = value));
            bar.CloseComponent();

            bar.OpenComponent<MudSelect<string>>(14);
            bar.AddComponentParameter(15, "Variant", Variant.Outlined);
            bar.AddComponentParameter(16, "Margin", Margin.Dense);
            bar.AddComponentParameter(17, "Dense", true);
            bar.AddComponentParameter(18, "Label", "Node");
            bar.AddComponentParameter(19, "Style", "min-width: 140px;");
            bar.AddComponentParameter(20, "Value", SelectedNode);
            bar.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SelectedNode = value));
            bar.AddComponentParameter(22, "ChildContent", (RenderFragment)(items =>
            {
                // Node choices come from the factory, which OnAfterRender populates through
                // InitializeNodes before the first trade load.
                foreach (var node in _factory.NodeIds)
                {
                    items.OpenComponent<MudSelectItem<string>>(0);
                    items.AddComponentParameter(1, "Value", node);
                    items.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, node)));
                    items.CloseComponent();
                }
            }));
            bar.CloseComponent();

            bar.OpenComponent<MudSelect<string>>(23);
            bar.AddComponentParameter(24, "Value", SelectedSymbol);
            bar.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSymbolChanged));
            bar.AddComponentParameter(26, "Label", "Symbol");
            bar.AddComponentParameter(27, "Dense", true);
            bar.AddComponentParameter(28, "Margin", Margin.Dense);
            // Shows "All" when the value is the empty string, matching the "All Symbols" item
            // below.
            bar.AddComponentParameter(29, "ToStringFunc", new Func<string, string>(x => string.IsNullOrEmpty(x) ? "All" : x));
            bar.AddComponentParameter(30, "Variant", Variant.Outlined);
            bar.AddComponentParameter(31, "Style", "min-width: 140px;");
            bar.AddComponentParameter(32, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<MudSelectItem<string>>(0);
                // The empty string stands for "no symbol filter". OnSymbolChanged passes it to
                // SetMetric as is.
                items.AddComponentParameter(1, "Value", string.Empty);
                items.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "All Symbols")));
                items.CloseComponent();
                // The options come from the currently loaded trades, so the list changes after
                // each SetTrades call.
                foreach (var symbol in metrics.Symbols)
                {
                    items.OpenComponent<MudSelectItem<string>>(3);
                    items.AddComponentParameter(4, "Value", symbol);
                    items.CloseComponent();
                }
            }));
            bar.CloseComponent();

            bar.OpenComponent<MudSelect<string>>(33);
            bar.AddComponentParameter(34, "Value", SelectedStrategy);
            bar.AddComponentParameter(35, "Dense", true);
            bar.AddComponentParameter(36, "Margin", Margin.Dense);
            bar.AddComponentParameter(37, "Label", "Strategy");
            bar.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, OnStrategyChanged));
            bar.AddComponentParameter(39, "ToStringFunc", new Func<string, string>(x => string.IsNullOrEmpty(x) ? "All" : x));
            bar.AddComponentParameter(40, "Variant", Variant.Outlined);
            bar.AddComponentParameter(41, "Style", "min-width: 140px;");
            bar.AddComponentParameter(42, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<MudSelectItem<string>>(0);
                items.AddComponentParameter(1, "Value", string.Empty);
                items.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "All Strategies")));
                items.CloseComponent();
                // Filled from metrics in the same way as the symbol list. Picking a strategy
                // resets the symbol select to "All".
                foreach (var strategy in metrics.Strategies)
                {
                    items.OpenComponent<MudSelectItem<string>>(3);
                    items.AddComponentParameter(4, "Value", strategy);
                    items.CloseComponent();
                }
            }));
            bar.CloseComponent();

            bar.OpenComponent<MudIconButton>(43);
            // All three buttons share isBusy, so export, chart and refresh are unavailable while a
            // load is running.
            bar.AddComponentParameter(44, "Disabled", isBusy);
            bar.AddComponentParameter(45, "Variant", Variant.Outlined);
            bar.AddComponentParameter(46, "Color", Color.Primary);
            bar.AddComponentParameter(47, "Icon", ExportIcon);
            bar.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportTrade));
            bar.CloseComponent();

            bar.OpenComponent<MudIconButton>(49);
            bar.AddComponentParameter(50, "Disabled", isBusy);
            bar.AddComponentParameter(51, "Variant", Variant.Outlined);
            bar.AddComponentParameter(52, "Color", Color.Primary);
            bar.AddComponentParameter(53, "Icon", ChartIcon);
            bar.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTradePnl));
            bar.CloseComponent();

            bar.OpenComponent<MudIconButton>(55);
            bar.AddComponentParameter(56, "Disabled", isBusy);
            bar.AddComponentParameter(57, "Icon", RefreshIcon);
            // The refresh button is the only control that re-queries the history engine with the
            // current dates and node.
            bar.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetTrades));
            bar.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A row click selects it, and the selection change opens the order history dialog for that
    /// row's reference. Virtualize renders only the visible rows of a long trade list.
    /// </summary>
    private void BuildTradesGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDataGrid<TradeInformation>>(0);
        builder.AddComponentParameter(1, "Items", tradeOrders);
        builder.AddComponentParameter(2, "Height", "75vh");
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "SelectOnRowClick", true);
        // A null selection yields a null reference, which OpenOrderHistory ignores.
        builder.AddComponentParameter(5, "SelectedItemChanged", EventCallback.Factory.Create<TradeInformation>(this, x => OpenOrderHistory(x?.Reference)));
        builder.AddComponentParameter(6, "Loading", isBusy);
        builder.AddComponentParameter(7, "Virtualize", true);
        builder.AddComponentParameter(8, "FixedHeader", true);
        builder.AddComponentParameter(9, "Striped", true);
        builder.AddComponentParameter(10, "Columns", (RenderFragment)BuildTradeColumns);
        // Captures the grid instance so ShowTradePnl can read what the user has filtered.
        builder.AddComponentReferenceCapture(11, value => TradeGrid = (MudDataGrid<TradeInformation>)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// The time column is built by hand because it needs a sort key and an initial direction. The
    /// remaining columns go through AddColumn, each under its own outer sequence number.
    /// </summary>
    private static void BuildTradeColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyColumn<TradeInformation, DateTime>>(0);
        builder.AddComponentParameter(1, "HeaderStyle", "width:120px");
        builder.AddComponentParameter(2, "Property", (Expression<Func<TradeInformation, DateTime>>)(x => x.TradeTime));
        // Sorts on Ticks rather than the DateTime, and starts descending so the newest trades come
        // first.
        builder.AddComponentParameter(3, "SortBy", new Func<TradeInformation, object>(x => x.TradeTime.Ticks));
        builder.AddComponentParameter(4, "InitialDirection", SortDirection.Descending);
        builder.AddComponentParameter(5, "Sortable", (bool?)true);
        builder.AddComponentParameter(6, "Filterable", (bool?)false);
        builder.AddComponentParameter(7, "Title", "DateTime");
        builder.CloseComponent();

        AddColumn(builder, 8, x => x.Symbol, "Symbol", true);
        AddColumn(builder, 9, x => x.Reference, "Reference", true);
        AddColumn(builder, 10, x => x.TradePrice, "Price", false);
        AddColumn(builder, 11, x => x.TradeVolume, "Volume", false);
        AddColumn(builder, 12, x => x.Side, "Side", false);
        AddColumn(builder, 13, x => x.SourceName, "Source", true);
        AddColumn(builder, 14, x => x.StrategyName, "Strategy", true);
        AddColumn(builder, 15, x => x.Liquidity, "Liquidity", false);
        // No filterable flag is passed here, so this column keeps the grid's default filtering
        // behavior.
        AddColumn(builder, 16, x => x.Slippage, "Slippage");
    }

    /// <summary>
    /// Wraps each column in a region so the inner sequence numbers can restart at 0 and not collide
    /// with the caller's numbers. When filterable is null the parameter is left out entirely
    /// instead of being sent as null.
    /// </summary>
    private static void AddColumn<TProperty>(RenderTreeBuilder builder, int sequence, Expression<Func<TradeInformation, TProperty>> property, string title, bool? filterable = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<PropertyColumn<TradeInformation, TProperty>>(0);
        builder.AddComponentParameter(1, "Property", property);
        builder.AddComponentParameter(2, "Title", title);
        if (filterable.HasValue)
            builder.AddComponentParameter(3, "Filterable", filterable);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lays out the KPI strip and the chart with metric columns in one grid. Below that, a separate
    /// spaced div holds two attribution tables, one by symbol and one by strategy.
    /// </summary>
    private void BuildPerformance(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "px-0 px-md-3 px-lg-5");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 12);
            grid.AddComponentParameter(2, "ChildContent", (RenderFragment)BuildKpiPanel);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(3);
            grid.AddComponentParameter(4, "xs", 12);
            grid.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildChartAndMetrics);
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "px-0 px-md-3 px-lg-5");
        builder.AddAttribute(6, "style", "margin-top: 36px;");
        builder.OpenComponent<MudGrid>(7);
        builder.AddComponentParameter(8, "Spacing", 2);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(grid =>
        {
            AddAttribution(grid, 0, "Attribution - Top Instruments", "Instrument", metrics.SymbolyPnl);
            AddAttribution(grid, 1, "Attribution - Strategies", "Strategy", metrics.StrategyPnl);
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows four headline figures from metrics. On medium screens the md widths add up to 9 of 12
    /// columns. The first two use a larger type than the last two.
    /// </summary>
    private void BuildKpiPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "rounded p-3");
        builder.AddComponentParameter(2, "Style", "background: #111820; box-shadow: none;");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudGrid>(0);
            paper.AddComponentParameter(1, "Spacing", 2);
            paper.AddComponentParameter(2, "ChildContent", (RenderFragment)(kpis =>
            {
                AddKpi(kpis, 0, 2, "Total PnL", FormatKpi(metrics.TotalReturn), Typo.h4, "#dfe6ef");
                AddKpi(kpis, 1, 2, "Max Drawdown", FormatKpi(metrics.MaxDrawdown), Typo.h4, "#dfe6ef");
                AddKpi(kpis, 2, 2, "Volatility (ann.)", FormatKpi(metrics.Volatility), Typo.h6, "#9aa6b2");
                AddKpi(kpis, 3, 3, "Annualized PnL", FormatKpi(metrics.AnnualizedReturn), Typo.h6, "#9aa6b2");
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each KPI is a region-wrapped item holding a caption label over a value. The value's
    /// typography and color come from the caller.
    /// </summary>
    private static void AddKpi(RenderTreeBuilder builder, int sequence, int md, string label, string value, Typo typo, string color)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", md);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudText>(0);
            item.AddComponentParameter(1, "Typo", Typo.caption);
            item.AddComponentParameter(2, "Style", "color: #6f7b88; letter-spacing: 0.3px;");
            item.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
            item.CloseComponent();

            item.OpenComponent<MudText>(4);
            item.AddComponentParameter(5, "Typo", typo);
            item.AddComponentParameter(6, "Style", $"font-variant-numeric: tabular-nums; font-weight: 600; color: {color};");
            item.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, value)));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Places the chart and the metric panel side by side in a wrapping flex row. The chart grows
    /// from a 680px basis, and the metric panel stays at 360px.
    /// </summary>
    private void BuildChartAndMetrics(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-wrap gap-3 align-items-stretch");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "flex: 1 1 680px; min-width: 0;");
        builder.OpenComponent<MudPaper>(4);
        builder.AddComponentParameter(5, "Class", "rounded p-3 border");
        builder.AddComponentParameter(6, "Style", "background: #0f141a; box-shadow: none; border-color: rgba(255, 255, 255, 0.06) !important; padding-top: 16px; padding-bottom: 16px;");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(paper =>
        {
            AddSectionTitle(paper, 0, "Cumulative PnL");
            paper.OpenComponent<TradingViewChart>(1);
            paper.AddComponentParameter(2, "ShowLabels", false);
            paper.AddComponentParameter(3, "Style", "width: 100%; height: 380px !important; margin-top: 8px; background: #0b0f14; border-radius: 4px;");
            // UpdatePnlChart needs this reference. It exists only after the Performance panel has
            // rendered, which is why drawing is deferred to after the first render.
            paper.AddComponentReferenceCapture(4, value => _pnlChart = (TradingViewChart)value);
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "style", "flex: 0 0 360px; min-width: 340px; display: flex;");
        builder.OpenComponent<MudPaper>(10);
        builder.AddComponentParameter(11, "Class", "w-100 rounded p-3 border");
        builder.AddComponentParameter(12, "Style", "background: #0f141a; box-shadow: none; border-color: rgba(255, 255, 255, 0.06) !important; height: 100%; min-height: 380px;");
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)BuildMetricColumns);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Two half-width columns: risk figures on the left and execution figures on the right. Each is
    /// a titled list of label and value rows, all read from metrics.
    /// </summary>
    private void BuildMetricColumns(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row gx-4");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-6 px-3");
        AddSectionTitle(builder, 4, "Risk");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "px-2 py-2");
        AddMetricRow(builder, 7, "Max DD", FormatAbs(metrics.MaxDrawdown));
        AddMetricRow(builder, 8, "Max DD %", FormatPct(metrics.DrawDown));
        AddMetricRow(builder, 9, "Avg DD", FormatAbs(metrics.AvgDrawdown));
        AddMetricRow(builder, 10, "Avg Rec", FormatDays(metrics.AvgRecoveryTime));
        AddMetricRow(builder, 11, "Worst Rec", FormatDays(metrics.WorstRecoveryTime));
        AddMetricRow(builder, 12, "Worst Loss", FormatAbs(metrics.WorstPeriodLoss));
        AddMetricRow(builder, 13, "VaR95", FormatAbs(metrics.VaR95));
        AddMetricRow(builder, 14, "CVaR95", FormatAbs(metrics.CVaR95));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "col-6 px-3");
        AddSectionTitle(builder, 17, "Execution");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "px-2 py-2");
        AddMetricRow(builder, 20, "Avg Slip%", FormatPct(metrics.AvgSlippage));
        AddMetricRow(builder, 21, "Med Slip%", FormatPct(metrics.MedianSlippage));
        AddMetricRow(builder, 22, "P95 Slip%", FormatPct(metrics.P95Slippage));
        AddMetricRow(builder, 23, "Worst Slip%", FormatPct(metrics.WorstSlippage));
        AddMetricRow(builder, 24, "Slip Cost", FormatAbs(metrics.TotalSlippageCost));
        // The fixed value color sets this row apart from the others.
        AddMetricRow(builder, 25, "Slip %PnL", FormatPct(metrics.SlippageCostPctPnL), valueColor: "#caa85b");
        // The muted flag greys out these rows when the metric is zero. FormatRatio also shows a
        // dash for a zero ratio.
        AddMetricRow(builder, 26, "Aggr Ratio", FormatRatio(metrics.AggressiveRatio), metrics.AggressiveRatio == 0);
        AddMetricRow(builder, 27, "Avg Fill", FormatSeconds(metrics.AvgFillTimeSec), metrics.AvgFillTimeSec == 0);
        AddMetricRow(builder, 28, "P95 Fill", FormatSeconds(metrics.P95FillTimeSec), metrics.P95FillTimeSec == 0);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void AddSectionTitle(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddComponentParameter(3, "Style", SectionTitleStyle);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// When muted is null no color is appended, and the row inherits its color. True adds a dim
    /// grey, and false adds an explicit inherit. valueColor only affects the value span.
    /// </summary>
    private static void AddMetricRow(RenderTreeBuilder builder, int sequence, string label, string value, bool? muted = null, string valueColor = "#c9d3df")
    {
        var style = "line-height: 1.1; font-variant-numeric: tabular-nums; gap: 14px;";
        if (muted.HasValue)
            style += " color: " + (muted.Value ? "#5f6b79" : "inherit");

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-content-between py-2");
        builder.AddAttribute(2, "style", style);
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "style", "color: #7d8a99; letter-spacing: 0.2px; font-size: 11px;");
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "style", $"color: {valueColor}; font-size: 12px; font-weight: 500;");
        builder.AddContent(8, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lists the ten entries with the largest absolute PnL, whether gains or losses. Negative rows
    /// get a faint background tint. The header row is written as a single markup string, with the
    /// caller's header text inserted into it.
    /// </summary>
    private static void AddAttribution(RenderTreeBuilder builder, int sequence, string title, string header, IEnumerable<KeyValuePair<string, double>> pnls)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", 6);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
        {
            AddSectionTitle(item, 0, title);
            item.OpenComponent<MudSimpleTable>(1);
            item.AddComponentParameter(2, "Dense", true);
            item.AddComponentParameter(3, "Striped", true);
            item.AddComponentParameter(4, "Hover", false);
            item.AddComponentParameter(5, "Class", "w-100");
            item.AddComponentParameter(6, "Style", "table-layout: fixed;");
            item.AddComponentParameter(7, "ChildContent", (RenderFragment)(table =>
            {
                table.AddMarkupContent(0,
                    $"<thead><tr><th class=\"py-1\" style=\"{TableHeaderStyle} width: 45%;\">{header}</th>" +
                    $"<th class=\"text-end py-1\" style=\"{TableHeaderStyle} width: 30%;\">PnL</th>" +
                    $"<th class=\"text-end py-1\" style=\"{TableHeaderStyle} width: 25%;\">% Contrib</th></tr></thead>");
                table.OpenElement(1, "tbody");
                // The contribution denominator uses every entry, not only the ten shown. With more
                // than ten entries, the visible percentages can add up to less than 100.
                var values = pnls.Select(x => x.Value);
                // Ordering by absolute value ranks a loss of 500 above a gain of 300. Ties keep
                // their input order.
                foreach (var pnl in pnls.OrderByDescending(x => Math.Abs(x.Value)).Take(10))
                {
                    table.OpenElement(2, "tr");
                    table.AddAttribute(3, "style", pnl.Value < 0 ? "background: rgba(255, 255, 255, 0.03);" : "");
                    table.OpenElement(4, "td");
                    table.AddAttribute(5, "class", "py-1");
                    table.AddContent(6, pnl.Key);
                    table.CloseElement();
                    table.OpenElement(7, "td");
                    table.AddAttribute(8, "class", "text-end py-1");
                    table.AddAttribute(9, "style", TableCellStyle);
                    // N0 rounds to whole numbers and adds group separators in the current culture.
                    table.AddContent(10, pnl.Value.ToString("N0"));
                    table.CloseElement();
                    table.OpenElement(11, "td");
                    table.AddAttribute(12, "class", "text-end py-1");
                    table.AddAttribute(13, "style", TableCellStyle);
                    table.AddContent(14, FormatPct(ContributionPct(pnl.Value, values)));
                    table.CloseElement();
                    table.CloseElement();
                }
                table.CloseElement();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    //Win Rate
    private string winRate
    {
        get
        {
            // Without the non-zero check, no wins and no losses would divide by zero.
            if ((metrics.WinCount + metrics.LossCount) != 0)
            {
                // Wins are scaled by 100 before dividing. For 2 wins and 1 loss: 200 / 3 = 66.67,
                // which the 0.# format shows as "66.7%".
                double rate = ((double)(metrics.WinCount * 100) / (metrics.WinCount + metrics.LossCount));
                return $"{rate:0.#}%";
            }
            return "0%";
        }
    }

    /// <summary>
    /// Formatting helpers used by the dashboard. None of them multiplies by 100, so FormatPct
    /// expects values already expressed in percent.
    /// </summary>
    private static string FormatPct(double value) => $"{value:0.##}%";
    private static string FormatAbs(double value) => value.ToString("0.##");
    private static string FormatDays(double value) => $"{value:0.#} days";
    private static string FormatSeconds(double value) => $"{value:0.#} s";
    /// <summary>
    /// A zero ratio shows as a dash, not "0".
    /// </summary>
    private static string FormatRatio(double value) => value == 0 ? "—" : $"{value:0.##}";
    private static string FormatKpi(double value) => value.ToString("0.##");
    private static string MutedIfZero(double value) => value == 0 ? "metric-muted" : string.Empty;
    /// <summary>
    /// Returns this value's share of the total absolute PnL, in percent. For values 300, -100 and
    /// 100 the total is 500, so 300 gives 60 and -100 gives 20. An empty or all-zero set returns 0.
    /// </summary>
    private static double ContributionPct(double value, IEnumerable<double> values)
    {
        var total = values.Sum(x => Math.Abs(x));
        return total != 0 ? Math.Abs(value) / total * 100 : 0;
    }

    /// <summary>
    /// Loading starts only after the first render, once the node list can be filled and the chart
    /// reference has been captured. Later renders return at once.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender) {
        base.OnAfterRender(firstRender);
        if (!firstRender) return;
        await _provider.InitializeNodes(false);
        // Picks the first available node. If there are none, SelectedNode stays null and that null
        // is sent in the request.
        SelectedNode = _factory.NodeIds.FirstOrDefault();

        // Called without awaiting, so the chart update on the next line may run before the trade
        // load finishes. SetMetric inside SetTrades redraws the chart once metrics are ready.
        SetTrades();
        await UpdatePnlChart();
    }

    /// <summary>
    /// Order matters. The filters are cleared, trades are fetched, the grid is rendered with the
    /// new rows while still busy, then metrics are initialized and computed, and finally the
    /// buttons are re-enabled with a last render.
    /// </summary>
    private async void SetTrades()
    {
        isBusy = true;

        // A new trade set can lack the previously chosen symbol or strategy, so both selects go
        // back to "All".
        SelectedStrategy = SelectedSymbol = string.Empty;
        // Both dates must be set. Calling .Value on a null DateTime? throws
        // InvalidOperationException.
        HistoryRequest request = new HistoryRequest { Start = Startime!.Value, End = EndTime!.Value, Node = SelectedNode! };
        var response = await _history.ExportTrades(request);
        // A failed response falls back to an empty array. The grid, metrics and export then all
        // work on zero trades.
        tradeOrders = response.Success ? response.Data! : Array.Empty<TradeInformation>();

        await InvokeAsync(StateHasChanged);
        metrics.Init(tradeOrders);
        // Null selects the unfiltered view, while the selects pass an empty string for "All".
        // SetMetric is not awaited, so isBusy can clear before the chart redraw finishes.
        SetMetric(null);
        isBusy = false;
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// Recomputes metrics for the given symbol or strategy, redraws the chart from the new
    /// cumulative series, then re-renders the KPI and metric panels.
    /// </summary>
    private async void SetMetric(string? data)
    {
        metrics.ComputeMetrics(data);
        await UpdatePnlChart();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Symbol and strategy are mutually exclusive. Choosing one resets the other to "All", and only
    /// the chosen value is passed to ComputeMetrics.
    /// </summary>
    private void OnSymbolChanged(string symbol)
    {
        SelectedStrategy = string.Empty;
        SelectedSymbol = symbol;
        SetMetric(symbol);
    }
    private void OnStrategyChanged(string strategy)
    {
        SelectedStrategy = strategy;
        SelectedSymbol = string.Empty;
        SetMetric(strategy);
    }

    private async void OpenOrderHistory(string? reference)
    {
        // Guards against a cleared selection, and against rows with no reference.
        if (string.IsNullOrEmpty(reference)) return;
        var parameters = new DialogParameters { ["OrderReference"] = reference };
        await _dialog.ShowAsync<OrderHistoryPopup>("Order", parameters);
    }

    private void ExportTrade()
    {
        // The whole loaded set is exported, not only the rows left by grid filters.
        string csvContent = tradeOrders.ToCsvDynamic();
        byte[] bytes = Encoding.UTF8.GetBytes(csvContent);

        // Create a stream from bytes for download
        var stream = new MemoryStream(bytes);
        // With leaveOpen false, the stream is disposed once the browser has read it. The named
        // JavaScript function must be present on the page. A null node produces the file name
        // "Trades_.csv".
        var streamRef = new DotNetStreamReference(stream: stream, leaveOpen: false);
        _platform.InvokeJSVoid("downloadFileFromStream", $"Trades_{SelectedNode}.csv", streamRef);
    }

    /// <summary>
    /// Opens a PnL chart dialog for the grid's filtered rows. If no row passes the grid filters, it
    /// falls back to every loaded trade under the title "Total Pnl".
    /// </summary>
    private async void ShowTradePnl()
    {
        TradeInformation[] trades = tradeOrders;

        string title = "Total Pnl";
        // With no filter definitions, every row passes the filters, so this branch runs. The
        // joined filter text is then empty and the title becomes " (Pnl)".
        if(TradeGrid.FilteredItems.Any())
        {
            trades = TradeGrid.FilteredItems.ToArray();
            // Filter values are joined with colons. A symbol filter of X plus a side filter of Buy
            // gives the title "X:Buy (Pnl)".
            string explain = string.Join(":", TradeGrid.FilterDefinitions.Select(x => x.Value).ToArray());
            title = $"{explain} (Pnl)";
        }
        var contents = PnlCalculatorHelper.CreatePnls("Total Pnl", trades);
        var parameters = new DialogParameters { ["ChartContents"] = contents, ["ChartName"] = "Total Pnl" };
        var options = new DialogOptions { MaxWidth = MaxWidth.ExtraLarge };
        await _dialog.ShowAsync<ChartPopup>(title, parameters, options);
    }
    /// <summary>
    /// Redraws the dashboard chart from metrics.CumulativePnls. It does nothing until the chart
    /// reference exists. The drawdown line is added only when there is cumulative data.
    /// </summary>
    private async Task UpdatePnlChart()
    {
        if (_pnlChart == null)
            return;

        if (!_pnlChartInitialized)
        {
            // A one-time pause before the first drawing call, made only on the first call that
            // finds the chart.
            await Task.Delay(200);
            _pnlChartInitialized = true;
        }

        // Clearing first keeps lines from a previous filter from stacking up on the chart.
        await _pnlChart.Clear();

        var cumulativeSeries = BuildSeries(metrics.CumulativePnls, _cumulativeHandler.DisplayName);
        if (cumulativeSeries.Count > 0)
        {
            await _pnlChart.CreateLine(_cumulativeHandler, cumulativeSeries);
            var drawDown = BuildDrawdownSeries(cumulativeSeries, _drawdownHandler.DisplayName);
            if (drawDown.Count > 0)
            {
                await _pnlChart.CreateLine(_drawdownHandler, drawDown);
            }
        }
    }

    /// <summary>
    /// Copies the points in ascending Id order and relabels each one with the series name, keeping
    /// its value and Id.
    /// </summary>
    private static List<ChartContent> BuildSeries(IEnumerable<ChartContent> values, string symbol)
    {
        var items = new List<ChartContent>();
        foreach (var entry in values.OrderBy(x => x.Id))
        {
            items.Add(new ChartContent(symbol, entry.Value, entry.Id));
        }
        return items;
    }

    /// <summary>
    /// Each point is the percentage drop from the highest cumulative value seen so far. For 100,
    /// 150, 120, the peaks are 100, 150, 150, giving drawdowns of 0, 0 and 20.
    /// </summary>
    private static List<ChartContent> BuildDrawdownSeries(IEnumerable<ChartContent> cumulativeValues, string symbol)
    {
        var items = new List<ChartContent>();
        // Starting at double.MinValue lets the first point always become the peak.
        double runningPeak = double.MinValue;
        foreach (var entry in cumulativeValues.OrderBy(x => x.Id))
        {
            if (entry.Value > runningPeak)
            {
                runningPeak = entry.Value;
            }
            // A zero or negative peak would make the ratio meaningless or flip its sign, so
            // drawdown is 0 until the peak rises above zero. For -10 followed by -5, both points
            // give 0.
            double drawdown = runningPeak > 0
                ? ((runningPeak - entry.Value) / runningPeak) * 100
                : 0;
            // Rounded to two decimals, matching the handler's display precision.
            items.Add(new ChartContent(symbol, Math.Round(drawdown, 2), entry.Id));
        }
        return items;
    }
}
