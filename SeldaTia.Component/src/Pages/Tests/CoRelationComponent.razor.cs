/*
 * Shows a correlation matrix for the active instruments, with per-symbol detail and a threshold
 * filter table. Pressing run fetches 30 days of price buckets and drops instruments with too few
 * points or too little coverage. The rest go to the correlation test, which returns results for
 * the 1-, 3-, 7- and 30-day windows plus an average. Those results are merged into per-pair
 * statistics keyed by an order-independent pair key. The matrix, filter table and detail panel
 * then read from that shared state. A subscription to the instrument list shows a notice when the
 * active set drifts from the one used in the last successful run.
 */
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.Tests;

public class CoRelationComponent : ComponentBase, IDisposable
{
    /// <summary>
    /// Provides the bucketed price history that each run correlates.
    /// </summary>
    [Inject] private IHistoryEngine _history { get; set; }
    private CoRelationMethod CorrelationMethod;
    /// <summary>
    /// Applies only to the filter tab, which keeps rows whose absolute current correlation is
    /// strictly above this value; the matrix shows every pair.
    /// </summary>
    private double CoRelationThreshold = 0.7;
    private bool IsBusy = false;
    /// <summary>
    /// Fraction from 0 to 1 of the largest bucket count among active instruments that an instrument
    /// must reach to stay in the run.
    /// </summary>
    private double MinDataCompleteness = 0.9;
    /// <summary>
    /// Absolute minimum number of buckets an instrument needs. This check is separate from the
    /// completeness ratio, and both must pass.
    /// </summary>
    private int MinRawPoints = 100;

    /// <summary>
    /// Only its BucketSize is read, when the history request is built.
    /// </summary>
    private readonly CointegrationRequest request = new();
    private CoRelationResponse relationResponse = new();
    /// <summary>
    /// Instruments that passed the quality filter, ordered by symbol; these form both axes of the
    /// matrix and the candidates for default detail.
    /// </summary>
    private InstrumentConfig[] Selected = [];
    /// <summary>
    /// Rows of the window currently shown in the matrix and filter table; switched by the window
    /// buttons without rerunning.
    /// </summary>
    private ADFResult[] Loaded = [];

    /// <summary>
    /// Name of the window button whose results are in Loaded; that button is drawn in the error
    /// color to mark it.
    /// </summary>
    private string LoadText;
    private string CurrentSymbol;
    private string DataQualityMessage;

    /// <summary>
    /// Maps each counterpart symbol of CurrentSymbol to five slots: 1d, 3d, 7d, 30d and average, in
    /// that order.
    /// </summary>
    private Dictionary<string, double[]> Points = new();
    /// <summary>
    /// Per-pair statistics across all windows, keyed by CreatePairKey so A/B and B/A land on the
    /// same entry.
    /// </summary>
    private readonly Dictionary<string, PairWindowStats> PairStatsByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// The pinned pair is kept in ordinal order (A not greater than B); both must be set for a pin
    /// to count.
    /// </summary>
    private string PinnedSymbolA;
    private string PinnedSymbolB;
    /// <summary>
    /// A run using Kendall with more active instruments than this is refused before any history is
    /// fetched.
    /// </summary>
    private const int MaxKendallInstruments = 20;
    private List<FilterCorrelationRow> FilterRows = [];
    private string SelectionInfoMessage;
    /// <summary>
    /// Identifiers of the active instruments at the last successful run; empty until a run
    /// completes, which suppresses change notices.
    /// </summary>
    private string _lastRunUniverseSignature = string.Empty;
    private string _lastRunUniverseSummary = string.Empty;
    private CoRelationInputMode InputMode = CoRelationInputMode.LogReturns;
    /// <summary>
    /// Groups the filter table by the first symbol of each row, with groups expanded on first
    /// render.
    /// </summary>
    private TableGroupDefinition<FilterCorrelationRow> _pairGroupDefinition = new()
    {
        GroupName = "Group",
        Indentation = false,
        Expandable = true,
        IsInitiallyExpanded = true,
        Selector = (e) => e.SymbolA
    };
    /// <summary>
    /// The instrument list currently subscribed to, tracked separately so the handler can be moved
    /// when the parameter reference changes.
    /// </summary>
    private ObservableList<InstrumentConfig> _subscribedInstruments;

    /// <summary>
    /// Defines the classes the matrix uses: diagonal, empty cells, clickable cells and the
    /// highlight for the pinned pair and its headers.
    /// </summary>
    private const string MatrixStyles =
        "<style>\n" +
        "    .corr-matrix th,\n" +
        "    .corr-matrix td {\n" +
        "        border: 1px solid rgba(255,255,255,0.08);\n" +
        "    }\n\n" +
        "    .corr-matrix td {\n" +
        "        text-align: right;\n" +
        "        font-variant-numeric: tabular-nums;\n" +
        "        min-width: 66px;\n" +
        "    }\n\n" +
        "    .corr-diag {\n" +
        "        background-color: rgba(255,255,255,0.06);\n" +
        "        color: rgba(255,255,255,0.85);\n" +
        "    }\n\n" +
        "    .corr-empty {\n" +
        "        background-color: rgba(255,255,255,0.02);\n" +
        "        color: rgba(255,255,255,0.35);\n" +
        "    }\n\n" +
        "    .corr-click {\n" +
        "        cursor: pointer;\n" +
        "    }\n\n" +
        "    .corr-focus {\n" +
        "        box-shadow: inset 0 0 0 2px rgba(255, 215, 110, 0.65);\n" +
        "    }\n\n" +
        "    .corr-focus-head {\n" +
        "        background-color: rgba(255, 215, 110, 0.12);\n" +
        "    }\n" +
        "</style>\n";

    [Parameter]
    public ObservableList<InstrumentConfig> Instruments { get; set; }

    [Parameter]
    public InstrumentGroup[] Groups { get; set; }

    [Parameter]
    public SourceInstrumentGroup[] SourceGroups { get; set; }

    /// <summary>
    /// Emits the styles first, then a fixed full-width container holding the settings panel and
    /// results. Last comes a floating run button, disabled while IsBusy so a second run cannot
    /// start over one in progress.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, MatrixStyles);

