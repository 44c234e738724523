/*
 * Shows the history of virtual strategies in a MudBlazor dialog, newest first. Each row can be
 * expanded to load and list that strategy's orders, and clicking an order opens a nested order
 * dialog. After the first render, the strategies are fetched from the strategy engine, sorted, and
 * all collapsed. Expanding a row goes through Extend, which marks only that strategy active and
 * fetches its orders from the history engine unless CachecOrders already holds them. The render
 * tree reads each strategy's IsActive flag and the cache to choose what to show under the row: a
 * progress bar, "No Orders", or the order list.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldaTia.Component.Pages.DockApp.Orders;

/// <summary>
/// The markup is built in a BuildRenderTree override. Each builder call carries a fixed sequence
/// number tied to its position, which Blazor's diffing uses to match frames between renders, so a
/// new call needs a number not already used nearby.
/// </summary>
public class VirtualStrategyHistoryPopup : ComponentBase
{
    [Inject]
    private IDialogService _dialog { get; set; }

    [Inject]
    private IHistoryEngine _history { get; set; }

    [Inject]
    private IStrategyEngine _strat { get; set; }

    /// <summary>
    /// Starts empty, so the virtualized list shows no rows until the first fetch finishes.
    /// OnAfterRender then replaces the whole array rather than changing its contents.
    /// </summary>
    StrategyConfig[] AllStrategies = Array.Empty<StrategyConfig>();

    /// <summary>
    /// List of orders by strategy name
    /// </summary>
    Dictionary<string, OrderData[]> CachecOrders = new();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudDialog>(0);
        __builder.AddComponentParameter(1, "ActionsClass", "justify-center");
        __builder.AddComponentParameter(2, "Class", "border border-secondary rounded-xl");
        __builder.AddAttribute(3, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(4);
            title.AddComponentParameter(5, "Class", "text-center");
            title.AddComponentParameter(6, "Typo", Typo.h4);
            title.AddAttribute(7, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(8, "Virtual Strategies");
            }));
            title.CloseComponent();
        }));
        __builder.AddAttribute(9, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudPaper>(10);
            content.AddComponentParameter(11, "Height", "500px");
            content.AddAttribute(12, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudVirtualize<StrategyConfig>>(13);
                // MudVirtualize builds only the rows that are in view inside the 500px paper.
                // Because the current AllStrategies array is passed on every render, a reassigned
                // array shows up after StateHasChanged.
                paper.AddComponentParameter(14, "Items", AllStrategies);
                paper.AddComponentParameter(15, "ChildContent", (RenderFragment<StrategyConfig>)(context => row =>
                {
                    row.OpenComponent<MudPaper>(16);
                    row.AddComponentParameter(17, "Class", "mb-1");
                    row.AddAttribute(18, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudText>(19);
                        item.AddAttribute(20, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(21, context.Name);
                        }));
                        item.CloseComponent();

                        item.OpenComponent<MudText>(23);
                        item.AddComponentParameter(24, "Class", "fs-7");
                        item.AddAttribute(25, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(26, context.StrategyTypeName);
                        }));
                        item.CloseComponent();

                        item.OpenElement(28, "div");
                        item.AddAttribute(29, "class", "d-flex flex-row");
                        item.OpenElement(30, "div");
                        item.AddAttribute(31, "class", "flex-fill");

                        item.OpenComponent<MudText>(32);
                        item.AddComponentParameter(33, "Class", "fs-7");
                        item.AddAttribute(34, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(35, "Open: ");
                            text.AddContent(36, context.CreatedOn);
                        }));
                        item.CloseComponent();

                        item.OpenComponent<MudText>(38);
                        item.AddComponentParameter(39, "Class", "fs-7");
                        item.AddAttribute(40, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(41, "Close: ");
                            text.AddContent(42, context.LastSaved);
                        }));
                        item.CloseComponent();
                        item.CloseElement();

                        // The arrow depends on IsActive. Collapsing only clears the flag on that
                        // config and keeps its cached orders. Expanding calls Extend, which also
                        // collapses every other row.
                        if (context.IsActive)
                        {
                            item.OpenComponent<MudIconButton>(43);
                            item.AddComponentParameter(44, "Icon", Icons.Material.Filled.ArrowDropUp);
                            // An EventCallback bound to this component re-renders it after the
                            // handler runs, so the row collapses without an explicit
                            // StateHasChanged.
                            item.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { context.IsActive = false; }));
                            item.CloseComponent();
                        }
                        else
                        {
                            item.OpenComponent<MudIconButton>(46);
                            item.AddComponentParameter(47, "Icon", Icons.Material.Filled.ArrowDropDown);
                            item.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Extend(context); }));
                            item.CloseComponent();
                        }
                        item.CloseElement();

                        // An expanded row has three states: no cache entry yet (progress bar), a
                        // cached empty array ("No Orders"), or a cached non-empty array (one list
                        // item per order).
                        if (context.IsActive)
                        {
                            if (CachecOrders.TryGetValue(context.Name, out OrderData[]? orders))
                            {
                                if (orders.Length == 0)
                                {
                                    item.OpenComponent<MudText>(49);
                                    item.AddAttribute(50, "ChildContent", (RenderFragment)(text =>
                                    {
                                        text.AddContent(51, "No Orders");
                                    }));
                                    item.CloseComponent();
                                }
                                else
                                {
                                    item.OpenElement(52, "div");
                                    item.AddAttribute(53, "class", "pb-3");
                                    // C# gives each foreach iteration its own order variable, so
                                    // each click handler opens the order it was rendered for.
                                    foreach (var order in orders)
                                    {
                                        item.OpenComponent<MudListItem<OrderData>>(54);
                                        item.AddComponentParameter(55, "Value", order);
                                        item.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OnOrderInfoClick(order); }));
                                        item.AddComponentParameter(57, "Class", "fs-7");
                                        item.AddAttribute(58, "ChildContent", (RenderFragment)(text =>
                                        {
                                            text.AddContent(59, order.CreatedOn);
                                            text.AddContent(60, " Order ");
                                            text.AddContent(61, order.Side);
                                            text.AddContent(62, " Price ");
                                            text.AddContent(63, order.Price);
                                            text.AddContent(64, " Vol ");
                                            text.AddContent(65, order.Volume);
                                        }));
                                        item.CloseComponent();
                                    }
                                    item.CloseElement();
                                }
                            }
                            else
                            {
                                item.OpenComponent<MudProgressLinear>(66);
                                item.AddComponentParameter(67, "Color", Color.Primary);
                                item.CloseComponent();
                            }
                        }
                    }));
                    row.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            content.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Loading is deferred until after the first render, so the dialog appears at once with an
    /// empty list. The fetched data appears on the next render.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if (firstRender)
        {
            ActionResponse<StrategyConfig[]> action = await _strat.GetVirtaulStrategiesHistory();

            if (action.Success)
            {
                // Sorting is by LastSaved, descending. For example, saves at 10:00, 12:00 and
                // 11:00 are listed as 12:00, 11:00, 10:00.
                AllStrategies = action.Data.OrderByDescending(x => x.LastSaved).ToArray();

                // Every row starts collapsed whatever IsActive value was returned, because the
                // popup uses that property as its expand flag.
                foreach (var item in AllStrategies)
                {
                    item.IsActive = false;
                }

                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Only the order's Reference is passed, as the OrderReference parameter of OrderHistoryPopup.
    /// The returned dialog reference is not kept.
    /// </summary>
    async void OnOrderInfoClick(OrderData orderData)
    {
        DialogParameters parameters = new()
        {
            { nameof(OrderHistoryPopup.OrderReference), orderData.Reference },
        };

        await _dialog.ShowAsync<OrderHistoryPopup>("Order", parameters);
    }

    async void Extend(StrategyConfig config)
    {
        // This compares object references, so only this exact config instance becomes active and
        // at most one row is expanded at a time.
        foreach (var item in AllStrategies)
        {
            item.IsActive = item == config;
        }

        // If the orders are already cached, no fetch is made. The row then redraws through the
        // re-render that the click's EventCallback triggers.
        if (CachecOrders.ContainsKey(config.Name) == false)
        {
            // This render runs before the fetch and shows the progress bar, since the row is now
            // active but has no cache entry.
            await InvokeAsync(StateHasChanged);

            ActionResponse<OrderData[]> action = await _history.GetStrategyOrderDatas(config);

            // If the fetch fails, nothing is cached. The expanded row keeps showing the progress
            // bar until it is collapsed, and expanding it again repeats the fetch.
            if (action.Success)
            {
                CachecOrders[config.Name] = action.Data;
            }

            // This second render swaps the progress bar for the order list or "No Orders". It also
            // shows any other row that was expanded while this fetch was pending.
            await InvokeAsync(StateHasChanged);
        }
    }
}
