/*
 * Shows a dialog that lists the strategies returned by `IStrategyEngine`, with edit and delete
 * buttons on each row. The first render is empty because the `configs` list is only filled in
 * `OnAfterRender`, which then asks for a second render. At render time the list is grouped into
 * one expansion panel per `StrategyType`, and rows are sorted by `Name` within each panel. The
 * edit button fetches the strategy's full config by Id and opens `EditStrategyPage` in a nested
 * dialog. The delete button calls the engine, drops the row from the local list and re-renders.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Model;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.StrategyEdits;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
namespace SeldaTia.Component.Pages.DockApp.Strategies
{
    public class StrategyListPopup : ComponentBase
    {
        /// <summary>
        /// Local copy of the strategies, filled once after the first render and read on every
        /// render. Deletes shrink it in place and nothing reloads it, so edits made in the nested
        /// dialog are not reflected here.
        /// </summary>
        private List<StrategyData> configs = new();
        
        [CascadingParameter]
        private IMudDialogInstance MudDialog { get; set; }
        [Inject] 
        private UserStateProvider _provider { get; set; }
        [Inject] 
        private IDialogService _dialog { get; set; }
        [Inject]
        private IStrategyEngine _strategy { get; set; }

        /// <summary>
        /// Hand-built render tree. Each sequence number is fixed per call site, and the numbers
        /// inside the loops repeat on every iteration. This lets Blazor's diff match frames between
        /// renders, so the numbers must stay constant and increasing within each builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<style>\n    .mud-table-cell-custom-group {\n        font-weight: 500;\n    }\n\n    .mud-table-cell-custom-group-footer {\n        padding-bottom: 50px;\n        text-align: right;\n    }\n</style>\n");
            builder.OpenComponent<MudBlazor.MudDialog>(1);
            builder.AddComponentParameter(2, "Class", "border border-secondary rounded-xl");
            builder.AddAttribute(3, "TitleContent", new RenderFragment(title =>
            {
                title.OpenComponent<MudText>(4);
                title.AddComponentParameter(5, "Typo", Typo.h6);
                title.AddAttribute(6, "ChildContent", new RenderFragment(text =>
                {
                    text.AddMarkupContent(7, "\n            Current Strategies\n        ");
                }));
                title.CloseComponent();
            }));
            builder.AddAttribute(8, "DialogContent", new RenderFragment(content =>
            {
                content.OpenComponent<MudExpansionPanels>(9);
                content.AddComponentParameter(10, "Dense", true);
                content.AddAttribute(11, "ChildContent", new RenderFragment(panels =>
                {
                    // Grouping example: strategies A (type "X"), B (type "Y") and C (type "X")
                    // give two panels in key order. Panel "X" holds A and C, and panel "Y" holds
                    // B. An empty `configs` produces no panels at all.
                    foreach (var grp in configs.GroupBy(x => x.StrategyType).OrderBy(x => x.Key))
                    {
                        panels.OpenComponent<MudExpansionPanel>(12);
                        panels.AddComponentParameter(13, "Text", grp.Key);
                        panels.AddAttribute(14, "ChildContent", new RenderFragment(panel =>
                        {
                            // Within one group, rows are ordered by `Name` using the default
                            // string comparer.
                            foreach (var strat in grp.OrderBy(x => x.Name))
                            {
                                panel.OpenComponent<MudPaper>(15);
                                panel.AddComponentParameter(16, "Class", "my-1 d-flex flex-row");
                                // Each row has a flexible left column with the name above the
                                // type. The node value and a horizontal pair of icon buttons
                                // follow it.
                                panel.AddAttribute(17, "ChildContent", new RenderFragment(paper =>
                                {
                                    paper.OpenElement(18, "div");
                                    paper.AddAttribute(19, "class", "flex-fill");
                                    paper.OpenComponent<MudText>(20);
                                    paper.AddAttribute(21, "ChildContent", new RenderFragment(text =>
                                    {
                                        text.AddContent(22, strat.Name);
                                    }));
                                    paper.CloseComponent();
                                    paper.AddMarkupContent(23, "\n                                ");
                                    paper.OpenComponent<MudText>(24);
                                    paper.AddComponentParameter(25, "Class", "fs-7");
                                    paper.AddAttribute(26, "ChildContent", new RenderFragment(text =>
                                    {
                                        text.AddContent(27, strat.StrategyType);
                                    }));
                                    paper.CloseComponent();
                                    paper.CloseElement();
                                    paper.AddMarkupContent(28, "\n                            ");
                                    paper.OpenComponent<MudText>(29);
                                    paper.AddComponentParameter(30, "Class", "mx-2 my-auto");
                                    paper.AddAttribute(31, "ChildContent", new RenderFragment(text =>
                                    {
                                        text.AddContent(32, strat.Node);
                                    }));
                                    paper.CloseComponent();
                                    paper.AddMarkupContent(33, "\n                            ");
                                    paper.OpenComponent<MudStack>(34);
                                    paper.AddComponentParameter(35, "Row", true);
                                    paper.AddAttribute(36, "ChildContent", new RenderFragment(stack =>
                                    {
                                        stack.OpenComponent<MudIconButton>(37);
                                        stack.AddComponentParameter(38, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 17.46v3.04c0 .28.22.5.5.5h3.04c.13 0 .26-.05.35-.15L17.81 9.94l-3.75-3.75L3.15 17.1c-.1.1-.15.22-.15.36zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
                                        stack.AddComponentParameter(39, "Color", Color.Primary);
                                        // The lambda captures the `foreach` variable `strat`. C#
                                        // gives each iteration its own copy, so every button acts
                                        // on the strategy of its own row.
                                        stack.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditStrategy(strat)));
                                        stack.CloseComponent();
                                        stack.AddMarkupContent(41, "\n                                ");
                                        stack.OpenComponent<MudIconButton>(42);
                                        stack.AddComponentParameter(43, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM18 4h-2.5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1z\"/>");
                                        stack.AddComponentParameter(44, "Color", Color.Error);
                                        // The delete handler receives the same instance that is
                                        // held in `configs`. This lets `DeleteStrategy` remove it
                                        // from the list directly.
                                        stack.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteStrategy(strat)));
                                        stack.CloseComponent();
                                    }));
                                    paper.CloseComponent();
                                }));
                                panel.CloseComponent();
                            }
                        }));
                        panels.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Loading waits until after the first render, and only on that first pass. A null `Data`
        /// leaves the list empty and still triggers the re-render. Blazor does not re-render after
        /// `OnAfterRender` by itself, so `StateHasChanged` is called explicitly once the awaited
        /// call returns.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                var response = await _strategy.ListStrategy();
                if (response.Data != null)
                    configs.AddRange(response.Data);
                await InvokeAsync(StateHasChanged);
            }
        }
        
        /// <summary>
        /// Fetches the full config by the row's Id instead of passing the list entry on. The dialog
        /// opens only when the response reports success, and otherwise nothing happens.
        /// </summary>
        private async void EditStrategy(StrategyData container)
        {
            var options = new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = false};
            
            var response = await _strategy.GetConfig(container.Id);
            if (response.Success)
            {
                // The key "StrategyConfig" has to match a parameter name on `EditStrategyPage` for
                // the value to be bound.
                var parameters = new DialogParameters { ["StrategyConfig"] = response.Data };
                await _dialog.ShowAsync<EditStrategyPage>("Edit Strategy", parameters, options);
            }
        }

        /// <summary>
        /// Calls `UnregisterStrategy` and then `DeleteStrategy`, each awaited before the next. The
        /// row leaves the local list only after both calls return, and the re-render then removes
        /// it from view. If this empties a group, that group's panel disappears on the next render.
        /// </summary>
        private async void DeleteStrategy(StrategyData container)
        {
            await _strategy.UnregisterStrategy(container.Id);
            await _strategy.DeleteStrategy(container.Id);
            configs.Remove(container);
            await InvokeAsync(StateHasChanged);
            
        }
    }
}
