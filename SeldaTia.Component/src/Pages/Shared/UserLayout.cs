/*
 * Application layout that puts every page behind authorization. An authorized user gets an app
 * bar, a clipped side drawer holding the navigation menu, and the page Body in the main area.
 * While authentication is still pending a text message is shown, and an unauthenticated user is
 * sent to /login through RedirectComponent. The drawer's open state lives in _drawerOpen, which
 * the app bar button flips and the drawer writes back, so both stay in step.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared;

public class UserLayout:LayoutComponentBase
{
    /// <summary>The menu in the drawer.</summary>
    protected virtual Type NavMenu => typeof(DockNavMenu);

    [Inject]NavigationManager _nav { get; set; }
    /// <summary>
    /// Starts false, so the drawer is closed on the first render.
    /// </summary>
    public bool _drawerOpen;
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AuthorizeView>(0);
        __builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)((context) => (__builder2) =>
        {
            __builder2.OpenComponent<MudLayout>(2);
            __builder2.AddComponentParameter(3, "Class", "overflow-hidden");
            __builder2.AddAttribute(4, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<MudAppBar>(5);
                __builder3.AddComponentParameter(6, "Elevation", 5);
                __builder3.AddAttribute(7, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<MudIconButton>(8);
                    __builder4.AddComponentParameter(9, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 18h18v-2H3v2zm0-5h18v-2H3v2zm0-7v2h18V6H3z\"/>");
                    __builder4.AddComponentParameter(10, "Color", Color.Inherit);
                    __builder4.AddComponentParameter(11, "Edge", Edge.Start);
                    // The callback is created with this as receiver, so after DrawerToggle flips
                    // the flag this layout re-renders and the drawer receives the new Open value.
                    __builder4.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (e) => {
                        DrawerToggle();
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(13, "\n                ");
                    __builder4.OpenComponent<MudText>(14);
                    __builder4.AddComponentParameter(15, "Class", "px-2");
                    __builder4.AddComponentParameter(16, "Typo", Typo.h6);
                    __builder4.AddAttribute(17, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.AddContent(18, "AutoLanrafen");
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(19, "\n            ");
                __builder3.OpenComponent<MudDrawer>(20);
                __builder3.AddComponentParameter(21, "Elevation", 5);
                __builder3.AddComponentParameter(22, "ClipMode", DrawerClipMode.Always);
                // Two-way binding: Open reads _drawerOpen and OpenChanged stores whatever value
                // the drawer reports, keeping the flag accurate when the drawer changes its own
                // state.
                __builder3.AddComponentParameter(23, "Open", _drawerOpen);
                __builder3.AddComponentParameter(24, "OpenChanged", EventCallback.Factory.Create<bool>(this, __value => _drawerOpen = __value));
                __builder3.AddAttribute(25, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    // Opens whatever component type NavMenu returns, so a derived layout that
                    // overrides NavMenu swaps the drawer contents without touching this tree; the
                    // type must be a component.
                    __builder4.OpenComponent(26, NavMenu);
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(27, "\n            ");
                __builder3.OpenComponent<MudMainContent>(28);
                __builder3.AddAttribute(29, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.AddContent(30, Body);
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(31, "Authorizing", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<MudText>(32);
            __builder2.AddComponentParameter(33, "Color", Color.Primary);
            __builder2.AddComponentParameter(34, "Typo", Typo.h5);
            __builder2.AddComponentParameter(35, "Style", "margin-top:20%;margin-left:50%");
            __builder2.AddAttribute(36, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.AddContent(37, "Authenticating");
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(38, "NotAuthorized", (RenderFragment<AuthenticationState>)((context) => (__builder2) =>
        {
            // This branch renders a redirect instead of content; the Authorizing branch above
            // covers only the period while the check is pending.
            __builder2.OpenComponent<RedirectComponent>(39);
            __builder2.AddComponentParameter(40, "Page", "/login");
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    private void DrawerToggle() => _drawerOpen = !_drawerOpen;
}
