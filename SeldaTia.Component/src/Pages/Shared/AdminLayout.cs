using SeldaTia.Component.Pages.Shared;

namespace SeldaTia.Component.Pages.Admin;

/// <summary>
/// The layout of the admin pages: UserLayout with the admin links (AdminNavMenu) in its drawer.
/// Signed-in users see it; whether they may use the admin calls is for the server to answer.
/// </summary>
public class AdminLayout : UserLayout
{
    protected override Type NavMenu => typeof(AdminNavMenu);
}
