using System.Text.Json;
using Bunit;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Tests.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;
using NodeServer;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;

namespace Lanrafen.Tests.Ui;

/// <summary>
/// The dock panels as a new user works them. Grids live in JS, so what a panel sends to its grid
/// (BlazorUIGrid.*) is read back from bunit's JS interop, and the grid's clicks are made through
/// the ActionHandler it was given.
/// </summary>
public abstract class PanelContext(NodeServerFixture server) : UiContext(server)
{
    protected IRenderedComponent<MudDialogProvider> _dialogs;
    protected IRenderedComponent<MudPopoverProvider> _popovers;

    /// <summary>A fresh accepted user signed in through the engines, with the node list loaded; optionally one Paper account.</summary>
    protected async Task<NodeUser> NewUser(int seed, string account = null)
    {
        _popovers = Render<MudPopoverProvider>();
        _dialogs = Render<MudDialogProvider>();
        var user = await SignInNewUser(seed);
        if (account != null) await Services.GetRequiredService<ISourceEngine>().AddUpdateConfig(new SourceConfig { SourceName = "Paper", Username = account });
        return user;
    }

    protected async Task<IRenderedComponent<T>> Panel<T>(WebContainer container = null) where T : CustomPage
    {
        var panel = Render<T>(p => p.Add(x => x.WebContainer, container ?? new WebContainer()));
        await panel.InvokeAsync(panel.Instance.OnLoaded);
        return panel;
    }

    protected List<JSRuntimeInvocation> GridCalls(string function) => Calls("BlazorUIGrid." + function);

    /// <summary>The rows of every call of the function, as JSON (a call sends an array of rows or one row).</summary>
    protected List<JsonElement> Rows(string function) =>
        GridCalls(function).Select(x => JsonDocument.Parse((string)x.Arguments[1]!).RootElement)
            .SelectMany(e => e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().ToArray() : [e]).ToList();

    /// <summary>The action handler of the last created grid.</summary>
    protected ActionHandler Grid => ((DotNetObjectReference<ActionHandler>)GridCalls("createGrid").Last().Arguments[1]!).Value;

    /// <summary>Clicks a header menu, row menu or button of the (last created) grid as the JS grid would.</summary>
    protected Task Click(string text, string row = null)
    {
        var create = GridCalls("createGrid").Last().Arguments;
        var handler = Grid;
        var menus = (List<GridMenuItem>)create[2]!.GetType().GetProperty("Menus")!.GetValue(create[2]);
        var header = ((List<GridMenuItem>)create[3]!).FirstOrDefault(x => x.Header == text);
        return _dialogs.InvokeAsync(() =>
        {
            if (header != null) handler.HandleHeaderActionClick(header.Id);
            else if (menus.FirstOrDefault(x => x.Header == text) is { } menu) handler.HandleMenuActionClick(menu.Id, row);
            else handler.HandleButtonActionClick(text, row);
        });
    }
}
