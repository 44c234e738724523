/*
 * A Blazor component, built with a hand-written render tree, where the user picks active
 * instruments, a date range, a bucket size and a clustering method, then sees the resulting groups
 * in a searchable table beside a chart. Run goes through RunSelectedTestAsync: LoadMatrixAsync
 * checks the inputs, clamps the shared request, fetches price buckets from the injected history
 * engine, builds a MatrixTable and caches each column by symbol. A DBClusterTest method or the
 * portfolio routine then fills the clusters dictionary, which FilteredRows turns into table rows
 * on each read. Preview actions read the cached series and plot up to four lines indexed to 100,
 * or a single target-minus-hedge spread in portfolio mode.
 */
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.Tests;

public class ClusterComponent : ComponentBase
{
    /// <summary>
    /// The methods offered in the Method select. The first member, HDBScan, has value 0, so it is
    /// what selectedTestMethod holds before the user picks anything.
    /// </summary>
    public enum TestMethod
    {
        HDBScan,
        DBScan,
        KShape,
        DTW,
        KMeans,
        Portfolio
    }

    /// <summary>
    /// Page-scoped CSS emitted as raw markup at the top of the render tree. The content area leaves
    /// a 300px left margin for the sidebar. Below 1200px the results and preview panels stack into
    /// one column, and below 960px the sidebar margin is dropped.
    /// </summary>
    private const string PageStyles = """
        <style>
            .cl-shell {
                overflow: hidden;
            }

            .cl-content {
                margin-left: 300px;
                width: calc(100% - 300px);
                max-height: 100%;
                height: 100%;
                overflow-x: hidden;
                overflow-y: auto;
                padding: 16px 20px;
                box-sizing: border-box;
            }

            .cl-kpi {
                border: 1px solid rgba(148, 163, 184, 0.15);
                border-radius: 12px;
                background-color: #0f1116;
                padding: 10px 12px;
                min-height: 78px;
            }

            .cl-kpi-label {
                color: rgba(148, 163, 184, 0.8);
                font-size: 11px;
                letter-spacing: 0.08em;
                text-transform: uppercase;
            }

            .cl-kpi-value {
                color: #e2e8f0;
                font-size: 20px;
                line-height: 1.1;
                font-weight: 600;
            }

            .cl-grid {
                display: grid;
                grid-template-columns: minmax(300px, 38%) minmax(0, 1fr);
                gap: 12px;
                align-items: stretch;
            }

            .cl-panel {
                min-height: 430px;
                max-height: 68vh;
                overflow: hidden;
            }

            .cl-table-wrap {
                max-height: 65vh;
                overflow: auto;
            }

            .cl-chart-wrap {
                height: calc(100% - 32px);
                min-height: 320px;
            }

            @media (max-width: 1200px) {
                .cl-grid {
                    grid-template-columns: minmax(0, 1fr);
                }

                .cl-panel {
                    max-height: none;
                }
            }

            @media (max-width: 960px) {
                .cl-content {
                    margin-left: 0;
                    width: 100%;
                }
            }
        </style>
        """;

    /// <summary>
    /// Raw SVG path markup passed as the Icon of the per-row button that previews a cluster on the
    /// chart.
    /// </summary>
    private const string ShowChartIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3.5 18.49l6-6.01 4 4L22 6.92l-1.41-1.41-7.09 7.97-4-4L2 16.99z\"/>";
    /// <summary>
    /// Raw SVG path markup passed as the Icon of the per-row button that calls SelectPair with the
    /// row's symbols.
    /// </summary>
    private const string SelectAllIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 5h2V3c-1.1 0-2 .9-2 2zm0 8h2v-2H3v2zm4 8h2v-2H7v2zM3 9h2V7H3v2zm10-6h-2v2h2V3zm6 0v2h2c0-1.1-.9-2-2-2zM5 21v-2H3c0 1.1.9 2 2 2zm-2-4h2v-2H3v2zM9 3H7v2h2V3zm2 18h2v-2h-2v2zm8-8h2v-2h-2v2zm0 8c1.1 0 2-.9 2-2h-2v2zm0-12h2V7h-2v2zm0 8h2v-2h-2v2zm-4 4h2v-2h-2v2zm0-16h2V3h-2v2zM7 17h10V7H7v10zm2-8h6v6H9V9z\"/>";

    /// <summary>
    /// Set by the reference capture in BuildPreviewPanel, so it has no value until the first render
    /// has run. Every chart call below first checks it for null.
    /// </summary>
    private TradingViewChart chart = null!;
    /// <summary>
    /// True while a run is in progress. It disables the Run button, shows the progress bar, and
    /// makes a repeated RunSelectedTestAsync call return at once.
    /// </summary>
    private bool IsBusy;
    private TestMethod selectedTestMethod;

    [Inject]
    private ISnackbar _snack { get; set; } = null!;

    [Inject]
    private IHistoryEngine _history { get; set; } = null!;

    /// <summary>
    /// The instrument universe. Its IsActive flags decide which instruments are loaded and
    /// clustered, and SelectPair rewrites those flags.
    /// </summary>
    [Parameter]
    public ObservableList<InstrumentConfig> Instruments { get; set; } = new();

    [Parameter]
    public InstrumentGroup[] Groups { get; set; } = Array.Empty<InstrumentGroup>();

    [Parameter]
    public SourceInstrumentGroup[] SourceGroups { get; set; } = Array.Empty<SourceInstrumentGroup>();

