/*
 * Builds a Cointegration analysis page by hand with RenderTreeBuilder instead of Razor markup. A
 * fixed MudPaper holds an instrument-selection panel, whose child content is a settings form, next
 * to a results area with a chip selector and three analysis components. The settings controls
 * write straight into this component's private fields through EventCallbacks bound to `this`.
 * Because the receiver is `this`, each edit re-renders the page and passes the new values on to
 * the analysis components. TabIndex is the shared state that decides both which settings appear
 * and which result panel is visible.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using MudBlazor;

namespace SeldaTia.Component.Pages.Tests.Cointegration;

public class CointegrationComponent : ComponentBase
{
    [Parameter] public ObservableList<InstrumentConfig> Instruments { get; set; }
    [Parameter] public InstrumentGroup[] _groups { get; set; }
    [Parameter] public SourceInstrumentGroup[] SourceGroups { get; set; }
    const Color ChipColor = Color.Primary;

    //Johanson Parameter
    DateTime? Start;
    DateTime? End;
    int Bucket;
    double OffsetMultiplier;
    JohansonParameter JohansonParameter;
    int VecmLag;
    int PairLength;
    int OffSampleDataDays;
    int TabIndex;

    /// <summary>
    /// Sets the starting values. Start is 30 days before today's UTC midnight and End is that
    /// midnight. For example, a UTC date of day D gives the range D-30 to D.
    /// </summary>
    public CointegrationComponent()
    {
        Start = DateTime.UtcNow.Date.AddDays(-30);
        End = DateTime.UtcNow.Date;
        Bucket = 60;
        OffsetMultiplier = 1.25;
        JohansonParameter = new JohansonParameter();
        VecmLag = 1;
        PairLength = 6;
    }

    /// <summary>
    /// Pins the page below a 120px top offset and stretches it to the bottom, left and right edges.
    /// BuildContent is passed as a RenderFragment, so it runs inside MudPaper's render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Style", "top:120px");
        builder.AddComponentParameter(2, "Class", "d-flex position-fixed end-0 bottom-0 start-0");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Places two siblings side by side. The instrument panel receives the parameter arrays and the
    /// selected-instrument list, and renders BuildSettings as its child content. The results column
    /// renders BuildResults.
    /// </summary>
    void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TestPageInstrumentComponent>(0);
        builder.AddComponentParameter(1, "_groups", _groups);
        builder.AddComponentParameter(2, "SourceGroups", SourceGroups);
        builder.AddComponentParameter(3, "SelectedConfigs", Instruments);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)BuildSettings);
        builder.CloseComponent();

        builder.OpenComponent<MudElement>(5);
        builder.AddComponentParameter(6, "HtmlTag", "div");
        builder.AddComponentParameter(7, "Class", "w-100 h-100 d-flex flex-column mud-tabs-left-toolbar");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildResults);
        builder.CloseComponent();
    }

    /// <summary>
    /// Start, End and Bucket are always shown. The other fields depend on TabIndex, and for the Adf
    /// chip (value 3) only these three appear. Every control gets its own sequence number, so the
    /// diff can tell the branch-only fields apart when the tab changes.
    /// </summary>
    void BuildSettings(RenderTreeBuilder builder)
    {
        AddDatePicker(builder, 0, "Start", Start, value => Start = value);
        AddDatePicker(builder, 1, "End", End, value => End = value);
        AddNumericField(builder, 2, "Bucket", Bucket, value => Bucket = value, 1);

        if (TabIndex == 0)
        {
            AddNumericField(builder, 3, "OffSample Days (Last x)", OffSampleDataDays, value => OffSampleDataDays = value, 0);
            // Both tab branches edit the same OffsetMultiplier field, so a value entered on one
            // tab carries over to the other.
            AddNumericField(builder, 4, "Offset", OffsetMultiplier, value => OffsetMultiplier = value, 0d);
            AddNumericField(builder, 5, "No of symbols in pair", PairLength, value => PairLength = value, 3, max: 12);
        }
        else if (TabIndex == 1)
        {
            AddNumericField(builder, 6, "VECM Lag", VecmLag, value => VecmLag = value, 1);
            AddNumericField(builder, 7, "Offset", OffsetMultiplier, value => OffsetMultiplier = value, 0d);
        }

        if (TabIndex == 0 || TabIndex == 1)
        {
            // The Johanson lag, KF flag and fast-fractional settings are written into the
            // JohansonParameter field, which both Johanson panels receive.
            AddNumericField(builder, 8, "Johanson Lag", JohansonParameter.NLags, value => JohansonParameter.NLags = value, 1);
            AddDivider(builder, 9);
            AddCheckBox(builder, 10, "Use KF", JohansonParameter.UseKF, value => JohansonParameter.UseKF = value);
            AddDivider(builder, 11);
            AddCheckBox(builder, 12, "Use Fast Fractional", JohansonParameter.UseFastFraction, value => JohansonParameter.UseFastFraction = value);
            // The disabled flag follows UseFastFraction, so unticking the checkbox greys out this
            // field and the tolerance field on the next render. Their stored values are kept.
            AddNumericField(builder, 13, "FractionalDifferencing", JohansonParameter.FastFractionalDifferencing,
                value => JohansonParameter.FastFractionalDifferencing = value, 0d, max: 1d, step: 0.01,
                disabled: !JohansonParameter.UseFastFraction);
            AddNumericField(builder, 14, "Tolerence", JohansonParameter.FastFractionalTolerence,
                value => JohansonParameter.FastFractionalTolerence = value, 0d,
                disabled: !JohansonParameter.UseFastFraction);
        }
    }

    /// <summary>
    /// All three result panels are rendered every time. The inactive ones only get the d-none
    /// class, so they stay in the render tree and keep their state when the user switches chips.
    /// </summary>
    void BuildResults(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildHeader);
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex-fill overflow-hidden");

        builder.OpenElement(6, "div");
        // Shown only when TabIndex is 0. This panel receives the pair length and off-sample day
        // count, which the other panels do not get.
        builder.AddAttribute(7, "class", "h-100 " + (TabIndex == 0 ? "" : "d-none"));
        builder.OpenComponent<JohansonSearchComponent>(8);
        builder.AddComponentParameter(9, "Instruments", Instruments);
        builder.AddComponentParameter(10, "BucketSize", Bucket);
        builder.AddComponentParameter(11, "End", End);
        builder.AddComponentParameter(12, "Start", Start);
        builder.AddComponentParameter(13, "JohansonParameter", JohansonParameter);
        builder.AddComponentParameter(14, "PairLength", PairLength);
        builder.AddComponentParameter(15, "OffSampleDataDays", OffSampleDataDays);
        builder.AddComponentParameter(16, "OffsetMultiplier", OffsetMultiplier);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "h-100 " + (TabIndex == 1 ? "" : "d-none"));
        // Shown when TabIndex is 1. This component takes the offset under the parameter name
        // "OffSet" and the lag as "VECMLag".
        builder.OpenComponent<JohansonComponent>(19);
        builder.AddComponentParameter(20, "Instruments", Instruments);
        builder.AddComponentParameter(21, "BucketSize", Bucket);
        builder.AddComponentParameter(22, "End", End);
        builder.AddComponentParameter(23, "Start", Start);
        builder.AddComponentParameter(24, "JohansonParameter", JohansonParameter);
        builder.AddComponentParameter(25, "OffSet", OffsetMultiplier);
        builder.AddComponentParameter(26, "VECMLag", VecmLag);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        // The Adf panel is tied to TabIndex 3, matching the chip value set in BuildChips, and it
        // only receives the instrument list, bucket and date range.
        builder.AddAttribute(28, "class", "h-100 " + (TabIndex == 3 ? "" : "d-none"));
        builder.OpenComponent<ADFComponent>(29);
        builder.AddComponentParameter(30, "Instruments", Instruments);
        builder.AddComponentParameter(31, "Bucket", Bucket);
        builder.AddComponentParameter(32, "End", End);
        builder.AddComponentParameter(33, "Start", Start);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Class", "my-2");
        builder.AddComponentParameter(2, "Typo", Typo.h6);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cointegration Analysis Results")));
        builder.CloseComponent();

        // A single-selection chip set whose selected value is bound to TabIndex. Picking a chip
        // sets TabIndex, the callback re-renders the page, and both the settings form and the
        // visible panel then follow.
        builder.OpenComponent<MudChipSet<int>>(4);
        builder.AddComponentParameter(5, "Class", "mt-2");
        builder.AddComponentParameter(6, "SelectionMode", SelectionMode.SingleSelection);
        builder.AddComponentParameter(7, "SelectedValue", TabIndex);
        builder.AddComponentParameter(8, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, value => TabIndex = value));
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)BuildChips);
        builder.CloseComponent();
    }

    /// <summary>
    /// The chip values 0, 1 and 3 are the TabIndex values that BuildSettings and BuildResults test
    /// for. Only the first chip passes a Default flag.
    /// </summary>
    void BuildChips(RenderTreeBuilder builder)
    {
        AddChip(builder, 0, "Pairs of instrument", 0, true, null);
        AddChip(builder, 1, "Johanson", 1, null, "width:100px");
        AddChip(builder, 2, "Adf", 3, null, "width:100px");
    }

    /// <summary>
    /// The region gives each chip its own sequence space, so the inner numbers 0–8 can be reused by
    /// every chip. Default and Style are added only when given, so the chip's own defaults apply
    /// otherwise.
    /// </summary>
    void AddChip(RenderTreeBuilder builder, int sequence, string text, int value, bool? isDefault, string style)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<int>>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Value", value);
        if (isDefault.HasValue)
            builder.AddComponentParameter(3, "Default", isDefault);
        builder.AddComponentParameter(4, "Label", (bool?)true);
        if (style != null)
            builder.AddComponentParameter(5, "Style", style);
        builder.AddComponentParameter(6, "Variant", (Variant?)Variant.Outlined);
        builder.AddComponentParameter(7, "CheckedIcon", "null");
        builder.AddComponentParameter(8, "SelectedColor", (Color?)ChipColor);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses a region so the fixed inner sequence numbers do not clash between the Start and End
    /// pickers. The picker's DateChanged calls setDate, which writes back to the matching field.
    /// </summary>
    void AddDatePicker(RenderTreeBuilder builder, int sequence, string label, DateTime? date, Action<DateTime?> setDate)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudDatePicker>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Margin", Margin.Dense);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddComponentParameter(4, "Class", "my-2 p-0");
        builder.AddComponentParameter(5, "Date", date);
        builder.AddComponentParameter(6, "DateChanged", EventCallback.Factory.Create(this, setDate));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A generic numeric field, where T comes from value and min. Min is always set, while Max,
    /// Step and Disabled are added only when supplied. The region keeps the inner sequence numbers
    /// unique for each call.
    /// </summary>
    void AddNumericField<T>(RenderTreeBuilder builder, int sequence, string label, T value, Action<T> setValue, T min,
        object max = null, object step = null, bool? disabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudNumericField<T>>(0);
        builder.AddComponentParameter(1, "Label", label);
        if (disabled.HasValue)
            builder.AddComponentParameter(2, "Disabled", disabled.Value);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Class", "my-2 p-0");
        if (max != null)
            builder.AddComponentParameter(6, "Max", max);
        if (step != null)
            builder.AddComponentParameter(7, "Step", step);
        builder.AddComponentParameter(8, "Min", min);
        builder.AddComponentParameter(9, "Value", value);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Writes a region-wrapped checkbox, and its ValueChanged callback passes the new bool to
    /// setValue.
    /// </summary>
    void AddCheckBox(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// No region is opened here, so the parameter's sequence is offset by 1000 to keep it clear of
    /// the caller's sibling numbers. For example, sequence 9 gives 1009 and sequence 11 gives 1011.
    /// </summary>
    void AddDivider(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<MudDivider>(sequence);
        builder.AddComponentParameter(sequence + 1000, "Class", "py-1");
        builder.CloseComponent();
    }
}
