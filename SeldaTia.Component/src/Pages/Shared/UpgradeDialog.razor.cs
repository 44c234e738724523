/*
 * Shows DialogText with a five-second countdown, then navigates to /products. The countdown starts
 * after the first render as a loop that is not awaited. Each second it decrements _secondsLeft and
 * re-renders, unless Dispose has set _dispose.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared;

public class UpgradeDialog : ComponentBase, IDisposable
{
    [Parameter] public string DialogText { get; set; } = "To use this feature, please upgrade your account.";

    /// <summary>
    /// Starts at 5 and drops by one per second: 5, 4, 3, 2, 1, 0. Navigation therefore follows
    /// about five seconds after the first render.
    /// </summary>
    int _secondsLeft = 5;
    /// <summary>
    /// Set by Dispose. Once it is true the loop stops asking for re-renders, while the countdown
    /// and the final navigation still go ahead.
    /// </summary>
    bool _dispose;


    [Inject] 
    private NavigationManager _nav { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::MudBlazor.MudDialog>(0);
        __builder.AddAttribute(1, "Class", "border border-secondary rounded-xl");
        __builder.AddAttribute(2, "TitleContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudText>(3);
            __builder2.AddAttribute(4, "Typo", global::MudBlazor.Typo.h6);
            __builder2.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(6, "Upgrade...");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.AddAttribute(7, "DialogContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudText>(8);
            __builder2.AddAttribute(9, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(10, DialogText);
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(11, "\n       \n        ");
            __builder2.OpenComponent<global::MudBlazor.MudText>(12);
            __builder2.AddAttribute(13, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(14, "\n            Redirecting in ");
                __builder3.AddContent(15, _secondsLeft);
                __builder3.AddMarkupContent(16, " seconds. \n        ");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }

    
    
    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if (firstRender)
        {
            // Not awaited: the loop keeps running after OnAfterRender returns.
            StartCountdown();   
        }
    }

    async void StartCountdown()
    { 
        while (_secondsLeft > 0)
        {
            await Task.Delay(1000);
            _secondsLeft--;

            // The loop resumes after Task.Delay outside the render flow, so InvokeAsync moves the
            // re-render onto the component's dispatcher.
            if(_dispose is false)
                await InvokeAsync(StateHasChanged);
        }
        _nav.NavigateTo("/products");
    }       
    
    public void Dispose()
    {
        _dispose = true;
    }
}