    /// <summary>
    /// Caption under the sidebar form, chosen from the current method. The default arm only applies
    /// to a value outside the declared members.
    /// </summary>
    private string MethodDescription =>
        selectedTestMethod switch
        {
            TestMethod.DBScan => "Density-based clustering on annualized return/volatility features (epsilon controls neighborhood radius).",
            TestMethod.HDBScan => "Hierarchical density clustering on annualized return/volatility features.",
            TestMethod.KShape => "Shape-based clustering on aligned return time-series.",
            TestMethod.DTW => "DTW-based clustering on aligned return time-series (distance by temporal shape).",
            TestMethod.KMeans => "K-Means clustering on normalized aligned return time-series.",
            TestMethod.Portfolio => "Builds a hedge portfolio against a selected target and plots target-minus-portfolio spread.",
            _ => "Select a clustering method and run."
        };

    /// <summary>
    /// Writes the page frame: a fixed MudPaper shell whose child content is the sidebar, then a
    /// content column holding the top bar, the KPI row and a two-column grid with results and
    /// preview. The helpers all write into the same shell builder, so their literal sequence
    /// numbers are kept distinct and increasing (sidebar from 5, top bar from 133, KPIs from 161,
    /// results from 238, preview from 321). That keeps Blazor's diffing able to match frames from
    /// one render to the next.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, PageStyles);
        builder.OpenComponent<MudPaper>(1);
        builder.AddComponentParameter(2, "Style", "top:120px");
        builder.AddComponentParameter(3, "Class", "d-flex position-fixed end-0 bottom-0 start-0 cl-shell");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(shell =>
        {
            BuildSidebar(shell);

            // The content wrapper opens here and closes at the end of this lambda, after the grid
            // closes. The top bar, KPIs and grid therefore all nest inside it.
            shell.OpenElement(131, "div");
            shell.AddAttribute(132, "class", "kf-research-content cl-content");

            BuildTopBar(shell);
            BuildKpis(shell);

            shell.OpenElement(236, "div");
            shell.AddAttribute(237, "class", "cl-grid mt-2");
            BuildResultsPanel(shell);
            BuildPreviewPanel(shell);
            shell.CloseElement();

            shell.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Fills the instrument picker's ChildContent with the run parameters. Every field writes
    /// straight into the shared request or into component state through its ValueChanged callback,
    /// so the next run picks up the current form values with no separate submit step.
    /// </summary>
    private void BuildSidebar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TestPageInstrumentComponent>(5);
        builder.AddComponentParameter(6, "_groups", Groups);
        builder.AddComponentParameter(7, "SourceGroups", SourceGroups);
        builder.AddComponentParameter(8, "SelectedConfigs", Instruments);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudDatePicker>(10);
            content.AddComponentParameter(11, "Label", "Start");
            content.AddComponentParameter(12, "Margin", Margin.Dense);
            content.AddComponentParameter(13, "Variant", Variant.Outlined);
            content.AddComponentParameter(14, "Class", "my-2 p-0");
            content.AddComponentParameter(15, "Date", request.Start);
            // Date pickers work with DateTime?, so clearing a field stores null in the request.
            // LoadMatrixAsync rejects that case later.
            content.AddComponentParameter(16, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => request.Start = value));
            content.CloseComponent();

            content.OpenComponent<MudDatePicker>(18);
            content.AddComponentParameter(19, "Margin", Margin.Dense);
            content.AddComponentParameter(20, "Label", "End");
            content.AddComponentParameter(21, "Variant", Variant.Outlined);
            content.AddComponentParameter(22, "Class", "my-2 p-0");
            content.AddComponentParameter(23, "Date", request.End);
            content.AddComponentParameter(24, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => request.End = value));
            content.CloseComponent();

            // A minimum of 1 here matches the clamp in LoadMatrixAsync. The value is a bucket
            // length in seconds and goes to the history request unchanged.
            AddIntField(content, 26, "Bucket (sec)", 1, request.BucketSize, value => request.BucketSize = value);

