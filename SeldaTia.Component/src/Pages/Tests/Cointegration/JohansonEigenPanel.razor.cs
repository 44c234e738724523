/*
 * Renders a card with a heading, an Export CSV button and a scrollable table of weight rows for
 * one result. The parent supplies the rows and an optional result name as parameters, and it
 * handles the export through a callback. The component holds no state of its own and computes
 * nothing: on each render every cell is formatted straight from the row's own properties. A row's
 * sign alone decides both the colour and the wording of its leg chip.
 */
namespace SeldaTia.Component.Pages.Tests.Cointegration;

using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

public class JohansonEigenPanel : ComponentBase
{
    /// <summary>
    /// Defaults to an empty array, so a parent that binds nothing gets a table with headers and no
    /// body rows. Each row already carries its weight, its absolute weight and its share, and this
    /// component only formats them.
    /// </summary>
    [Parameter]
    public IReadOnlyList<JohansonStructureWeightRow> Rows { get; set; }
        = Array.Empty<JohansonStructureWeightRow>();

    /// <summary>
    /// Empty by default. While it stays null or empty, the heading shows only the fixed title with
    /// no bracketed name.
    /// </summary>
    [Parameter]
    public string ResultName { get; set; } = string.Empty;

    /// <summary>
    /// Raised by the Export CSV button with no arguments, so building and saving the file is left
    /// to the parent. If the parent leaves it unbound, a click does nothing.
    /// </summary>
    [Parameter]
    public EventCallback OnExportCsv { get; set; }

