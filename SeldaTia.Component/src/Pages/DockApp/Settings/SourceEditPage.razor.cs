/*
 * Renders a dialog for creating or editing one source's configuration, and for saving, deleting or
 * dismissing it. The form is bound to a single SourceConfig instance. That instance starts empty
 * and, after the first render, is either replaced by the loaded config or seeded from SourceState.
 * Every field's ValueChanged callback writes straight back into it. Saving sends the config to the
 * source engine and then pushes a SourceState built from the saved result; the dialog closes only
 * when both calls succeed.
 */
using System;
using System.Threading.Tasks;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Settings;

public class SourceEditPage : ComponentBase
{
    /// <summary>
    /// SVG markup passed as the MudIcon Icon parameter in the dialog title.
    /// </summary>
    private const string CloudIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96z\"/>";

    /// <summary>
    /// Cascaded by MudBlazor when this component is shown through the dialog service; CloseAction
    /// calls Close on it to end the dialog.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; }

    /// <summary>
    /// Must be supplied by the caller: OnAfterRenderAsync reads its Id, Name, FullClassName and
    /// AllowTestAccount without a null check, while the title tolerates null.
    /// </summary>
    [Parameter]
    public SourceState SourceState { get; set; }

    [Inject]
    private UserStateProvider _provider { get; set; }
    [Inject]
    private IDialogService _dialog { get; set; }
    [Inject]
    private ISourceEngine _source { get; set; }

    /// <summary>
    /// Starts as an empty config so the first render has something to bind to; OnAfterRenderAsync
    /// then swaps in the loaded config or fills this same instance for a new source.
    /// </summary>
    private SourceConfig SourceConfig = new();
    /// <summary>
    /// True while SaveAction awaits the engine calls; RenderActions checks it to choose between the
    /// buttons and a progress bar.
    /// </summary>
    private bool                    IsBusy       { get; set; }

