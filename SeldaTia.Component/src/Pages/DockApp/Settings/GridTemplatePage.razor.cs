/*
 * Loads grid templates from the injected layout engine once, after the first render, into a list
 * the page renders. Deleting removes a template from that list before asking the engine to delete
 * it by id.
 */
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.DockApp.Settings
{
    public partial class GridTemplatePage : ComponentBase
    {
        readonly List<GridTemplate> gridTemplates = [];

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                // Passes an empty string as the argument; on a failed response the list stays
                // empty, yet the page still re-renders.
                var reps = await _layout.GetGridTemplates(string.Empty);
                if (reps.Success)
                {
                    gridTemplates.AddRange(reps.Data);
                }
                await InvokeAsync(StateHasChanged);
            }
        }

        [Inject]
        ILayoutEngine _layout { get; set; }

        async void OnDeleteAction(GridTemplate template)
        {
            gridTemplates.Remove(template);
            await _layout.DeleteGridTemplate(template.Id);
        }
    }
}
