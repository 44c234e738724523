/*
 * Renders an editor for a list of strategy parameters, laid out either as outlined flat boxes or
 * as expansion panels. Parameters with a GroupName are rendered per group, ungrouped ones are
 * collected into one section, and parameters with DependsOn are listed at the end under a
 * checkbox. The field editors themselves come from StrategyTemplateData. When the list holds the
 * five keys checked by IsCsmomConfig, OnParametersSet adds a hidden "Preset" entry. The preset
 * selector then reads and writes its choice in that entry, and Apply Preset hands the list to
 * CSMOMPresets.ApplyToParameters.
 */
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Linq;

namespace SeldaTia.Component.Pages.DockApp.StrategyEdits;

public class StrategyTemplateSelector : ComponentBase
{
    /// <summary>
    /// Mutated in place: EnsurePresetParameter may add an entry and the preset setter writes into
    /// one, so the caller's list instance sees these changes.
    /// </summary>
    [Parameter]
    public List<StrategyParameter> Parameters { get; set; } = new List<StrategyParameter>();

    /// <summary>
    /// True selects outlined MudPaper boxes with count headers; false selects dense expansion
    /// panels.
    /// </summary>
    [Parameter]
    public bool CompactFlat { get; set; } = false;

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Runs on every parameter update; it adds the preset entry at most once because it checks
        // for an existing one first.
        EnsurePresetParameter();
    }

    private bool HasPresetSelector => IsCsmomConfig;

    /// <summary>
    /// All five keys must be present; a list missing any one of them gets no preset entry and no
    /// selector.
    /// </summary>
    private bool IsCsmomConfig =>
        Parameters.Any(x => x.Key == "EwmacPeriods") &&
        Parameters.Any(x => x.Key == "BreakoutPeriods") &&
        Parameters.Any(x => x.Key == "LookBackPeriodData") &&
        Parameters.Any(x => x.Key == "LongList") &&
        Parameters.Any(x => x.Key == "ShortList");

    /// <summary>
    /// Both Key and DataTypeName must match, so a "Preset" key with another DataTypeName is not
    /// taken as the preset entry.
    /// </summary>
    private StrategyParameter? PresetParameter =>
        Parameters.FirstOrDefault(x => x.Key == "Preset" && x.DataTypeName == "StrategyParameterPreset");

    /// <summary>
    /// Dependent parameters are left out here even without a group; the final section of
    /// BuildContent renders them.
    /// </summary>
    private IEnumerable<StrategyParameter> UngroupedParameters =>
        Parameters.Where(x => x.DependsOn == null && x.GroupName == null);

    /// <summary>
    /// GroupBy keeps the order in which keys first appear, so sorting first puts groups in
    /// descending GroupIndex order. For example, a group with index 3 renders before one with index
    /// 1.
    /// </summary>
    private IEnumerable<IGrouping<string, StrategyParameter>> GroupedParameters =>
        Parameters.Where(x => x.DependsOn == null && x.GroupName != null)
            .OrderByDescending(x => x.GroupIndex)
            .GroupBy(x => x.GroupName);

    /// <summary>
    /// StringData takes priority when it parses; IntData is only the fallback. The setter writes
    /// both fields so they stay in step.
    /// </summary>
    private StrategyParameterPreset SelectedPreset
    {
        get
        {
            var parameter = PresetParameter;
            if (parameter == null)
                return StrategyParameterPreset.None;

            // Enum.TryParse also accepts numeric text, so "1" parses just as a member name would.
            if (!string.IsNullOrWhiteSpace(parameter.StringData) &&
                Enum.TryParse<StrategyParameterPreset>(parameter.StringData, ignoreCase: true, out var parsed))
            {
                return parsed;
            }

            return (StrategyParameterPreset)parameter.IntData;
        }
        set
        {
            var parameter = PresetParameter;
            // Without a preset entry the set is dropped and the getter keeps returning None.
            if (parameter == null)
                return;

            parameter.IntData = (int)value;
            parameter.StringData = value.ToString();
        }
    }

    private void OnPresetChanged(StrategyParameterPreset preset)
    {
        // Only records the choice; parameter values change only when ApplyPreset runs.
        SelectedPreset = preset;
    }

    private void ApplyPreset()
    {
        // None stands for manual editing, so there is nothing to apply; the button is also
        // disabled in this case.
        if (SelectedPreset == StrategyParameterPreset.None)
            return;

        // Only a true result triggers a re-render here.
        var applied = CSMOMPresets.ApplyToParameters(Parameters, SelectedPreset);
        if (applied)
        {
            StateHasChanged();
        }
    }

    private void EnsurePresetParameter()
    {
        if (!IsCsmomConfig)
            return;

        if (PresetParameter != null)
            return;

        // Hidden and initialised to None in both representations, so the getter reads None until
        // the user picks a preset.
        Parameters.Add(new StrategyParameter
        {
            Key = "Preset",
            Name = "Preset",
            DataTypeName = "StrategyParameterPreset",
            IntData = (int)StrategyParameterPreset.None,
            StringData = StrategyParameterPreset.None.ToString(),
            Hidden = true
        });
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A full-width div wraps all content, which BuildContent supplies as the ChildContent
        // fragment.
        builder.OpenComponent<MudElement>(0);
        builder.AddComponentParameter(1, "HtmlTag", "div");
        builder.AddComponentParameter(2, "Class", "w-100");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        // Each nested RenderFragment gets its own builder, so sequence numbers restart at 0 inside
        // the lambdas without clashing with the outer ones.
        if (CompactFlat)
        {
            foreach (var group in GroupedParameters)
            {
                builder.OpenComponent<MudPaper>(0);
                builder.AddComponentParameter(1, "Outlined", true);
                builder.AddComponentParameter(2, "Class", "strategy-template-flat-group pa-2 mb-2");
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
                {
                    BuildFlatHeader(content, group.Key, group.Count());
                    BuildTemplateData(content, group, null);
                }));
                builder.CloseComponent();
            }

            // The preset selector is rendered only inside this ungrouped box, so it appears only
            // when at least one ungrouped parameter exists. The same holds in panel mode.
            if (UngroupedParameters.Count() > 0)
            {
                builder.OpenComponent<MudPaper>(4);
                builder.AddComponentParameter(5, "Outlined", true);
                builder.AddComponentParameter(6, "Class", "strategy-template-flat-group pa-2 mb-2");
                builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
                {
                    BuildFlatHeader(content, "Other Configs", UngroupedParameters.Count());
                    if (HasPresetSelector)
                        BuildPresetSelector(content, "mb-2");
                    BuildTemplateData(content, UngroupedParameters, null);
                }));
                builder.CloseComponent();
            }
        }
        else
        {
            // Panel mode lists the grouped panels first, then one panel for the ungrouped
            // parameters.
            builder.OpenComponent<MudExpansionPanels>(8);
            builder.AddComponentParameter(9, "Class", "pb-2");
            builder.AddComponentParameter(10, "Dense", true);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(panels =>
            {
                foreach (var group in GroupedParameters)
                {
                    panels.OpenComponent<MudExpansionPanel>(0);
                    panels.AddComponentParameter(1, "Text", group.Key);
                    panels.AddAttribute(2, "ChildContent", (RenderFragment)(content => BuildTemplateData(content, group, null)));
                    panels.CloseComponent();
                }

                if (UngroupedParameters.Count() > 0)
                {
                    panels.OpenComponent<MudExpansionPanel>(3);
                    panels.AddComponentParameter(4, "Text", "Others Configs");
                    panels.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                    {
                        if (HasPresetSelector)
                            BuildPresetSelector(content, "my-2");
                        BuildTemplateData(content, UngroupedParameters, null);
                    }));
                    panels.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        // Runs in both layouts. Parameters are bucketed by the Key they depend on, and each bucket
        // is drawn after a divider and a checkbox for that controlling parameter.
        foreach (var group in Parameters.Where(x => x.DependsOn != null).GroupBy(x => x.DependsOn))
        {
            builder.OpenComponent<MudDivider>(12);
            builder.AddComponentParameter(13, "Class", "pt-2");
            builder.CloseComponent();

            // Finds the controlling parameter whose Key equals the bucket's DependsOn value; its
            // Name labels the checkbox and its BoolData is the checkbox value.
            var gParam = Parameters.FirstOrDefault(x => x.Key == group.Key);
            builder.OpenComponent<MudCheckBox<bool>>(14);
            builder.AddComponentParameter(15, "Class", "w-100");
            builder.AddComponentParameter(16, "Dense", true);
            builder.AddComponentParameter(17, "Label", gParam.Name);
            builder.AddComponentParameter(18, "Value", gParam.BoolData);
            // Writes straight into the controlling parameter. Because the callback is bound to
            // this component, it re-renders afterwards.
            builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => gParam.BoolData = value));
            builder.CloseComponent();

            // Passing the controlling parameter lets StrategyTemplateData relate the dependent
            // fields to it; the other sections pass null.
            BuildTemplateData(builder, group, gParam);
        }
    }

    /// <summary>
    /// Builds one header row with the title on the left and the count on the right, for example "4
    /// params" for a group of four.
    /// </summary>
    private void BuildFlatHeader(RenderTreeBuilder builder, string title, int count)
    {
        builder.OpenComponent<MudStack>(20);
        builder.AddComponentParameter(21, "Row", true);
        builder.AddComponentParameter(22, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(23, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(24, "Class", "mb-1");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(0);
            header.AddComponentParameter(1, "Typo", Typo.button);
            header.AddComponentParameter(2, "Class", "dashboard-subtle");
            header.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
            header.CloseComponent();

            header.OpenComponent<MudText>(4);
            header.AddComponentParameter(5, "Typo", Typo.button);
            header.AddComponentParameter(6, "Class", "dashboard-subtle mono");
            header.AddAttribute(7, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, count);
                text.AddContent(1, " params");
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The caller passes cssClass so each layout can set its own spacing around the selector.
    /// </summary>
    private void BuildPresetSelector(RenderTreeBuilder builder, string cssClass)
    {
        builder.OpenComponent<MudStack>(30);
        builder.AddComponentParameter(31, "Spacing", 1);
        builder.AddComponentParameter(32, "Class", cssClass);
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudSelect<StrategyParameterPreset>>(0);
            stack.AddComponentParameter(1, "Dense", true);
            stack.AddComponentParameter(2, "Variant", Variant.Outlined);
            stack.AddComponentParameter(3, "Label", "Preset");
            // Reads the current preset at render time; ValueChanged routes changes back through
            // OnPresetChanged into the preset entry.
            stack.AddComponentParameter(4, "Value", SelectedPreset);
            stack.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<StrategyParameterPreset>(this, OnPresetChanged));
            stack.AddAttribute(6, "ChildContent", (RenderFragment)(select =>
            {
                BuildPresetItem(select, StrategyParameterPreset.None, "None (Manual)");
                BuildPresetItem(select, StrategyParameterPreset.Crypto, "Crypto (Template)");
                BuildPresetItem(select, StrategyParameterPreset.Equity, "Equity (Template)");
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(7);
            stack.AddComponentParameter(8, "Variant", Variant.Text);
            stack.AddComponentParameter(9, "Color", Color.Primary);
            stack.AddComponentParameter(10, "Size", Size.Small);
            // Kept in step with the early return in ApplyPreset.
            stack.AddComponentParameter(11, "Disabled", SelectedPreset == StrategyParameterPreset.None);
            stack.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyPreset));
            stack.AddAttribute(13, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Apply Preset")));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it uses only its arguments; its sequence numbers 40–42 sit apart from the
    /// selector's own numbers.
    /// </summary>
    private static void BuildPresetItem(RenderTreeBuilder builder, StrategyParameterPreset preset, string text)
    {
        builder.OpenComponent<MudSelectItem<StrategyParameterPreset>>(40);
        builder.AddComponentParameter(41, "Value", preset);
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(item => item.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Every section receives the full list as well as its own subset, so StrategyTemplateData can
    /// look beyond the subset it edits.
    /// </summary>
    private void BuildTemplateData(RenderTreeBuilder builder, IEnumerable<StrategyParameter> groupParameters, StrategyParameter? groupParameter)
    {
        builder.OpenComponent<StrategyTemplateData>(50);
        builder.AddComponentParameter(51, "AllParameters", (IEnumerable<StrategyParameter>)Parameters);
        builder.AddComponentParameter(52, "AllGroupParameters", groupParameters);
        builder.AddComponentParameter(53, "GroupParameter", groupParameter);
        builder.CloseComponent();
    }
}
