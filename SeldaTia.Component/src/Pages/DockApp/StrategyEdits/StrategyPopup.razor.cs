/*
 * Shows a searchable dialog that lists strategy types with their existing strategies, and hands
 * the user's pick back to whoever opened it. After the first render it loads the default configs
 * and the strategy list from IStrategyEngine into allConfigs and allStrategies. OnSearchChanged
 * then rebuilds AllStrats, the filtered config-to-strategies map that the render code virtualizes
 * into one group per config. Clicking a strategy card fetches that strategy's config and closes
 * the dialog with it. The add button instead opens EditStrategyPage on the chosen config and
 * closes with whatever that editor returns.
 */
namespace SeldaTia.Component.Pages.DockApp.StrategyEdits
{
    using Lanrafen.Model.Configs;
    using SeldaTia.Component.Containers;
    using SeldaTia.Component.Interfaces;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using MudBlazor;

    /// <summary>
    /// Builds its render tree by hand, so each render reads AllStrats, SearchText, isBusy and
    /// HasNewStrategy as they stand at that moment.
    /// </summary>
    public class StrategyListPopup : ComponentBase
    {
        /// <summary>
        /// SVG path markup passed straight to MudBlazor as icon strings for the search field, the
        /// info button and the add button.
        /// </summary>
        private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
        private const string InfoIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
        private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";

        /// <summary>
        /// The hosting dialog instance; every path that finishes this popup goes through its Close.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// When false, no group gets an add button, so the dialog can only close by picking an
        /// existing strategy.
        /// </summary>
        [Parameter] public bool HasNewStrategy { get; set; } = true;
        [Inject] private IStrategyEngine _strategy { get; set; } = default!;

        [Inject] private IDialogService _dialog { get; set; } = default!;
        [Inject] private UserStateProvider _provider { get; set; } = default!;

        /// <summary>
        /// Unfiltered data from the first load; a failed load leaves the matching array empty
        /// rather than null, so the filter loop needs no null checks.
        /// </summary>
        private StrategyConfig[] allConfigs = [];
        private StrategyData[] allStrategies = [];

        private string? SearchText { get; set; }

        /// <summary>
        /// Starts true so the first render shows the progress bar; it is cleared only after both
        /// loads in OnAfterRender finish.
        /// </summary>
        private bool isBusy = true;

        /// <summary>
        /// Filtered view rebuilt from scratch on every search change; keys are configs and values
        /// are the strategies shown under them.
        /// </summary>
        private Dictionary<StrategyConfig, StrategyData[]> AllStrats = new Dictionary<StrategyConfig, StrategyData[]>();

