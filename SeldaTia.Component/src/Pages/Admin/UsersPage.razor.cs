/*
 * An admin page at /admin/users that shows every user in a read-only MudBlazor data grid, with the
 * render tree built by hand instead of from markup. OnInitialized loads the users from the admin
 * engine into the Users array, which the grid receives as its Items. Each row's action cell shows
 * either a block or an accept button, depending on the user's IsAccepted flag, plus buttons for
 * details and delete. The click handlers call the engine and then either change the row's flag or
 * swap in a new Users array, and then ask for a re-render.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.Admin;

[Layout(typeof(AdminLayout))]
[Route("/admin/users")]
public class UsersPage : ComponentBase
{
    [Inject]
    private IAdminEngine _admin { get; set; } = default!;

    [Inject]
    private IDialogService _dialog { get; set; } = default!;

    /// <summary>
    /// Starts empty, so the grid renders with no rows until loading finishes. Delete replaces the
    /// whole array rather than changing it in place.
    /// </summary>
    CurrentUser[] Users = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants for each source position so that Blazor's
        // diffing can match frames across renders, so they must not be computed or reused.
        builder.OpenComponent<MudDataGrid<CurrentUser>>(0);
        builder.AddComponentParameter(1, "ReadOnly", true);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "Striped", true);
        builder.AddComponentParameter(4, "Bordered", true);
        builder.AddComponentParameter(5, "Outlined", true);
        builder.AddComponentParameter(6, "Items", Users);
        builder.AddAttribute(7, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<PropertyColumn<CurrentUser, string>>(8);
            // The property is given as an expression so the column can read each row's value; the
            // Title set here overrides the header text.
            columns.AddComponentParameter(9, "Property", (Expression<Func<CurrentUser, string>>)(x => x.FullName));
            columns.AddComponentParameter(10, "Title", "Name");
            columns.CloseComponent();
            columns.AddMarkupContent(11, "\n        ");

            columns.OpenComponent<PropertyColumn<CurrentUser, string>>(12);
            columns.AddComponentParameter(13, "Property", (Expression<Func<CurrentUser, string>>)(x => x.EmailAddress));
            columns.CloseComponent();
            columns.AddMarkupContent(14, "\n        ");

            columns.OpenComponent<TemplateColumn<CurrentUser>>(15);
            columns.AddComponentParameter(16, "Title", "Action");
            // The template runs once for each row, and each row's own user is captured in the
            // button closures below, so a click acts on that row only.
            columns.AddComponentParameter(17, "CellTemplate", (RenderFragment<CellContext<CurrentUser>>)(context => cell =>
            {
                var user = context.Item;
                // An accepted user gets a red block button, and a user who is not accepted gets a
                // green check that accepts them.
                if (user.IsAccepted)
                {
                    cell.OpenComponent<MudIconButton>(18);
                    cell.AddComponentParameter(19, "Icon", Icons.Material.Filled.Block);
                    cell.AddComponentParameter(20, "Color", Color.Error);
                    cell.AddComponentParameter(21, "Size", Size.Small);
                    cell.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BlockUser(user)));
                    cell.CloseComponent();
                }
                else
                {
                    cell.OpenComponent<MudIconButton>(23);
                    cell.AddComponentParameter(24, "Icon", Icons.Material.Filled.Check);
                    cell.AddComponentParameter(25, "Size", Size.Small);
                    cell.AddComponentParameter(26, "Color", Color.Success);
                    cell.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptUser(user)));
                    cell.CloseComponent();
                }

                cell.OpenComponent<MudIconButton>(28);
                cell.AddComponentParameter(29, "Icon", Icons.Material.Filled.Preview);
                cell.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenUser(user)));
                cell.AddComponentParameter(31, "Size", Size.Small);
                cell.AddComponentParameter(32, "Color", Color.Tertiary);
                cell.CloseComponent();
                cell.AddMarkupContent(33, "\n                    ");

                cell.OpenComponent<MudIconButton>(34);
                cell.AddComponentParameter(35, "Icon", Icons.Material.Filled.Delete);
                cell.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(user)));
                cell.AddComponentParameter(37, "Size", Size.Small);
                cell.AddComponentParameter(38, "Color", Color.Error);
                cell.CloseComponent();
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Because this is async void, Blazor does not wait for the load, so the first render shows an
    /// empty grid. The later StateHasChanged call fills it in. If the load fails, Users stays empty
    /// and nothing is shown.
    /// </summary>
    protected override async void OnInitialized()
    {
        base.OnInitialized();

        var response = await _admin.GetAllUser();
        if (response.Success)
        {
            Users = response.Data;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async void AcceptUser(CurrentUser user)
    {
        var response = await _admin.AcceptUser(user.UserName);
        
        // The flag follows the call's result. Success sets it to true, and failure sets it to
        // false, so the check button comes back.
        user.IsAccepted = response.Success;
        StateHasChanged();
    }

    private async void BlockUser(CurrentUser user)
    {
        var response = await _admin.BlockUser(user.UserName);

        // This is the inverse of accepting. Success sets the flag to false and shows the check
        // button, while failure leaves the user marked as accepted.
        user.IsAccepted = !response.Success;
        StateHasChanged();
    }
    
    private async void Delete(CurrentUser user)
    {
        var response = await _admin.RemoveUser(user.UserName);
        
        if (response.Success)
        {
            // The user is removed from a list copy, and the grid then gets a new array instance.
            var list = Users.ToList();
            list.Remove(user);
            Users = list.ToArray();
            await InvokeAsync(StateHasChanged);
        }
    }

    private async void OpenUser(CurrentUser user)
    {
        // The user object is passed to the dialog under the parameter name "CurrentUser".
        var parameters = new DialogParameters { { "CurrentUser", user } };

        DialogOptions option = new()
        {
            MaxWidth = MaxWidth.Large,
            FullWidth = true
        };
        // The dialog's title is the user's full name. Its result is never awaited or read, so
        // closing it does not refresh this page.
        await _dialog.ShowAsync<UserDetailsPage>(user.FullName, parameters, option);
    }
}
