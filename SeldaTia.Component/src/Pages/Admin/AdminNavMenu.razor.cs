/*
 * Builds the admin side navigation: a heading and a tagline, a divider, four top-level links and a
 * group, expanded at first, holding two more links. Every link goes through one helper that wraps
 * it in its own render region, so callers only have to pass distinct sequence numbers. The icon
 * constants are SVG path markup strings handed to the Icon parameter of each link and of the
 * group.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace SeldaTia.Component.Pages.Admin;

public class AdminNavMenu : ComponentBase
{
    /// <summary>
    /// SVG path markup strings that MudBlazor renders as icons; each is passed unchanged as an Icon
    /// parameter below.
    /// </summary>
    private const string DashboardIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 5v2h-4V5h4M9 5v6H5V5h4m10 8v6h-4v-6h4M9 17v2H5v-2h4M21 3h-8v6h8V3zM11 3H3v10h8V3zm10 8h-8v10h8V11zm-10 4H3v6h8v-6z\"/>";
    private const string AppIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 8h4V4H4v4zm6 12h4v-4h-4v4zm-6 0h4v-4H4v4zm0-6h4v-4H4v4zm6 0h4v-4h-4v4zm6-10v4h4V4h-4zm-6 4h4V4h-4v4zm6 6h4v-4h-4v4zm0 6h4v-4h-4v4z\"/>";
    private const string SettingsIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.43 12.98c.04-.32.07-.64.07-.98 0-.34-.03-.66-.07-.98l2.11-1.65c.19-.15.24-.42.12-.64l-2-3.46c-.09-.16-.26-.25-.44-.25-.06 0-.12.01-.17.03l-2.49 1c-.52-.4-1.08-.73-1.69-.98l-.38-2.65C14.46 2.18 14.25 2 14 2h-4c-.25 0-.46.18-.49.42l-.38 2.65c-.61.25-1.17.59-1.69.98l-2.49-1c-.06-.02-.12-.03-.18-.03-.17 0-.34.09-.43.25l-2 3.46c-.13.22-.07.49.12.64l2.11 1.65c-.04.32-.07.65-.07.98 0 .33.03.66.07.98l-2.11 1.65c-.19.15-.24.42-.12.64l2 3.46c.09.16.26.25.44.25.06 0 .12-.01.17-.03l2.49-1c.52.4 1.08.73 1.69.98l.38 2.65c.03.24.24.42.49.42h4c.25 0 .46-.18.49-.42l.38-2.65c.61-.25 1.17-.59 1.69-.98l2.49 1c.06.02.12.03.18.03.17 0 .34-.09.43-.25l2-3.46c.12-.22.07-.49-.12-.64l-2.11-1.65zm-1.98-1.71c.04.31.05.52.05.73 0 .21-.02.43-.05.73l-.14 1.13.89.7 1.08.84-.7 1.21-1.27-.51-1.04-.42-.9.68c-.43.32-.84.56-1.25.73l-1.06.43-.16 1.13-.2 1.35h-1.4l-.19-1.35-.16-1.13-1.06-.43c-.43-.18-.83-.41-1.23-.71l-.91-.7-1.06.43-1.27.51-.7-1.21 1.08-.84.89-.7-.14-1.13c-.03-.31-.05-.54-.05-.74s.02-.43.05-.73l.14-1.13-.89-.7-1.08-.84.7-1.21 1.27.51 1.04.42.9-.68c.43-.32.84-.56 1.25-.73l1.06-.43.16-1.13.2-1.35h1.39l.19 1.35.16 1.13 1.06.43c.43.18.83.41 1.23.71l.91.7 1.06-.43 1.27-.51.7 1.21-1.07.85-.89.7.14 1.13zM12 8c-2.21 0-4 1.79-4 4s1.79 4 4 4 4-1.79 4-4-1.79-4-4-4zm0 6c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";
    private const string LogsIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
    private const string UserDataIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string UsersIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 6c1.1 0 2 .9 2 2s-.9 2-2 2-2-.9-2-2 .9-2 2-2m0 10c2.7 0 5.8 1.29 6 2H6c.23-.72 3.31-2 6-2m0-12C9.79 4 8 5.79 8 8s1.79 4 4 4 4-1.79 4-4-1.79-4-4-4zm0 10c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";
    private const string InstrumentsIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 6V4c0-1.11-.89-2-2-2h-4c-1.11 0-2 .89-2 2v2H2v13c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6h-6zm-6-2h4v2h-4V4zm10 15H4V8h16v11zM9 18l7.5-5L9 9z\"/>";

    /// <summary>
    /// Sequence numbers in the outer menu fragment run from 0 to 19 with no repeats; child
    /// fragments start again at 0 because each RenderFragment writes to its own builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudNavMenu>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(menu =>
        {
            // The heading and the tagline are plain text above the links, with horizontal padding
            // to line up with them; the tagline uses the secondary text colour.
            menu.OpenComponent<MudText>(0);
            menu.AddComponentParameter(1, "Typo", Typo.h6);
            menu.AddComponentParameter(2, "Class", "px-4");
            menu.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "QuataNia")));
            menu.CloseComponent();

            menu.OpenComponent<MudText>(4);
            menu.AddComponentParameter(5, "Typo", Typo.body2);
            menu.AddComponentParameter(6, "Class", "px-4 mud-text-secondary");
            menu.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Trade More, Earn More")));
            menu.CloseComponent();

            menu.OpenComponent<MudDivider>(8);
            menu.AddComponentParameter(9, "Class", "my-2");
            menu.CloseComponent();

            // Each link takes a single outer sequence number, 10 to 13 here, because the helper's
            // region holds the link's own frames.
            AddNavLink(menu, 10, "/admin", DashboardIcon, "Dashboard");
            AddNavLink(menu, 11, "/app", AppIcon, "App");
            AddNavLink(menu, 12, "/admin/settings", SettingsIcon, "Settings");
            AddNavLink(menu, 13, "/admin/logs", LogsIcon, "Logs");

            // The group starts open and keeps its expand icon, so the user can still collapse it.
            menu.OpenComponent<MudNavGroup>(14);
            menu.AddComponentParameter(15, "Title", "User Data");
            menu.AddComponentParameter(16, "Expanded", true);
            menu.AddComponentParameter(17, "Icon", UserDataIcon);
            menu.AddComponentParameter(18, "HideExpandIcon", false);
            menu.AddComponentParameter(19, "ChildContent", (RenderFragment)(group =>
            {
                // Inside the group fragment the sequences restart, so 0 and 1 are enough for its
                // two links.
                AddNavLink(group, 0, "/admin/users", UsersIcon, "Users");
                AddNavLink(group, 1, "/admin/instruments", InstrumentsIcon, "Instruments");
            }));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A region gives each link its own sequence space. That way the helper can reuse 0 to 4 on
    /// every call, and the caller passes a distinct outer number for each link.
    /// </summary>
    private static void AddNavLink(RenderTreeBuilder builder, int sequence, string href, string icon, string title)
    {
        // The region is opened before the link and closed after it, which scopes the inner numbers
        // 0 to 4 to this call and keeps them from clashing with the caller's numbers.
        builder.OpenRegion(sequence);
        // Parameters 1 to 3 are added for every link; 4 is added only when href is exactly "/app",
        // so every other link keeps MudNavLink's default target.
        builder.OpenComponent<MudNavLink>(0);
        builder.AddComponentParameter(1, "Href", href);
        builder.AddComponentParameter(2, "Icon", icon);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(link => link.AddContent(0, title)));
        // The App link loads the dock afresh: leaving /app in the session disposes its HttpClient.
        if (href == "/app") builder.AddComponentParameter(4, "Target", "_top");
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