        /// <summary>
        /// Sequence numbers are fixed per call site, as Blazor's diffing expects, so a new element
        /// needs its own new number instead of a shifted old one.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "border border-secondary rounded-xl");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(3);
                title.AddComponentParameter(4, "Typo", Typo.h6);
                title.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, "Search Strategy")));
                title.CloseComponent();
            }));
            builder.AddAttribute(7, "DialogContent", (RenderFragment)BuildDialogContent);
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder content)
        {
            content.OpenComponent<MudStack>(8);
            content.CloseComponent();
            content.AddMarkupContent(9, "\n        ");
            // Immediate makes ValueChanged fire on each keystroke, so OnSearchChanged refilters as
            // the user types rather than on blur.
            content.OpenComponent<MudTextField<string>>(10);
            content.AddComponentParameter(11, "Value", SearchText);
            content.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
            content.AddComponentParameter(13, "Immediate", true);
            content.AddComponentParameter(14, "Label", "Search");
            content.AddComponentParameter(15, "Adornment", Adornment.End);
            content.AddComponentParameter(16, "AdornmentIcon", SearchIcon);
            content.AddComponentParameter(17, "Clearable", true);
            content.CloseComponent();

            // The bar is shown only before the initial data arrives; later searches run
            // synchronously over loaded arrays and never set isBusy again.
            if (isBusy)
            {
                content.OpenComponent<MudProgressLinear>(18);
                content.AddComponentParameter(19, "Color", Color.Primary);
                content.AddComponentParameter(20, "Indeterminate", true);
                content.CloseComponent();
            }

            content.OpenElement(21, "div");
            content.AddAttribute(22, "class", "mt-2");
            // The fixed height gives the virtualizer a bounded scroll area, so it renders only the
            // groups in view.
            content.AddAttribute(23, "style", "height:400px;overflow-y:auto;overflow-x:hidden");
            content.OpenComponent<MudGrid>(24);
            content.AddComponentParameter(25, "Spacing", 1);
            content.AddAttribute(26, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudVirtualize<KeyValuePair<StrategyConfig, StrategyData[]>>>(27);
                grid.AddComponentParameter(28, "Items", AllStrats);
                // Each dictionary entry becomes one group, rendered by BuildStrategyGroup with the
                // entry passed as context.
                grid.AddAttribute(29, "ChildContent", (RenderFragment<KeyValuePair<StrategyConfig, StrategyData[]>>)(context => group => BuildStrategyGroup(group, context)));
                grid.CloseComponent();
            }));
            content.CloseComponent();
            content.CloseElement();
        }

        /// <summary>
        /// Lays out one config group on the 12-column MudGrid: an 11-wide title and a 1-wide action
        /// column, then 4-wide strategy cards, three per row, then a full-width divider.
        /// </summary>
        private void BuildStrategyGroup(RenderTreeBuilder group, KeyValuePair<StrategyConfig, StrategyData[]> context)
        {
            group.OpenComponent<MudItem>(30);
            group.AddComponentParameter(31, "xs", 11);
            group.AddAttribute(32, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(33);
                header.AddComponentParameter(34, "Typo", Typo.h6);
                header.AddComponentParameter(35, "Color", Color.Primary);
                header.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, context.Key.StrategyTypeName)));
                header.CloseComponent();
            }));
            group.CloseComponent();
            group.AddMarkupContent(38, "\n                    ");

            group.OpenComponent<MudItem>(39);
            group.AddComponentParameter(40, "xs", 1);
            group.AddAttribute(41, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudStack>(42);
                actions.AddComponentParameter(43, "Spacing", 1);
                actions.AddComponentParameter(44, "Justify", (Justify?)Justify.FlexStart);
                actions.AddComponentParameter(45, "AlignItems", (AlignItems?)AlignItems.Center);
                actions.AddComponentParameter(46, "Row", true);
                actions.AddAttribute(47, "ChildContent", (RenderFragment)(buttons =>
                {
                    // The info button appears only when there is a description to show. The add
                    // button is shown only when HasNewStrategy is set.
                    if (!string.IsNullOrWhiteSpace(context.Key.Description))
                    {
                        buttons.OpenComponent<MudIconButton>(48);
                        buttons.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowInfo(context.Key)));
                        buttons.AddComponentParameter(50, "Size", Size.Small);
                        buttons.AddComponentParameter(51, "Color", Color.Warning);
                        buttons.AddComponentParameter(52, "Class", "my-auto");
                        buttons.AddComponentParameter(53, "Icon", InfoIcon);
                        buttons.CloseComponent();
                    }
                    if (HasNewStrategy)
                    {
                        buttons.OpenComponent<MudIconButton>(54);
                        buttons.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddItem(context.Key)));
                        buttons.AddComponentParameter(56, "Size", Size.Medium);
                        buttons.AddComponentParameter(57, "Color", Color.Success);
                        buttons.AddComponentParameter(58, "Class", "my-auto");
                        buttons.AddComponentParameter(59, "Icon", AddIcon);
                        buttons.CloseComponent();
                    }
                }));
                actions.CloseComponent();
            }));
            group.CloseComponent();

            // Since C# 5 the foreach variable is fresh on each pass, so each card's click lambda
            // captures its own item rather than the last one.
            foreach (var item in context.Value)
            {
                group.OpenComponent<MudItem>(60);
                group.AddComponentParameter(61, "xs", 4);
                group.AddAttribute(62, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudPaper>(63);
                    cell.AddComponentParameter(64, "Class", "p-2 border border-white border-1 border-opacity-10 mud-ripple");
                    // A click anywhere on the card selects that strategy and closes the dialog
                    // through SelectedItem.
                    cell.AddComponentParameter(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectedItem(item)));
                    cell.AddComponentParameter(66, "Elevation", 2);
                    cell.AddAttribute(67, "ChildContent", (RenderFragment)(paper =>
                    {
                        paper.OpenComponent<MudText>(68);
                        paper.AddAttribute(69, "ChildContent", (RenderFragment)(text =>
                        {
                            // The card title reads as the name followed by the node in
                            // parentheses.
                            text.AddContent(70, item.Name);
                            text.AddContent(71, " ");
                            text.OpenElement(72, "span");
                            text.AddAttribute(73, "class", "ps-1");
                            text.AddContent(74, "(");
                            text.AddContent(75, item.Node);
                            text.AddContent(76, ")");
                            text.CloseElement();
                        }));
                        paper.CloseComponent();
                        paper.AddMarkupContent(77, "\n                                ");

                        paper.OpenComponent<MudText>(78);
                        paper.AddComponentParameter(79, "Class", "fs-7");
                        paper.AddAttribute(80, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(81, "PNL ");
                            // N2 uses the current culture, so a profit of 1234.5 shows as
                            // "1,234.50" under en-US.
                            text.AddContent(82, item.Profit.ToString("N2"));
                        }));
                        paper.CloseComponent();
                        paper.AddMarkupContent(83, "\n                                ");

                        paper.OpenComponent<MudText>(84);
                        paper.AddComponentParameter(85, "Class", "fs-7");
                        paper.AddAttribute(86, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(87, "Position ");
                            text.AddContent(88, item.Position.ToString("N2"));
                        }));
                        paper.CloseComponent();
                    }));
                    cell.CloseComponent();
                }));
                group.CloseComponent();
            }

            // The divider spans all 12 columns, so the next group always starts on a new row.
            group.OpenComponent<MudItem>(89);
            group.AddComponentParameter(90, "xs", 12);
            group.AddAttribute(91, "ChildContent", (RenderFragment)(divider => divider.AddMarkupContent(92, "<hr class=\"text-white-50\">")));
            group.CloseComponent();
        }

        /// <summary>
        /// Being async void, the loads run after the first render returns, so the dialog first
        /// appears empty with the progress bar.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                // The two loads run one after the other; a response whose Success is false is
                // treated as no data rather than as an error.
                var defaResp = await _strategy.GetDefaultConfigs();
                var stratResp = await _strategy.ListStrategy();
                allConfigs = defaResp.Success ? defaResp.Data : [];
                allStrategies = stratResp.Success ? stratResp.Data : [];

                isBusy = false;
                // Passing null fills AllStrats with every config and triggers the re-render that
                // hides the progress bar; that render calls back here with firstRender false, so
                // nothing loads twice.
                OnSearchChanged(null);
            }

            base.OnAfterRender(firstRender);
        }

        /// <summary>
        /// Rebuilds AllStrats from the loaded arrays on each call, with configs visited in order of
        /// StrategyTypeName.
        /// </summary>
        private async void OnSearchChanged(string? search)
        {
            SearchText = search;
            AllStrats.Clear();
            foreach (var def in allConfigs.OrderBy(x => x.StrategyTypeName))
            {
                // Strategies are tied to a config by an exact, case-sensitive match of
                // StrategyType to StrategyTypeName; a strategy whose type matches no config never
                // appears.
                var strats = allStrategies.Where(x => x.StrategyType == def.StrategyTypeName).ToArray();
                if (search == "  " && strats.Length > 0)
                {
                    AllStrats.TryAdd(def, strats);
                    continue;
                }
                // With a blank search every config is kept with its full list, including configs
                // that have no strategies, so the add button stays reachable for them.
                if (string.IsNullOrWhiteSpace(search))
                {
                    AllStrats.TryAdd(def, strats);
                    continue;
                }
                // A prefix match on the type name keeps the whole group. Searching "mo" keeps a
                // "Momentum" group with all of its strategies.
                if (def.StrategyTypeName.StartsWith(search, StringComparison.InvariantCultureIgnoreCase))
                {
                    AllStrats.TryAdd(def, strats);
                    continue;
                }
                // Otherwise only strategies whose Name starts with the search survive, and the
                // group is kept only if one does. With "mo", a "Grid" group holding "moon1" and
                // "alpha" shows just "moon1".
                var sub = strats.Where(x => x.Name.StartsWith(search, StringComparison.InvariantCultureIgnoreCase)).ToArray();
                if (sub.Length > 0)
                    AllStrats.TryAdd(def, sub);
            }
            // InvokeAsync lets this run from both the text field's callback and the post-render
            // load path.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Opens the editor on top of this popup and waits for it, then closes this popup in both
        /// outcomes so the caller always gets a result.
        /// </summary>
        private async void AddItem(StrategyConfig config)
        {
            if (config != null)
            {
                // The editor receives config.Clone() rather than the instance held as a key in
                // AllStrats.
                var param = new DialogParameters<EditStrategyPage>() { { x => x.StrategyConfig, config.Clone() } };
                var opts = new DialogOptions() { MaxWidth = MaxWidth.Large, FullWidth = false };
                // The first await yields the dialog reference and the second waits until the user
                // closes the editor.
                var dlg = await _dialog.ShowAsync<EditStrategyPage>("Edit Strategy", param, opts);
                var result = await dlg.Result;

                // Send modified setting back
                if (!result.Canceled && result.Data != null)
                    MudDialog.Close(result.Data);
                else
                    MudDialog.Close();
            }
        }
        /// <summary>
        /// Ignores a null container; otherwise it looks up the stored config by the strategy's Id
        /// and closes with it wrapped in DialogResult.Ok.
        /// </summary>
        private async void SelectedItem(StrategyData? container)
        {
            if (container != null)
            {
                var resp = await _strategy.GetConfig(container.Id);
                MudDialog.Close(DialogResult.Ok(resp.Data));
            }
        }

        /// <summary>
        /// Puts the description in a preformatted block that wraps long lines, titled by the type
        /// name. The message box call is not awaited, so this popup stays open beneath it.
        /// </summary>
        private void ShowInfo(StrategyConfig config)
        {
            var str = new MarkupString($"<pre class='fs-6' style='white-space: pre-wrap;height:400px;font-family: \"courier new\", courier'>{config.Description}</pre>");
            _dialog.ShowMessageBox(
                config.StrategyTypeName,
                str,
                yesText: "OK");
        }
    }
}
