/*
 * Renders a text field over a popover that lists search results grouped under headings, with a
 * caller-supplied template for each result. Typing reaches OnTextChanged, which stores the text,
 * opens or closes the popover and, from three characters on, awaits SearchFunc and keeps its
 * grouped results in AllResults. BuildRenderTree reads popOpen and AllResults on each render, so
 * every handler sets them and then requests a rerender. Clicking a result passes it to AddAction
 * through InvokeAdd, and clicking the field's icon passes every current result to AddAllAction
 * through AddAll when HasAddAll is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared
{
    public class SearchBox<T> : ComponentBase
    {
        /// <summary>
        /// Raw SVG path markup handed to the text field as its adornment icon; HasAddAll picks
        /// between the two.
        /// </summary>
        private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
        private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

        [Parameter]
        public string Class { get; set; } = "w-100";
        /// <summary>
        /// Receives the typed text once it has three or more characters and returns results grouped
        /// by heading; a null return leaves the previous results in place.
        /// </summary>
        [Parameter]
        public required Func<string, Task<Dictionary<string, T[]>>> SearchFunc { get; set; }
        [Parameter]
        public bool FullWidth { get; set; }
        /// <summary>
        /// Sent to the text field as its value and overwritten by OnTextChanged on each change.
        /// </summary>
        [Parameter]
        public string? TextValue { get; set; }
        [Parameter]
        public required RenderFragment<T> ChildContent { get; set; }
        [Parameter]
        public EventCallback<T[]> AddAllAction { get; set; }
        [Parameter]
        public EventCallback<T> AddAction { get; set; }
        /// <summary>
        /// Chooses the adornment icon and gates AddAll; with false, clicking the icon does nothing.
        /// </summary>
        [Parameter]
        public bool HasAddAll { get; set; } = false;
        [Parameter]
        public string Label { get; set; } = "Search";
        [Parameter]
        public Variant Variant { get; set; }
        /// <summary>
        /// When true, a single-item add closes the popover; when false it stays open for further
        /// picks.
        /// </summary>
        [Parameter]
        public bool CloseOnFirstAdd { get; set; } = false;

        private bool popOpen = false;
        /// <summary>
        /// Null until the first accepted search and replaced by later ones; short text closes the
        /// popover without clearing it, so reopening shows the old groups until a new search
        /// returns.
        /// </summary>
        private Dictionary<string, T[]>? AllResults = null;
        private int searchVersion = 0;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The integer arguments are fixed sequence numbers Blazor uses to diff render trees;
            // each must stay tied to its source position, which is why loop bodies reuse the same
            // numbers on every pass.
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Class", Class);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(paperBuilder =>
            {
                paperBuilder.OpenComponent<MudTextField<string>>(3);
                paperBuilder.AddComponentParameter(4, "Label", Label);
                paperBuilder.AddComponentParameter(5, "FullWidth", FullWidth);
                paperBuilder.AddComponentParameter(6, "Clearable", true);
                paperBuilder.AddComponentParameter(7, "Margin", Margin.Dense);
                paperBuilder.AddComponentParameter(8, "Adornment", Adornment.End);
                paperBuilder.AddComponentParameter(9, "AdornmentIcon", HasAddAll ? AddIcon : SearchIcon);
                paperBuilder.AddComponentParameter(10, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAll));
                // MudBlazor reports value changes only after a 10 millisecond pause in typing.
                paperBuilder.AddComponentParameter(11, "DebounceInterval", 10d);
                paperBuilder.AddComponentParameter(12, "Variant", Variant);
                paperBuilder.AddComponentParameter(13, "Value", TextValue);
                paperBuilder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTextChanged));
                paperBuilder.CloseComponent();
                paperBuilder.AddMarkupContent(15, "\n    ");
                paperBuilder.OpenComponent<MudPopover>(16);
                paperBuilder.AddComponentParameter(17, "OverflowBehavior", OverflowBehavior.FlipNever);
                paperBuilder.AddComponentParameter(18, "Open", popOpen);
                paperBuilder.AddComponentParameter(19, "RelativeWidth", DropdownWidth.Relative);
                paperBuilder.AddComponentParameter(20, "AnchorOrigin", Origin.BottomLeft);
                paperBuilder.AddComponentParameter(21, "TransformOrigin", Origin.TopLeft);
                paperBuilder.AddComponentParameter(22, "Class", "px-2");
                paperBuilder.AddAttribute(23, "ChildContent", (RenderFragment)(popoverBuilder =>
                {
                    // Before any search has returned, the popover opens with no content.
                    if (AllResults != null)
                    {
                        popoverBuilder.OpenComponent<MudTreeView<string>>(24);
                        popoverBuilder.AddComponentParameter(25, "Hover", true);
                        popoverBuilder.AddComponentParameter(26, "MaxHeight", "200px");
                        popoverBuilder.AddComponentParameter(27, "Dense", true);
                        popoverBuilder.AddComponentParameter(28, "ExpandOnClick", true);
                        popoverBuilder.AddAttribute(29, "ChildContent", (RenderFragment)(treeBuilder =>
                        {
                            foreach (var group in AllResults)
                            {
                                treeBuilder.OpenComponent<MudTreeViewItem<string>>(30);
                                // Every group node starts expanded, showing the dictionary key as
                                // its heading and its items below.
                                treeBuilder.AddComponentParameter(31, "Expanded", true);
                                treeBuilder.AddComponentParameter(32, "TextClass", "text-info font-weight-normal");
                                treeBuilder.AddComponentParameter(33, "Text", group.Key);
                                treeBuilder.AddAttribute(34, "ChildContent", (RenderFragment)(itemBuilder =>
                                {
                                    foreach (var item in group.Value)
                                    {
                                        itemBuilder.OpenElement(35, "div");
                                        // The lambda captures this iteration's item, so each row
                                        // hands its own result to InvokeAdd.
                                        itemBuilder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeAdd(item)));
                                        itemBuilder.AddAttribute(37, "class", "ps-6 py-1");
                                        itemBuilder.AddContent(38, ChildContent(item));
                                        itemBuilder.CloseElement();
                                    }
                                }));
                                treeBuilder.CloseComponent();
                            }
                        }));
                        popoverBuilder.CloseComponent();
                    }
                }));
                paperBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private async void InvokeAdd(T data)
        {
            // popOpen is set only after the callback completes, and InvokeAsync runs
            // StateHasChanged through the renderer's dispatcher.
            await AddAction.InvokeAsync(data);
            popOpen = !CloseOnFirstAdd;
            await InvokeAsync(StateHasChanged);
        }

        public async void OnTextChanged(string data)
        {
            TextValue = data;
            // Example: "ab" closes the popover without searching, "abc" opens it and searches, and
            // a null value, such as after clearing, counts as short.
            if (data == null || data.Length < 3)
            {
                popOpen = false;
            }
            else
            {
                popOpen = true;
                // Each keystroke past the third starts its own search; only the most recently
                // started call may set AllResults.
                var version = ++searchVersion;
                var result = await SearchFunc.Invoke(data);
                if (result != null && version == searchVersion)
                {
                    AllResults = result;
                }
            }
            await InvokeAsync(StateHasChanged);
        }

        public async void AddAll()
        {
            if (HasAddAll && AllResults != null)
            {
                // Flattens groups in dictionary order, so {"A": [x, y], "B": [z]} sends [x, y, z];
                // the popover then closes while AllResults is kept.
                await AddAllAction.InvokeAsync(AllResults.SelectMany(x => x.Value).ToArray());
                popOpen = false;
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
