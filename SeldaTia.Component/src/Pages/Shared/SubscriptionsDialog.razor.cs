/*
 * Declares a shared dialog component whose render tree is empty, so it produces no markup.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared
{
    public class SubscriptionsDialog : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }
    }
}
