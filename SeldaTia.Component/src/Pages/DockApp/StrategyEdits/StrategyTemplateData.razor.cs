/*
 * Builds an editor for one group of strategy parameters by writing the Blazor render tree by hand.
 * It picks a MudBlazor input for each parameter from its data type name. ValueChanged callbacks
 * write each edit straight back onto the parameter object. Parameters that are hidden, or that
 * another parameter in AllParameters depends on, are skipped. A false group switch disables most
 * inputs. Slider-backed doubles also show an upper and lower value, which GetMax and GetMin derive
 * from a companion parameter looked up by name in AllParameters.
 */
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.StrategyEdits;
public class StrategyTemplateData : ComponentBase
{
    /// <summary>
    /// SVG markup passed as the MudIcon Icon; the drop-down icon is drawn in the success colour
    /// beside the GetMax value, and the drop-up icon in the error colour beside the GetMin value.
    /// </summary>
    private const string ArrowDropDownIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 10l5 5 5-5z\"/>";
    private const string ArrowDropUpIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 14l5-5 5 5z\"/>";

    [Parameter]
    public StrategyParameter? GroupParameter { get; set; }
    /// <summary>
    /// Has no default, so it must be supplied: BuildRenderTree, GetMax and GetMin all enumerate it
    /// without a null check.
    /// </summary>
    [Parameter]
    public IEnumerable<StrategyParameter> AllParameters { get; set; }
    /// <summary>
    /// Defaults to empty, so nothing renders until a group is passed in.
    /// </summary>
    [Parameter]
    public IEnumerable<StrategyParameter> AllGroupParameters { get; set; } = Array.Empty<StrategyParameter>();

