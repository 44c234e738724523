/*
 * Shows a MudBlazor dialog, built by hand as a render tree, that sorts basket strategy configs
 * into named template groups. After the first render it fetches every config of the basket
 * strategy type from the strategy engine and buckets them into Groups by GroupName. Configs with a
 * blank GroupName go under the Undefined key. It then picks a current group and re-renders. The
 * drawer tree lists each group with its configs, and the add and remove buttons move a config
 * between the current group and Undefined, rewriting its GroupName and sending it to QuickUpdate.
 * The toolbar selects or creates groups, and the main pane hosts a BasketDerivative whose captured
 * reference the Save button calls into.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrafen.Model;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using MathNet.Numerics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.StrategyEdits;

public class EditBasketConfig : ComponentBase
{
    /// <summary>
    /// Starts as an empty array so the grouping loop and the BasketDerivative parameter have a
    /// value before loading; it is replaced only when the fetch reports success.
    /// </summary>
    private StrategyConfig[] BasketConfigs = [];

    /// <summary>
    /// Maps a group name to the configs in it, with Undefined holding configs whose GroupName is
    /// null or empty. The lists are mutated in place by AddToGroup, and the tree renders straight
    /// from them.
    /// </summary>
    private Dictionary<string, List<StrategyConfig>> Groups { get; set; } = new();

    /// <summary>
    /// Kept in sync both by the toolbar toggle and by the drawer's own OpenChanged callback.
    /// </summary>
    private bool OpenDrawer = true;
    /// <summary>
    /// Opens the new-group popover; set by the add button or by AddToGroup when no group is chosen,
    /// and cleared by CreateNewGroup.
    /// </summary>
    private bool OpenAdd = false;
    private const string StrategyType = "BasketBaseStrategy";
    /// <summary>
    /// Sentinel key for ungrouped configs; it is never written to a config, because AddToGroup maps
    /// it back to an empty GroupName.
    /// </summary>
    private const string Undefined = "Undefined";
    private string NewGroupName = string.Empty;
    /// <summary>
    /// Filled in by the reference capture in BuildContent after the child renders, so it is null
    /// until then.
    /// </summary>
    private BasketDerivative basketDerivative;

    /// <summary>
    /// Every rule is scoped under basket-template-editor, the class set on the MudDialog in
    /// BuildRenderTree, so these styles only reach this dialog.
    /// </summary>
    private const string Styles = """
        <style>
            .basket-template-editor .dialog-title {
                display: flex;
                flex-direction: column;
                gap: 2px;
            }

            .basket-template-editor .dialog-subtitle {
                opacity: 0.6;
                font-size: 0.8rem;
            }

            .basket-template-editor .toolbar {
                gap: 12px;
                margin-bottom: 8px;
            }

            .basket-template-editor .toolbar .mud-input {
                max-width: 360px;
            }

            .basket-template-editor .drawer {
                background: rgba(255,255,255,0.02);
                border-right: 1px solid rgba(255,255,255,0.06);
            }

            .basket-template-editor .section-title {
                font-size: 0.75rem;
                text-transform: uppercase;
                letter-spacing: 0.08em;
                opacity: 0.6;
                margin: 8px 0 6px;
            }

            .basket-template-editor .template-item {
                border-radius: 8px;
                padding: 4px 6px;
            }

            .basket-template-editor .template-item.selected {
                background: rgba(255,255,255,0.06);
            }

            .basket-template-editor .template-actions .mud-icon-button {
                opacity: 0.6;
            }

            .basket-template-editor .template-item:hover .template-actions .mud-icon-button {
                opacity: 0.9;
            }
        </style>
        """;

    /// <summary>
    /// May arrive null; the first-render load and OnGroupSelected also overwrite it from inside the
    /// component.
    /// </summary>
    [Parameter] public string CurrentGroup { get; set; }

    [Inject] private ISnackbar _snack { get; set; }
    [Inject] private IStrategyEngine _strategyEngine { get; set; }


    /// <summary>
    /// Supplied by the surrounding MudBlazor dialog instance; Close uses it to dismiss this dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    /// <summary>
    /// The style markup is emitted as a sibling before the dialog. The title, content and actions
    /// are passed as RenderFragment delegates, so they are rebuilt on each render from the current
    /// fields.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, Styles);
        builder.OpenComponent<MudDialog>(1);
        builder.AddComponentParameter(2, "Class", "border border-light border-opacity-25 rounded-4 basket-template-editor");
        builder.AddComponentParameter(3, "Options", new DialogOptions { MaxWidth = MaxWidth.Medium });
        builder.AddComponentParameter(4, "ContentClass", "overflow-hidden");
        builder.AddComponentParameter(5, "TitleContent", (RenderFragment)BuildTitle);
        builder.AddComponentParameter(6, "DialogContent", (RenderFragment)BuildContent);
        builder.AddComponentParameter(7, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a plain string as a RenderFragment so it can be passed to ChildContent parameters,
    /// which expect a fragment rather than text.
    /// </summary>
    private static RenderFragment TextFragment(string text) => builder => builder.AddContent(0, text);

    private void BuildTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-title");
        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.h6);
        builder.AddComponentParameter(4, "ChildContent", TextFragment("Basket Template Editor"));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Class", "dialog-subtitle");
        builder.AddComponentParameter(7, "ChildContent", TextFragment("Reusable basket structure applied across strategies"));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Lays out a toolbar row above a drawer container. The drawer holds the group tree, and the
    /// scrollable pane beside it holds the BasketDerivative editor.
    /// </summary>
    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Class", "toolbar");
        builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)BuildToolbar);
        builder.CloseComponent();

        builder.OpenComponent<MudDrawerContainer>(5);
        builder.AddComponentParameter(6, "Style", "height:60vh");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudDrawer>(8);
            container.AddComponentParameter(9, "Width", "250px");
            container.AddComponentParameter(10, "Elevation", 0);
            container.AddComponentParameter(11, "Variant", DrawerVariant.Mini);
            container.AddComponentParameter(12, "Class", "drawer");
            container.AddComponentParameter(13, "Open", OpenDrawer);
            // Writes the drawer's own open or close changes back to the field; otherwise the next
            // render would push the stale value back into the drawer.
            container.AddComponentParameter(14, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => { OpenDrawer = value; }));
            container.AddComponentParameter(15, "ChildContent", (RenderFragment)BuildDrawer);
            container.CloseComponent();

            container.OpenElement(16, "div");
            container.AddAttribute(17, "class", "h-100 overflow-auto");
            container.OpenComponent<BasketDerivative>(18);
            // Passes the array reference itself, so the child gets the loaded configs only after
            // the first-render load replaces the array and re-renders.
            container.AddComponentParameter(19, "BasketConfigs", BasketConfigs);
            container.AddComponentParameter(20, "CurrentGroup", CurrentGroup);
            // SaveAction depends on this captured reference to reach the child's SaveChange.
            container.AddComponentReferenceCapture(21, reference => basketDerivative = (BasketDerivative)reference);
            container.CloseComponent();
            container.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudIconButton>(0);
        builder.AddComponentParameter(1, "Icon", Icons.Material.Filled.MenuOpen);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenDrawer = !OpenDrawer; }));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<string>>(3);
        builder.AddComponentParameter(4, "Margin", Margin.Dense);
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "Label", "Template Group");
        builder.AddComponentParameter(7, "FullWidth", false);
        builder.AddComponentParameter(8, "Class", "w-50");
        builder.AddComponentParameter(9, "Value", CurrentGroup);
        // Selection goes through OnGroupSelected, which ignores Undefined and triggers the
        // re-render.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, OnGroupSelected));
        builder.AddComponentParameter(11, "Dense", true);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var key in Groups.Keys)
            {
                // Undefined is left out so it can never be chosen as the target group.
                if (key == Undefined) continue;
                items.OpenComponent<MudSelectItem<string>>(13);
                items.AddComponentParameter(14, "Value", key);
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudIconButton>(15);
        builder.AddComponentParameter(16, "Icon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenAdd = true; }));
        builder.CloseComponent();

        builder.OpenComponent<MudPopover>(18);
        builder.AddComponentParameter(19, "Fixed", true);
        builder.AddComponentParameter(20, "AnchorOrigin", Origin.BottomRight);
        builder.AddComponentParameter(21, "TransformOrigin", Origin.TopRight);
        builder.AddComponentParameter(22, "Open", OpenAdd);
        builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(popover =>
        {
            popover.OpenComponent<MudPaper>(24);
            popover.AddComponentParameter(25, "Class", "p-3");
            popover.AddComponentParameter(26, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudTextField<string>>(27);
                paper.AddComponentParameter(28, "Label", "Group Name");
                paper.AddComponentParameter(29, "Variant", Variant.Outlined);
                paper.AddComponentParameter(30, "Margin", Margin.Dense);
                paper.AddComponentParameter(31, "Value", NewGroupName);
                paper.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { NewGroupName = value; }));
                paper.CloseComponent();

                paper.OpenComponent<MudButton>(33);
                paper.AddComponentParameter(34, "Class", "mx-auto");
                paper.AddComponentParameter(35, "Color", Color.Success);
                // CreateNewGroup closes the popover and clears the text field whether or not a
                // group was added.
                paper.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewGroup));
                paper.AddComponentParameter(37, "ChildContent", TextFragment("Add"));
                paper.CloseComponent();
            }));
            popover.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudIconButton>(38);
        builder.AddComponentParameter(39, "Icon", Icons.Material.Filled.Edit);
        builder.CloseComponent();
    }

    private void BuildDrawer(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Class", "section-title");
        builder.AddComponentParameter(2, "ChildContent", TextFragment("Basket Templates"));
        builder.CloseComponent();

        builder.OpenComponent<MudTreeView<string>>(3);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(tree =>
        {
            foreach (var group in Groups)
            {
                // Derived per render by comparing the key with CurrentGroup, so both the highlight
                // class and Selected follow the last selection.
                var selected = CurrentGroup == group.Key;
                tree.OpenComponent<MudTreeViewItem<string>>(5);
                tree.AddComponentParameter(6, "Class", "mt-3 template-item " + (selected ? "selected" : string.Empty));
                tree.AddComponentParameter(7, "Selected", selected);
                // Each iteration gets its own group variable, so each item's lambda captures its
                // own key. Clicking the Undefined item does nothing, because OnGroupSelected
                // returns early for it.
                tree.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnGroupSelected(group.Key)));
                tree.AddComponentParameter(9, "Expanded", true);
                tree.AddComponentParameter(10, "Value", group.Key);
                tree.AddComponentParameter(11, "ChildContent", (RenderFragment)(item => BuildGroupItems(item, group)));
                tree.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one row per config in the group, each with its name and one action button, followed
    /// by a divider.
    /// </summary>
    private void BuildGroupItems(RenderTreeBuilder builder, KeyValuePair<string, List<StrategyConfig>> group)
    {
        foreach (var config in group.Value)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Spacing", 1);
            builder.AddComponentParameter(2, "Class", "ps-5 w-100 template-actions");
            builder.AddComponentParameter(3, "Row", true);
            builder.AddComponentParameter(4, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudText>(6);
                row.AddComponentParameter(7, "Class", "flex-fill");
                row.AddComponentParameter(8, "ChildContent", TextFragment(config.Name));
                row.CloseComponent();

                // Configs under Undefined get an add button that moves them into the current
                // group. Configs in any named group get a remove button that moves them back to
                // Undefined. For example, removing config A from group Core puts it in Undefined
                // and saves it with an empty GroupName.
                if (group.Key == Undefined)
                {
                    row.OpenComponent<MudIconButton>(9);
                    row.AddComponentParameter(10, "Icon", Icons.Material.Filled.Add);
                    row.AddComponentParameter(11, "Color", Color.Success);
                    // CurrentGroup is read when the button is clicked, not when it is rendered. If
                    // no group is selected yet, AddToGroup warns and opens the new-group popover
                    // instead of moving the config.
                    row.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddToGroup(CurrentGroup, config)));
                    row.CloseComponent();
                }
                else
                {
                    row.OpenComponent<MudIconButton>(13);
                    row.AddComponentParameter(14, "Icon", Icons.Material.Filled.Remove);
                    row.AddComponentParameter(15, "Color", Color.Error);
                    row.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddToGroup(Undefined, config)));
                    row.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudDivider>(17);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Save delegates to the embedded BasketDerivative; Close only dismisses the dialog and does
    /// not save.
    /// </summary>
    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAction));
        builder.AddComponentParameter(2, "Variant", Variant.Filled);
        builder.AddComponentParameter(3, "Color", Color.Primary);
        builder.AddComponentParameter(4, "ChildContent", TextFragment("Save"));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddComponentParameter(7, "Variant", Variant.Text);
        builder.AddComponentParameter(8, "Color", Color.Error);
        builder.AddComponentParameter(9, "ChildContent", TextFragment("Close"));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads after the first render rather than during initialization, so the dialog first renders
    /// with no groups and fills in once the fetch completes. Later renders skip the load entirely.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            var result = await _strategyEngine.GetConfigsByStrategyType(StrategyType);
            if (result.Success)
            {
                BasketConfigs = result.Data;
            }

            // Groups is rebuilt from scratch out of BasketConfigs alone. If the fetch fails on
            // first load, BasketConfigs is still empty and no groups appear.
            Groups.Clear();
            foreach (var config in BasketConfigs)
            {
                // A blank or null GroupName falls into the Undefined bucket, matching how
                // AddToGroup stores Undefined as an empty string.
                var key = string.IsNullOrEmpty(config.GroupName) ? Undefined : config.GroupName;
                if (!Groups.TryGetValue(key, out var list))
                {
                    list = new List<StrategyConfig>();
                    Groups.TryAdd(key, list);
                }

                list.Add(config);
            }

            // With more than one key, at most one of them can be Undefined, so First always finds
            // a named group here. For example, keys Undefined and Core with CurrentGroup null set
            // CurrentGroup to Core. With only one key, CurrentGroup is left unchanged.
            if (Groups.Count > 1)
            {
                if (CurrentGroup == null || !Groups.ContainsKey(CurrentGroup))
                {
                    CurrentGroup = Groups.Keys.First(key => key != Undefined);
                }
            }

            // The rebuilt Groups and CurrentGroup are only shown after this explicit re-render,
            // because changing state in OnAfterRender does not schedule one by itself.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async void OnGroupSelected(string group)
    {
        // Undefined is a holding area, not a selectable template group, so choosing it leaves
        // CurrentGroup unchanged.
        if (group == Undefined) return;
        CurrentGroup = group;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Moves a config between groups in memory and then persists its new GroupName. The list
    /// changes all happen before the first await, so the re-render that follows the click handler
    /// already shows the moved row.
    /// </summary>
    private async void AddToGroup(string group, StrategyConfig config)
    {
        if (string.IsNullOrEmpty(group))
        {
            _snack.Add("Add A group first", Severity.Warning);
            OpenAdd = true;
            return;
        }

        // Finds the source list using the same blank-to-Undefined rule as the load loop, so the
        // config is removed from the bucket it was actually shown in.
        var currentGroup = string.IsNullOrEmpty(config.GroupName) ? Undefined : config.GroupName;
        if (Groups.TryGetValue(currentGroup, out var list))
        {
            list.Remove(config);
        }

        // Creates the target bucket if it does not exist yet, for example a group whose configs
        // were all moved out and whose key was never added.
        if (!Groups.TryGetValue(group, out var newList))
        {
            newList = new List<StrategyConfig>();
            Groups.TryAdd(group, newList);
        }

        newList.Add(config);
        // Undefined is stored on the config as an empty GroupName, so the next load buckets it
        // back under Undefined.
        var groupName = group == Undefined ? string.Empty : group;
        config.GroupName = groupName;
        await _strategyEngine.QuickUpdate(config);
    }

    /// <summary>
    /// Trims the entered name and adds it as an empty group only if it is non-empty and not already
    /// a key. For example, "  Core " becomes Core, and a second Core is ignored. The new group
    /// lives only in Groups until a config is moved into it, because the next load rebuilds groups
    /// from config GroupName values.
    /// </summary>
    private void CreateNewGroup()
    {
        OpenAdd = false;
        NewGroupName = NewGroupName.Trim();
        if (!string.IsNullOrEmpty(NewGroupName) && !Groups.ContainsKey(NewGroupName))
        {
            Groups.TryAdd(NewGroupName, new List<StrategyConfig>());
        }

        NewGroupName = string.Empty;
    }

    private void SaveAction()
    {
        // The null-conditional skips the call if the BasketDerivative reference has not been
        // captured yet.
        basketDerivative?.SaveChange();
    }

    private void Close()
    {
        MudDialog.Close();
    }

}
