/*
 * Runs a Johansen cointegration test on the active instruments, fits an OU model to the resulting
 * spread, and renders the verdict, diagnostic cards, a spread chart and detail views in a
 * hand-built MudBlazor render tree. The Run button calls RunAction, which validates the inputs and
 * fetches price buckets through the history engine into a MatrixTable. It then gets the regime
 * estimate and diagnostics, and runs the VECM estimation, the OU fits and the summary in that
 * order before plotting the spread with rolling bands. Every card, panel and tab reads its values
 * from private fields that RunAction and the helpers it calls overwrite. A subscription to the
 * Instruments collection compares the active instruments with those of the last run and shows a
 * warning when they differ.
 */
using System.Globalization;
using Lanrafen.Model.Configs;
using Lanrafen.Model.App;
using Lanrafen.Model.Core;
using Lanrafen.Analytics.IntegrationEngines;
using MathNet.Numerics.LinearAlgebra;
using Lanrafen.Analytics.PriceEngines;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace SeldaTia.Component.Pages.Tests.Cointegration
{
    /// <summary>
    /// Razor page component built without markup: BuildRenderTree and the RenderFragment properties
    /// read the private result fields on every render. Dispose detaches the collection handler that
    /// OnParametersSet attaches.
    /// </summary>
    public class JohansonComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// Raw style markup emitted as the first frame of the tree. Its selectors are scoped under
        /// the jh-tabs class, which only the MudTabs in the tab layout carries, so other tabs on
        /// the page keep their own styling.
        /// </summary>
        private const string TabsStyle = "<style>\n    .jh-tabs .mud-tabs-toolbar {\n        border-bottom: 1px solid rgba(148, 163, 184, 0.15);\n    }\n\n    .jh-tabs .mud-tab {\n        color: rgba(148, 163, 184, 0.9);\n    }\n\n    .jh-tabs .mud-tab.mud-tab-active {\n        color: #5eead4;\n    }\n</style>\n\n";
        /// <summary>
        /// SVG path markup handed to MudIcon as its Icon value. TopBarContent picks this or
        /// NotTradableIcon from _isTradable.
        /// </summary>
        private const string TradableIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
        private const string NotTradableIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM4 12c0-4.42 3.58-8 8-8 1.85 0 3.55.63 4.9 1.69L5.69 16.9C4.63 15.55 4 13.85 4 12zm8 8c-1.85 0-3.55-.63-4.9-1.69L18.31 7.1C19.37 8.45 20 10.15 20 12c0 4.42-3.58 8-8 8z\"/>";
        /// <summary>
        /// This icon and the three below are used only by AddTabPanel. The expansion-panel layout
        /// shows the section names as text only.
        /// </summary>
        private const string SummaryIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-7h2v7zm4 0h-2V7h2v10zm4 0h-2v-4h2v4z\"/>";
        private const string StructureIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM8 20H4v-4h4v4zm0-6H4v-4h4v4zm0-6H4V4h4v4zm6 12h-4v-4h4v4zm0-6h-4v-4h4v4zm0-6h-4V4h4v4zm6 12h-4v-4h4v4zm0-6h-4v-4h4v4zm0-6h-4V4h4v4z\"/>";
        private const string DynamicsIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M23,8c0,1.1-0.9,2-2,2c-0.18,0-0.35-0.02-0.51-0.07l-3.56,3.55C16.98,13.64,17,13.82,17,14c0,1.1-0.9,2-2,2s-2-0.9-2-2 c0-0.18,0.02-0.36,0.07-0.52l-2.55-2.55C10.36,10.98,10.18,11,10,11s-0.36-0.02-0.52-0.07l-4.55,4.56C4.98,15.65,5,15.82,5,16 c0,1.1-0.9,2-2,2s-2-0.9-2-2s0.9-2,2-2c0.18,0,0.35,0.02,0.51,0.07l4.56-4.55C8.02,9.36,8,9.18,8,9c0-1.1,0.9-2,2-2s2,0.9,2,2 c0,0.18-0.02,0.36-0.07,0.52l2.55,2.55C14.64,12.02,14.82,12,15,12s0.36,0.02,0.52,0.07l3.55-3.56C19.02,8.35,19,8.18,19,8 c0-1.1,0.9-2,2-2S23,6.9,23,8z\"/></g></g></g>";
        private const string AdjustmentIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 4H6v2l6.5 6L6 18v2h12v-3h-7l5-5-5-5h7z\"/>";

        /// <summary>
        /// Injected services: JS interop for the CSV download, the history engine that supplies
        /// price buckets, and the snackbar used for every validation and error message.
        /// </summary>
        [Inject] private IJSRuntime _js { get; set; } = default!;
        [Inject] private IHistoryEngine _history { get; set; } = default!;
        [Inject] private ISnackbar _snack { get; set; } = default!;
        /// <summary>
        /// RunAction writes four flags on this instance before each run, so whatever the parent set
        /// for UseLogPrices, UseFastFraction, UseKF and KeepData is replaced on the first run.
        /// </summary>
        [Parameter] public JohansonParameter JohansonParameter { get; set; } = new();

        /// <summary>
        /// After a successful run this holds exactly one result, built from the regime weights and
        /// the leading diagnostics. The stats panel, export, structure view, VECM and OU fits all
        /// iterate it.
        /// </summary>
        private JohansonResult[] TestDatas = [];
        /// <summary>
        /// Label text set by BuildSummary and by the no-cointegration branch of RunAction.
        /// </summary>
        private string _significanceLabel = "Not Run";
        /// <summary>
        /// Mean half-life of the significant results, or NaN when none pass IsSignificant.
        /// </summary>
        private double _avgHalfLife = double.NaN;
        private bool IsBusy = false;
        private TradingViewChart? _chart;
        private JohansenDiagnostics? _diagnostics;
        private int _cointegrationRank;
        private string _statusTitle = "Not Run";
        private string _statusDetail = "Run Johansen to evaluate cointegration and OU regime.";
        private SpreadOuModel? _leadingOu;
        private string _leadingTestStat = "-";
        private string _leadingCrit95 = "-";
        private bool _isTradable;
        private double _expectedReversion = double.NaN;
        private double _entryThreshold = double.NaN;
        private bool _entryPass;
        private string _directionText = "-";
        private readonly List<JohansonOuRow> _ouRows = [];
        /// <summary>
        /// Index into TestDatas; -1 means nothing is selected. GetSelectedStructureResult falls
        /// back to the first result when the index is out of range.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// A non-empty value makes BuildRenderTree insert a warning alert under the top bar. A null
        /// or whitespace value hides it.
        /// </summary>
        private string _selectionInfoMessage = null;
        /// <summary>
        /// Symbols of the active instruments, in Instruments order, captured at the start of each
        /// run. ResolveStructureSymbols uses them as leg labels when their count matches the
        /// eigenvector length.
        /// </summary>
        private string[] _activeSymbols = [];
        /// <summary>
        /// Stays empty until a run receives price data. That keeps MarkUniverseChangedSinceRun
        /// silent before the first result exists.
        /// </summary>
        private string _lastRunUniverseSignature = string.Empty;
        private string _lastRunUniverseSummary = string.Empty;
        /// <summary>
        /// The collection instance the change handler is currently attached to. OnParametersSet and
        /// Dispose use it to detach from exactly that instance.
        /// </summary>
        private ObservableList<InstrumentConfig> _subscribedInstruments = null;

        [Parameter] public ObservableList<InstrumentConfig> Instruments { get; set; }
        [Parameter] public DateTime? Start { get; set; }
        [Parameter] public DateTime? End { get; set; }
        /// <summary>
        /// Sent unchanged as HistoryRequest.Bucket when prices are fetched.
        /// </summary>
        [Parameter] public int BucketSize { get; set; }
        /// <summary>
        /// Band multiplier. It scales the rolling standard deviation for the chart bands and
        /// CalculatePnL, and scales SigmaStationary for the entry threshold in BuildSummary.
        /// </summary>
        [Parameter] public double OffSet { get; set; }
        /// <summary>
        /// Lag count passed to VecmEstimation.
        /// </summary>
        [Parameter] public int VECMLag { get; set; }

        /// <summary>
        /// One row per entry in TestDatas, rebuilt by RunVecmEstimation and shown by the adjustment
        /// panel.
        /// </summary>
        private List<DataPoint> VECM = [];
        private string TotalCrossings;
        /// <summary>
        /// Price matrix of the last successful fetch. OpenEigen and OpenDemean return at once while
        /// it is null.
        /// </summary>
        private MatrixTable table;

        /// <summary>
        /// Emits the style first, then a column holding the top bar, an optional warning, the busy
        /// overlay, the chart, three cards and two alternative detail layouts. Sequence numbers
        /// restart at 0 inside each nested RenderFragment because each fragment builds its own
        /// frame range.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, TabsStyle);
            builder.OpenComponent<MudElement>(1);
            builder.AddComponentParameter(2, "HtmlTag", "div");
            builder.AddComponentParameter(3, "Class", "d-flex flex-column h-100");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(page =>
            {
                page.OpenComponent<MudStack>(0);
                page.AddComponentParameter(1, "Spacing", 2);
                page.AddComponentParameter(2, "Class", "flex-fill overflow-hidden");
                page.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudPaper>(0);
                    stack.AddComponentParameter(1, "Class", "p-3 d-flex align-items-center kf-topbar");
                    stack.AddAttribute(2, "ChildContent", TopBarContent);
                    stack.CloseComponent();

                    // The alert exists only while _selectionInfoMessage has text, so its sequence
                    // numbers 3 to 7 are skipped in other renders.
                    if (!string.IsNullOrWhiteSpace(_selectionInfoMessage))
                    {
                        stack.OpenComponent<MudAlert>(3);
                        stack.AddComponentParameter(4, "Severity", Severity.Warning);
                        stack.AddComponentParameter(5, "Variant", Variant.Outlined);
                        stack.AddComponentParameter(6, "Dense", true);
                        stack.AddAttribute(7, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _selectionInfoMessage)));
                        stack.CloseComponent();
                    }

                    // Visible is bound to IsBusy, so the overlay and spinner cover the page from
                    // the start of a run until the finally block in RunAction.
                    stack.OpenComponent<MudOverlay>(8);
                    stack.AddComponentParameter(9, "Visible", IsBusy);
                    stack.AddComponentParameter(10, "DarkBackground", true);
                    stack.AddAttribute(11, "ChildContent", (RenderFragment)(overlay =>
                    {
                        overlay.OpenComponent<MudProgressCircular>(0);
                        overlay.AddComponentParameter(1, "Indeterminate", true);
                        overlay.AddComponentParameter(2, "Color", Color.Primary);
                        overlay.AddComponentParameter(3, "Size", Size.Large);
                        overlay.AddComponentParameter(4, "Style", "width:60px;height:60px;");
                        overlay.CloseComponent();
                    }));
                    stack.CloseComponent();

                    stack.OpenElement(12, "div");
                    stack.AddAttribute(13, "class", "flex-fill overflow-auto");

                    stack.OpenComponent<MudPaper>(14);
                    stack.AddComponentParameter(15, "Width", "100%");
                    stack.AddComponentParameter(16, "Class", "mt-1 kf-card");
                    stack.AddComponentParameter(17, "Height", "40vh");
                    stack.AddAttribute(18, "ChildContent", (RenderFragment)(paper =>
                    {
                        paper.OpenComponent<TradingViewChart>(0);
                        // The reference capture sets _chart once the chart component exists. Until
                        // then _chart is null, and both RunAction and OpenEigen skip plotting.
                        paper.AddComponentReferenceCapture(1, value => _chart = (TradingViewChart)value);
                        paper.CloseComponent();
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudGrid>(19);
                    stack.AddComponentParameter(20, "Class", "mt-2");
                    stack.AddAttribute(21, "ChildContent", (RenderFragment)(grid =>
                    {
                        // Each helper uses sequence numbers base to base+3, so the call sites
                        // space their bases 10 apart. The md widths 6, 3 and 3 add up to the
                        // 12-column grid, which puts the three cards in one row at md and wider.
                        AddCard(grid, 0, 6, EntryCheckContent);
                        AddCard(grid, 10, 3, OuDiagnosticsContent);
                        AddCard(grid, 20, 3, CointegrationContent);
                    }));
                    stack.CloseComponent();

                    // MudHidden hides its content at the given breakpoint. Expansion panels are
                    // therefore shown only on extra-small screens and the tabs below only on wider
                    // ones. Both layouts use the same four content fragments.
                    stack.OpenComponent<MudHidden>(22);
                    stack.AddComponentParameter(23, "Breakpoint", Breakpoint.SmAndUp);
                    stack.AddAttribute(24, "ChildContent", (RenderFragment)(hidden =>
                    {
                        hidden.OpenComponent<MudExpansionPanels>(0);
                        hidden.AddAttribute(1, "ChildContent", (RenderFragment)(panels =>
                        {
                            // Only SUMMARY starts expanded; the other panels open on demand.
                            AddExpansionPanel(panels, 0, "SUMMARY", true, StatsContent);
                            AddExpansionPanel(panels, 10, "STRUCTURE", false, StructureContent);
                            AddExpansionPanel(panels, 20, "DYNAMICS", false, DynamicsContent);
                            AddExpansionPanel(panels, 30, "ADJUSTMENT", false, AdjustmentContent);
                        }));
                        hidden.CloseComponent();
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudHidden>(25);
                    stack.AddComponentParameter(26, "Breakpoint", Breakpoint.Xs);
                    stack.AddAttribute(27, "ChildContent", (RenderFragment)(hidden =>
                    {
                        hidden.OpenComponent<MudTabs>(0);
                        // KeepPanelsAlive keeps inactive tabs rendered, so switching tabs does not
                        // rebuild the panels.
                        hidden.AddComponentParameter(1, "KeepPanelsAlive", true);
                        hidden.AddComponentParameter(2, "Class", "w-100 jh-tabs");
                        hidden.AddComponentParameter(3, "ActivePanelIndex", 0);
                        hidden.AddAttribute(4, "ChildContent", (RenderFragment)(tabs =>
                        {
                            AddTabPanel(tabs, 0, "SUMMARY", SummaryIcon, StatsContent);
                            AddTabPanel(tabs, 10, "STRUCTURE", StructureIcon, StructureContent);
                            AddTabPanel(tabs, 20, "DYNAMICS", DynamicsIcon, DynamicsContent);
                            AddTabPanel(tabs, 30, "ADJUSTMENT", AdjustmentIcon, AdjustmentContent);
                        }));
                        hidden.CloseComponent();
                    }));
                    stack.CloseComponent();

                    stack.CloseElement();
                }));
                page.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Top bar: an icon and colour chosen by _isTradable, the status title and detail, and the
        /// Run button.
        /// </summary>
        private RenderFragment TopBarContent => bar =>
        {
            bar.OpenComponent<MudIcon>(0);
            bar.AddComponentParameter(1, "Icon", _isTradable ? TradableIcon : NotTradableIcon);
            bar.AddComponentParameter(2, "Color", _isTradable ? Color.Info : Color.Error);
            bar.AddComponentParameter(3, "Size", Size.Large);
            bar.AddComponentParameter(4, "Class", "me-2");
            bar.CloseComponent();

            bar.OpenElement(5, "div");
            bar.AddAttribute(6, "class", "flex-fill");
            bar.OpenComponent<MudText>(7);
            bar.AddComponentParameter(8, "Typo", Typo.h4);
            bar.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(0, _statusTitle)));
            bar.CloseComponent();
            bar.OpenComponent<MudText>(10);
            bar.AddComponentParameter(11, "Typo", Typo.body2);
            bar.AddComponentParameter(12, "Class", "kf-muted");
            bar.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, _statusDetail)));
            bar.CloseComponent();
            bar.CloseElement();

            bar.OpenComponent<MudButton>(14);
            bar.AddComponentParameter(15, "Variant", Variant.Filled);
            bar.AddComponentParameter(16, "Color", Color.Primary);
            bar.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAction));
            // The button is disabled while IsBusy is true, so a new run cannot be started from it
            // while one is in progress.
            bar.AddComponentParameter(18, "Disabled", IsBusy);
            bar.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Run")));
            bar.CloseComponent();
        };

        /// <summary>
        /// Shows expected reversion against the entry threshold, then PASS or FAIL and the trade
        /// direction. NaN values show as "-".
        /// </summary>
        private RenderFragment EntryCheckContent => card =>
        {
            AddCardTitle(card, 0, "Entry Check");

            card.OpenComponent<MudText>(10);
            card.AddComponentParameter(11, "Typo", Typo.h6);
            card.AddComponentParameter(12, "Class", "kf-accent");
            card.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, FormatDouble(_expectedReversion, "N6"));
                text.AddContent(1, " ");
                text.OpenElement(2, "span");
                text.AddAttribute(3, "class", "mx-2 kf-muted");
                // ">" appears only when _entryPass is true. Equal values and NaN comparisons give
                // false, so they show "<".
                text.AddContent(4, _entryPass ? ">" : "<");
                text.CloseElement();
                text.AddContent(5, " ");
                text.AddContent(6, FormatDouble(_entryThreshold, "N6"));
            }));
            card.CloseComponent();

            card.OpenComponent<MudStack>(14);
            card.AddComponentParameter(15, "Row", true);
            card.AddComponentParameter(16, "AlignItems", AlignItems.Center);
            card.AddComponentParameter(17, "Spacing", 2);
            card.AddAttribute(18, "ChildContent", (RenderFragment)(row =>
            {
                AddPassFail(row, 0, _entryPass);

                row.OpenComponent<MudText>(10);
                row.AddComponentParameter(11, "Typo", Typo.body2);
                row.AddComponentParameter(12, "Class", "kf-muted");
                row.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(0, "Direction: ");
                    text.AddContent(1, _directionText);
                }));
                row.CloseComponent();
            }));
            card.CloseComponent();
        };

        /// <summary>
        /// Every line falls back when no OU model exists: numbers show "-", the step shows "0m" and
        /// the verdict shows FAIL.
        /// </summary>
        private RenderFragment OuDiagnosticsContent => card =>
        {
            AddCardTitle(card, 0, "OU Diagnostics");
            AddLine(card, 10, "κ: ", FormatDouble(_leadingOu?.Kappa ?? double.NaN, "N4"));
            AddLine(card, 20, "Half-life: ", FormatDouble(_leadingOu?.HalfLife ?? double.NaN, "N1"));
            AddLine(card, 30, "Δt: ", $"{_leadingOu?.RegressionStep ?? 0}m");
            AddDivider(card, 40);
            AddLine(card, 50, "tβ: ", FormatDouble(_leadingOu?.TBeta ?? double.NaN, "N2"));
            AddLine(card, 60, "R²: ", FormatDouble(_leadingOu?.R2 ?? double.NaN, "N3"));
            AddLine(card, 70, "σₛ: ", FormatDouble(_leadingOu?.SigmaStationary ?? double.NaN, "N4"));
            AddPassFail(card, 80, _leadingOu?.IsMeanReverting ?? false);
        };

        private RenderFragment CointegrationContent => card =>
        {
            AddCardTitle(card, 0, "Johansen Cointegration");
            AddLine(card, 10, "Rank: ", $"{_cointegrationRank}");
            // Both values are strings that are already formatted to three decimals, or "-" before
            // a run.
            AddLine(card, 20, "Test vs Crit (95%): ", $"{_leadingTestStat} / {_leadingCrit95}");
            AddLine(card, 30, "Deterministic: ", $"{JohansonParameter.DeterministicTerm}");
        };

        private RenderFragment StatsContent => panel =>
        {
            panel.OpenComponent<JohansonStatsPanel>(0);
            panel.AddComponentParameter(1, "Items", (IEnumerable<JohansonResult>)TestDatas);
            // A null parameter object falls back to a 0.95 significance level.
            panel.AddComponentParameter(2, "SignificanceLevel", JohansonParameter?.SignificanceLevel ?? 0.95);
            panel.AddComponentParameter(3, "OnShowEigen", EventCallback.Factory.Create<JohansonResult>(this, OpenEigen));
            panel.AddComponentParameter(4, "OnShowDemean", EventCallback.Factory.Create<JohansonResult>(this, OpenDemean));
            panel.CloseComponent();
        };

        private RenderFragment StructureContent => panel =>
        {
            panel.OpenComponent<JohansonEigenPanel>(0);
            // Rows are rebuilt from the selected result on every render, so they follow
            // _selectedIndex without separate bookkeeping.
            panel.AddComponentParameter(1, "Rows", GetStructureRows());
            panel.AddComponentParameter(2, "ResultName", GetSelectedStructureResult()?.Name ?? string.Empty);
            panel.AddComponentParameter(3, "OnExportCsv", EventCallback.Factory.Create(this, ExportEigenCsv));
            panel.CloseComponent();
        };

        private RenderFragment DynamicsContent => panel =>
        {
            panel.OpenComponent<JohansonOuPanel>(0);
            panel.AddComponentParameter(1, "Items", (IEnumerable<JohansonOuRow>)_ouRows);
            panel.AddComponentParameter(2, "OnShowEigen", EventCallback.Factory.Create<JohansonResult>(this, OpenEigen));
            panel.CloseComponent();
        };

        private RenderFragment AdjustmentContent => panel =>
        {
            panel.OpenComponent<JohansonVecmPanel>(0);
            panel.AddComponentParameter(1, "Items", (IEnumerable<DataPoint>)VECM);
            panel.CloseComponent();
        };

        /// <summary>
        /// Wraps content in a full-width item on extra-small screens and an md-wide item on larger
        /// ones, inside a card-styled paper. It uses sequence numbers base to base+3.
        /// </summary>
        private static void AddCard(RenderTreeBuilder grid, int sequence, int md, RenderFragment content)
        {
            grid.OpenComponent<MudItem>(sequence);
            grid.AddComponentParameter(sequence + 1, "xs", 12);
            grid.AddComponentParameter(sequence + 2, "md", md);
            grid.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(0);
                item.AddComponentParameter(1, "Class", "kf-card");
                item.AddAttribute(2, "ChildContent", content);
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }

        /// <summary>
        /// Title text followed by a divider. The divider takes base+3 and base+4, which stays
        /// inside the 10-number gap callers leave.
        /// </summary>
        private static void AddCardTitle(RenderTreeBuilder card, int sequence, string title)
        {
            card.OpenComponent<MudText>(sequence);
            card.AddComponentParameter(sequence + 1, "Typo", Typo.subtitle2);
            card.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
            card.CloseComponent();
            AddDivider(card, sequence + 3);
        }

        private static void AddDivider(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenComponent<MudDivider>(sequence);
            builder.AddComponentParameter(sequence + 1, "Class", "my-2");
            builder.CloseComponent();
        }

        /// <summary>
        /// Writes label and value as two text nodes of one body line.
        /// </summary>
        private static void AddLine(RenderTreeBuilder builder, int sequence, string label, string value)
        {
            builder.OpenComponent<MudText>(sequence);
            builder.AddComponentParameter(sequence + 1, "Typo", Typo.body2);
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, label);
                text.AddContent(1, value);
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Prints PASS or FAIL with a matching style class chosen by the same flag.
        /// </summary>
        private static void AddPassFail(RenderTreeBuilder builder, int sequence, bool pass)
        {
            builder.OpenComponent<MudText>(sequence);
            builder.AddComponentParameter(sequence + 1, "Typo", Typo.button);
            builder.AddComponentParameter(sequence + 2, "Class", pass ? "kf-pass-text" : "kf-fail-text");
            builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(text => text.AddContent(0, pass ? "PASS" : "FAIL")));
            builder.CloseComponent();
        }

        /// <summary>
        /// The Expanded parameter is added only when true. Leaving out base+2 is allowed because
        /// sequence numbers only need to stay fixed for each call site.
        /// </summary>
        private static void AddExpansionPanel(RenderTreeBuilder panels, int sequence, string text, bool expanded, RenderFragment content)
        {
            panels.OpenComponent<MudExpansionPanel>(sequence);
            panels.AddComponentParameter(sequence + 1, "Text", text);
            if (expanded)
            {
                panels.AddComponentParameter(sequence + 2, "Expanded", true);
            }
            panels.AddAttribute(sequence + 3, "ChildContent", content);
            panels.CloseComponent();
        }

        private static void AddTabPanel(RenderTreeBuilder tabs, int sequence, string text, string icon, RenderFragment content)
        {
            tabs.OpenComponent<MudTabPanel>(sequence);
            tabs.AddComponentParameter(sequence + 1, "Text", text);
            tabs.AddComponentParameter(sequence + 2, "Icon", icon);
            tabs.AddAttribute(sequence + 3, "ChildContent", content);
            tabs.CloseComponent();
        }

        /// <summary>
        /// Moves the CollectionChanged handler when the parent passes a different collection
        /// instance. Re-passing the same instance changes nothing, so the handler is never attached
        /// twice to one collection.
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
        /// CollectionChanged can be raised outside the renderer's synchronization context, so the
        /// work is queued with InvokeAsync rather than run inline.
        /// </summary>
        private void OnInstrumentCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            _ = InvokeAsync(MarkUniverseChangedSinceRun);
        }

        /// <summary>
        /// Sets or clears the stale-results warning by comparing the current active instruments
        /// with those of the last run that returned data.
        /// </summary>
        private void MarkUniverseChangedSinceRun()
        {
            // An empty signature means no run has produced data yet, so there is nothing to call
            // stale.
            if (string.IsNullOrWhiteSpace(_lastRunUniverseSignature))
            {
                return;
            }

            var currentSignature = BuildActiveUniverseSignature();
            // A matching signature clears the warning, for example after the user changes the
            // instruments and then changes them back.
            if (string.Equals(currentSignature, _lastRunUniverseSignature, StringComparison.Ordinal))
            {
                _selectionInfoMessage = null;
            }
            else
            {
                _selectionInfoMessage = $"Instrument universe changed since last run ({_lastRunUniverseSummary}). Results reflect previous selection. Run again to refresh.";
            }

            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Sorts identifiers ordinally and joins them with "|", so only the active set matters and
        /// not its order: active B then A gives "A|B". Null Instruments gives an empty string.
        /// </summary>
        private string BuildActiveUniverseSignature()
        {
            if (Instruments == null)
            {
                return string.Empty;
            }

            var symbols = Instruments
                .Where(x => x.IsActive)
                .Select(x => x.Identifier)
                .OrderBy(x => x, StringComparer.Ordinal);

            return string.Join("|", symbols);
        }

        /// <summary>
        /// Builds the same format as BuildActiveUniverseSignature from an explicit list, so a run's
        /// signature can be compared with the live one.
        /// </summary>
        private static string BuildUniverseSignature(IEnumerable<InstrumentConfig> configs)
        {
            var symbols = configs
                .Select(x => x.Identifier)
                .OrderBy(x => x, StringComparer.Ordinal);
            return string.Join("|", symbols);
        }

        /// <summary>
        /// Uses display symbols rather than identifiers. Up to six are listed in full; with eight,
        /// the first six sorted symbols are followed by ", +2 more".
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

            var head = string.Join(", ", symbols.Take(6));
            return $"{head}, +{symbols.Length - 6} more";
        }

        /// <summary>
        /// Checks, in order, for instruments, for both dates, for Start before End and for at least
        /// two active instruments. Each failure shows a warning and returns before the busy state
        /// is set.
        /// </summary>
        private async void RunAction()
        {
            if (Instruments == null)
            {
                _snack.Add("No instruments configured.", Severity.Warning);
                return;
            }

            if (!Start.HasValue || !End.HasValue)
            {
                _snack.Add("Start and End must be set before running.", Severity.Warning);
                return;
            }

            if (Start >= End)
            {
                _snack.Add("Start must be earlier than End.", Severity.Warning);
                return;
            }

            var configs = Instruments.Where(x => x.IsActive).ToArray();
            if (configs.Length < 2)
            {
                _snack.Add("Select at least 2 active instruments.", Severity.Warning);
                return;
            }

            // Captured before the fetch, in Instruments order, so leg labels match the instruments
            // this run requested.
            _activeSymbols = configs.Select(x => x.Symbol).ToArray();
            // The signature and summary are only committed after data arrives, so a selection
            // edited during the await is detected by the comparison afterwards.
            var runUniverseSignature = BuildUniverseSignature(configs);
            var runUniverseSummary = BuildUniverseSummary(configs);

            IsBusy = true;
            // Clears any previous stale warning; MarkUniverseChangedSinceRun sets it again if
            // needed.
            _selectionInfoMessage = null;
            try
            {
                // Fixes the estimator options for every run of this page, whatever the parent
                // supplied.
                JohansonParameter.UseLogPrices = true;
                JohansonParameter.UseFastFraction = false;
                JohansonParameter.UseKF = false;
                JohansonParameter.KeepData = true;

                var request = new HistoryRequest
                {
                    Start = Start.Value,
                    End = End.Value,
                    Bucket = BucketSize,
                    Configs = configs
                };

                var bucket = await _history.GetPriceBuckets(request);
                // When the fetch reports failure, its error text is shown and all earlier results
                // stay on screen.
                if (bucket.Success)
                {
                    table = new MatrixTable(bucket.Data);
                    // The regime estimate supplies the weights and half-life. The separate
                    // diagnostics call on the same table supplies eigenvalues, max-eigen
                    // statistics, critical values and rank.
                    var jResult = JohansenHelper.EstimateRegime(JohansonParameter, table);
                    _diagnostics = JohansenHelper.GetDiagnostics(JohansonParameter, table);
                    // A null estimate or empty weight vector is treated as no cointegration and
                    // sends the run to the reset branch.
                    if (jResult != null && jResult.Weights.Length > 0)
                    {
                        // Only row 0 of the critical-value matrix is used, for the leading
                        // eigenvalue. Columns 0, 1 and 2 are read as the 90%, 95% and 99% levels,
                        // and any missing piece becomes NaN.
                        var hasCriticalValues = _diagnostics?.MaxEigenCriticalValues != null && _diagnostics.MaxEigenCriticalValues.GetLength(0) > 0;
                        var leadingEigenValue = _diagnostics is { EigenValues.Length: > 0 } ? _diagnostics.EigenValues[0] : double.NaN;
                        var leadingTest = _diagnostics is { MaxEigenStats.Length: > 0 } ? _diagnostics.MaxEigenStats[0] : double.NaN;
                        var leadingCrit90 = hasCriticalValues ? _diagnostics.MaxEigenCriticalValues[0, 0] : double.NaN;
                        var leadingCrit95 = hasCriticalValues ? _diagnostics.MaxEigenCriticalValues[0, 1] : double.NaN;
                        var leadingCrit99 = hasCriticalValues ? _diagnostics.MaxEigenCriticalValues[0, 2] : double.NaN;
                        // The result name lists the symbols in Instruments order, separated by ",
                        // ".
                        var name = string.Join(", ", configs.Select(x => x.Symbol));

                        TestDatas =
                        [
                            new JohansonResult(name)
                            {
                                Name = name,
                                EigenVector = jResult.Weights,
                                EigenValue = leadingEigenValue,
                                HalfLife = jResult.HalfLife,
                                TestStat = leadingTest,
                                CriticalValue90 = leadingCrit90,
                                CriticalValue95 = leadingCrit95,
                                CriticalValue99 = leadingCrit99
                            }
                        ];
                        // The order matters. VECM and the OU fits read TestDatas and table, and
                        // BuildSummary takes its leading OU model from the first entry of _ouRows,
                        // so BuildOuRows must run before it.
                        RunVecmEstimation();
                        _selectedIndex = TestDatas.Length > 0 ? 0 : -1;
                        BuildOuRows();
                        BuildSummary();

                        // The spread is plotted only when the chart reference was captured.
                        // Otherwise the cards still update and the chart keeps its old content.
                        if (_selectedIndex >= 0 && _chart != null)
                        {
                            await OpenEigen(TestDatas[_selectedIndex]);
                        }
                    }
                    else
                    {
                        // Resets every derived field so no earlier result stays on screen. Rank
                        // and the leading statistic still come from the diagnostics, so the status
                        // line can show the statistic against the 95% value.
                        TestDatas = [];
                        _selectedIndex = -1;
                        _ouRows.Clear();
                        VECM.Clear();
                        _avgHalfLife = double.NaN;
                        _leadingOu = null;
                        _isTradable = false;
                        _cointegrationRank = _diagnostics?.Rank ?? 0;
                        _significanceLabel = "No Cointegration";
                        _leadingTestStat = _diagnostics is { MaxEigenStats.Length: > 0 }
                            ? _diagnostics.MaxEigenStats[0].ToString("N3")
                            : "-";
                        _leadingCrit95 = _diagnostics?.MaxEigenCriticalValues != null && _diagnostics.MaxEigenCriticalValues.GetLength(0) > 0
                            ? _diagnostics.MaxEigenCriticalValues[0, 1].ToString("N3")
                            : "-";
                        _statusTitle = "NOT TRADABLE";
                        _statusDetail = $"No cointegration detected (stat {_leadingTestStat} < crit95 {_leadingCrit95}).";
                        _expectedReversion = double.NaN;
                        _entryThreshold = double.NaN;
                        _entryPass = false;
                        _directionText = "-";
                    }

                    // Committed in both branches of a successful fetch. The call after it compares
                    // with the live selection at once, which catches edits made during the await.
                    _lastRunUniverseSignature = runUniverseSignature;
                    _lastRunUniverseSummary = runUniverseSummary;
                    MarkUniverseChangedSinceRun();
                }
                else
                {
                    _snack.Add(bucket.Error, Severity.Error);
                }
            }
            catch (Exception e)
            {
                // Only the selection is reset here; other fields keep whatever values were
                // assigned before the exception.
                _selectedIndex = -1;
                _snack.Add("Johansen run failed: " + e.Message, Severity.Error);
            }
            finally
            {
                // Runs on every path after the busy flag was set, so the overlay and the Run
                // button are always released.
                IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Polls the chart with GetRange until a call succeeds, treating any exception as not
        /// ready. With the defaults there are 12 attempts and a 75 ms pause after each failure, so
        /// it gives up after about 900 ms of waiting. A null chart returns false at once.
        /// </summary>
        private async Task<bool> EnsureChartReadyAsync(int maxAttempts = 12, int delayMs = 75)
        {
            if (_chart == null)
            {
                return false;
            }

            for (var i = 0; i < maxAttempts; i++)
            {
                try
                {
                    await _chart.GetRange();
                    return true;
                }
                catch
                {
                    await Task.Delay(delayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Updates the selection when the result is found in TestDatas, then redraws the spread
        /// with rolling mean and bands. It also counts mean crossings and completed band-to-mean
        /// trades, and stores them with a PnL in TotalCrossings.
        /// </summary>
        private async Task OpenEigen(JohansonResult testData)
        {
            if (table == null || _chart == null) return;
            if (testData != null)
            {
                var idx = Array.IndexOf(TestDatas, testData);
                // A result not found in TestDatas leaves the previous selection unchanged.
                _selectedIndex = idx >= 0 ? idx : _selectedIndex;
            }

            var chartReady = await EnsureChartReadyAsync();
            if (!chartReady)
            {
                _snack.Add("Chart is still initializing. Try again in a second.", Severity.Info);
                return;
            }

            try
            {
                await _chart.Clear();
            }
            catch (Exception ex)
            {
                _snack.Add($"Unable to clear chart: {ex.Message}", Severity.Warning);
                return;
            }

            var pSeries = new ChartHandler { DisplayName = "Spread", Color = "rgba(94,234,212,0.85)" };
            var lSeries = new ChartHandler { DisplayName = "LBand", Color = "rgba(148,163,184,0.15)" };
            var uSeries = new ChartHandler { DisplayName = "UBand", Color = "rgba(148,163,184,0.15)" };
            var meanSeries = new ChartHandler { DisplayName = "OU Mean (μ)", Color = "#5eead4" };
            var uBands = new List<ChartContent>();
            var lBands = new List<ChartContent>();
            var prices = new List<ChartContent>();
            var means = new List<ChartContent>();

            // Spread values come keyed by the chart's x coordinate. Every point is plotted,
            // including those before the rolling window fills.
            var jPrices = JohansenHelper.GetPrice(table, testData);
            var tradeCount = 0;
            var crossingCount = 0;
            bool? aboveMean = null;
            bool? lastBreachAbove = null;
            // The window length is the half-life truncated to an integer with a minimum of 1: a
            // half-life of 4.8 gives 4, and 0.5 gives 1.
            var hlInt = Math.Max(1, (int)testData.HalfLife);
            var window = new Queue<double>(hlInt + 1);
            double sum = 0, sumSq = 0;

            foreach (var pair in jPrices)
            {
                var value = pair.Value;
                prices.Add(new ChartContent(pSeries.DisplayName, value, pair.Key));

                // Running sums let each step update the mean and variance in constant time. Adding
                // the new value and removing the oldest keeps exactly hlInt values once the window
                // is full.
                window.Enqueue(value);
                sum += value;
                sumSq += value * value;
                if (window.Count > hlInt)
                {
                    var removed = window.Dequeue();
                    sum -= removed;
                    sumSq -= removed * removed;
                }

                // The first hlInt-1 points get no mean, bands or crossing checks, so the band
                // series start later than the spread series.
                if (window.Count < hlInt)
                    continue;

                var count = window.Count;
                var oumean = sum / count;
                // Population variance computed as E[x²] minus the mean squared. Clamping at 0
                // keeps rounding error from making it slightly negative.
                var oustd = Math.Sqrt(Math.Max(0, sumSq / count - oumean * oumean));
                // Bands sit OffSet standard deviations from the rolling mean: mean 10, std 0.5 and
                // OffSet 2 give 9 and 11.
                var upper = oumean + OffSet * oustd;
                var lower = oumean - OffSet * oustd;

                uBands.Add(new ChartContent(uSeries.DisplayName, upper, pair.Key));
                lBands.Add(new ChartContent(lSeries.DisplayName, lower, pair.Key));
                means.Add(new ChartContent(meanSeries.DisplayName, oumean, pair.Key));

                // Only strict inequalities count as a side. A bar exactly on the rolling mean
                // changes neither aboveMean nor lastBreachAbove, so a touch of the mean is not counted
                // as a crossing.
                if (oumean < value)
                {
                    // A null side also counts, so the first bar with a full window adds one
                    // crossing even though no crossing came before it.
                    if (aboveMean == null || aboveMean == false)
                    {
                        aboveMean = true;
                        crossingCount++;
                        // lastBreachAbove == false means the last band breach was below the lower band.
                        // Crossing above the mean now completes one band-to-mean round trip, so it
                        // counts as a trade. Resetting lastBreachAbove to null stops the same breach from
                        // being counted twice.
                        if (lastBreachAbove == false)
                        {
                            tradeCount++;
                            lastBreachAbove = null;
                        }
                    }

                    // The breach is checked after the crossing logic. A bar that crosses above and
                    // also clears the upper band completes any pending lower-band trade, then arms
                    // a new one.
                    if (upper < value)
                    {
                        lastBreachAbove = true;
                    }
                }
                else if (oumean > value)
                {
                    // Mirror of the above-mean case: a move below the mean completes a trade armed
                    // by an upper-band breach.
                    if (aboveMean == null || aboveMean == true)
                    {
                        crossingCount++;
                        aboveMean = false;
                        if (lastBreachAbove == true)
                        {
                            tradeCount++;
                            lastBreachAbove = null;
                        }
                    }

                    // A bar below the lower band arms the next upward crossing to count as a
                    // trade.
                    if (lower > value)
                    {
                        lastBreachAbove = false;
                    }
                }
            }

            // The PnL is simulated in a separate pass over the same spread values, with the same
            // window rule and band multiplier.
            var pnl = CalculatePnL(
                testData.HalfLife,
                jPrices.Values.ToArray(),
                OffSet
            );
            TotalCrossings = $"Total Crossing {crossingCount}, Total Trade {tradeCount}, PNl {pnl}, Row Count {jPrices.Count}";
            await InvokeAsync(StateHasChanged);

            try
            {
                // The series are added in this order: mean, lower band, spread, upper band. A
                // failure part way leaves the series already added on the chart.
                await _chart.CreateLine(meanSeries, means.ToArray());
                await _chart.CreateLine(lSeries, lBands.ToArray());
                await _chart.CreateLine(pSeries, prices.ToArray());
                await _chart.CreateLine(uSeries, uBands.ToArray());
            }
            catch (Exception ex)
            {
                _snack.Add($"Unable to render Johansen chart: {ex.Message}", Severity.Warning);
            }
        }

        /// <summary>
        /// Plots the result's demeaned series against the time keys of its spread, pairing them by
        /// position. The chart must be ready and a table must exist.
        /// </summary>
        private async Task OpenDemean(JohansonResult testData)
        {
            if (_chart == null || table == null) return;

            var chartReady = await EnsureChartReadyAsync();
            if (!chartReady)
            {
                _snack.Add("Chart is still initializing. Try again in a second.", Severity.Info);
                return;
            }

            var jPrices = JohansenHelper.GetPrice(table, testData);
            try
            {
                await _chart.Clear();
            }
            catch (Exception ex)
            {
                _snack.Add($"Unable to clear chart: {ex.Message}", Severity.Warning);
                return;
            }

            // Results without demeaned data give an info message and no series.
            if (testData.DemeanData == null || testData.DemeanData.Length == 0)
            {
                _snack.Add("Demean series not available in the current Johansen implementation.", Severity.Info);
                return;
            }

            var demData = new ChartHandler { DisplayName = $"Demean, Half Life {testData.HalfLife:N4}", Color = MudBlazor.Colors.Cyan.Accent1 };

            try
            {
                await _chart.CreateLine(demData, testData.DemeanData, jPrices.Keys.ToArray());
            }
            catch (Exception ex)
            {
                _snack.Add($"Unable to render demean chart: {ex.Message}", Severity.Warning);
            }
        }

        /// <summary>
        /// Writes one CSV row per eigenvector leg with the raw weight, its absolute value and its
        /// share of the absolute total, then hands the text to a JS download helper.
        /// </summary>
        private async Task ExportEigenCsv()
        {
            if (TestDatas.Length == 0)
            {
                _snack.Add("No eigenvectors to export.", Severity.Info);
                return;
            }

            var lines = new List<string>();
            // Keep CSV semantics stable: eigenvector-per-asset export only.
            lines.Add("Vector,Symbol,Weight,AbsWeight,AbsSharePct");

            for (var v = 0; v < TestDatas.Length; v++)
            {
                var jr = TestDatas[v];
                // Leg labels come from ResolveStructureSymbols, so the export uses the same
                // symbols as the structure panel.
                var symbols = ResolveStructureSymbols(jr.EigenVector?.Length ?? 0);

                // When all weights are zero the total is 0, and every share is written as 0 rather
                // than dividing by zero.
                var absLoadSum = jr.EigenVector?.Sum(Math.Abs) ?? 0d;

                for (var i = 0; i < (jr.EigenVector?.Length ?? 0); i++)
                {
                    var weight = jr.EigenVector![i];
                    var symbol = i < symbols.Length ? symbols[i] : $"Leg {i + 1}";
                    var absWeight = Math.Abs(weight);
                    var absSharePct = absLoadSum > 0d ? (absWeight / absLoadSum) * 100d : 0d;

                    lines.Add(string.Join(",",
                        QuoteCsv(jr.Name),
                        QuoteCsv(symbol),
                        weight.ToString("G17", CultureInfo.InvariantCulture),
                        absWeight.ToString("G17", CultureInfo.InvariantCulture),
                        absSharePct.ToString("G17", CultureInfo.InvariantCulture)));
                }
            }

            var csv = string.Join(Environment.NewLine, lines);
            // The file name carries a UTC timestamp to the second, so exports at different times
            // get distinct names.
            var filename = $"johansen-eigenvectors-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
            await _js.InvokeVoidAsync("researchCharts.downloadTextFile", filename, csv, "text/csv");
        }

        /// <summary>
        /// Simulates a one-position band strategy on the spread with a window of the truncated
        /// half-life. It opens at a band breach when flat and closes only at a breach of the
        /// opposite band. Each entry sizes shares as 10000 divided by price. Example: mean 100, std
        /// 2 and multiplier 1.5 give a 3-wide band. At 96 a long opens with about 104.17 shares. A
        /// later 104 against the same band is 4 above, so it closes the long and adds
        /// (104-96)×104.17, about 833.
        /// </summary>
        private static double CalculatePnL(double halfLife, double[] priceData, double offsetMultiplier)
        {
            double pnl = 0d;
            double openSpread = 0.0;
            double closeSpread = 0.0;
            double longShares = 0.0;
            double shortShares = 0.0;
            Side side = Side.Undefined;
            var hlInt = Math.Max(1, (int)halfLife);
            var window = new Queue<double>(hlInt + 1);
            double sum = 0, sumSq = 0;

            for (var i = 0; i < priceData.Length; i++)
            {
                // The absolute value is used for both sizing and the rolling statistics, so
                // negative spread values are treated as positive prices.
                var closePrice = Math.Abs(priceData[i]);
                var shares = 10000d / closePrice;

                window.Enqueue(closePrice);
                sum += closePrice;
                sumSq += closePrice * closePrice;
                if (window.Count > hlInt)
                {
                    var removed = window.Dequeue();
                    sum -= removed;
                    sumSq -= removed * removed;
                }

                // No positions open before the window holds hlInt values.
                if (window.Count < hlInt)
                    continue;

                var count = window.Count;
                double avgPrice = sum / count;
                double std = Math.Sqrt(Math.Max(0, sumSq / count - avgPrice * avgPrice));

                double bandHalfWidth = offsetMultiplier * std;

                if (avgPrice < closePrice)
                {
                    // Breaches are strict: a price exactly on the band edge neither opens nor
                    // closes a position.
                    if (closePrice - avgPrice > bandHalfWidth)
                    {
                        if (side == Side.Undefined)
                        {
                            // A short entry records its price in closeSpread, which the long-side
                            // breach at the lower band later subtracts from.
                            closeSpread = closePrice;
                            side = Side.Sell;
                            shortShares = shares;
                        }
                        else if (side == Side.Buy)
                        {
                            side = Side.Undefined;
                            pnl += (closePrice - openSpread) * longShares;
                        }
                    }
                }
                else if (avgPrice > closePrice)
                {
                    if (avgPrice - closePrice > bandHalfWidth)
                    {
                        // A lower-band breach while long, or an upper-band breach while short, is
                        // ignored; only the opposite band closes a position.
                        if (side == Side.Undefined)
                        {
                            openSpread = closePrice;
                            side = Side.Buy;
                            longShares = shares;
                        }
                        else if (side == Side.Sell)
                        {
                            side = Side.Undefined;
                            pnl += (closeSpread - closePrice) * shortShares;
                        }
                    }
                }
            }

            // A position still open at the end is not counted. Math.Round with no mode rounds
            // midpoints to the nearest even whole number.
            return Math.Round(pnl);
        }

        /// <summary>
        /// Builds a price matrix with one spread column per result and a matrix with one
        /// eigenvector column per result, then stores row 0 of the long-run, short-run and
        /// error-correction matrices for each result, rounded to two decimals.
        /// </summary>
        private void RunVecmEstimation()
        {
            var vectors = TestDatas.Select(testData => JohansenHelper.GetPrice(table, testData).Select(p => p.Value).ToArray()).ToArray();
            // With the single result a run produces, this is a T×1 matrix of spread values.
            var prices = Matrix<double>.Build.DenseOfColumnArrays(vectors);

            var eigenVectors = TestDatas.Select(testData => testData.EigenVector).ToArray();
            var vectorMatrix = Matrix<double>.Build.DenseOfColumnArrays(eigenVectors);

            var estimation = new VecmEstimation(prices, vectorMatrix, VECMLag);
            VECM.Clear();
            for (var i = 0; i < TestDatas.Length; i++)
            {
                VECM.Add(new DataPoint
                {
                    Name = TestDatas[i].Name,
                    Data = Math.Round(estimation.LongRunCoefficients[0, i], 2),
                    SecondaryData = Math.Round(estimation.ShortRunCoefficients[0, i], 2),
                    ErrorCorrection = Math.Round(estimation.ErrorCorrectionTerms[0, i], 2)
                });
            }
        }

        /// <summary>
        /// Derives the rank label, average significant half-life, leading statistic strings, entry
        /// check and tradable verdict from TestDatas, the diagnostics and the first OU row. It
        /// depends on BuildOuRows having run first.
        /// </summary>
        private void BuildSummary()
        {
            _cointegrationRank = _diagnostics?.Rank ?? 0;
            if (_cointegrationRank > 0)
            {
                _significanceLabel = $"Cointegrated @ {JohansonParameter.SignificanceLevel * 100:N0}%";
            }
            else
            {
                _significanceLabel = "No Cointegration";
            }

            // Only results whose statistic strictly exceeds the critical value for the configured
            // level count toward the average half-life.
            var significantTests = TestDatas.Where(IsSignificant).ToArray();

            _avgHalfLife = significantTests.Length > 0
                ? significantTests.Average(x => x.HalfLife)
                : double.NaN;

            var leadingTest = TestDatas.FirstOrDefault();
            _leadingOu = _ouRows.FirstOrDefault()?.Model;
            _leadingTestStat = leadingTest != null ? leadingTest.TestStat.ToString("N3") : "-";
            _leadingCrit95 = leadingTest != null ? leadingTest.CriticalValue95.ToString("N3") : "-";

            var spread = leadingTest != null && table != null
                ? JohansenHelper.GetPrice(table, leadingTest).Select(x => x.Value).ToArray()
                : Array.Empty<double>();
            // The entry check uses the last spread value as the current spread; an empty spread
            // gives NaN and takes the reset branch.
            var sSpread = spread.Length > 0 ? spread[^1] : double.NaN;

            if (_leadingOu != null && !double.IsNaN(sSpread))
            {
                // Reversion is measured over one half-life of the fitted model. The threshold is
                // OffSet times the stationary sigma: OffSet 2 and sigma 0.01 give 0.02, which
                // 0.025 passes and 0.02 does not.
                _expectedReversion = _leadingOu.ExpectedReversion(sSpread, _leadingOu.HalfLife);
                _entryThreshold = OffSet * _leadingOu.SigmaStationary;
                _entryPass = _expectedReversion > _entryThreshold;
                // A spread above the OU mean reads as Short, below as Long, and exactly at the
                // mean as Flat.
                var direction = sSpread - _leadingOu.Mu;
                _directionText = direction > 0 ? "Short" : direction < 0 ? "Long" : "Flat";
            }
            else
            {
                _expectedReversion = double.NaN;
                _entryThreshold = double.NaN;
                _entryPass = false;
                _directionText = "-";
            }

            // Tradable needs both a positive Johansen rank and a mean-reverting leading OU fit;
            // either one alone gives NOT TRADABLE.
            _isTradable = _cointegrationRank > 0 && (_leadingOu?.IsMeanReverting ?? false);

            _statusTitle = _isTradable ? "TRADABLE" : "NOT TRADABLE";
            _statusDetail = _isTradable
                ? "Valid structure. Mean reversion confirmed. Entry gated by OU."
                : "Structure or mean reversion not confirmed yet.";
        }

        /// <summary>
        /// Fits an OU model to each result's spread and stores the fit both as display fields and
        /// as the model itself, which BuildSummary reuses. It clears the rows first, and leaves
        /// them empty without a table or results.
        /// </summary>
        private void BuildOuRows()
        {
            _ouRows.Clear();
            if (table == null || TestDatas.Length == 0)
            {
                return;
            }

            // Half-life bounds come from the run parameters, and the regression uses every
            // consecutive step.
            var fitOptions = new SpreadOuFitOptions
            {
                MinHalfLife = JohansonParameter.HalfLifeMin,
                MaxHalfLife = JohansonParameter.HalfLifeMax,
                RegressionStep = 1
            };

            foreach (var eigen in TestDatas)
            {
                var spread = JohansenHelper.GetPrice(table, eigen).Select(x => x.Value).ToArray();
                var spreadScale = 1d;
                // The spread is fitted unscaled, with End as the reference time, or the current
                // UTC time when End is unset.
                var model = SpreadOuModel.Fit(spread, spreadScale, fitOptions, End ?? DateTime.UtcNow);
                _ouRows.Add(new JohansonOuRow
                {
                    Name = eigen.Name,
                    Kappa = model.Kappa,
                    Mu = model.Mu,
                    SigmaStationary = model.SigmaStationary,
                    HalfLife = model.HalfLife,
                    R2 = model.R2,
                    TBeta = model.TBeta,
                    Source = eigen,
                    Model = model
                });
            }
        }

        /// <summary>
        /// A null result is never significant; otherwise the statistic must strictly exceed the
        /// selected critical value, so equality fails.
        /// </summary>
        private bool IsSignificant(JohansonResult? result)
        {
            if (result == null)
            {
                return false;
            }

            var criticalValue = GetCriticalValue(result);
            return result.TestStat > criticalValue;
        }

        /// <summary>
        /// Maps the significance level to a critical-value column by thresholds. 0.99 or more uses
        /// the 99% value, 0.95 or more the 95% value, anything lower the 90% value; 0.97 therefore
        /// uses the 95% value. A null parameter object counts as 0.95.
        /// </summary>
        private double GetCriticalValue(JohansonResult result)
        {
            var significance = JohansonParameter?.SignificanceLevel ?? 0.95;
            if (significance >= 0.99)
            {
                return result.CriticalValue99;
            }

            if (significance >= 0.95)
            {
                return result.CriticalValue95;
            }

            return result.CriticalValue90;
        }

        /// <summary>
        /// NaN becomes "-". Other values, including infinities, are formatted with the current
        /// culture.
        /// </summary>
        private static string FormatDouble(double value, string format)
        {
            return double.IsNaN(value) ? "-" : value.ToString(format);
        }

        /// <summary>
        /// Wraps the value in double quotes and doubles any quote inside, so He said "hi" becomes
        /// "He said ""hi""". Null or empty gives an empty field.
        /// </summary>
        private static string QuoteCsv(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return $"\"{value.Replace("\"", "\"\"") }\"";
        }

        /// <summary>
        /// Returns the selected result when the index is valid, otherwise the first one, and null
        /// only when there are no results.
        /// </summary>
        private JohansonResult? GetSelectedStructureResult()
        {
            if (TestDatas.Length == 0)
            {
                return null;
            }

            if (_selectedIndex >= 0 && _selectedIndex < TestDatas.Length)
            {
                return TestDatas[_selectedIndex];
            }

            return TestDatas[0];
        }

        /// <summary>
        /// Chooses leg labels for a vector of the given length. Run symbols are tried first, then
        /// the table's column keys, and each is used only when its count matches exactly. A length
        /// of 0 or less returns an empty array.
        /// </summary>
        private string[] ResolveStructureSymbols(int expectedLength)
        {
            if (expectedLength <= 0)
            {
                return Array.Empty<string>();
            }

            if (_activeSymbols.Length == expectedLength)
            {
                return _activeSymbols;
            }

            var tableSymbols = table?.Columns?.Keys?.ToArray() ?? Array.Empty<string>();
            if (tableSymbols.Length == expectedLength)
            {
                return tableSymbols;
            }

            // Fallback keeps explicit leg labels instead of emitting misleading zeros by absent symbol.
            return Enumerable.Range(1, expectedLength)
                .Select(i => $"Leg {i}")
                .ToArray();
        }

        /// <summary>
        /// Lists each weight of the selected eigenvector with its share of the absolute total,
        /// sorted by absolute weight, largest first. Weights 0.6, -0.3 and 0.1 sum to 1.0 in
        /// absolute terms and give 60%, 30% and 10%.
        /// </summary>
        private IReadOnlyList<JohansonStructureWeightRow> GetStructureRows()
        {
            var selected = GetSelectedStructureResult();
            if (selected?.EigenVector == null || selected.EigenVector.Length == 0)
            {
                return Array.Empty<JohansonStructureWeightRow>();
            }

            var symbols = ResolveStructureSymbols(selected.EigenVector.Length);
            var absLoadSum = selected.EigenVector.Sum(Math.Abs);

            var rows = new List<JohansonStructureWeightRow>(selected.EigenVector.Length);
            for (var i = 0; i < selected.EigenVector.Length; i++)
            {
                var weight = selected.EigenVector[i];
                var symbol = i < symbols.Length ? symbols[i] : $"Leg {i + 1}";
                rows.Add(
                    new JohansonStructureWeightRow
                    {
                        Symbol = symbol,
                        Weight = weight,
                        AbsWeight = Math.Abs(weight),
                        AbsSharePct = absLoadSum > 0d
                            ? Math.Abs(weight) / absLoadSum * 100d
                            : 0d
                    });
            }

            return rows.OrderByDescending(x => x.AbsWeight).ToArray();
        }

        /// <summary>
        /// Detaches the collection handler so the parent's collection does not keep calling into a
        /// disposed component.
        /// </summary>
        public void Dispose()
        {
            if (_subscribedInstruments != null)
            {
                _subscribedInstruments.CollectionChanged -= OnInstrumentCollectionChanged;
            }
        }
    }
}
