/*
 * Logs the user out by wiping browser local storage, clearing the node factory's token and
 * reloading the app at /login.
 */
using SeldaTia.Component.Helpers;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace SeldaTia.Component.Pages.Home
{
    [Route("/logout")]
    public class LogoutPage: ComponentBase
    {
        [Inject] ILocalStorageService _store { get; set; }
        [Inject] NavigationManager _nav { get; set; }
        [Inject] NodeFactory _factory { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>Logging out</h3>");
        }

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            // Done after the first render because local storage is reached through JavaScript
            // interop, which needs the rendered, interactive page.
            if(firstRender)
            {
                await _store.ClearAsync();
                _factory.SetToken(null);
                _nav.NavigateTo($"/login", true);
            }
        }
    }
}
