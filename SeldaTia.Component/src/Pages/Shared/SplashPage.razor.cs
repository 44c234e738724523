/*
 * Entry page for /app and /app/{LayoutName}. It shows an indeterminate progress bar until the
 * dashboard engine's state check, which runs after the first render. On failure it navigates to
 * /login. On success in a browser with a viewport narrower than Md, it navigates to
 * /mobile/dashboard; otherwise it sets _loaded and re-renders to show Main with the route's layout
 * name.
 */
using System;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared;

[Layout(typeof(MainLayout))]
[Route("/app/{LayoutName}")]
[Route("/app")]
public class SplashPage : ComponentBase
{
  
        /// <summary>
        /// Filled from the route segment. It is null when the page is reached through /app alone,
        /// and it is passed to Main as CurrentLayout.
        /// </summary>
        [Parameter]
        public string LayoutName { get; set; }

    
    [Inject]
    private IBrowserViewportService _browser { get; set; }
    
    [Inject]
    private NavigationManager _nav { get; set; }
    
    [Inject]
    private SeldaTia.Component.Interfaces.IDashboardEngine _dash { get; set; }

    bool _loaded = false;
    private Breakpoint breakpoint;


    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (_loaded)
        {
            __builder.OpenComponent<SeldaTia.Component.Pages.DockApp.Dashboard.Main>(0);
            __builder.AddAttribute(1, "CurrentLayout", (object)LayoutName);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<global::MudBlazor.MudPaper>(2);
            __builder.AddAttribute(3, "Class", "vh-100 w-100");
            __builder.AddAttribute(4, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudProgressLinear>(5);
                __builder2.AddAttribute(6, "Class", "m-auto");
                __builder2.AddAttribute(7, "Indeterminate", (System.Boolean?)(true));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }

    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            var getCheckResponse = await _dash.CheckForState();

            if (getCheckResponse.Success)
            {
                // The viewport check runs only when executing in the browser (WebAssembly);
                // elsewhere the dashboard is shown without it.
                if(OperatingSystem.IsBrowser())
                {
                    breakpoint = await _browser.GetCurrentBreakpointAsync();
                    // Breakpoint values rise with screen width, so a value below Md, such as Xs or
                    // Sm, means a small screen. Returning here leaves _loaded false, so the
                    // progress bar stays while navigation happens.
                    if((int)breakpoint < (int)Breakpoint.Md)
                    {
                        _nav.NavigateTo("/mobile/dashboard", false, false);
                        return;
                    }
                }

                _loaded = true;
                await InvokeAsync(StateHasChanged);
            }else{
                _nav.NavigateTo("/login", false, false);
            }
        }
    }
    
}