    /// <summary>
    /// Rebuilds the whole card on each render. The integer passed with each builder call is the
    /// frame sequence number Blazor uses to diff one render against the next. Each number must stay
    /// fixed for its position in the tree, and every OpenComponent or OpenElement must be closed in
    /// the reverse order it was opened.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::MudBlazor.MudPaper>(0);
        __builder.AddComponentParameter(1, "Class", "kf-card");
        __builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            // This vertical stack holds the header row on top and the table beneath it.
            __builder2.OpenComponent<global::MudBlazor.MudStack>(3);
            __builder2.AddComponentParameter(4, "Spacing", 1);
            __builder2.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                // The header row places the title and the button at opposite ends and centres them
                // vertically.
                __builder3.OpenComponent<global::MudBlazor.MudStack>(6);
                __builder3.AddComponentParameter(7, "Row", true);
                __builder3.AddComponentParameter(8, "Justify", global::MudBlazor.Justify.SpaceBetween);
                __builder3.AddComponentParameter(9, "AlignItems", global::MudBlazor.AlignItems.Center);
                __builder3.AddAttribute(10, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.OpenComponent<global::MudBlazor.MudText>(11);
                    __builder4.AddComponentParameter(12, "Typo", global::MudBlazor.Typo.subtitle2);
                    __builder4.AddAttribute(13, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddMarkupContent(14, "\n                Structure Weights\n");
                        // IsNullOrEmpty rejects both a null name and an empty one, so neither case
                        // leaves a bare "()" after the title.
                        if (!string.IsNullOrEmpty(ResultName))
                        {
                            __builder5.OpenElement(15, "span");
                            __builder5.AddAttribute(16, "class", "kf-muted");
                            // The brackets and the name are added as three separate text nodes
                            // inside one muted span. With ResultName "Run 3", the heading reads
                            // "Structure Weights (Run 3)".
                            __builder5.AddContent(17, "(");
                            __builder5.AddContent(18, ResultName);
                            __builder5.AddContent(19, ")");
                            __builder5.CloseElement();
                        }
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(20, "\n            ");
                    __builder4.OpenComponent<global::MudBlazor.MudButton>(21);
                    __builder4.AddComponentParameter(22, "Variant", global::MudBlazor.Variant.Outlined);
                    __builder4.AddComponentParameter(23, "Color", global::MudBlazor.Color.Primary);
                    // Factory.Create adapts the parameterless OnExportCsv to the mouse-event
                    // callback the button expects and discards the MouseEventArgs. Because this
                    // component is passed as the receiver, Blazor re-renders it after the parent's
                    // handler completes.
                    __builder4.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnExportCsv));
                    __builder4.AddAttribute(25, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddContent(26, "Export CSV");
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(27, "\n        ");
                // Passes Rows to a MudTable through a helper that infers the item type. The helper
                // also receives five true flags, the "w-100" class, a "35vh" height and two
                // fragments: the header cells and the per-row template. The five header cells and
                // the five row cells are matched by position, so a column added to one fragment
                // must be added to the other at the same place.
                __Blazor.SeldaTia.Component.Pages.Tests.Cointegration.JohansonEigenPanel.TypeInference.CreateMudTable_0(__builder3, 28, 29, Rows, 30, true, 31, true, 32, true, 33, true, 34, true, 35, "w-100", 36, "35vh", 37, (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.OpenComponent<global::MudBlazor.MudTh>(38);
                    __builder4.AddAttribute(39, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddContent(40, "Symbol");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(41, "\n                ");
                    __builder4.OpenComponent<global::MudBlazor.MudTh>(42);
                    __builder4.AddAttribute(43, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddMarkupContent(44, "Weight (β)");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(45, "\n                ");
                    __builder4.OpenComponent<global::MudBlazor.MudTh>(46);
                    __builder4.AddAttribute(47, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddMarkupContent(48, "|β|");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(49, "\n                ");
                    __builder4.OpenComponent<global::MudBlazor.MudTh>(50);
                    __builder4.AddAttribute(51, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        // The share column shows each row's AbsSharePct as supplied and does not
                        // recompute it here.
                        __builder5.AddMarkupContent(52, "|β| Share");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(53, "\n                ");
                    __builder4.OpenComponent<global::MudBlazor.MudTh>(54);
                    __builder4.AddAttribute(55, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddContent(56, "Leg");
                    }
                    ));
                    __builder4.CloseComponent();
                }), 57, (global::Microsoft.AspNetCore.Components.RenderFragment<JohansonStructureWeightRow>)((context) => (__builder4) => {
                    __builder4.OpenComponent<global::MudBlazor.MudTd>(58);
                    __builder4.AddAttribute(59, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddContent(60, context.Symbol);
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(61, "\n                ");
                    __builder4.OpenComponent<global::MudBlazor.MudTd>(62);
                    __builder4.AddAttribute(63, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        // N4 means four decimals with group separators in the current culture, so
                        // 1234.56789 shows as 1,234.5679 under an English culture. Negative
                        // weights keep their minus sign here.
                        __builder5.AddContent(64, context.Weight.ToString("N4"));
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(65, "\n                ");
                    __builder4.OpenComponent<global::MudBlazor.MudTd>(66);
                    __builder4.AddAttribute(67, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        // The value comes from the row's AbsWeight rather than from Math.Abs
                        // applied here, so this column matches whatever the row itself computed.
                        __builder5.AddContent(68, context.AbsWeight.ToString("N4"));
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(69, "\n                ");
                    __builder4.OpenComponent<global::MudBlazor.MudTd>(70);
                    __builder4.AddAttribute(71, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        // The value is shown with a percent sign appended and is not multiplied by
                        // 100. So 42.37 reads "42.4%", while 0.4237 would read "0.4%".
                        __builder5.AddContent(72, context.AbsSharePct.ToString("N1"));
                        __builder5.AddContent(73, "%");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(74, "\n                ");
                    __builder4.OpenComponent<global::MudBlazor.MudTd>(75);
                    __builder4.AddAttribute(76, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.OpenComponent<global::MudBlazor.MudChip<string>>(77);
                        __builder5.AddComponentParameter(78, "Label", (bool?)true);
                        // Zero counts as non-negative: a weight of 0 gets the Info colour and
                        // "Long Leg", while any negative weight gets Error and "Short Leg". The
                        // same comparison sets the label text below, so the two tests must change
                        // together to keep colour and wording consistent.
                        __builder5.AddComponentParameter(79, "Color", (Color?)(context.Weight >= 0 ? Color.Info : Color.Error));
                        __builder5.AddComponentParameter(80, "Variant", (Variant?)Variant.Outlined);
                        __builder5.AddComponentParameter(81, "Size", (Size?)Size.Small);
                        __builder5.AddAttribute(82, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder6) =>
                        {
                            __builder6.AddContent(83, context.Weight >= 0 ? "Long Leg" : "Short Leg");
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                }));
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
