/*
 * Declares a shared component with an empty render tree, so rendering it outputs nothing.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared;

public class UpdateExpiration : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    }
}
