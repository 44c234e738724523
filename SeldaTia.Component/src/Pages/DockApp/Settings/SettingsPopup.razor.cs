/*
 * Renders a dialog titled "Settings" whose body is a set of tabs on the left side. The first tab
 * hosts SettingsPage and the others host the time-template, layout and grid-template pages. During
 * initialization it sets the hosting dialog's maximum width through the cascaded dialog instance.
 * After the first render it waits 250 ms and renders once more.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Settings;

public class SettingsPopup : ComponentBase
{
    #region Parameters

    /// <summary>
    /// MudBlazor's dialog service cascades this value. OnInitialized calls a method on it, so the
    /// component has to be shown as a dialog.
    /// </summary>
    [CascadingParameter] public IMudDialogInstance DialogInstance { get; set; }
    [Parameter] public int TabIndex { get; set; }

    #endregion


    #region Marcup

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // These classes draw a rounded, secondary-coloured border around the whole dialog.
        builder.AddAttribute(1, "Class", "border border-1 border-secondary rounded-xl");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(3);
            title.AddAttribute(4, "Typo", Typo.h6);
            title.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(6, "Settings");
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(7, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTabs>(8);
            // With Position.Left, the tab headers stack vertically down the left edge, with the
            // panels to their right.
            content.AddAttribute(9, "Position", Position.Left);
            content.AddAttribute(10, "Rounded", true);
            content.AddAttribute(11, "Class", "h-100");
            content.AddAttribute(12, "Border", true);
            content.AddAttribute(13, "ApplyEffectsToContainer", true);
            // PanelClass puts the same padding on every tab panel, so the pages themselves do not
            // need to add it.
            content.AddAttribute(14, "PanelClass", "pa-6");
            content.AddAttribute(15, "ChildContent", (RenderFragment)(tabs =>
            {
                tabs.OpenComponent<MudTabPanel>(16);
                tabs.AddAttribute(17, "Class", "w-100");
                tabs.AddAttribute(18, "Text", "Settings");
                tabs.AddAttribute(19, "ChildContent", (RenderFragment)(panel =>
                {
                    // Each page is opened without parameters and gets its services by injection.
                    panel.OpenComponent<SettingsPage>(20);
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();

                tabs.OpenComponent<MudTabPanel>(21);
                tabs.AddAttribute(22, "Class", "w-100");
                tabs.AddAttribute(23, "Text", "TimeTemplates");
                tabs.AddAttribute(24, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<TimeTemplatePage>(25);
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();

                tabs.OpenComponent<MudTabPanel>(26);
                tabs.AddAttribute(27, "Class", "w-100");
                tabs.AddAttribute(28, "Text", "Layouts");
                tabs.AddAttribute(29, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<LayoutPage>(30);
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();

                tabs.OpenComponent<MudTabPanel>(31);
                tabs.AddAttribute(32, "Class", "w-100");
                tabs.AddAttribute(33, "Text", "Grid Templates");
                tabs.AddAttribute(34, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<GridTemplatePage>(35);
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // MaxWidth.Medium caps the dialog's width.
        var op = new DialogOptions
        {
            MaxWidth = MudBlazor.MaxWidth.Medium
        };

        // The width is applied through the dialog instance rather than as a MudDialog attribute in
        // BuildRenderTree.
        DialogInstance.SetOptionsAsync(op);
    }

    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if (firstRender)
        {
            // Because of the firstRender guard, this extra render happens only once per popup, 250
            // ms after the first render.
            await Task.Delay(250);

            // InvokeAsync moves the re-render back onto the renderer's context after the delay.
            await InvokeAsync(StateHasChanged);
        }
    }
    #endregion
}
