/*
 * Shows a dialog of source tiles, one for each entry in a dictionary keyed by the source's
 * FullClassName. OnLoaded fills that dictionary once from the source engine's user states.
 * UpdateUI, throttled to one pass every five seconds, calls RefreshSourceStates to merge fresh
 * states from the stream engine into the existing entries. BuildRenderTree draws each entry
 * through RenderSource. Active sources get a detailed card with a status dot and a menu for
 * editing config or choosing an account, while inactive ones get a plain tile that opens the
 * editor. Opening either child dialog closes this one.
 */
namespace SeldaTia.Component.Pages.DockApp.Settings
{
    using Lanrafen.Model.Node;
    using SeldaTia.Component.Interfaces;
    using SeldaTia.Component.Pages.Shared;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using MudBlazor;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class SourcePopup : CustomPage
    {
        [Inject] private IDialogService dialog { get; set; }
        [CascadingParameter] private IMudDialogInstance DialogInstance { get; set; }
        [Inject] private ISourceEngine _source { get; set; }

        /// <summary>
        /// Time of the last refresh started by UpdateUI. It starts at DateTime.MinValue, so the
        /// first UpdateUI call refreshes at once.
        /// </summary>
        private DateTime LastUpdate;

        /// <summary>
        /// Entries are added only in OnLoaded. RefreshSourceStates updates existing objects in
        /// place and ignores states whose FullClassName is not already a key, so the set of tiles
        /// is fixed after loading.
        /// </summary>
        private Dictionary<string, SourceState> SourceStates = new Dictionary<string, SourceState>();

        /// <summary>
        /// The injected engine viewed as IStreamSourceEngine; the cast runs on each access, and
        /// "as" yields null when the engine does not implement that interface.
        /// </summary>
        private IStreamSourceEngine _streamEngine => _source as IStreamSourceEngine;

        /// <summary>
        /// SVG path markup for a filled circle of radius 10 in a 24-unit box, drawn in GetColor's
        /// color as the status dot on active cards.
        /// </summary>
        private const string StatusDotIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2z\"/>";

        #region Layout

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers must stay constant per code location for Blazor's diffing. This
            // method uses 0–16, the active branch 17–57 and the inactive branch 58–73, so any new
            // element needs a number not already taken.
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "p-3 rounded-xl border border-secondary");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(3);
                title.AddComponentParameter(4, "Align", Align.Center);
                title.AddComponentParameter(5, "Typo", Typo.h5);
                title.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, "Sources")));
                title.CloseComponent();
            }));
            builder.AddAttribute(8, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudGrid>(9);
                content.AddComponentParameter(10, "Style", "width:450px");
                content.AddComponentParameter(11, "Spacing", 2);
                content.AddAttribute(12, "ChildContent", (RenderFragment)(grid =>
                {
                    // Tiles are rebuilt from the current entry objects on every render, so
                    // in-place updates from RefreshSourceStates appear after StateHasChanged.
                    foreach (var state in SourceStates.Values)
                    {
                        grid.OpenComponent<MudItem>(13);
                        // Each item spans the full row on extra-small screens and a third of it
                        // from the medium breakpoint up, giving three tiles per row.
                        grid.AddComponentParameter(14, "xs", 12);
                        grid.AddComponentParameter(15, "md", 4);
                        // The foreach variable is fresh for each iteration, so each fragment
                        // captures its own state.
                        grid.AddAttribute(16, "ChildContent", (RenderFragment)(item => RenderSource(item, state)));
                        grid.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderSource(RenderTreeBuilder builder, SourceState state)
        {
            // Active sources render as a menu whose activator is the detailed card. The early
            // return keeps the inactive tile below from also rendering.
            if (state.IsActive)
            {
                builder.OpenComponent<MudMenu>(17);
                builder.AddComponentParameter(18, "Class", "w-100");
                builder.AddComponentParameter(19, "TransformOrigin", Origin.TopLeft);
                builder.AddComponentParameter(20, "AnchorOrigin", (Origin?)Origin.BottomCenter);
                builder.AddComponentParameter(21, "Dense", true);
                builder.AddAttribute(22, "ActivatorContent", (RenderFragment)(activator => RenderActiveCard(activator, state)));
                builder.AddAttribute(47, "ChildContent", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<MudMenuItem>(48);
                    menu.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSourceEdit(state)));
                    menu.AddAttribute(50, "ChildContent", (RenderFragment)(text => text.AddContent(51, "Edit Config")));
                    menu.CloseComponent();

                    menu.OpenComponent<MudMenuItem>(53);
                    menu.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSourceAccounts(state)));
                    menu.AddAttribute(55, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(56, "Account: ");
                        text.AddContent(57, state.DefaultAccount);
                    }));
                    menu.CloseComponent();
                }));
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<MudPaper>(58);
            builder.AddComponentParameter(59, "Elevation", 3);
            // Inactive tiles have no menu, so a click goes straight to the config editor.
            builder.AddComponentParameter(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSourceEdit(state)));
            builder.AddComponentParameter(61, "Height", "75px");
            builder.AddAttribute(62, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudImage>(63);
                paper.AddComponentParameter(64, "Class", "w-100 px-2 mt-2 opacity-75");
                paper.AddComponentParameter(65, "Height", (int?)35);
                paper.AddComponentParameter(66, "ObjectFit", ObjectFit.Contain);
                paper.AddComponentParameter(67, "Src", GetStateImage(state));
                paper.CloseComponent();

                paper.OpenComponent<MudText>(69);
                paper.AddComponentParameter(70, "Style", "color:gray");
                paper.AddComponentParameter(71, "Class", "fs-7 pt-2 ps-1");
                paper.AddAttribute(72, "ChildContent", (RenderFragment)(text => text.AddContent(73, state.Name)));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderActiveCard(RenderTreeBuilder builder, SourceState state)
        {
            builder.OpenComponent<MudPaper>(23);
            builder.AddComponentParameter(24, "Class", "border border-1 border-light border-opacity-50 w-100");
            builder.AddComponentParameter(25, "Elevation", 3);
            builder.AddComponentParameter(26, "Height", "75px");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudTooltip>(28);
                // The newline splits the tooltip into two lines, for example "Delay:120 ms" and
                // "Conn:3".
                paper.AddComponentParameter(29, "Text", $"Delay:{state.Delay} ms\nConn:{state.TotalConnection}");
                paper.AddAttribute(30, "ChildContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenComponent<MudImage>(31);
                    tooltip.AddComponentParameter(32, "Class", "w-100 px-2 mt-2");
                    tooltip.AddComponentParameter(33, "Height", (int?)35);
                    tooltip.AddComponentParameter(34, "ObjectFit", ObjectFit.Contain);
                    tooltip.AddComponentParameter(35, "Src", GetStateImage(state));
                    tooltip.CloseComponent();
                }));
                paper.CloseComponent();

                paper.OpenComponent<MudText>(37);
                paper.AddComponentParameter(38, "Class", "fs-7 pt-2 ps-1");
                paper.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, state.Name)));
                paper.CloseComponent();

                paper.OpenComponent<MudIcon>(42);
                paper.AddComponentParameter(43, "Icon", StatusDotIcon);
                paper.AddComponentParameter(44, "Style", "font-size:.75em;z-index:1");
                paper.AddComponentParameter(45, "Class", "float-end me-1 mt-1 top-0 end-0 position-absolute");
                paper.AddComponentParameter(46, "Color", GetColor(state));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }

        #endregion

        #region Life cycle events

        /// <summary>
        /// base.OnLoaded runs before the states are loaded. TryAdd keeps the first state for a
        /// repeated FullClassName and drops later ones. InvokeAsync is used because StateHasChanged
        /// runs after an await and must go through the renderer's dispatcher.
        /// </summary>
        public override async void OnLoaded()
        {
            base.OnLoaded();
            //first time update the lists
            foreach (var state in (await _source.GetUserSourceStates()).Data)
                SourceStates.TryAdd(state.FullClassName, state);

            await InvokeAsync(StateHasChanged);
        }

        public async override Task UpdateUI()
        {
            // Strictly more than five seconds must pass. With calls at 0 s, 3 s and 6 s after a
            // refresh, only the 6 s call refreshes. LastUpdate is set before the await, so calls
            // made during the refresh are skipped too.
            if ((DateTime.UtcNow - LastUpdate).TotalSeconds > 5)
            {
                //do not spam, 
                LastUpdate = DateTime.UtcNow;

                await RefreshSourceStates();
            }
        }

        #endregion

        /// <summary>
        /// Refreshes the known source states from the stream engine and redraws the UI
        /// </summary>
        private async Task RefreshSourceStates()
        {
            // Guards against overlapping refreshes, for example from TogglePower and UpdateUI at
            // once. The second caller returns immediately instead of waiting.
            if (IsBusy)
                return;

            IsBusy = true;

            var states = await _streamEngine.GetSourceStates();

            foreach (var state in states)
            {
                // The dictionary entry is updated rather than replaced, so it stays the same
                // instance that the child dialogs received as their SourceState parameter.
                if (SourceStates.TryGetValue(state.FullClassName, out var exState))
                {
                    exState.Update(state);
                }
            }

            await InvokeAsync(StateHasChanged);

            IsBusy = false;
        }

        /// <summary>
        /// Returns CSS classes: a danger border when the source is both busy and active, and a
        /// success border otherwise.
        /// </summary>
        private string GetState(SourceState state)
        {
            if (state.IsBusy && state.IsActive)
            {
                return "py-4 rounded-xl border border-danger";
            }
            return "border border-success py-4 rounded-xl";
        }

        private string GetStateImage(SourceState state)
        {
            // The tile image comes from the first word of the name. For example, "Alpha Feed"
            // gives "_content/SeldaTia.Component/images/Alpha.png".
            var first = state.Name.Split(" ", StringSplitOptions.TrimEntries).FirstOrDefault();
            return "_content/SeldaTia.Component/images/" + first + ".png";
        }

        /// <summary>
        /// IsBusy is checked first, so a busy source shows Warning even when it is not running. An
        /// idle stopped source shows Error, and an idle running one shows Success.
        /// </summary>
        private Color GetColor(SourceState state)
        {
            if (state.IsBusy)
                return Color.Warning;//power

            else if (!state.IsRunning)
                return Color.Error;//power off

            else return Color.Success;
        }

        /// <summary>
        /// Flips IsActive locally, saves it through SetSourceState and then refreshes. If another
        /// refresh is already running, the IsBusy guard skips this one, and the next UpdateUI pass
        /// shows the change.
        /// </summary>
        private async void TogglePower(SourceState state)
        {
            state.IsActive = !state.IsActive;
            //set state
            await _source.SetSourceState(state);
            //update the ui immediately
            await RefreshSourceStates();
        }



        private async void OpenSourceEdit(SourceState state)
        {
            var parameters = new DialogParameters
            {
                ["SourceState"] = state
            };

            // The editor dialog is titled with the source name and receives the same SourceState
            // object. ShowAsync returns once the dialog is shown, not when it closes, so this
            // popup closes right after the editor opens.
            await dialog.ShowAsync<SourceEditPage>(state.Name, parameters);
            //close parent dialogue, to reduce number of open windows at the same time        
            DialogInstance.Close();
        }

        private async void OpenSourceAccounts(SourceState sourceState)
        {
            var parameters = new DialogParameters
            {
                ["SourceState"] = sourceState
            };

            // Same pattern as OpenSourceEdit: the account selector opens, titled with the source
            // name, and this popup closes right after.
            await dialog.ShowAsync<SeldaTia.Component.Pages.DockApp.Accounts.AccountSelectorPopup>(sourceState.Name, parameters);
            //show current accounts
            //close parent dialogue
            DialogInstance.Close();
        }
    }
}
