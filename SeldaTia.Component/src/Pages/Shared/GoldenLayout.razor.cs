/*
 * Hosts a golden layout JavaScript instance together with the Razor fragments shown in its panels
 * and the popups drawn over it. CreateContainer has to run first. It stores the root's name, id
 * and fragments and re-renders. It then asks the script to build the layout under Name, passing a
 * .NET reference so the script can call Destroy(id) and OnStateUpdated back. AddContainer and
 * AddPopup also render first, wait briefly, and only then call the script on the new elements.
 * GetLayout reads the saved layout back in chunks, and Destroy() clears every fragment and removes
 * the script instance.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using Lanrafen.Model.App;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Text.Json;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared;

public partial class GoldenLayout : ComponentBase
{
    public string Name { get; private set; } = null!;
    public string ContainerName { get; private set; } = null!;
    public string LayoutId { get; private set; } = null!;

    [Inject]
    private ILayoutEngine _layout { get; set; } = null!;

    [Inject]
    private UserStateProvider _provider { get; set; } = null!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; }

    /// <summary>
    /// Keyed by panel id. Destroy(id) removes an entry, and AddContainer throws on a duplicate id
    /// because Dictionary.Add does.
    /// </summary>
    private Dictionary<string, RenderFragment> _fragments = new Dictionary<string, RenderFragment>();
    private List<DialogContainer> _popups = new List<DialogContainer>();
    private DateTime lastRender = DateTime.UtcNow;
    private bool _loaded;

    public async Task CreateContainer(LayoutRoot root, Dictionary<string, RenderFragment> fragments)
    {
        // _loaded stays false if the script call throws, since the exception is only written to
        // the console.
        _loaded = false;

        lastRender = DateTime.UtcNow;
        Name = root.Name;
        LayoutId = root.Id;
        ContainerName = root.ContainerName;
        _fragments = fragments;

        //To get it to load like I want
        await InvokeAsync(StateHasChanged);

        try
        {
            //Create the callback this component can be referenced
            var thisRef = DotNetObjectReference.Create(this);

            // A blank or whitespace-only saved layout reaches the script as null.
            string? requestLayout = string.IsNullOrWhiteSpace(root.RawWebLayout) ? null : root.RawWebLayout;

            //Create golden layout
            await JSRuntime.InvokeVoidAsync("createGoldenLayout", Name, requestLayout, thisRef);
            await Task.Delay(250);

            // The 250 ms pause sits between the script call and this flag, so the render that sees
            // _loaded comes after it.
            _loaded = true;
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }
    }

    /// <summary>
    /// For golden layout to be able to call back
    /// </summary>
    /// <param name="id"></param>
    [JSInvokable]
    public void Destroy(string id)
    {
        //Golden layout is telling us to remove
        _fragments.Remove(id);
        // The same id is used to drop the panel's subscription in the user state provider.
        _provider.Unsubscribe(id);
    }

    /// <summary>
    /// for golden layout to update the state
    /// </summary>
    /// <param name="id"></param>
    /// <param name="state"></param>
    [JSInvokable]
    public void OnStateUpdated(string id, string state)
    {
        _provider.UpdateState(id, state);
    }

    public async void AddPopup(DialogContainer container)
    {
        //For close
        container.SetCloseAction(() => { ClosePopup(container.Id); });

        _popups.Add(container);

        //Add popup
        await InvokeAsync(StateHasChanged);

        await Task.Delay(250);
        // dragElement is called only after the popup has been added and rendered, plus a 250 ms
        // pause.
        await JSRuntime.InvokeVoidAsync("dragElement", container.Id);

        //To make sure we render then show
        container.Render = true;
        // This second render shows the popup, since Render was false until dragElement had run.
        await InvokeAsync(StateHasChanged);
    }

    private async void ClosePopup(string id)
    {
        var container = _popups.FirstOrDefault(x => x.Id == id);
        if (container != null)
        {
            container.Render = false;
            _popups.Remove(container);
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Used to create the required container to put into the render fragment
    /// </summary>
    /// <param name="type"></param>
    /// <param name="param"></param>
    private RenderFragment? CreateComponent(Type type, DialogParameters param)
    {
        if (type != null)
        {
            return (builder) =>
            {
                // The component is opened at sequence 0 and attributes also count from 0, so two
                // parameters get 0 and 1.
                int i = 0;

                builder.OpenComponent(0, type);
                foreach (var item in param)
                {
                    builder.AddAttribute(i++, item.Key, item.Value);
                }
                builder.CloseComponent();
            };
        }

        return null;
    }

    /// <summary>
    /// Call this when removing the container
    /// </summary>
    public async Task Destroy()
    {
        _fragments.Clear();

        //To get it to load like I want
        await InvokeAsync(StateHasChanged);

        // The script is skipped when CreateContainer never set Name.
        if (!string.IsNullOrWhiteSpace(Name))
            await JSRuntime.InvokeVoidAsync("destroy", Name);
    }

    public async Task<string> GetLayout()
    {
        string config = string.Empty;
        if (await JSRuntime.InvokeAsync<bool>("saveLayout", Name))
        {
            var line = string.Empty;
            // line starts empty, so the first pass appends nothing. Each request sends
            // config.Length as the offset: after a 100-character chunk the next call asks from
            // 100. A null reply ends the loop, and a false saveLayout returns an empty string.
            while (line != null)
            {
                config += line;
                line = await JSRuntime.InvokeAsync<string?>("getConfig", Name, config.Length);
            }
        }

        return config;
    }

    public async Task AddContainer(string id, string layoutId, RenderFragment page)
    {
        _fragments.Add(id, page);

        await InvokeAsync(StateHasChanged);
        await Task.Delay(200);
        // The fragment is rendered and given 200 ms before addLayout places it.
        await JSRuntime.InvokeVoidAsync("addLayout", Name, layoutId);
    }

    public async void SaveLayout(LayoutRoot layout)
    {
        await _layout.AddUpdateLayoutRoot(layout);
    }

    public async Task<bool> UpdateName(WebContainer container)
    {
        try
        {
            // Any script exception is reported as false rather than thrown.
            await JSRuntime.InvokeVoidAsync("updateName", Name, container.componentState.id, container.componentState.title);
            return true;
        }
        catch
        { return false; }
    }
}
