/*
 * Declares a dashboard component whose render tree is empty, so it adds no markup wherever it is
 * placed.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Dashboard;

public class ProductsPage : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    }
}