        builder.OpenComponent<MudElement>(1);
        builder.AddComponentParameter(2, "Style", "top:120px");
        builder.AddComponentParameter(3, "Class", "d-flex position-fixed end-0 bottom-0 start-0");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            RenderInstrumentPanel(content);
            RenderResultGrid(content);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudFab>(5);
        builder.AddComponentParameter(6, "StartIcon", Icons.Material.Filled.PlayArrow);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAction));
        builder.AddComponentParameter(8, "Disabled", IsBusy);
        builder.AddComponentParameter(9, "Size", Size.Small);
        builder.AddComponentParameter(10, "Color", Color.Primary);
        builder.AddComponentParameter(11, "Class", "position-fixed end-0 bottom-0 m-3");
        builder.CloseComponent();
    }

    /// <summary>
    /// Hosts the run settings inside the instrument picker. Each field writes straight into its
    /// backing field, so changes take effect on the next run, except the threshold, which also
    /// refilters the filter tab on the next render.
    /// </summary>
    private void RenderInstrumentPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TestPageInstrumentComponent>(20);
        builder.AddComponentParameter(21, "_groups", Groups);
        builder.AddComponentParameter(22, "SourceGroups", SourceGroups);
        builder.AddComponentParameter(23, "SelectedConfigs", Instruments);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(settings =>
        {
            settings.OpenComponent<MudNumericField<double>>(25);
            settings.AddComponentParameter(26, "Label", "CoRelation Threshold");
            settings.AddComponentParameter(27, "Margin", Margin.Dense);
            settings.AddComponentParameter(28, "Variant", Variant.Outlined);
            settings.AddComponentParameter(29, "Class", "my-2 p-0");
            settings.AddComponentParameter(30, "Step", 0.1);
            settings.AddComponentParameter(31, "Value", CoRelationThreshold);
            settings.AddComponentParameter(32, "ValueChanged",
                EventCallback.Factory.Create<double>(this, value => CoRelationThreshold = value));
            settings.CloseComponent();

            settings.OpenComponent<MudNumericField<double>>(33);
            settings.AddComponentParameter(34, "Label", "Min Data Completeness");
            settings.AddComponentParameter(35, "Margin", Margin.Dense);
            settings.AddComponentParameter(36, "Variant", Variant.Outlined);
            settings.AddComponentParameter(37, "Class", "my-2 p-0");
            settings.AddComponentParameter(38, "Min", 0d);
            settings.AddComponentParameter(39, "Max", 1d);
            settings.AddComponentParameter(40, "Step", 0.01);
            settings.AddComponentParameter(41, "Value", MinDataCompleteness);
            settings.AddComponentParameter(42, "ValueChanged",
                EventCallback.Factory.Create<double>(this, value => MinDataCompleteness = value));
            settings.CloseComponent();

            settings.OpenComponent<MudNumericField<int>>(43);
            settings.AddComponentParameter(44, "Label", "Min Raw Points");
            settings.AddComponentParameter(45, "Margin", Margin.Dense);
            settings.AddComponentParameter(46, "Variant", Variant.Outlined);
            settings.AddComponentParameter(47, "Class", "my-2 p-0");
            settings.AddComponentParameter(48, "Min", 1);
            settings.AddComponentParameter(49, "Value", MinRawPoints);
            settings.AddComponentParameter(50, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => MinRawPoints = value));
            settings.CloseComponent();

            settings.OpenComponent<MudSelect<CoRelationInputMode>>(51);
            settings.AddComponentParameter(52, "Label", "Input Series");
            settings.AddComponentParameter(53, "Margin", Margin.Dense);
            settings.AddComponentParameter(54, "Variant", Variant.Outlined);
            settings.AddComponentParameter(55, "Class", "my-2 p-0");
            settings.AddComponentParameter(56, "Value", InputMode);
            settings.AddComponentParameter(57, "ValueChanged",
                EventCallback.Factory.Create<CoRelationInputMode>(this, value => InputMode = value));
            settings.AddAttribute(58, "ChildContent", (RenderFragment)(items =>
            {
                RenderSelectItem(items, CoRelationInputMode.Close, "Raw Close");
                RenderSelectItem(items, CoRelationInputMode.Returns, "Returns");
                RenderSelectItem(items, CoRelationInputMode.LogReturns, "Log Returns");
            }));
            settings.CloseComponent();

            settings.OpenComponent<MudSelect<CoRelationMethod>>(59);
            settings.AddComponentParameter(60, "Label", "Correlation Method");
            settings.AddComponentParameter(61, "Margin", Margin.Dense);
            settings.AddComponentParameter(62, "Variant", Variant.Outlined);
            settings.AddComponentParameter(63, "Class", "my-2 p-0");
            settings.AddComponentParameter(64, "Value", CorrelationMethod);
            settings.AddComponentParameter(65, "ValueChanged",
                EventCallback.Factory.Create<CoRelationMethod>(this, value => CorrelationMethod = value));
            settings.AddAttribute(66, "ChildContent", (RenderFragment)(items =>
            {
                RenderSelectItem(items, CoRelationMethod.Pearson, "Pearson");
                RenderSelectItem(items, CoRelationMethod.Spearman, "Spearman");
                RenderSelectItem(items, CoRelationMethod.Kendall, "Kendall");
            }));
            settings.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one dropdown option showing text for the given value; used for both the input-series
    /// and method selectors.
    /// </summary>
    private static void RenderSelectItem<T>(RenderTreeBuilder builder, T value, string text)
    {
        builder.OpenComponent<MudSelectItem<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(3, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out a busy bar on top, the matrix (8 of 12 columns) beside the detail and filter tabs
    /// (4 of 12), and a data-quality warning underneath that appears only when instruments were
    /// excluded.
    /// </summary>
    private void RenderResultGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(100);
        builder.AddComponentParameter(101, "Class", "h-100 w-100 overflow-hidden mud-tabs-left-toolbar");
        builder.AddAttribute(102, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(103);
            grid.AddComponentParameter(104, "Style", "height:10px");
            grid.AddComponentParameter(105, "xs", 12);
            grid.AddAttribute(106, "ChildContent", (RenderFragment)(item =>
            {
                if (IsBusy)
                {
                    item.OpenComponent<MudProgressLinear>(107);
                    item.AddComponentParameter(108, "Indeterminate", true);
                    item.AddComponentParameter(109, "Color", Color.Primary);
                    item.CloseComponent();
                }
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(110);
            grid.AddComponentParameter(111, "xs", 8);
            grid.AddAttribute(112, "ChildContent", (RenderFragment)(item =>
            {
                RenderToolbar(item);
                RenderMatrix(item);
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(113);
            grid.AddComponentParameter(114, "xs", 4);
            grid.AddAttribute(115, "ChildContent", (RenderFragment)RenderTabs);
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(116);
            grid.AddComponentParameter(117, "xs", 12);
            grid.AddAttribute(118, "ChildContent", (RenderFragment)(item =>
            {
                if (!string.IsNullOrWhiteSpace(DataQualityMessage))
                {
                    item.OpenComponent<MudAlert>(119);
                    item.AddComponentParameter(120, "Dense", true);
                    item.AddComponentParameter(121, "Severity", Severity.Warning);
                    item.AddComponentParameter(122, "Variant", Variant.Outlined);
                    item.AddComponentParameter(123, "Class", "mt-1");
                    item.AddAttribute(124, "ChildContent", (RenderFragment)(alert => alert.AddContent(125, DataQualityMessage)));
                    item.CloseComponent();
                }
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Places the window switch buttons in a row, followed by an error alert from the last run and
    /// the info notice about universe changes when either is set.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(200);
        builder.AddComponentParameter(201, "Class", "my-2 w-100");
        builder.AddComponentParameter(202, "Row", true);
        builder.AddComponentParameter(203, "AlignItems", AlignItems.Center);
        builder.AddAttribute(204, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudButtonGroup>(205);
            stack.AddComponentParameter(206, "OverrideStyles", false);
            stack.AddComponentParameter(207, "Variant", Variant.Outlined);
            stack.AddAttribute(208, "ChildContent", (RenderFragment)(group =>
            {
                // Each button passes a getter rather than the array, so the clicked window is read
                // from relationResponse at click time and reflects the latest run.
                RenderWindowButton(group, "1", "1 Day", () => relationResponse.Days1);
                RenderWindowButton(group, "3", "3 Day", () => relationResponse.Days3);
                RenderWindowButton(group, "7", "7 Day", () => relationResponse.Days7);
                RenderWindowButton(group, "30", "30 Day", () => relationResponse.Days30);
                RenderWindowButton(group, "Avg", "Avg", () => relationResponse.Average);
            }));
            stack.CloseComponent();

            if (relationResponse.Message != null)
            {
                stack.OpenComponent<MudAlert>(209);
                stack.AddComponentParameter(210, "Class", "float-end");
                stack.AddComponentParameter(211, "Severity", Severity.Error);
                stack.AddAttribute(212, "ChildContent", (RenderFragment)(alert => alert.AddContent(213, relationResponse.Message)));
                stack.CloseComponent();
            }

            if (!string.IsNullOrWhiteSpace(SelectionInfoMessage))
            {
                stack.OpenComponent<MudAlert>(214);
                stack.AddComponentParameter(215, "Class", "float-end");
                stack.AddComponentParameter(216, "Severity", Severity.Info);
                stack.AddComponentParameter(217, "Variant", Variant.Outlined);
                stack.AddAttribute(218, "ChildContent", (RenderFragment)(alert => alert.AddContent(219, SelectionInfoMessage)));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Clicking calls LoadData with the window's name and its current results; GetSelectedColor
    /// highlights the button whose name matches LoadText.
    /// </summary>
    private void RenderWindowButton(RenderTreeBuilder builder, string name, string text, Func<ADFResult[]> results)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Color", GetSelectedColor(name));
        builder.AddComponentParameter(2, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadData(name, results())));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a square grid over Selected. For each off-diagonal cell it looks up a result row for
    /// the pair in either orientation, so a single A/B row fills both the A,B and B,A cells. Header
    /// buttons load a symbol's details, and cell clicks pin the pair.
    /// </summary>
    private void RenderMatrix(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSimpleTable>(300);
        builder.AddComponentParameter(301, "FixedHeader", true);
        builder.AddComponentParameter(302, "Class", "corr-matrix vh-75 overflow-auto");
        builder.AddComponentParameter(303, "Style", "white-space:nowrap;");
        builder.AddComponentParameter(304, "Dense", true);
        builder.AddAttribute(305, "ChildContent", (RenderFragment)(table =>
        {
            table.OpenElement(306, "thead");
            table.OpenElement(307, "tr");
            table.AddMarkupContent(308, "<th class=\"headcol\">Symbol</th>");
            foreach (var header in Selected)
            {
                table.OpenElement(309, "th");
                table.AddAttribute(310, "class", GetHeaderClass(header.Symbol));
                table.OpenComponent<MudButton>(311);
                table.AddComponentParameter(312, "Size", Size.Small);
                table.AddComponentParameter(313, "Variant", Variant.Text);
                table.AddComponentParameter(314, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadSymbol(header.Symbol)));
                table.AddAttribute(315, "ChildContent", (RenderFragment)(content => content.AddContent(316, header.Symbol)));
                table.CloseComponent();
                table.CloseElement();
            }
            table.CloseElement();
            table.CloseElement();

            table.OpenElement(317, "tbody");
            foreach (var row in Selected)
            {
                table.OpenElement(318, "tr");
                table.OpenElement(319, "td");
                table.AddAttribute(320, "class", "headcol " + GetHeaderClass(row.Symbol));
                table.AddContent(321, row.Symbol);
                table.CloseElement();

                foreach (var col in Selected)
                {
                    // The diagonal is fixed at 1.000 and is not clickable, since a symbol is not
                    // paired with itself.
                    if (col.Symbol == row.Symbol)
                    {
                        table.AddMarkupContent(322, "<td class=\"corr-diag\">1.000</td>");
                        continue;
                    }

                    var cell = Loaded.FirstOrDefault(x =>
                        (x.SymbolA == row.Symbol && x.SymbolB == col.Symbol) ||
                        (x.SymbolB == row.Symbol && x.SymbolA == col.Symbol));

                    if (cell != null)
                    {
                        table.OpenElement(323, "td");
                        table.AddAttribute(324, "class", "corr-click " + GetCellClass(row.Symbol, col.Symbol));
                        table.AddAttribute(325, "style", GetCellStyle(cell.CoRelationValue));
                        table.AddAttribute(326, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => PinPair(row.Symbol, col.Symbol)));
                        table.AddContent(327, cell.CoRelationValue.ToString("N3"));
                        table.CloseElement();
                    }
                    else
                    {
                        // Pairs with no row in the loaded window render as a dash rather than a
                        // value.
                        table.AddMarkupContent(328, "<td class=\"corr-empty\">-</td>");
                    }
                }

                table.CloseElement();
            }
            table.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Hosts two tabs: pinned-pair and per-symbol details, and the threshold-filtered pair list.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabs>(400);
        builder.AddAttribute(401, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<MudTabPanel>(402);
            tabs.AddComponentParameter(403, "Text", "Correlation Details");
            tabs.AddAttribute(404, "ChildContent", (RenderFragment)RenderDetails);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(405);
            tabs.AddComponentParameter(406, "Text", "Correlation Filter");
            tabs.AddAttribute(407, "ChildContent", (RenderFragment)RenderFilter);
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows the pinned pair's window values when its stats exist, then a table of every
    /// counterpart of CurrentSymbol. Std and range are computed from the 1/3/7/30-day slots only;
    /// the average is excluded.
    /// </summary>
    private void RenderDetails(RenderTreeBuilder builder)
    {
        if (PinnedPair != null)
        {
            builder.OpenComponent<MudPaper>(500);
            builder.AddComponentParameter(501, "Class", "pa-2 mt-1 mb-2");
            builder.AddComponentParameter(502, "Elevation", 0);
            builder.AddComponentParameter(503, "Outlined", true);
            builder.AddAttribute(504, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(505);
                paper.AddComponentParameter(506, "Typo", Typo.subtitle2);
                paper.AddAttribute(507, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(508, "Pinned Pair: ");
                    text.AddContent(509, PinnedPair.SymbolA);
                    text.AddContent(510, " / ");
                    text.AddContent(511, PinnedPair.SymbolB);
                }));
                paper.CloseComponent();

                paper.OpenComponent<MudText>(512);
                paper.AddComponentParameter(513, "Typo", Typo.button);
                paper.AddAttribute(514, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(515, "1d: ");
                    text.AddContent(516, PinnedPair.Day1.ToString("N3"));
                    text.AddContent(517, " | 3d: ");
                    text.AddContent(518, PinnedPair.Day3.ToString("N3"));
                    text.AddContent(519, " | 7d: ");
                    text.AddContent(520, PinnedPair.Day7.ToString("N3"));
                    text.AddContent(521, " | 30d: ");
                    text.AddContent(522, PinnedPair.Day30.ToString("N3"));
                    text.AddContent(523, " | Std: ");
                    text.AddContent(524, PinnedPair.Std.ToString("N3"));
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudSimpleTable>(525);
        builder.AddComponentParameter(526, "FixedHeader", true);
        builder.AddComponentParameter(527, "Class", "mt-2 vh-75");
        builder.AddComponentParameter(528, "Style", "white-space:nowrap;");
        builder.AddComponentParameter(529, "Dense", true);
        builder.AddAttribute(530, "ChildContent", (RenderFragment)(table =>
        {
            table.OpenElement(531, "thead");
            table.OpenElement(532, "tr");
            table.OpenElement(533, "th");
            table.AddContent(534, string.IsNullOrWhiteSpace(CurrentSymbol) ? "Symbol" : CurrentSymbol);
            table.CloseElement();
            table.AddMarkupContent(535,
                "<th>CoRel 1d</th><th>CoRel 3d</th><th>CoRel 7d</th><th>CoRel 30</th>" +
                "<th>CoRel Avg</th><th>Std (1/3/7/30)</th><th>Range (1/3/7/30)</th>");
            table.CloseElement();
            table.CloseElement();

            table.OpenElement(536, "tbody");
            // An empty Points dictionary means no symbol is loaded, so a hint row spanning all
            // eight columns replaces the data rows.
            if (Points.Count == 0)
            {
                table.AddMarkupContent(537,
                    "<tr><td colspan=\"8\" class=\"corr-empty\" style=\"text-align:left;\">" +
                    "Select a symbol in the matrix header to view detail correlations.</td></tr>");
            }

            foreach (var point in Points)
            {
                var std = CalculateStd(point.Value[0], point.Value[1], point.Value[2], point.Value[3]);
                var range = CalculateRange(point.Value[0], point.Value[1], point.Value[2], point.Value[3]);

                table.OpenElement(538, "tr");
                table.OpenElement(539, "td");
                table.AddContent(540, point.Key);
                table.CloseElement();

                // Slots 0 to 4 hold 1d, 3d, 7d, 30d and average, matching the header order; a
                // window without a row for this pair shows 0.
                for (var i = 0; i < 5; i++)
                {
                    table.OpenElement(541, "td");
                    table.AddAttribute(542, "style", GetColor(point.Value[i]));
                    table.AddContent(543, point.Value[i].ToString("N3"));
                    table.CloseElement();
                }

                table.OpenElement(544, "td");
                table.AddContent(545, std.ToString("N3"));
                table.CloseElement();
                table.OpenElement(546, "td");
                table.AddContent(547, range.ToString("N3"));
                table.CloseElement();
                table.CloseElement();
            }
            table.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lists pairs from FilterRows above the threshold by absolute value, grouped by symbol A. For
    /// example, with threshold 0.7 a pair at -0.72 is shown and one at exactly 0.70 is not.
    /// Clicking symbol A pins that pair.
    /// </summary>
    private void RenderFilter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<FilterCorrelationRow>>(600);
        builder.AddComponentParameter(601, "FixedHeader", true);
        // The filter runs on each render, so changing the threshold updates the table without
        // rebuilding FilterRows.
        builder.AddComponentParameter(602, "Items", FilterRows.Where(c => Math.Abs(c.CurrentValue) > CoRelationThreshold));
        builder.AddComponentParameter(603, "GroupBy", _pairGroupDefinition);
        builder.AddComponentParameter(604, "Height", "75vh");
        builder.AddComponentParameter(605, "Class", "mt-2");
        builder.AddComponentParameter(606, "GroupHeaderStyle", "background-color:var(--mud-palette-background-grey)");
        builder.AddComponentParameter(607, "GroupFooterClass", "mb-4");
        builder.AddComponentParameter(608, "Dense", true);
        builder.AddComponentParameter(609, "ColGroup", (RenderFragment)(cols =>
        {
            cols.AddMarkupContent(610,
                "<col style=\"width: 60px;\"><col><col><col style=\"width: 80px;\"><col style=\"width: 80px;\">");
        }));
        builder.AddComponentParameter(611, "HeaderContent", (RenderFragment)(header =>
        {
            RenderHeaderCell(header, "Symbol A");
            RenderHeaderCell(header, "Symbol B");
            RenderHeaderCell(header, "Current");
            RenderHeaderCell(header, "Std");
            RenderHeaderCell(header, "Range");
        }));
        builder.AddComponentParameter(612, "GroupHeaderTemplate",
            (RenderFragment<TableGroupData<object, FilterCorrelationRow>>)(context => group =>
            {
                group.OpenComponent<MudTh>(613);
                group.AddComponentParameter(614, "Class", "mud-table-cell-custom-group");
                group.AddComponentParameter(615, "colspan", "5");
                group.AddAttribute(616, "ChildContent", (RenderFragment)(cell => cell.AddContent(617, $"{context.GroupName}: {context.Key}")));
                group.CloseComponent();
            }));
        builder.AddComponentParameter(618, "RowTemplate", (RenderFragment<FilterCorrelationRow>)(context => row =>
        {
            row.OpenComponent<MudTd>(619);
            row.AddComponentParameter(620, "DataLabel", "Symbol A");
            row.AddAttribute(621, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudButton>(622);
                cell.AddComponentParameter(623, "Variant", Variant.Text);
                cell.AddComponentParameter(624, "Size", Size.Small);
                cell.AddComponentParameter(625, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => PinPair(context.SymbolA, context.SymbolB)));
                cell.AddAttribute(626, "ChildContent", (RenderFragment)(content => content.AddContent(627, context.SymbolA)));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(628);
            row.AddComponentParameter(629, "DataLabel", "Symbol B");
            row.AddAttribute(630, "ChildContent", (RenderFragment)(cell => cell.AddContent(631, context.SymbolB)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(632);
            row.AddComponentParameter(633, "Style", GetColor(context.CurrentValue));
            row.AddComponentParameter(634, "DataLabel", "Current");
            row.AddAttribute(635, "ChildContent", (RenderFragment)(cell => cell.AddContent(636, context.CurrentValue.ToString("N3"))));
            row.CloseComponent();

            row.OpenComponent<MudTd>(637);
            row.AddComponentParameter(638, "DataLabel", "Std");
            row.AddAttribute(639, "ChildContent", (RenderFragment)(cell => cell.AddContent(640, context.Std.ToString("N3"))));
            row.CloseComponent();

            row.OpenComponent<MudTd>(641);
            row.AddComponentParameter(642, "DataLabel", "Range");
            row.AddAttribute(643, "ChildContent", (RenderFragment)(cell => cell.AddContent(644, context.Range.ToString("N3"))));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one plain-text column header to the filter table.
    /// </summary>
    private static void RenderHeaderCell(RenderTreeBuilder builder, string text)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(2, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Moves the collection-changed handler only when a different list instance arrives. This
    /// avoids stacking duplicate handlers on the same list and stops listening to a replaced one.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        if (!ReferenceEquals(_subscribedInstruments, Instruments))
        {
            if (_subscribedInstruments != null)
            {
                _subscribedInstruments.CollectionChanged -= OnInstrumentCollectionChanged;
            }

            _subscribedInstruments = Instruments;

            if (_subscribedInstruments != null)
            {
                _subscribedInstruments.CollectionChanged += OnInstrumentCollectionChanged;
            }
        }
    }

    /// <summary>
    /// The collection may change outside the renderer's context, so the check is dispatched through
    /// InvokeAsync.
    /// </summary>
    private void OnInstrumentCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        _ = InvokeAsync(MarkUniverseChangedSinceRun);
    }

    /// <summary>
    /// Compares the current active identifiers with those of the last successful run. It sets a
    /// notice when they differ and clears it when they match. Before any successful run the
    /// signature is empty and nothing is shown.
    /// </summary>
    private void MarkUniverseChangedSinceRun()
    {
        if (string.IsNullOrWhiteSpace(_lastRunUniverseSignature))
        {
            return;
        }

        var currentSignature = BuildActiveUniverseSignature();
        if (string.Equals(currentSignature, _lastRunUniverseSignature, StringComparison.Ordinal))
        {
            SelectionInfoMessage = null;
        }
        else
        {
            SelectionInfoMessage =
                $"Instrument universe changed since last run ({_lastRunUniverseSummary}). " +
                "Results reflect previous selection. Run again to refresh.";
        }

        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Signature of the active instruments right now: identifiers sorted ordinally and joined with
    /// "|", so selection order does not matter.
    /// </summary>
    private string BuildActiveUniverseSignature()
    {
        if (Instruments == null)
        {
            return string.Empty;
        }

        return string.Join("|", Instruments
            .Where(x => x.IsActive)
            .Select(x => x.Identifier)
            .OrderBy(x => x, StringComparer.Ordinal));
    }

    /// <summary>
    /// Same format as the active signature, built from the run's active configs before quality
    /// filtering, so the two can be compared directly.
    /// </summary>
    private static string BuildUniverseSignature(IEnumerable<InstrumentConfig> configs)
    {
        return string.Join("|", configs
            .Select(x => x.Identifier)
            .OrderBy(x => x, StringComparer.Ordinal));
    }

    /// <summary>
    /// Human-readable list of up to six sorted symbols; for eight symbols it yields the first six
    /// followed by "+2 more".
    /// </summary>
    private static string BuildUniverseSummary(IEnumerable<InstrumentConfig> configs)
    {
        var symbols = configs
            .Select(x => x.Symbol)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();

        if (symbols.Length <= 6)
        {
            return string.Join(", ", symbols);
        }

        var preview = string.Join(", ", symbols.Take(6));
        return $"{preview}, +{symbols.Length - 6} more";
    }


    /// <summary>
    /// Maps a correlation to a cell style: grey for non-finite values, a neutral grey below 0.03 in
    /// magnitude, otherwise green for positive and red for negative. Opacity rises with magnitude,
    /// so 0.5 gives 0.25 + 0.65 × 0.5^0.75 ≈ 0.636 and 1.0 gives 0.9.
    /// </summary>
    private string GetColor(double data)
    {
        if (!double.IsFinite(data))
        {
            return "background-color:rgba(120,120,120,0.25);color:#f4f4f4;";
        }

        var magnitude = Math.Clamp(Math.Abs(data), 0, 1);
        if (magnitude < 0.03)
        {
            return "background-color:rgba(140,140,140,0.18);color:#f0f0f0;";
        }

        // Keep strong readability while still preserving magnitude.
        var alpha = 0.25 + 0.65 * Math.Pow(magnitude, 0.75);
        // Invariant culture keeps the decimal point a dot, since a comma decimal separator would
        // break the rgba() syntax.
        var alphaText = alpha.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        return data > 0
            ? $"background-color:rgba(20, 165, 130, {alphaText});color:#ecfff9;"
            : $"background-color:rgba(192, 52, 76, {alphaText});color:#fff4f5;";
    }

    /// <summary>
    /// Adds a pointer cursor to the value-based color for clickable matrix cells.
    /// </summary>
    private string GetCellStyle(double data)
    {
        return GetColor(data) + "cursor:pointer;";
    }

    /// <summary>
    /// Highlights a row or column header when its symbol is either side of the pinned pair.
    /// </summary>
    private string GetHeaderClass(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return string.Empty;
        }

        return symbol == PinnedSymbolA || symbol == PinnedSymbolB ? "corr-focus-head" : string.Empty;
    }

    /// <summary>
    /// Highlights only the one or two cells that belong to the pinned pair.
    /// </summary>
    private string GetCellClass(string rowSymbol, string colSymbol)
    {
        return IsPinnedPair(rowSymbol, colSymbol) ? "corr-focus" : string.Empty;
    }

    /// <summary>
    /// Matches in either orientation, so both the A,B and B,A cells are marked; false unless both
    /// pinned symbols are set.
    /// </summary>
    private bool IsPinnedPair(string symbolA, string symbolB)
    {
        if (string.IsNullOrWhiteSpace(PinnedSymbolA) || string.IsNullOrWhiteSpace(PinnedSymbolB))
        {
            return false;
        }

        return (symbolA == PinnedSymbolA && symbolB == PinnedSymbolB) ||
               (symbolA == PinnedSymbolB && symbolB == PinnedSymbolA);
    }

    /// <summary>
    /// Population standard deviation of the finite inputs, dividing by the count rather than count
    /// minus one. For 0.8, 0.6, 0.4 and 0.2 the mean is 0.5, the variance 0.2/4 = 0.05 and the
    /// result about 0.224; returns 0 when no input is finite.
    /// </summary>
    private static double CalculateStd(params double[] values)
    {
        var clean = values.Where(double.IsFinite).ToArray();
        if (clean.Length == 0)
        {
            return 0;
        }

        var mean = clean.Average();
        var variance = clean.Sum(x => (x - mean) * (x - mean)) / clean.Length;
        return Math.Sqrt(variance);
    }

    /// <summary>
    /// Spread between largest and smallest finite input; for 0.8, 0.6, 0.4 and 0.2 it is 0.6.
    /// Returns 0 when no input is finite.
    /// </summary>
    private static double CalculateRange(params double[] values)
    {
        var clean = values.Where(double.IsFinite).ToArray();
        if (clean.Length == 0)
        {
            return 0;
        }

        return clean.Max() - clean.Min();
    }

    /// <summary>
    /// The window button matching LoadText gets the error color to mark it as the one in view.
    /// </summary>
    private Color GetSelectedColor(string windowName)
    {
        return windowName == LoadText ? Color.Error : Color.Primary;
    }

    /// <summary>
    /// Clears every result, pin and notice first so nothing from an earlier run mixes with the new
    /// one. It then validates the selection, fetches history, applies the quality filter and runs
    /// the test. The finally block resets IsBusy and re-renders on every exit path, including early
    /// messages.
    /// </summary>
    private async void RunAction()
    {
        IsBusy = true;
        SelectionInfoMessage = null;
        DataQualityMessage = null;
        relationResponse = new();
        Loaded = [];
        Points.Clear();
        CurrentSymbol = null;
        PairStatsByKey.Clear();
        FilterRows.Clear();
        PinnedSymbolA = null;
        PinnedSymbolB = null;

        try
        {
            var activeConfigs = Instruments
                .Where(x => x.IsActive)
                .OrderBy(x => x.Symbol)
                .ToArray();

            // Correlation needs a pair, so fewer than two active instruments stops the run with a
            // message.
            if (activeConfigs.Length < 2)
            {
                relationResponse.Message = "Select at least two active instruments.";
            }
            else
            {
                var runUniverseSignature = BuildUniverseSignature(activeConfigs);
                var runUniverseSummary = BuildUniverseSummary(activeConfigs);

                if (CorrelationMethod == CoRelationMethod.Kendall && activeConfigs.Length > MaxKendallInstruments)
                {
                    relationResponse.Message =
                        $"Kendall is limited to {MaxKendallInstruments} active instruments for performance. " +
                        $"You selected {activeConfigs.Length}. Reduce selection or switch method.";
                }
                else
                {
                    // The history window runs from 30 days before today to today.
                    var today = DateTime.Today;
                    var historyRequest = new HistoryRequest
                    {
                        Start = today.AddDays(-30),
                        End = DateTime.Today,
                        Bucket = request.BucketSize,
                        Configs = activeConfigs
                    };

                    var payload = await _history.GetPriceBuckets(historyRequest);
                    if (!payload.Success || payload.Data == null || payload.Data.Length == 0)
                    {
                        relationResponse.Message = payload.Error ??
                                                   "No history data returned for the selected instruments.";
                    }
                    else
                    {
                        var buckets = payload.Data;
                        // Counts buckets per identifier; the largest count among active
                        // instruments becomes the reference for completeness.
                        var bucketCountByIdentifier = buckets
                            .GroupBy(x => x.Identifier)
                            .ToDictionary(x => x.Key, x => x.Count());

                        var maxBucketCount = 0;
                        foreach (var config in activeConfigs)
                        {
                            if (bucketCountByIdentifier.TryGetValue(config.Identifier, out var count))
                            {
                                maxBucketCount = Math.Max(maxBucketCount, count);
                            }
                        }

                        var eligible = new List<InstrumentConfig>(activeConfigs.Length);
                        var excluded = new List<string>();

                        foreach (var config in activeConfigs)
                        {
                            // An instrument with no buckets keeps the default count of 0, so it
                            // fails the minimum-points check and is listed as excluded.
                            bucketCountByIdentifier.TryGetValue(config.Identifier, out var pointCount);
                            // Example: with a maximum of 720 buckets, an instrument with 600 has
                            // completeness 0.83. That is below the default 0.9, so it is excluded
                            // even though 600 is at least 100 points.
                            var completeness = maxBucketCount > 0 ? (double)pointCount / maxBucketCount : 0;

                            if (pointCount < MinRawPoints || completeness < MinDataCompleteness)
                            {
                                excluded.Add($"{config.Symbol} ({pointCount} pts, {completeness:P0})");
                                continue;
                            }

                            eligible.Add(config);
                        }

                        Selected = eligible
                            .OrderBy(x => x.Symbol)
                            .ToArray();

                        if (excluded.Count > 0)
                        {
                            // The warning previews the first eight exclusions and reports the rest
                            // only as a count.
                            var preview = string.Join(", ", excluded.Take(8));
                            var overflow = excluded.Count > 8 ? $", +{excluded.Count - 8} more" : string.Empty;
                            DataQualityMessage =
                                $"{excluded.Count} instrument(s) excluded by data quality filter " +
                                $"(min completeness {MinDataCompleteness:P0}, min raw points {MinRawPoints}). " +
                                $"{preview}{overflow}";
                        }

                        if (Selected.Length < 2)
                        {
                            relationResponse.Message =
                                "Not enough qualified instruments after quality filtering. Relax the thresholds.";
                        }
                        else
                        {
                            // Only buckets of qualified instruments are passed to the test, so
                            // excluded symbols never appear in results.
                            var selectedIds = Selected.Select(x => x.Identifier).ToHashSet();
                            relationResponse = await CoRelationTest.Run(
                                new MatrixTable([.. buckets.Where(x => selectedIds.Contains(x.Identifier))]),
                                [.. Selected],
                                InputMode,
                                CorrelationMethod);

                            // After a run the matrix starts on the 1-day window. Pair stats must
                            // be built before pinning, since PinnedPair reads PairStatsByKey;
                            // detail loading follows the pin.
                            Loaded = relationResponse.Days1;
                            LoadText = "1";
                            BuildPairStats();
                            PinDefaultPair();
                            LoadDefaultSymbolDetails();
                            // The signature is stored only after a successful test. The immediate
                            // check then clears the notice, unless the list changed during the
                            // awaits.
                            _lastRunUniverseSignature = runUniverseSignature;
                            _lastRunUniverseSummary = runUniverseSummary;
                            MarkUniverseChangedSinceRun();
                        }
                    }
                }
            }
        }
        finally
        {
            IsBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Switches the displayed window without refetching. It rebuilds filter rows against the
    /// existing pair stats, keeps any current pin and re-renders.
    /// </summary>
    private async void LoadData(string name, ADFResult[] testDatas)
    {
        LoadText = name;
        Loaded = testDatas;
        BuildFilterRows();
        PinDefaultPair();
        LoadDefaultSymbolDetails();
        await InvokeAsync(StateHasChanged);

    }

    /// <summary>
    /// Rebuilds Points for one symbol from all five windows in slot order 0 to 4, so the detail
    /// table shows how each counterpart's correlation varies by window.
    /// </summary>
    private void LoadSymbol(string symbol)
    {
        CurrentSymbol = symbol;
        Points.Clear();

        LoadDaySymbol(symbol, 0, relationResponse.Days1);
        LoadDaySymbol(symbol, 1, relationResponse.Days3);
        LoadDaySymbol(symbol, 2, relationResponse.Days7);
        LoadDaySymbol(symbol, 3, relationResponse.Days30);
        LoadDaySymbol(symbol, 4, relationResponse.Average);

    }

    /// <summary>
    /// Takes every row involving the symbol in either position and stores its value under the other
    /// symbol. A counterpart missing from this window keeps 0 in that slot.
    /// </summary>
    private void LoadDaySymbol(string symbol, int pos, ADFResult[] results)
    {
        foreach (var row in results.Where(x => x.SymbolA == symbol || x.SymbolB == symbol))
        {
            var other = row.SymbolA == symbol ? row.SymbolB : row.SymbolA;

            if (!Points.TryGetValue(other, out var vals))
            {
                vals = new double[5];
                Points.Add(other, vals);
            }

            vals[pos] = row.CoRelationValue;
        }
    }

    /// <summary>
    /// Ignores blank symbols, stores the pair in ordinal order and loads details for the symbol
    /// given first when it is in Selected.
    /// </summary>
    private void PinPair(string symbolA, string symbolB)
    {
        if (string.IsNullOrWhiteSpace(symbolA) || string.IsNullOrWhiteSpace(symbolB))
        {
            return;
        }

        // Store pair in deterministic order so repeated clicks keep the same pin.
        if (string.CompareOrdinal(symbolA, symbolB) <= 0)
        {
            PinnedSymbolA = symbolA;
            PinnedSymbolB = symbolB;
        }
        else
        {
            PinnedSymbolA = symbolB;
            PinnedSymbolB = symbolA;
        }

        // Pinning should open human-friendly detail for one side of selected pair.
        if (Selected.Any(x => x.Symbol == symbolA))
        {
            LoadSymbol(symbolA);
        }
    }

    /// <summary>
    /// Null unless both pinned symbols are set and the pair has stats from the last run.
    /// </summary>
    private PairWindowStats PinnedPair =>
        string.IsNullOrWhiteSpace(PinnedSymbolA) || string.IsNullOrWhiteSpace(PinnedSymbolB)
            ? null
            : (PairStatsByKey.TryGetValue(CreatePairKey(PinnedSymbolA, PinnedSymbolB), out var stats) ? stats : null);

    /// <summary>
    /// Clears the pin when the window is empty and keeps an existing pin. Otherwise it pins the
    /// pair with the largest absolute correlation; for rows at 0.6 and -0.85 it picks the -0.85
    /// pair.
    /// </summary>
    private void PinDefaultPair()
    {
        if (Loaded.Length == 0)
        {
            PinnedSymbolA = null;
            PinnedSymbolB = null;
            return;
        }

        if (!string.IsNullOrWhiteSpace(PinnedSymbolA) && !string.IsNullOrWhiteSpace(PinnedSymbolB))
        {
            return;
        }

        var strongest = Loaded
            .OrderByDescending(x => Math.Abs(x.CoRelationValue))
            .FirstOrDefault();

        if (strongest != null)
        {
            PinPair(strongest.SymbolA, strongest.SymbolB);
        }
    }

    /// <summary>
    /// Fills each pair's window values from all five result arrays. It then derives std and range
    /// from the four dated windows and refreshes the filter rows from the new stats.
    /// </summary>
    private void BuildPairStats()
    {
        PairStatsByKey.Clear();

        AddSnapshot(relationResponse.Days1, (row, value) => row.Day1 = value);
        AddSnapshot(relationResponse.Days3, (row, value) => row.Day3 = value);
        AddSnapshot(relationResponse.Days7, (row, value) => row.Day7 = value);
        AddSnapshot(relationResponse.Days30, (row, value) => row.Day30 = value);
        AddSnapshot(relationResponse.Average, (row, value) => row.Average = value);

        foreach (var row in PairStatsByKey.Values)
        {
            row.Std = CalculateStd(row.Day1, row.Day3, row.Day7, row.Day30);
            row.Range = CalculateRange(row.Day1, row.Day3, row.Day7, row.Day30);
        }

        BuildFilterRows();
    }

    /// <summary>
    /// Makes one row per loaded result, with Std and Range taken from the pair's stats, sorted by
    /// absolute correlation descending. A pair missing from the stats gets Std and Range of 0.
    /// </summary>
    private void BuildFilterRows()
    {
        var rows = new List<FilterCorrelationRow>(Loaded.Length);
        foreach (var current in Loaded)
        {
            var key = CreatePairKey(current.SymbolA, current.SymbolB);
            if (!PairStatsByKey.TryGetValue(key, out var stats))
            {
                stats = new PairWindowStats
                {
                    SymbolA = current.SymbolA,
                    SymbolB = current.SymbolB,
                    Day1 = current.CoRelationValue,
                    Day3 = current.CoRelationValue,
                    Day7 = current.CoRelationValue,
                    Day30 = current.CoRelationValue,
                    Average = current.CoRelationValue,
                    Std = 0,
                    Range = 0
                };
            }

            rows.Add(new FilterCorrelationRow
            {
                SymbolA = current.SymbolA,
                SymbolB = current.SymbolB,
                CurrentValue = current.CoRelationValue,
                Std = stats.Std,
                Range = stats.Range
            });
        }

        FilterRows = [.. rows.OrderByDescending(x => Math.Abs(x.CurrentValue))];
    }

    /// <summary>
    /// A null window is skipped. Rows are merged by the order-independent key, creating stats on
    /// first sight. A later row for the same pair in one window overwrites the earlier value.
    /// </summary>
    private void AddSnapshot(ADFResult[] snapshots, Action<PairWindowStats, double> setter)
    {
        if (snapshots == null)
        {
            return;
        }

        foreach (var row in snapshots)
        {
            var key = CreatePairKey(row.SymbolA, row.SymbolB);
            if (!PairStatsByKey.TryGetValue(key, out var stats))
            {
                stats = new PairWindowStats
                {
                    SymbolA = row.SymbolA,
                    SymbolB = row.SymbolB
                };
                PairStatsByKey[key] = stats;
            }

            setter(stats, row.CoRelationValue);
        }
    }

    /// <summary>
    /// Orders the two symbols ordinally before joining, so both orders of a pair give the same key
    /// with the smaller symbol first.
    /// </summary>
    private static string CreatePairKey(string symbolA, string symbolB)
    {
        return string.CompareOrdinal(symbolA, symbolB) > 0
            ? $"{symbolB}|{symbolA}"
            : $"{symbolA}|{symbolB}";
    }

    /// <summary>
    /// Keeps CurrentSymbol if it is still in Selected and otherwise falls back to the first
    /// selected symbol. It then reloads details so they match the latest results.
    /// </summary>
    private void LoadDefaultSymbolDetails()
    {
        if (Selected.Length == 0)
        {
            CurrentSymbol = null;
            Points.Clear();
            return;
        }

        if (string.IsNullOrWhiteSpace(CurrentSymbol) ||
            Selected.All(x => x.Symbol != CurrentSymbol))
        {
            CurrentSymbol = Selected[0].Symbol;
        }

        if (!string.IsNullOrWhiteSpace(CurrentSymbol))
        {
            LoadSymbol(CurrentSymbol);
        }
    }

    /// <summary>
    /// Collects one pair's correlation in every window plus its spread across the dated windows;
    /// windows where the pair had no row stay at 0.
    /// </summary>
    private sealed class PairWindowStats
    {
        public string SymbolA { get; set; }
        public string SymbolB { get; set; }
        public double Day1 { get; set; }
        public double Day3 { get; set; }
        public double Day7 { get; set; }
        public double Day30 { get; set; }
        public double Average { get; set; }
        public double Std { get; set; }
        public double Range { get; set; }
    }

    /// <summary>
    /// One row of the filter table: a pair's value in the window being shown, along with its
    /// cross-window spread.
    /// </summary>
    private sealed class FilterCorrelationRow
    {
        public string SymbolA { get; set; }
        public string SymbolB { get; set; }
        public double CurrentValue { get; set; }
        public double Std { get; set; }
        public double Range { get; set; }
    }

    /// <summary>
    /// Detaches from the last subscribed list so it no longer holds a reference to this component
    /// through its handler.
    /// </summary>
    public void Dispose()
    {
        if (_subscribedInstruments != null)
        {
            _subscribedInstruments.CollectionChanged -= OnInstrumentCollectionChanged;
        }
    }
}
