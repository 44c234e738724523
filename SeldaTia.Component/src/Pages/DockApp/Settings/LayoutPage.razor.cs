/*
 * Manages saved layouts: after the first render it fetches layout summaries from the layout engine
 * into a list, and the handlers add, save, rename, delete or open a layout. Adding and saving take
 * a layout from the user state provider, set its container name and send it to the engine. Opening
 * a layout stores its name in browser local storage under "LayoutRoot" and reloads the app page.
 */
using Lanrafen.Model.App;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.DockApp.Settings
{
    public partial class LayoutPage : ComponentBase
    {
        [Inject]
        UserStateProvider _provider { get; set; }
        [Inject]
        ILocalStorageService _local { get; set; }
        [Inject]
        NavigationManager _nav { get; set; }
        [Inject]
        ILayoutEngine _layout { get; set; }
        List<LayoutInfo> LayoutRoots = [];

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                var rep = await _layout.GetLayoutInfos();
                if (rep.Success)
                {
                    LayoutRoots.AddRange(rep.Data);
                }
                await InvokeAsync(StateHasChanged);
            }
        }

        public async void AddTemplate()
        {
            // The name uses the count before the add, so with three layouts listed the new one is
            // "Layout 3".
            LayoutRoot root = await _provider.GetLayout(null, $"Layout {LayoutRoots.Count}");
            LayoutRoots.Add(root);
            root.ContainerName = _provider.UserName;
            await _layout.AddUpdateLayoutRoot(root);
            await InvokeAsync(StateHasChanged);
        }

        async void SaveTemplate(LayoutInfo template)
        {
            var layout = await _provider.GetLayout(template.Id, template.Name);
            layout.ContainerName = template.ContainerName;
            await _layout.AddUpdateLayoutRoot(layout);
        }
        async void LoadTemplate(LayoutInfo template)
        {
            await _local.SetItemAsync("LayoutRoot", template.Name);
            // The second argument forces a full browser load instead of in-app routing.
            _nav.NavigateTo("/app", true);
        }
        async void SaveName(LayoutInfo data)
        {
            await _layout.UpdateLayoutInfos(data);
        }

        async void Delete(LayoutInfo layoutRoot)
        {
            LayoutRoots.Remove(layoutRoot);
            await _layout.DeleteLayout(layoutRoot.Id);
        }
    }
}
