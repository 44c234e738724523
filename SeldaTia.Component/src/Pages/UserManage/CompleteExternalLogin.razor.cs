/*
 * After an external sign-in, this page reads the Response query value on its first render. A blank
 * or "Invalid" response sends the user back to /login. Otherwise it stores the current UTC time
 * under "date" and the response under "jwt_token" in local storage, then navigates to /app.
 */
using System.Text.Json;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using SeldaTia.Component.Pages.Shared;

namespace SeldaTia.Component.Pages.UserManage;

[Route("/CompleteExternalLogin")]
[Layout(typeof(AreaLayout))]
public class CompleteExternalLogin : ComponentBase
{
    [Inject] private ILocalStorageService _local { get; set; }
    [Inject] private NavigationManager _nav { get; set; }

    [SupplyParameterFromQuery] public string Response { get; set; }

    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            if (string.IsNullOrWhiteSpace(Response) || Response == "Invalid")
            {
                _nav.NavigateTo("/login", false, false);
            }
            else
            {
                await _local.SetItemAsync("date", DateTime.UtcNow);
                await _local.SetItemAsync("jwt_token", Response);
                _nav.NavigateTo("/app", false, false);
            }
        }
    }
}
