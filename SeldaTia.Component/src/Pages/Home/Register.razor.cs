/*
 * Backs the /register page: Submit sends the bound registration request to the user engine and
 * shows a confirmation message box only when the response reports success.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanrafen.Model.Node;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Pages.Shared;
using SeldaTia.Component.Interfaces;

namespace SeldaTia.Component.Pages.Home;

[Layout(typeof(AreaLayout))]
[Route("/register")]
public partial class Register
{
    [Inject] private IDialogService _dialog { get; set; }
    [Inject] private NavigationManager _nav { get; set; }
    [Inject] private IUserEngine _user { get; set; }

    private readonly RegisterRequest registerRequest = new RegisterRequest();

    private async void Submit()
    {
        var response = await _user.Register(registerRequest);
        // A failed response shows nothing and leaves the form as it was filled.
        if (response.Success)
        {
            await _dialog.ShowMessageBox("Success", "Registration Successful, Please Check email to continue.", "OK");
        }
    }

}
