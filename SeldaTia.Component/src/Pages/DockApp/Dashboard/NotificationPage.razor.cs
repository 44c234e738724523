/*
 * Shows the user's notifications in a MudBlazor dialog, newest first. Each row has a button that
 * removes it, and a Clear All action empties the list. The list starts empty; after the first
 * render it is filled from the dashboard engine and the dialog re-renders. Delete and Clear change
 * the local list before awaiting the engine, so the re-render after a click already shows the
 * change.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrafen.Model.App;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Dashboard;

public class NotificationPage : ComponentBase
{
    [Inject]
    private SeldaTia.Component.Interfaces.IDashboardEngine _dash { get; set; }
    
    /// <summary>
    /// A single list for the component's lifetime: loading appends to it, Delete and Clear change
    /// it, and every render reads it. It keeps items in the order received; display order is
    /// applied at render time.
    /// </summary>
    private readonly List<Lanrafen.Model.App.Notification> Notifications = new List<Notification>();
    
    /// <summary>
    /// The integer given with each builder call is a sequence number the Blazor renderer uses to
    /// match frames between renders, so each must stay fixed for its place in the tree.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::MudBlazor.MudDialog>(0);
        __builder.AddAttribute(1, "Class", "border border-secondary rounded-xl");
        __builder.AddAttribute(2, "TitleContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudText>(3);
            __builder2.AddAttribute(4, "Typo", global::MudBlazor.Typo.h5);
            __builder2.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(6, "Notifications");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.AddAttribute(7, "DialogContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudDivider>(8);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(9, "\n        ");
            __builder2.OpenComponent<global::MudBlazor.MudList<Notification>>(10);
            __builder2.AddAttribute(11, "Dense", (System.Boolean?)(true));
            // The fixed 400px height with overflow-y auto makes a long list scroll inside the
            // dialog instead of growing it.
            __builder2.AddAttribute(12, "Style", "height:400px;overflow-y:auto");
            __builder2.AddAttribute(13, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // Each render sorts by CreatedOn descending, so an item created later appears
                // above an earlier one whatever its position in Notifications. An empty list emits
                // no rows.
                foreach (var item in Notifications.OrderByDescending(x => x.CreatedOn))
                {
                __builder3.OpenComponent<global::MudBlazor.MudListItem<Notification>>(14);
                __builder3.AddAttribute(15, "Value", item);
                __builder3.AddAttribute(16, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.OpenComponent<global::MudBlazor.MudGrid>(17);
                    __builder4.AddAttribute(18, "Spacing", (System.Int32?)(1));
                    __builder4.AddAttribute(19, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.OpenComponent<global::MudBlazor.MudItem>(20);
                        // MudGrid rows are 12 columns wide: xs 11 for the text plus xs 1 for the
                        // button gives 11 + 1 = 12, so both share one row.
                        __builder5.AddAttribute(21, "xs", (int?)11);
                        __builder5.AddAttribute(22, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                            __builder6.OpenComponent<global::MudBlazor.MudText>(23);
                            __builder6.AddAttribute(24, "Typo", global::MudBlazor.Typo.h6);
                            __builder6.AddAttribute(25, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                __builder7.AddContent(26, item.Title);
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(27, "\n                            ");
                            __builder6.OpenComponent<global::MudBlazor.MudText>(28);
                            __builder6.AddAttribute(29, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                __builder7.AddContent(30, item.CreatedOn);
                                __builder7.AddMarkupContent(31, " => ");
                                __builder7.AddContent(32, item.Message);
                            }
                            ));
                            __builder6.CloseComponent();
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(33, "\n                        ");
                        __builder5.OpenComponent<global::MudBlazor.MudItem>(34);
                        __builder5.AddAttribute(35, "xs", (int?)1);
                        __builder5.AddAttribute(36, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                            __builder6.OpenComponent<global::MudBlazor.MudIconButton>(37);
                            __builder6.AddAttribute(38, "Size", global::MudBlazor.Size.Medium);
                            __builder6.AddAttribute(39, "Color", global::MudBlazor.Color.Error);
                            __builder6.AddAttribute(40, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
                            // C# gives each foreach iteration its own item variable, so each
                            // button deletes its own row's notification, not the last one
                            // rendered.
                            __builder6.AddAttribute(41, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Delete(item)));
                            __builder6.CloseComponent();
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(42, "\n                ");
                __builder3.OpenComponent<global::MudBlazor.MudDivider>(43);
                __builder3.CloseComponent();
                }
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.AddAttribute(44, "DialogActions", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudButton>(45);
            __builder2.AddAttribute(46, "Variant", global::MudBlazor.Variant.Filled);
            __builder2.AddAttribute(47, "Color", global::MudBlazor.Color.Error);
            __builder2.AddAttribute(48, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Clear));
            __builder2.AddAttribute(49, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(50, "\n            Clear All\n        ");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Loading waits for the first render, so the dialog opens at once with an empty list.
    /// OnAfterRender does not trigger a render itself, hence the explicit StateHasChanged once data
    /// arrives. On a failed response the list stays empty.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if (firstRender)
        {
            var dash = await _dash.GetNotifications();

            if (dash.Success)
            {
                Notifications.AddRange(dash.Data);
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// The click handler is an EventCallback, and this method returns at its first await. The
    /// callback's automatic re-render therefore runs after the local removal and already shows the
    /// row gone. Remove takes out only the first entry equal to the argument.
    /// </summary>
    public async void Delete(Notification notification)
    {
        Notifications.Remove(notification);
        await _dash.RemoveNotification(notification);
    }

    /// <summary>
    /// The local list is emptied before the await, so the re-render after the click shows no rows;
    /// the engine is then asked to clear its stored notifications.
    /// </summary>
    public async void Clear()
    {
        Notifications.Clear();
        await _dash.ClearNotifications();
    }
}