    /// <summary>
    /// With no GroupParameter everything stays enabled; otherwise its BoolData acts as the switch,
    /// e.g. BoolData false disables the text, numeric and slider inputs, while checkboxes receive
    /// no Disabled flag.
    /// </summary>
    private bool IsDisabled => GroupParameter != null && !GroupParameter.BoolData;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sorting by type name in descending order keeps inputs of one kind together: "String"
        // sorts before "Int32", then "Double", then "Boolean". Any other type name matches no
        // branch and renders nothing.
        foreach (var item in AllGroupParameters.OrderByDescending(x => x.DataTypeName))
        {
            // An item is left out if any parameter in AllParameters names this item's Key in
            // DependsOn.
            if (item.Hidden || AllParameters.Any(x => x.DependsOn == item.Key))
            {
                continue;
            }

            // Strings marked as identifiers are not offered for editing.
            if (item.DataTypeName == typeof(string).Name && !item.IsIdentifier)
            {
                // Sequence numbers are fixed literals per source position, as Blazor's diffing
                // expects, and each branch uses its own range so frames from different branches
                // never share a number.
                builder.OpenComponent<MudTextField<string>>(0);
                builder.AddComponentParameter(1, "Class", "my-3");
                builder.AddComponentParameter(2, "Disabled", IsDisabled);
                builder.AddComponentParameter(3, "Variant", Variant.Outlined);
                builder.AddComponentParameter(4, "Label", item.Name);
                builder.AddComponentParameter(5, "Margin", Margin.Dense);
                builder.AddComponentParameter(6, "Value", item.StringData);
                // foreach gives each iteration a fresh item, so every callback updates its own
                // parameter. Because the callback is bound to this component, the set is followed
                // by a re-render, which refreshes labels and derived values.
                builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => item.StringData = value));
                builder.CloseComponent();
            }
            else if (item.DataTypeName == typeof(int).Name)
            {
                builder.OpenComponent<MudNumericField<int>>(8);
                builder.AddComponentParameter(9, "Label", item.Name);
                builder.AddComponentParameter(10, "Disabled", IsDisabled);
                builder.AddComponentParameter(11, "Variant", Variant.Outlined);
                builder.AddComponentParameter(12, "Class", "my-3");
                builder.AddComponentParameter(13, "Margin", Margin.Dense);
                builder.AddComponentParameter(14, "Value", item.IntData);
                builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<int>(this, value => item.IntData = value));
                builder.CloseComponent();
            }
            else if (item.DataTypeName == typeof(double).Name)
            {
                // Slider parameters get a bordered block with a caption showing the name and the
                // live value, instead of a plain numeric field.
                if (item.HasSlider)
                {
                    builder.OpenElement(16, "div");
                    builder.AddAttribute(17, "class", "border border-light border-opacity-50 rounded-3 my-3");
                    builder.OpenElement(18, "div");
                    builder.AddAttribute(19, "class", "fs-7 mt-n2 mud-paper px-1 ms-2");
                    builder.AddAttribute(20, "style", "width:fit-content");
                    builder.AddContent(21, item.Name);
                    builder.AddContent(22, " : ");
                    builder.AddContent(23, item.DoubleData);
                    builder.CloseElement();
                    builder.AddMarkupContent(24, "\n                ");
                    builder.OpenElement(25, "div");
                    builder.AddAttribute(26, "class", "d-flex align-items-center");
                    builder.OpenComponent<MudSlider<double>>(27);
                    builder.AddComponentParameter(28, "Class", "ps-4 pe-2 flex-grow");
                    builder.AddComponentParameter(29, "Disabled", IsDisabled);
                    builder.AddComponentParameter(30, "Variant", Variant.Filled);
                    // MaxValue and MinValue come from the parameter itself.
                    builder.AddComponentParameter(31, "Max", item.MaxValue);
                    builder.AddComponentParameter(32, "Min", item.MinValue);
                    // The slider always moves in whole steps; item.Step is used only to scale the
                    // derived values in GetMax and GetMin.
                    builder.AddComponentParameter(33, "Step", 1d);
                    builder.AddComponentParameter(34, "Value", item.DoubleData);
                    builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<double>(this, value => item.DoubleData = value));
                    builder.CloseComponent();
                    // The derived range is shown only when a companion parameter with the named
                    // SliderParamName exists; otherwise that column is left out entirely.
                    if (item.SliderParamName != null && AllParameters.Any(x => x.Name == item.SliderParamName))
                    {
                        builder.OpenElement(36, "div");
                        builder.AddAttribute(37, "class", "d-flex flex-column align-items-center mt-n1 px-2 opacity-75");
                        builder.OpenComponent<MudText>(38);
                        builder.AddComponentParameter(39, "Class", "fs-7 d-flex");
                        // ChildContent is a RenderFragment that MudText runs later with its own
                        // builder, so the nested frames are written to content, not builder.
                        builder.AddAttribute(40, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<MudIcon>(41);
                            content.AddComponentParameter(42, "Size", Size.Small);
                            content.AddComponentParameter(43, "Icon", ArrowDropDownIcon);
                            content.AddComponentParameter(44, "Color", Color.Success);
                            content.CloseComponent();
                            content.AddMarkupContent(45, "\n                                ");
                            content.OpenElement(46, "span");
                            content.AddContent(47, GetMax(item));
                            content.CloseElement();
                        }));
                        builder.CloseComponent();
                        builder.AddMarkupContent(48, "\n                            ");
                        builder.OpenComponent<MudText>(49);
                        builder.AddComponentParameter(50, "Class", "fs-7 d-flex");
                        builder.AddAttribute(51, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<MudIcon>(52);
                            content.AddComponentParameter(53, "Size", Size.Small);
                            content.AddComponentParameter(54, "Icon", ArrowDropUpIcon);
                            content.AddComponentParameter(55, "Color", Color.Error);
                            content.CloseComponent();
                            content.AddMarkupContent(56, "\n                                ");
                            content.OpenElement(57, "span");
                            content.AddContent(58, GetMin(item));
                            content.CloseElement();
                        }));
                        builder.CloseComponent();
                        // Closes the derived-value column opened inside the companion check,
                        // keeping opens and closes balanced in both cases.
                        builder.CloseElement();
                    }
                    // Closes the flex row, then the outer bordered container opened at the start
                    // of the slider block.
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenComponent<MudNumericField<double>>(59);
                    builder.AddComponentParameter(60, "Label", item.Name);
                    builder.AddComponentParameter(61, "Disabled", IsDisabled);
                    builder.AddComponentParameter(62, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(63, "Class", "my-3");
                    builder.AddComponentParameter(64, "Margin", Margin.Dense);
                    builder.AddComponentParameter(65, "Value", item.DoubleData);
                    builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<double>(this, value => item.DoubleData = value));
                    builder.CloseComponent();
                }
            }
            else if (item.DataTypeName == typeof(bool).Name)
            {
                // Checkboxes get no Disabled parameter, so the group switch itself stays
                // clickable.
                builder.OpenComponent<MudCheckBox<bool>>(67);
                builder.AddComponentParameter(68, "Class", "w-100");
                builder.AddComponentParameter(69, "Dense", true);
                builder.AddComponentParameter(70, "Label", item.Name);
                builder.AddComponentParameter(71, "Value", item.BoolData);
                builder.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => item.BoolData = value));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Adds the slider value times Step to the companion's value and formats it with N2 (two
    /// decimals, culture group separators), e.g. companion 100, slider 3, Step 0.5 gives "101.50".
    /// When names repeat, the first match wins. Returns "0" if no companion is found.
    /// </summary>
    private string GetMax(StrategyParameter parameter)
    {
        var sliderParam = AllParameters.FirstOrDefault(x => x.Name == parameter.SliderParamName);
        if (sliderParam == null)
        {
            return "0";
        }
        return (sliderParam.DoubleData + (parameter.DoubleData * parameter.Step)).ToString("N2");
    }
    /// <summary>
    /// Mirror of GetMax, subtracting instead: companion 100, slider 3, Step 0.5 gives "98.50"; "0"
    /// when no companion matches.
    /// </summary>
    private string GetMin(StrategyParameter parameter)
    {
        var sliderParam = AllParameters.FirstOrDefault(x => x.Name == parameter.SliderParamName);
        if (sliderParam == null)
        {
            return "0";
        }
        return (sliderParam.DoubleData - (parameter.DoubleData * parameter.Step)).ToString("N2");
    }
}