    /// <summary>
    /// The sequence numbers are fixed literals so Blazor's diff can match each frame to the same
    /// call site across renders, even when the conditional blocks further down appear or disappear;
    /// keep them constant when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "p-3 rounded-xl border border-secondary");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(11, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(75, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.h6);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudIcon>(6);
            title.AddComponentParameter(7, "Icon", CloudIcon);
            title.AddComponentParameter(8, "Class", "mr-3");
            title.CloseComponent();
            title.AddMarkupContent(9, "\n            ");
            // Null-conditional, so the title renders blank rather than throwing when SourceState
            // is missing.
            title.AddContent(10, SourceState?.Name);
        }));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(12);
        builder.AddComponentParameter(13, "Class", "mb-3");
        builder.AddComponentParameter(14, "Style", "max-height: 700px; overflow-y: scroll");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)RenderFields);
        builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        // Each field passes its value in through Value and writes back through a ValueChanged
        // callback created with this as receiver, so the component re-renders after each edit.
        builder.OpenComponent<MudTextField<string>>(16);
        builder.AddComponentParameter(17, "Margin", Margin.Dense);
        builder.AddComponentParameter(18, "Variant", Variant.Outlined);
        builder.AddComponentParameter(19, "Label", "Api Key");
        builder.AddComponentParameter(20, "Value", SourceConfig.Username);
        builder.AddComponentParameter(21, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => SourceConfig.Username = value));
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\n            ");

        builder.OpenComponent<MudTextField<string>>(23);
        builder.AddComponentParameter(24, "Margin", Margin.Dense);
        builder.AddComponentParameter(25, "Variant", Variant.Outlined);
        builder.AddComponentParameter(26, "Lines", 3);
        builder.AddComponentParameter(27, "Label", "Secret");
        builder.AddComponentParameter(28, "Value", SourceConfig.Password);
        builder.AddComponentParameter(29, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => SourceConfig.Password = value));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\n            ");

        // Options come from the user state provider's node list, and the chosen node string is
        // stored directly in SourceConfig.Nodes.
        builder.OpenComponent<MudSelect<string>>(31);
        builder.AddComponentParameter(32, "Margin", Margin.Dense);
        builder.AddComponentParameter(33, "Variant", Variant.Outlined);
        builder.AddComponentParameter(34, "Label", "Node");
        builder.AddComponentParameter(35, "Value", SourceConfig.Nodes);
        builder.AddComponentParameter(36, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => SourceConfig.Nodes = value));
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(items =>
        {
            // Reusing sequence number 38 inside the loop is the usual pattern; with no key set,
            // items are matched by position between renders.
            foreach (var node in _provider.Nodes)
            {
                items.OpenComponent<MudSelectItem<string>>(38);
                items.AddComponentParameter(39, "Value", node);
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\n            ");

        builder.OpenComponent<MudNumericField<int>>(41);
        builder.AddComponentParameter(42, "Label", "Order Limit (ms)");
        builder.AddComponentParameter(43, "Margin", Margin.Dense);
        builder.AddComponentParameter(44, "Variant", Variant.Outlined);
        // Min 0 keeps the limit from going negative; the label gives its unit as milliseconds.
        builder.AddComponentParameter(45, "Min", 0);
        builder.AddComponentParameter(46, "Value", SourceConfig.OrderRateLimit);
        builder.AddComponentParameter(47, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => SourceConfig.OrderRateLimit = value));
        builder.CloseComponent();
        builder.AddMarkupContent(48, "\n\n            ");

        builder.OpenComponent<MudCheckBox<bool>>(49);
        builder.AddComponentParameter(50, "Value", SourceConfig.IsActive);
        builder.AddComponentParameter(51, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, value => SourceConfig.IsActive = value));
        builder.AddAttribute(52, "ChildContent",
            (RenderFragment)(label => label.AddMarkupContent(53, "\n                IsActive\n            ")));
        builder.CloseComponent();

        // For a new source this flag is copied from SourceState; for an existing one it comes from
        // the loaded config.
        if (SourceConfig.AllowTestAccount)
        {
            builder.OpenComponent<MudCheckBox<bool>>(54);
            builder.AddComponentParameter(55, "Label", "Test Account");
            builder.AddComponentParameter(56, "Value", SourceConfig.TestAccount);
            builder.AddComponentParameter(57, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => SourceConfig.TestAccount = value));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudCheckBox<bool>>(58);
        builder.AddComponentParameter(59, "Value", SourceConfig.IsAppOnly);
        builder.AddComponentParameter(60, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, value => SourceConfig.IsAppOnly = value));
        builder.AddAttribute(61, "ChildContent",
            (RenderFragment)(label => label.AddMarkupContent(62, "\n                OnApp Orders Only\n            ")));
        builder.CloseComponent();

        // Hedge settings appear only for one source name, compared case-insensitively; the same
        // check drives the defaults in OnAfterRenderAsync and SaveAction.
        if (string.Equals(SourceConfig.SourceName, "Polymarket", StringComparison.OrdinalIgnoreCase))
        {
            builder.OpenComponent<MudTextField<string>>(63);
            builder.AddComponentParameter(64, "Margin", Margin.Dense);
            builder.AddComponentParameter(65, "Variant", Variant.Outlined);
            builder.AddComponentParameter(66, "Label", "Preferred Hedge Source");
            builder.AddComponentParameter(67, "Value", SourceConfig.PreferredHedgeSource);
            builder.AddComponentParameter(68, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => SourceConfig.PreferredHedgeSource = value));
            builder.CloseComponent();
            builder.AddMarkupContent(69, "\n                ");

            builder.OpenComponent<MudCheckBox<bool>>(70);
            builder.AddComponentParameter(71, "Value", SourceConfig.PreferPerpHedge);
            builder.AddComponentParameter(72, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => SourceConfig.PreferPerpHedge = value));
            builder.AddAttribute(73, "ChildContent",
                (RenderFragment)(label => label.AddMarkupContent(74, "\n                    Prefer Perp Hedge Instrument\n                ")));
            builder.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // While a save runs, the whole action row is replaced by an indeterminate bar, so Save,
        // Delete and Cancel can't be clicked again until IsBusy is cleared.
        if (IsBusy)
        {
            builder.OpenComponent<MudProgressLinear>(76);
            builder.AddComponentParameter(77, "Color", Color.Primary);
            builder.AddComponentParameter(78, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudButton>(79);
        builder.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAction));
        builder.AddAttribute(81, "ChildContent", (RenderFragment)(text => text.AddContent(82, "Save")));
        builder.CloseComponent();

        // Delete is offered only when SourceConfig.Id is set.
        if (SourceConfig.Id != null)
        {
            builder.OpenComponent<MudButton>(83);
            builder.AddComponentParameter(84, "Color", Color.Warning);
            builder.AddComponentParameter(85, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAccount));
            builder.AddAttribute(86, "ChildContent", (RenderFragment)(text => text.AddContent(87, "Delete")));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudButton>(88);
        builder.AddComponentParameter(89, "Color", Color.Error);
        builder.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAction));
        builder.AddAttribute(91, "ChildContent", (RenderFragment)(text => text.AddContent(92, "Cancel")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loading happens after the first render, so the first frame shows the empty form.
    /// After-render hooks don't trigger a render themselves, so the InvokeAsync(StateHasChanged) at
    /// the end is what shows the loaded or seeded values.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (firstRender)
        {
            if (SourceState.Id != null)
            {
                var response = await _source.GetSourceConfig(SourceState.Id);
                // If the lookup fails, the empty config is kept and the dialog shows a blank form.
                SourceConfig = response.Success ? response.Data : SourceConfig;
            }
            else
            {
                // For a new source, the empty config is seeded with the name, class name and
                // test-account flag taken from SourceState.
                SourceConfig.SourceName = SourceState.Name;
                SourceConfig.FullClassName = SourceState.FullClassName;
                SourceConfig.AllowTestAccount = SourceState.AllowTestAccount;

                if (string.Equals(SourceConfig.SourceName, "Polymarket", StringComparison.OrdinalIgnoreCase))
                {
                    // For the special-cased source, both credentials are prefilled with a fixed
                    // placeholder, and the hedge source gets a default only when it is blank.
                    SourceConfig.Username = "public";
                    SourceConfig.Password = "public";
                    SourceConfig.PreferredHedgeSource = string.IsNullOrWhiteSpace(SourceConfig.PreferredHedgeSource)
                        ? "Lighter"
                        : SourceConfig.PreferredHedgeSource;
                }
            }

            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task SaveAction()
    {
        // Set before the first await; Blazor re-renders once the handler yields, so the progress
        // bar is visible during the engine calls.
        IsBusy = true;

        // Re-applies the same defaults as OnAfterRenderAsync because the user may have cleared the
        // fields. Whitespace-only values count as blank, so a Secret of "   " is saved as the
        // placeholder.
        if (string.Equals(SourceConfig.SourceName, "Polymarket", StringComparison.OrdinalIgnoreCase))
        {
            SourceConfig.Username = string.IsNullOrWhiteSpace(SourceConfig.Username) ? "public" : SourceConfig.Username;
            SourceConfig.Password = string.IsNullOrWhiteSpace(SourceConfig.Password) ? "public" : SourceConfig.Password;
            SourceConfig.PreferredHedgeSource = string.IsNullOrWhiteSpace(SourceConfig.PreferredHedgeSource)
                ? "Lighter"
                : SourceConfig.PreferredHedgeSource;
        }

        // Stamps the current user's name as the container before every save, overwriting whatever
        // the loaded config held.
        SourceConfig.ContainerName = _provider.UserName;
        var configResponse = await _source.AddUpdateConfig(SourceConfig);

        if (configResponse.Success)
        {
            var config = configResponse.Data;
            // Built from the config the engine returned rather than the edited one, so Id, node
            // and active flag are whatever the save produced.
            var state = new SourceState
            {
                NodeName = config.Nodes,
                Id       = config.Id,
                IsActive = config.IsActive,
            };

            var response = await _source.SetSourceState(state);
            if (response.Success)
            {
                // The dialog closes only if both the config save and the state update succeed;
                // otherwise it stays open with the user's edits.
                CloseAction();
            }
        }

        // Reached on every path, including after closing, so the buttons come back if either
        // engine call reports failure.
        IsBusy = false;
    }

    /// <summary>
    /// Asks for confirmation first. The message box result is nullable, so only an explicit Yes
    /// (true) deletes; No or dismissing the box does nothing.
    /// </summary>
    private async void DeleteAccount()
    {
        var message = $"Are you sure to delete this account?";

        var result = await _dialog.ShowMessageBox("Confirm?", message, "Yes", "No");

        if (result is true)
        {
            // Sends the current in-memory config, including any edits not yet saved.
            var deleteResponse = await _source.DeleteAccount(SourceConfig);
            if (deleteResponse.Success)
            {
                CloseAction();
            }
        }
    }

    private void CloseAction()
    {
        // Closes without a result value; Save, Delete and Cancel all end the dialog this way.
        MudDialog.Close();
    }
}
