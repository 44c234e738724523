/*
 * Renders a card holding a scrollable table with one row per item, showing its name, six formatted
 * statistics and an action button. Rows come from the Items parameter, and the component only
 * formats them and never changes them. The button in each row raises OnShowEigen with that row's
 * Source result, which leaves the parent to decide what to do with it. The component keeps no
 * state between renders.
 */
namespace SeldaTia.Component.Pages.Tests.Cointegration;

using Lanrafen.Model.App;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

public class JohansonOuPanel : ComponentBase
{
    /// <summary>
    /// Defaults to an empty collection, so a parent that binds nothing gets a table with headers
    /// and no body rows.
    /// </summary>
    [Parameter]
    public IEnumerable<JohansonOuRow> Items { get; set; } = [];

    /// <summary>
    /// Receives the JohansonResult stored on the clicked row. If the parent binds no handler, a
    /// click has no effect.
    /// </summary>
    [Parameter]
    public EventCallback<JohansonResult> OnShowEigen { get; set; }

    /// <summary>
    /// Header cells and row cells are built in the same order: Name, κ, μ, σₛ, HL, R², |tβ|,
    /// Action. They are matched by position only, so a new column must be added to both fragments
    /// at the same index. The integers passed with each builder call are Blazor's frame sequence
    /// numbers, and each must stay fixed for its position in the tree.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::MudBlazor.MudPaper>(0);
        __builder.AddComponentParameter(1, "Class", "kf-card");
        __builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            // Passes Items to a MudTable through a helper that infers the row type. The helper
            // also receives five true flags, the "w-100" class, a "35vh" height, the header
            // fragment and the per-row template.
            __Blazor.SeldaTia.Component.Pages.Tests.Cointegration.JohansonOuPanel.TypeInference.CreateMudTable_0(__builder2, 3, 4, Items, 5, true, 6, true, 7, true, 8, true, 9, true, 10, "w-100", 11, "35vh", 12, (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<global::MudBlazor.MudTh>(13);
                __builder3.AddAttribute(14, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddContent(15, "Name");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(16, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTh>(17);
                __builder3.AddAttribute(18, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddMarkupContent(19, "κ");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(20, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTh>(21);
                __builder3.AddAttribute(22, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddMarkupContent(23, "μ");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(24, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTh>(25);
                __builder3.AddAttribute(26, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddMarkupContent(27, "σₛ");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(28, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTh>(29);
                __builder3.AddAttribute(30, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddContent(31, "HL");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(32, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTh>(33);
                __builder3.AddAttribute(34, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddMarkupContent(35, "R²");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(36, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTh>(37);
                __builder3.AddAttribute(38, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddMarkupContent(39, "|tβ|");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(40, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTh>(41);
                // The fixed width keeps the icon-only action column narrow, whatever the widths of
                // the numeric columns.
                __builder3.AddComponentParameter(42, "Style", "width:80px");
                __builder3.AddAttribute(43, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddContent(44, "Action");
                }
                ));
                __builder3.CloseComponent();
            }), 45, (global::Microsoft.AspNetCore.Components.RenderFragment<JohansonOuRow>)((context) => (__builder3) => {
                __builder3.OpenComponent<global::MudBlazor.MudTd>(46);
                __builder3.AddAttribute(47, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddContent(48, context.Name);
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(49, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTd>(50);
                __builder3.AddAttribute(51, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    // N4 gives four decimals with culture-specific group separators, so 0.123456
                    // shows as 0.1235.
                    __builder4.AddContent(52, context.Kappa.ToString("N4"));
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(53, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTd>(54);
                __builder3.AddAttribute(55, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddContent(56, context.Mu.ToString("N4"));
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(57, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTd>(58);
                __builder3.AddAttribute(59, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    // The σₛ column reads SigmaStationary at the same four-decimal precision as κ
                    // and μ.
                    __builder4.AddContent(60, context.SigmaStationary.ToString("N4"));
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(61, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTd>(62);
                __builder3.AddAttribute(63, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    // One decimal is enough for this column, so 12.36 shows as 12.4.
                    __builder4.AddContent(64, context.HalfLife.ToString("N1"));
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(65, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTd>(66);
                __builder3.AddAttribute(67, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    // Three decimals, so 0.98765 shows as 0.988.
                    __builder4.AddContent(68, context.R2.ToString("N3"));
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(69, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTd>(70);
                __builder3.AddAttribute(71, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    // Only the magnitude of TBeta is shown, so -3.456 and 3.456 both read 3.46.
                    // The sign is dropped in this column, and the row itself is left unchanged.
                    __builder4.AddContent(72, Math.Abs(context.TBeta).ToString("N2"));
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(73, "\n            ");
                __builder3.OpenComponent<global::MudBlazor.MudTd>(74);
                __builder3.AddAttribute(75, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.OpenComponent<global::MudBlazor.MudIconButton>(76);
                    __builder4.AddComponentParameter(77, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3.5 18.49l6-6.01 4 4L22 6.92l-1.41-1.41-7.09 7.97-4-4L2 16.99z\"/>");
                    __builder4.AddComponentParameter(78, "Color", Color.Primary);
                    __builder4.AddComponentParameter(79, "Size", Size.Small);
                    // The lambda captures this row's context, so each button sends its own row's
                    // Source rather than the last row's. The task returned by InvokeAsync is
                    // handed back, so Blazor awaits the parent's handler and then re-renders this
                    // component as the receiver.
                    __builder4.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowEigen.InvokeAsync(context.Source)));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
            }));
        }
        ));
        __builder.CloseComponent();
    }
}
