/*
 * Renders a dialog for editing one instrument's settings, building the MudBlazor tree by hand in
 * BuildRenderTree rather than from markup. Each field shows a value from Config and writes edits
 * straight back to the matching Config property through its ValueChanged callback, so Config
 * already holds the edited values when Save is pressed. Save hands that same object to the
 * injected instrument engine, first to store the settings and then to subscribe the instrument. It
 * closes the cascaded dialog instance only after both calls finish.
 */
using SeldaTia.Component.Interfaces;
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Instruments;

public class InstrumentEditPopup : ComponentBase
{
    /// <summary>
    /// SVG path markup passed unchanged as the multiplier select's AdornmentIcon.
    /// </summary>
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";

    /// <summary>
    /// Every field's callback assigns into this object, and SaveAction passes this same instance to
    /// the engine.
    /// </summary>
    [Parameter] public required InstrumentConfig Config { get; set; }
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog; SaveAction calls Close on it to dismiss the
    /// popup.
    /// </summary>
    [CascadingParameter] public required IMudDialogInstance DialogInstance { get; set; }
    [Inject] IInstrumentEngine _instrument { get; set; }

    /// <summary>
    /// Choices offered in the multiplier select: seven powers of ten from 0.0001 up to 100, each
    /// rendered as one MudSelectItem.
    /// </summary>
    private double[] Multipliers = new double[] { .0001, .001, .01, .1, 1, 10, 100 };

    /// <summary>
    /// Each sequence number is tied to one source position so that Blazor's diff can match the same
    /// frames across renders, so they must stay distinct per position when fields are added or
    /// moved.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "border border-secondary rounded-xl p-1");
        builder.AddComponentParameter(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(3);
            title.AddComponentParameter(4, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(5, Config.Symbol);
            }));
            title.CloseComponent();
        }));
        builder.AddComponentParameter(6, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudSelect<double>>(7);
            content.AddComponentParameter(8, "Class", "px-3");
            content.AddComponentParameter(9, "Margin", Margin.Dense);
            content.AddComponentParameter(10, "Variant", Variant.Outlined);
            content.AddComponentParameter(11, "Adornment", Adornment.End);
            content.AddComponentParameter(12, "AdornmentIcon", EditIcon);
            content.AddComponentParameter(13, "AdornmentColor", Color.Default);
            content.AddComponentParameter(14, "IconSize", Size.Medium);
            content.AddComponentParameter(15, "Label", "Multiplier");
            content.AddComponentParameter(16, "Value", Config.UIMultiplier);
            // Because the callback is created with this component as receiver, Blazor re-renders
            // the component after the assignment. For example, picking 0.01 sets
            // Config.UIMultiplier to 0.01 right away, before any save.
            content.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<double>(this, (double value) => Config.UIMultiplier = value));
            content.AddComponentParameter(18, "ChildContent", (RenderFragment)(items =>
            {
                // Every item reuses sequence numbers 19 and 20, which is allowed for frames
                // produced in a loop; items are then matched by their order in Multipliers.
                foreach (double multiplier in Multipliers)
                {
                    items.OpenComponent<MudSelectItem<double>>(19);
                    items.AddComponentParameter(20, "Value", multiplier);
                    items.CloseComponent();
                }
            }));
            content.CloseComponent();
            // Literal whitespace between sibling components, kept so the rendered output matches
            // the layout of the markup.
            content.AddMarkupContent(21, "\n        ");

            content.OpenComponent<MudTextField<string>>(22);
            content.AddComponentParameter(23, "Class", "px-3");
            content.AddComponentParameter(24, "Margin", Margin.Dense);
            content.AddComponentParameter(25, "Label", "Base Symbol");
            content.AddComponentParameter(26, "Variant", Variant.Outlined);
            content.AddComponentParameter(27, "Value", Config.BaseSymbol);
            content.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => Config.BaseSymbol = value));
            content.CloseComponent();
            content.AddMarkupContent(29, "\n        ");

            content.OpenComponent<MudCheckBox<bool>>(30);
            content.AddComponentParameter(31, "Label", "Subscribe and Save Orderbook");
            content.AddComponentParameter(32, "Value", Config.SaveOrderbook);
            content.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => Config.SaveOrderbook = value));
            content.CloseComponent();
            content.AddMarkupContent(34, "\n        ");

            content.OpenComponent<MudCheckBox<bool>>(35);
            content.AddComponentParameter(36, "Label", "Allow rolling on 3rd Friday");
            content.AddComponentParameter(37, "Value", Config.AllowRolling);
            content.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => Config.AllowRolling = value));
            content.CloseComponent();
            content.AddMarkupContent(39, "\n        ");

            content.OpenComponent<MudDivider>(40);
            content.AddComponentParameter(41, "Class", "my-1");
            content.CloseComponent();
            content.AddMarkupContent(42, "\n        ");

            content.OpenComponent<MudCheckBox<bool>>(43);
            content.AddComponentParameter(44, "Label", "CustomTick");
            content.AddComponentParameter(45, "Value", Config.AllowCustomTick);
            content.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => Config.AllowCustomTick = value));
            content.CloseComponent();
            content.AddMarkupContent(47, "\n        ");

            content.OpenComponent<MudNumericField<double>>(48);
            // Re-evaluated on each render. Once the CustomTick checkbox callback sets
            // AllowCustomTick to true, the re-render enables this field. Unchecking disables it
            // again but leaves the stored CustomTickSize as it was.
            content.AddComponentParameter(49, "Disabled", !Config.AllowCustomTick);
            content.AddComponentParameter(50, "Label", "Tick Size");
            content.AddComponentParameter(51, "Class", "py-0 px-3");
            content.AddComponentParameter(52, "Margin", Margin.Dense);
            content.AddComponentParameter(53, "Variant", Variant.Outlined);
            // Each spin step changes the tick size by 0.00001, so 0.00025 becomes 0.00026.
            content.AddComponentParameter(54, "Step", 1e-05);
            content.AddComponentParameter(55, "Value", Config.CustomTickSize);
            content.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<double>(this, (double value) => Config.CustomTickSize = value));
            content.CloseComponent();
        }));
        builder.AddComponentParameter(57, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(58);
            // A click runs SaveAction, which takes no arguments, so the mouse event data is not
            // used.
            actions.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAction));
            actions.AddComponentParameter(60, "Variant", Variant.Filled);
            actions.AddComponentParameter(61, "Color", Color.Primary);
            actions.AddComponentParameter(62, "ChildContent", (RenderFragment)(label =>
            {
                label.AddMarkupContent(63, "\n            Save\n        ");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Stores the edited Config through the engine before subscribing it, so the subscription is
    /// made with the settings just saved. The dialog closes only after both awaited calls have
    /// completed; if either call throws, Close is not reached and the dialog stays open.
    /// </summary>
    private async void SaveAction()
    {
        await _instrument.AddUpdateInstrumentConfig(Config);
        await _instrument.SubscribeInstrument(Config);
        DialogInstance.Close();
    }
}