            content.OpenComponent<MudSelect<TestMethod>>(35);
            content.AddComponentParameter(36, "Label", "Method");
            content.AddComponentParameter(37, "Margin", Margin.Dense);
            content.AddComponentParameter(38, "Variant", Variant.Outlined);
            content.AddComponentParameter(39, "Class", "my-2 p-0");
            content.AddComponentParameter(40, "Dense", true);
            content.AddComponentParameter(41, "Value", selectedTestMethod);
            // Changing the method re-renders the form, which shows or hides the Epsilon and Target
            // fields below and updates the Method KPI and the caption.
            content.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<TestMethod>(this, value => selectedTestMethod = value));
            content.AddAttribute(43, "ChildContent", (RenderFragment)(items =>
            {
                AddMethodItem(items, 44, TestMethod.HDBScan, "HDBScan");
                AddMethodItem(items, 49, TestMethod.DBScan, "DBScan");
                AddMethodItem(items, 54, TestMethod.KShape, "K-Shape");
                AddMethodItem(items, 59, TestMethod.DTW, "DTW");
                AddMethodItem(items, 64, TestMethod.KMeans, "K-Means");
                AddMethodItem(items, 69, TestMethod.Portfolio, "Portfolio");
            }));
            content.CloseComponent();

            AddIntField(content, 74, "Min Cluster Size", 1, request.MinClusterSize, value => request.MinClusterSize = value);
            AddIntField(content, 83, "Min Points", 1, request.MinPoints, value => request.MinPoints = value);

            // Epsilon is only shown for DBScan. Its own sequence numbers (91–99) keep the frames
            // around it matched when it appears or disappears.
            if (selectedTestMethod == TestMethod.DBScan)
            {
                content.OpenComponent<MudNumericField<double>>(91);
                content.AddComponentParameter(92, "Label", "Epsilon");
                content.AddComponentParameter(93, "Margin", Margin.Dense);
                content.AddComponentParameter(94, "Variant", Variant.Outlined);
                content.AddComponentParameter(95, "Class", "my-2 p-0");
                content.AddComponentParameter(96, "Min", 0.001);
                content.AddComponentParameter(97, "Step", 0.01);
                content.AddComponentParameter(98, "Value", request.Epsilon);
                content.AddComponentParameter(99, "ValueChanged", EventCallback.Factory.Create<double>(this, value => request.Epsilon = value));
                content.CloseComponent();
            }

            // Target is only shown in portfolio mode. RunSelectedTestAsync refuses to run that
            // mode until a target with a non-blank Identifier is chosen.
            if (selectedTestMethod == TestMethod.Portfolio)
            {
                content.OpenComponent<MudSelect<InstrumentConfig>>(100);
                content.AddComponentParameter(101, "Label", "Target");
                content.AddComponentParameter(102, "Margin", Margin.Dense);
                content.AddComponentParameter(103, "Variant", Variant.Outlined);
                content.AddComponentParameter(104, "Class", "my-2 p-0");
                content.AddComponentParameter(105, "Dense", true);
                content.AddComponentParameter(106, "Value", TargetConfig);
                content.AddComponentParameter(107, "ValueChanged", EventCallback.Factory.Create<InstrumentConfig>(this, value => TargetConfig = value));
                content.AddAttribute(108, "ChildContent", (RenderFragment)(items =>
                {
                    // Only active instruments are offered, sorted by Symbol, so the target always
                    // comes from the set that LoadMatrixAsync will fetch.
                    foreach (var item in Instruments.Where(x => x.IsActive).OrderBy(x => x.Symbol))
                    {
                        items.OpenComponent<MudSelectItem<InstrumentConfig>>(109);
                        items.AddComponentParameter(110, "Value", item);
                        items.AddAttribute(111, "ChildContent", (RenderFragment)(text => text.AddContent(112, item.Symbol)));
                        items.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }

            // A minimum of 2 matches the Math.Max(2, …) clamp applied before each run.
            AddIntField(content, 113, "Number of Clusters", 2, request.NumberOfClusters, value => request.NumberOfClusters = value);

            content.OpenComponent<MudDivider>(122);
            content.AddComponentParameter(123, "Class", "my-2");
            content.CloseComponent();

            content.OpenComponent<MudText>(125);
            content.AddComponentParameter(126, "Typo", Typo.caption);
            content.AddComponentParameter(127, "Class", "kf-muted");
            content.AddAttribute(128, "ChildContent", (RenderFragment)(text => text.AddContent(129, MethodDescription)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits one outlined integer field. OpenRegion gives the caller a single outer sequence
    /// number, and numbering inside restarts at 0. That is why the same helper can be called
    /// several times in one builder without any sequence clash. The setter runs through an
    /// EventCallback bound to this component, so the component re-renders after each edit.
    /// </summary>
    private void AddIntField(RenderTreeBuilder builder, int sequence, string label, int min, int value, Action<int> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudNumericField<int>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Margin", Margin.Dense);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddComponentParameter(4, "Class", "my-2 p-0");
        builder.AddComponentParameter(5, "Min", min);
        builder.AddComponentParameter(6, "Value", value);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, setter));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// One option for the Method select, wrapped in a region so each call needs only one outer
    /// sequence number.
    /// </summary>
    private static void AddMethodItem(RenderTreeBuilder builder, int sequence, TestMethod method, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<TestMethod>>(0);
        builder.AddComponentParameter(1, "Value", method);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Title with the current Status line and the Run button. The linear progress bar is emitted
    /// below the bar only while IsBusy is true.
    /// </summary>
    private void BuildTopBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(133);
        builder.AddComponentParameter(134, "Class", "kf-topbar");
        builder.AddAttribute(135, "ChildContent", (RenderFragment)(bar =>
        {
            bar.OpenComponent<MudStack>(136);
            bar.AddComponentParameter(137, "Spacing", 0);
            bar.AddAttribute(138, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(139);
                stack.AddComponentParameter(140, "Typo", Typo.h5);
                stack.AddAttribute(141, "ChildContent", (RenderFragment)(text => text.AddContent(142, "Cluster Map")));
                stack.CloseComponent();

                stack.OpenComponent<MudText>(144);
                stack.AddComponentParameter(145, "Typo", Typo.caption);
                stack.AddComponentParameter(146, "Class", "kf-muted");
                stack.AddAttribute(147, "ChildContent", (RenderFragment)(text => text.AddContent(148, Status)));
                stack.CloseComponent();
            }));
            bar.CloseComponent();

            bar.OpenComponent<MudButton>(150);
            bar.AddComponentParameter(151, "Variant", Variant.Filled);
            bar.AddComponentParameter(152, "Color", Color.Primary);
            bar.AddComponentParameter(153, "Disabled", IsBusy);
            bar.AddComponentParameter(154, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunSelectedTestAsync));
            bar.AddAttribute(155, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(156, "\n                Run\n            ")));
            bar.CloseComponent();
        }));
        builder.CloseComponent();

        if (IsBusy)
        {
            builder.OpenComponent<MudProgressLinear>(157);
            builder.AddComponentParameter(158, "Color", Color.Primary);
            builder.AddComponentParameter(159, "Indeterminate", true);
            builder.AddComponentParameter(160, "Class", "mt-1");
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Six summary tiles. The values are read at render time, so they change as soon as the form or
    /// the clusters dictionary changes.
    /// </summary>
    private void BuildKpis(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(161);
        builder.AddComponentParameter(162, "Class", "mt-2");
        builder.AddAttribute(163, "ChildContent", (RenderFragment)(grid =>
        {
            AddKpi(grid, 164, "Active Universe", ActiveInstrumentCount);
            // The enum is passed as object and shown through its ToString, for example "KMeans".
            AddKpi(grid, 176, "Method", selectedTestMethod);
            AddKpi(grid, 188, "Clusters", ClusterCount);
            AddKpi(grid, 200, "Covered Symbols", CoveredSymbolCount);
            AddKpi(grid, 212, "Bucket", request.BucketSize);
            AddKpi(grid, 224, "K Request", request.NumberOfClusters);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// One KPI tile in a responsive MudItem: 6 of 12 columns on extra-small screens, 4 on small and
    /// 2 from medium up, so the six tiles fill one row at medium width.
    /// </summary>
    private static void AddKpi(RenderTreeBuilder builder, int sequence, string label, object value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 6);
        builder.AddComponentParameter(2, "sm", 4);
        builder.AddComponentParameter(3, "md", 2);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenElement(0, "div");
            item.AddAttribute(1, "class", "cl-kpi");
            item.OpenElement(2, "div");
            item.AddAttribute(3, "class", "cl-kpi-label");
            item.AddContent(4, label);
            item.CloseElement();
            item.OpenElement(5, "div");
            item.AddAttribute(6, "class", "cl-kpi-value");
            item.AddContent(7, value);
            item.CloseElement();
            item.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Results card: a header with a live search box, then either the cluster table or a hint when
    /// there are no rows. The search box is Immediate, so each keystroke sets SearchText and
    /// re-renders, which refilters FilteredRows.
    /// </summary>
    private void BuildResultsPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(238);
        builder.AddComponentParameter(239, "Class", "kf-card cl-panel");
        builder.AddAttribute(240, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudStack>(241);
            panel.AddComponentParameter(242, "Row", true);
            panel.AddComponentParameter(243, "AlignItems", AlignItems.Center);
            panel.AddComponentParameter(244, "Justify", Justify.SpaceBetween);
            panel.AddAttribute(245, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(246);
                header.AddComponentParameter(247, "Typo", Typo.subtitle1);
                header.AddAttribute(248, "ChildContent", (RenderFragment)(text => text.AddContent(249, "Cluster Output")));
                header.CloseComponent();

                header.OpenComponent<MudTextField<string>>(251);
                header.AddComponentParameter(252, "Margin", Margin.Dense);
                header.AddComponentParameter(253, "Variant", Variant.Outlined);
                header.AddComponentParameter(254, "Placeholder", "Search cluster/symbol...");
                header.AddComponentParameter(255, "Immediate", true);
                header.AddComponentParameter(256, "Style", "max-width:260px;");
                header.AddComponentParameter(257, "Value", SearchText);
                header.AddComponentParameter(258, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SearchText = value));
                header.CloseComponent();
            }));
            panel.CloseComponent();

            panel.OpenElement(260, "div");
            panel.AddAttribute(261, "class", "cl-table-wrap mt-2");
            if (FilteredRows.Any())
            {
                panel.OpenComponent<MudTable<ClusterResultRow>>(262);
                panel.AddComponentParameter(263, "Items", FilteredRows);
                panel.AddComponentParameter(264, "Dense", true);
                panel.AddComponentParameter(265, "Hover", true);
                panel.AddComponentParameter(266, "FixedHeader", true);
                panel.AddComponentParameter(267, "Height", "58vh");
                panel.AddComponentParameter(268, "Striped", true);
                panel.AddAttribute(269, "HeaderContent", (RenderFragment)(head =>
                {
                    AddHeaderCell(head, 270, "Cluster");
                    AddHeaderCell(head, 274, "Count");
                    AddHeaderCell(head, 278, "Symbols");
                    AddHeaderCell(head, 282, "Action");
                }));
                // RenderFragment<ClusterResultRow>: for each row the table calls this with the
                // item, and it returns the fragment that writes that row's cells.
                panel.AddAttribute(285, "RowTemplate", (RenderFragment<ClusterResultRow>)(row => cells =>
                {
                    AddCell(cells, 286, "Cluster", row.Cluster);
                    AddCell(cells, 291, "Count", row.Count);
                    // Shows the unparsed, sorted entries. The Symbols array holds only the text
                    // before any ':', so weight labels stay visible here.
                    AddCell(cells, 296, "Symbols", row.DisplayLine);

                    cells.OpenComponent<MudTd>(301);
                    cells.AddComponentParameter(302, "DataLabel", "Action");
                    cells.AddAttribute(303, "ChildContent", (RenderFragment)(actions =>
                    {
                        actions.OpenComponent<MudIconButton>(304);
                        actions.AddComponentParameter(305, "Icon", ShowChartIcon);
                        actions.AddComponentParameter(306, "Color", Color.Primary);
                        actions.AddComponentParameter(307, "Size", Size.Small);
                        // Each lambda captures its own row, so the button previews the row it sits
                        // in.
                        actions.AddComponentParameter(308, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreviewClusterAsync(row)));
                        actions.CloseComponent();

                        actions.OpenComponent<MudIconButton>(310);
                        actions.AddComponentParameter(311, "Icon", SelectAllIcon);
                        actions.AddComponentParameter(312, "Color", Color.Secondary);
                        actions.AddComponentParameter(313, "Size", Size.Small);
                        // Passes the parsed symbols, so portfolio entries such as "ABC: 0.1234"
                        // match instrument symbols as "ABC".
                        actions.AddComponentParameter(314, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPair(row.Symbols)));
                        actions.CloseComponent();
                    }));
                    cells.CloseComponent();
                }));
                panel.CloseComponent();
            }
            else
            {
                panel.OpenComponent<MudText>(315);
                panel.AddComponentParameter(316, "Typo", Typo.caption);
                panel.AddComponentParameter(317, "Class", "kf-muted");
                panel.AddAttribute(318, "ChildContent", (RenderFragment)(text => text.AddContent(319, "Run a method to populate clusters.")));
                panel.CloseComponent();
            }
            panel.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Header cell in its own region, so one outer sequence number covers it.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Data cell. DataLabel is the caption MudTable shows for this cell when it lays rows out
    /// stacked on narrow screens.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string label, object value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", label);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Preview card whose title and subtitle are set by the preview routines, followed by the chart
    /// host.
    /// </summary>
    private void BuildPreviewPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(321);
        builder.AddComponentParameter(322, "Class", "kf-card cl-panel");
        builder.AddAttribute(323, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudStack>(324);
            panel.AddComponentParameter(325, "Row", true);
            panel.AddComponentParameter(326, "AlignItems", AlignItems.Center);
            panel.AddComponentParameter(327, "Justify", Justify.SpaceBetween);
            panel.AddAttribute(328, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(329);
                header.AddComponentParameter(330, "Typo", Typo.subtitle1);
                header.AddAttribute(331, "ChildContent", (RenderFragment)(text => text.AddContent(332, PreviewTitle)));
                header.CloseComponent();

                header.OpenComponent<MudText>(334);
                header.AddComponentParameter(335, "Typo", Typo.caption);
                header.AddComponentParameter(336, "Class", "kf-muted");
                header.AddAttribute(337, "ChildContent", (RenderFragment)(text => text.AddContent(338, PreviewSubtitle)));
                header.CloseComponent();
            }));
            panel.CloseComponent();

            panel.OpenElement(340, "div");
            panel.AddAttribute(341, "class", "cl-chart-wrap mt-2");
            panel.OpenComponent<TradingViewChart>(342);
            panel.AddComponentParameter(343, "Class", "h-100");
            // Stores the rendered TradingViewChart instance in the chart field once the component
            // exists.
            panel.AddComponentReferenceCapture(344, reference => chart = (TradingViewChart)reference);
            panel.CloseComponent();
            panel.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Default inputs: the last seven days up to today's UTC midnight, 60-second buckets, and
    /// clustering parameters that already satisfy the clamps in LoadMatrixAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        request.Start = DateTime.UtcNow.Date.AddDays(-7);
        request.End = DateTime.UtcNow.Date;
        request.BucketSize = 60;
        request.MinClusterSize = 2;
        request.MinPoints = 3;
        request.Epsilon = 0.5;
        request.NumberOfClusters = 3;
    }

    /// <summary>
    /// Entry point of the Run button. Data is loaded and the portfolio target is checked before
    /// IsBusy is set. The clusters dictionary is then emptied, so KPIs and the table show no stale
    /// result while the method runs. A method that throws is caught here: the error goes to the
    /// snackbar, the status turns to Failed and the clusters are emptied again.
    /// </summary>
    private async Task RunSelectedTestAsync()
    {
        if (IsBusy)
            return;

        // A null payload means LoadMatrixAsync has already shown a warning, so nothing else is
        // reported here.
        var payload = await LoadMatrixAsync();
        if (payload == null)
            return;

        if (selectedTestMethod == TestMethod.Portfolio)
        {
            if (TargetConfig == null || string.IsNullOrWhiteSpace(TargetConfig.Identifier))
            {
                _snack.Add("Select a target instrument for portfolio mode.", Severity.Warning);
                return;
            }
        }

        IsBusy = true;
        Status = $"Running {selectedTestMethod}...";
        clusters = new(StringComparer.Ordinal);

        try
        {
            // This is only a notice. The run still goes ahead with any number of rows.
            if ((selectedTestMethod == TestMethod.KShape || selectedTestMethod == TestMethod.DTW)
                && payload.Table.Rows.Count > MaxSafeSeriesRowsForWasm)
            {
                _snack.Add("Large series detected. K-Shape/DTW may be slow in WASM; consider larger bucket size.", Severity.Info);
            }

            // Each clustering method replaces the clusters dictionary and then previews the top
            // row. Portfolio mode fills the dictionary itself with one "Weights" entry.
            switch (selectedTestMethod)
            {
                case TestMethod.HDBScan:
                    clusters = DBClusterTest.RunHDBTest(payload.Table, request, payload.Configs);
                    await PreviewFirstClusterAsync();
                    break;
                case TestMethod.DBScan:
                    clusters = DBClusterTest.RunDBTest(payload.Table, request, payload.Configs);
                    await PreviewFirstClusterAsync();
                    break;
                case TestMethod.KShape:
                    // The same seeded Random instance is passed to every run, so its sequence
                    // carries on from one run to the next instead of restarting.
                    clusters = DBClusterTest.RunKShapeTest(payload.Table, request, payload.Configs, random);
                    await PreviewFirstClusterAsync();
                    break;
                case TestMethod.DTW:
                    clusters = DBClusterTest.RunDTWTest(payload.Table, request, payload.Configs, random);
                    await PreviewFirstClusterAsync();
                    break;
                case TestMethod.KMeans:
                    clusters = DBClusterTest.RunKMeansTest(payload.Table, request, payload.Configs, random);
                    await PreviewFirstClusterAsync();
                    break;
                case TestMethod.Portfolio:
                    await RunPortfolioAsync(payload);
                    break;
                default:
                    break;
            }

            // In portfolio mode this reports 1, the single "Weights" entry.
            Status = $"Completed {selectedTestMethod}. Clusters: {ClusterCount}.";
        }
        catch (Exception ex)
        {
            Status = $"Failed {selectedTestMethod}.";
            _snack.Add($"{selectedTestMethod} failed: {ex.Message}", Severity.Error);
            clusters = new(StringComparer.Ordinal);
        }
        finally
        {
            IsBusy = false;
            // Forces a render of the final state after the awaits above.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Checks and normalizes the inputs, fetches history, and returns the aligned matrix together
    /// with the configs it was built from. Every failed check shows a warning and returns null. At
    /// least two active instruments, a complete ordered date range, and at least two columns and
    /// two rows after alignment are required.
    /// </summary>
    private async Task<MatrixPayload?> LoadMatrixAsync()
    {
        var configs = Instruments.Where(x => x.IsActive).ToArray();
        if (configs.Length < 2)
        {
            _snack.Add("Select at least 2 active instruments.", Severity.Warning);
            return null;
        }

        if (request.Start == null || request.End == null || request.Start > request.End)
        {
            _snack.Add("Invalid date range. Set a valid start and end date.", Severity.Warning);
            return null;
        }

        // The clamps write back into the shared request, so the form shows the corrected values
        // after the run. For example, a cluster count of 1 becomes 2, and a bucket of 0 becomes 1.
        request.BucketSize = Math.Max(1, request.BucketSize);
        request.MinClusterSize = Math.Max(1, request.MinClusterSize);
        request.MinPoints = Math.Max(1, request.MinPoints);
        request.NumberOfClusters = Math.Max(2, request.NumberOfClusters);
        // Symbols carries instrument identifiers, not display symbols, in the order of the active
        // configs.
        request.Symbols = configs.Select(x => x.Identifier).ToArray();

        var historyRequest = new HistoryRequest
        {
            Start = request.Start.Value,
            End = request.End.Value,
            Bucket = request.BucketSize,
            Configs = configs
        };

        var historyResponse = await _history.GetPriceBuckets(historyRequest);
        // A failed response is treated like an empty one. A successful response with null Data is
        // caught by the null check below.
        var buckets = historyResponse.Success
            ? historyResponse.Data
            : Array.Empty<Bucket>();

        if (buckets == null || buckets.Length == 0)
        {
            // Shows the engine's error text when it gives one, and otherwise a generic message.
            _snack.Add(historyResponse.Error ?? "No history data available for selected inputs.", Severity.Warning);
            return null;
        }

        var matrix = new MatrixTable(buckets);
        if (matrix.Columns.Count < 2 || matrix.Rows.Count < 2)
        {
            _snack.Add("Not enough aligned bars for clustering.", Severity.Warning);
            return null;
        }

        // Refreshes the preview cache only when the load succeeded. A failed load leaves the
        // series from the previous run in place.
        CacheSeries(matrix, configs);
        return new MatrixPayload { Configs = configs, Table = matrix };
    }

    /// <summary>
    /// Rebuilds the symbol-keyed series cache from the matrix columns. Each column key is matched
    /// against config identifiers, and its Symbol is used, or the raw key when no config matches.
    /// If two configs share a symbol, the column met later overwrites the earlier one.
    /// </summary>
    private void CacheSeries(MatrixTable table, InstrumentConfig[] configs)
    {
        _seriesBySymbol.Clear();

        foreach (var col in table.Columns)
        {
            var symbol = configs.FirstOrDefault(x => x.Identifier == col.Key)?.Symbol ?? col.Key;
            _seriesBySymbol[symbol] = col.Value;
        }
    }

    /// <summary>
    /// Gets hedge weights for the target, lists them by symbol as a single "Weights" cluster, and
    /// plots the target's close minus a fixed-quantity hedge basket. The first weight is paired
    /// with the first non-target column key, the second with the second, and so on. Every loop
    /// stops at the shorter of the two arrays. An exception thrown here is reported by
    /// RunSelectedTestAsync as a failed run.
    /// </summary>
    private async Task RunPortfolioAsync(MatrixPayload payload)
    {
        if (!payload.Table.Columns.TryGetValue(TargetConfig!.Identifier!, out var y) || y.Count < 2)
            throw new Exception("Selected target is missing from aligned history.");

        // Passes the matrix, the target identifier and request.MinClusterSize, and uses the result
        // as one weight per hedge column in the order described above.
        var weights = PortfolioOptimization.OptimizePortfolio(payload.Table, TargetConfig.Identifier!, request.MinClusterSize);
        var hedgeIds = payload.Table.Columns.Keys
            .Where(x => !string.Equals(x, TargetConfig.Identifier, StringComparison.Ordinal))
            .ToArray();

        var weightDisplay = new List<string>();
        for (var i = 0; i < weights.Length && i < hedgeIds.Length; i++)
        {
            var symbol = payload.Configs.FirstOrDefault(x => x.Identifier == hedgeIds[i])?.Symbol ?? hedgeIds[i];
            weightDisplay.Add($"{symbol}: {weights[i]:N4}");
        }

        clusters = new(StringComparer.Ordinal)
        {
            { "Weights", weightDisplay.ToArray() }
        };

        // The target's first close is the notional the hedge is sized to. A non-positive or
        // non-finite close falls back to 1 so the quantities stay finite.
        var baseline = y[0].Close;
        if (baseline <= 0 || !double.IsFinite(baseline))
            baseline = 1;

        // Quantity of each hedge chosen so that its first-bar value equals weight × target
        // notional. For example, a target at 100, a weight of 0.5 and a hedge first close of 20
        // give a quantity of 2.5, so that hedge is worth 50 on bar 0. A hedge whose first close is
        // unusable gets 0 and adds nothing.
        var quantities = new double[weights.Length];
        for (var h = 0; h < weights.Length && h < hedgeIds.Length; h++)
        {
            var hedgeBase = payload.Table.Columns[hedgeIds[h]][0].Close;
            quantities[h] = hedgeBase > 0 && double.IsFinite(hedgeBase) ? (baseline * weights[h]) / hedgeBase : 0;
        }

        var spread = new List<ChartContent>(payload.Table.Rows.Count);
        // At each row the spread is the target close minus the sum of hedge close × quantity. With
        // a single hedge of weight 1, the spread therefore starts at 0 on bar 0.
        for (var i = 0; i < payload.Table.Rows.Count && i < y.Count; i++)
        {
            var hedgeValue = 0d;
            for (var h = 0; h < quantities.Length && h < hedgeIds.Length; h++)
            {
                var hedgeSeries = payload.Table.Columns[hedgeIds[h]];
                if (i < hedgeSeries.Count)
                    hedgeValue += hedgeSeries[i].Close * quantities[h];
            }

            spread.Add(new ChartContent("Difference", y[i].Close - hedgeValue, y[i].DateTime));
        }

        // Thins the spread to at most MaxPreviewPoints before it is sent to the chart.
        spread = Downsample(spread, MaxPreviewPoints);

        PreviewTitle = $"Portfolio Spread: {TargetConfig.Symbol}";
        PreviewSubtitle = "Target - Hedged Portfolio";
        // Title and subtitle are updated even when the chart has not been captured. Only the
        // drawing is skipped in that case.
        if (chart != null)
        {
            await chart.Clear();
            await chart.CreateLine(new ChartHandler
            {
                DisplayName = "Target - Portfolio",
                Color = MudBlazor.Colors.Cyan.Accent2
            }, spread.ToArray());
        }
    }

    /// <summary>
    /// Previews the top row under the current sort and search filter. When no row is left it only
    /// clears the chart and keeps the previous title.
    /// </summary>
    private async Task PreviewFirstClusterAsync()
    {
        var first = FilteredRows.FirstOrDefault();
        if (first != null)
            await PreviewClusterAsync(first);
        else if (chart != null)
            await chart.Clear();
    }

    /// <summary>
    /// Plots up to the first four symbols of a row, each indexed to 100. A symbol is skipped when
    /// it has no cached series under exactly that key or fewer than two points. The color is picked
    /// by how many lines have been drawn, not by position in the row, so the four lines get the
    /// four palette entries in order. The subtitle says when nothing could be drawn.
    /// </summary>
    private async Task PreviewClusterAsync(ClusterResultRow row)
    {
        if (row == null || row.Symbols == null || row.Symbols.Length == 0 || chart == null)
            return;

        await chart.Clear();

        var plotted = 0;
        foreach (var symbol in row.Symbols.Take(4))
        {
            if (!_seriesBySymbol.TryGetValue(symbol, out var series) || series == null || series.Count < 2)
                continue;

            var normalized = BuildIndexedSeries(series, symbol);
            if (normalized.Count == 0)
                continue;

            await chart.CreateLine(new ChartHandler
            {
                DisplayName = symbol,
                Precision = 3,
                Color = _previewColors[plotted % _previewColors.Length]
            }, normalized.ToArray());
            plotted++;
        }

        PreviewTitle = $"Preview: {row.Cluster}";
        PreviewSubtitle = plotted > 0 ? "Normalized to 100" : "No plottable data in selected cluster.";
    }

    /// <summary>
    /// Scales each close by the first positive finite close, so that bar becomes 100. For example,
    /// closes 50, 55, 45 map to 100, 110, 90. Null, non-finite and non-positive bars are dropped
    /// rather than zeroed, and a series without any usable close gives an empty list.
    /// </summary>
    private static List<ChartContent> BuildIndexedSeries(IReadOnlyList<Bucket> series, string name)
    {
        var points = new List<ChartContent>();
        if (series == null || series.Count == 0)
            return points;

        var baseline = series.FirstOrDefault(x => x != null && double.IsFinite(x.Close) && x.Close > 0)?.Close ?? 0d;
        if (baseline <= 0)
            return points;

        foreach (var bucket in series)
        {
            if (bucket == null || !double.IsFinite(bucket.Close) || bucket.Close <= 0)
                continue;

            points.Add(new ChartContent(name, (bucket.Close / baseline) * 100.0, bucket.DateTime));
        }

        return Downsample(points, MaxPreviewPoints);
    }

    /// <summary>
    /// Keeps the first and last points and picks maxPoints − 2 evenly spaced points between them by
    /// rounding i × stride. For example, 10 points with maxPoints 4 give a stride of 3 and keep
    /// indexes 0, 3, 6 and 9. The clamp to [1, Count − 2] keeps inner picks off the endpoints.
    /// Short inputs, or a maxPoints below 3, are returned as a copy.
    /// </summary>
    private static List<ChartContent> Downsample(IReadOnlyList<ChartContent> source, int maxPoints)
    {
        if (source == null || source.Count == 0 || maxPoints < 3 || source.Count <= maxPoints)
            return source != null ? source.ToList() : new List<ChartContent>();

        var sampled = new List<ChartContent>(maxPoints) { source[0] };
        var stride = (source.Count - 1d) / (maxPoints - 1d);
        for (var i = 1; i < maxPoints - 1; i++)
        {
            var index = (int)Math.Round(i * stride);
            index = Math.Clamp(index, 1, source.Count - 2);
            sampled.Add(source[index]);
        }

        sampled.Add(source[^1]);
        return sampled;
    }

    /// <summary>
    /// Takes the text before the first ':', trimmed, or the whole trimmed value when there is no
    /// colon. For example, "ABC: 0.1234" becomes "ABC". Blank input gives an empty string.
    /// </summary>
    private static string ParseSymbolToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var split = value.IndexOf(':');
        return split < 0 ? value.Trim() : value[..split].Trim();
    }

    /// <summary>
    /// Makes the given symbols the active set. Matching is case-insensitive, and every instrument
    /// whose Symbol is not in the set is deactivated. Null or empty input changes nothing.
    /// </summary>
    private void SelectPair(string[] symbols)
    {
        if (symbols == null || symbols.Length == 0)
            return;

        var pairSymbols = new HashSet<string>(symbols, StringComparer.OrdinalIgnoreCase);
        foreach (var instrument in Instruments)
            instrument.IsActive = pairSymbols.Contains(instrument.Symbol);

        // Called once, after every flag has been set.
        Instruments.CompleteUpdate();
    }

    /// <summary>
    /// One table row built from a clusters entry. Symbols holds the parsed, distinct names and
    /// DisplayLine the raw entries.
    /// </summary>
    private sealed class ClusterResultRow
    {
        public string Cluster { get; set; } = string.Empty;
        public string[] Symbols { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Counts parsed distinct symbols, so duplicate entries in a cluster are counted once.
        /// </summary>
        public int Count => Symbols?.Length ?? 0;
        public string DisplayLine { get; set; } = string.Empty;
    }

    /// <summary>
    /// What LoadMatrixAsync hands to the run: the active configs and the aligned matrix built from
    /// their buckets.
    /// </summary>
    private sealed class MatrixPayload
    {
        public InstrumentConfig[] Configs { get; set; } = Array.Empty<InstrumentConfig>();
        public MatrixTable Table { get; set; } = null!;
    }

    /// <summary>
    /// Cluster name to member entries. Ordinal keys, so names differing only in case stay separate
    /// rows.
    /// </summary>
    private Dictionary<string, string[]> clusters = new(StringComparer.Ordinal);
    /// <summary>
    /// One request instance shared by the form bindings, the KPI tiles and every run, which reads
    /// it as edited and clamped.
    /// </summary>
    private readonly CointegrationRequest request = new();
    private string SearchText { get; set; } = string.Empty;
    private string Status { get; set; } = "Configure parameters and run.";
    private string PreviewTitle { get; set; } = "Cluster Preview";
    private string PreviewSubtitle { get; set; } = "Select a row to preview normalized paths.";

    private int ActiveInstrumentCount => Instruments?.Count(x => x.IsActive) ?? 0;
    private int ClusterCount => clusters?.Count ?? 0;
    /// <summary>
    /// Counts raw entries across clusters, so a symbol listed in two clusters is counted twice.
    /// </summary>
    private int CoveredSymbolCount => clusters?.Values.Sum(x => x?.Length ?? 0) ?? 0;

    /// <summary>
    /// Fixed seed, passed to the K-Shape, DTW and K-Means runs.
    /// </summary>
    private readonly Random random = new(42);
    /// <summary>
    /// Filled by CacheSeries, keyed by display symbol. Ordinal keys, so lookups need an exact case
    /// match.
    /// </summary>
    private readonly Dictionary<string, List<Bucket>> _seriesBySymbol = new(StringComparer.Ordinal);
    /// <summary>
    /// Four preview line colors, one per symbol that PreviewClusterAsync can plot.
    /// </summary>
    private readonly string[] _previewColors = ["#27F2D3", "#FFC857", "#FF6F91", "#7DD3FC"];
    /// <summary>
    /// Cap on chart points for both the indexed previews and the portfolio spread.
    /// </summary>
    private const int MaxPreviewPoints = 1400;
    private const int MaxSafeSeriesRowsForWasm = 5000;

    /// <summary>
    /// Starts without a value. RunSelectedTestAsync checks it before portfolio mode runs.
    /// </summary>
    private InstrumentConfig TargetConfig { get; set; } = null!;

    /// <summary>
    /// Recomputed on every access from clusters and SearchText. It is a lazy query, so each read
    /// re-sorts and re-parses, for example the Any() check and then the table's Items.
    /// </summary>
    private IEnumerable<ClusterResultRow> FilteredRows
    {
        get
        {
            if (clusters == null || clusters.Count == 0)
                return Enumerable.Empty<ClusterResultRow>();

            // Each cluster becomes one row, sorted by symbol count descending and then by cluster
            // name in ordinal order.
            var rows = clusters
                .Select(x =>
                {
                    // Blank entries are dropped before display and parsing. The raw entries are
                    // sorted so DisplayLine lists them in a stable order.
                    var rawSymbols = (x.Value ?? Array.Empty<string>())
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .OrderBy(s => s)
                        .ToArray();
                    // Parsing can make two raw entries the same, for example "ABC" and "ABC: 0.5",
                    // so Distinct runs after the parse.
                    var symbols = rawSymbols
                        .Select(ParseSymbolToken)
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(s => s)
                        .ToArray();

                    return new ClusterResultRow
                    {
                        Cluster = x.Key,
                        Symbols = symbols,
                        DisplayLine = string.Join(", ", rawSymbols)
                    };
                })
                .OrderByDescending(x => x.Count)
                .ThenBy(x => x.Cluster, StringComparer.Ordinal);

            // Search matches case-insensitively on the cluster name or the raw display line, so
            // weight values and unparsed entries can be searched too.
            if (string.IsNullOrWhiteSpace(SearchText))
                return rows;

            return rows.Where(x =>
                x.Cluster.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || x.DisplayLine.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        }
    }
}
