using System.Text.Json;
using Bunit;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Lanrafen.Tests.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;
using NodeServer;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Charts;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.DockApp.Strategies;
using SeldaTia.Component.Pages.Shared;

namespace Lanrafen.Tests.Ui;

/// <summary>
/// The strategy, portfolio, advanced order and chart panels as a new user works them, against the
/// stand-in. Grids and charts live in JS: what the panels send them is read back from bunit's JS
/// interop, and the grid's clicks are made through the ActionHandler it was given.
/// </summary>
public class StrategyPanelTests(NodeServerFixture server) : UiContext(server), IAsyncLifetime
{
    public Task InitializeAsync() => Task.CompletedTask;

    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private IRenderedComponent<MudDialogProvider> _dialogs;
    private IRenderedComponent<MudPopoverProvider> _popovers;
    private IStrategyEngine Engine => Services.GetRequiredService<IStrategyEngine>();

    private async Task<NodeUser> NewUser(int seed)
    {
        _popovers = Render<MudPopoverProvider>();
        _dialogs = Render<MudDialogProvider>();
        var email = await Server.AcceptedUser(new Random(seed));
        Assert.True((await Services.GetRequiredService<IUserEngine>().Login(new LoginRequest { Email = email, Password = "pw-" + email })).Success);
        var source = Services.GetRequiredService<ISourceEngine>();
        await Services.GetRequiredService<NodeFactory>().Init((await source.GetNodeConfigs()).Data, false);
        await source.AddUpdateConfig(new SourceConfig { SourceName = "Paper", Username = "P-" + seed });
        return Server.State.FindByEmail(email);
    }

    /// <summary>A strategy of the template on the instrument, saved and registered through the engine.</summary>
    private async Task<StrategyConfig> Saved(string template, string name, string identifier)
    {
        var config = Server.State.StrategyTemplates.First(x => x.StrategyTypeName == template).Clone();
        config.Name = name;
        config.Legs.Add(new LegConfig(Server.State.Instrument(identifier)) { AccountNumber = "P-" + name.Length });
        config.Id = (await Engine.AddUpdateStrategy(config)).Data.Id;
        Assert.True((await Engine.RegisterStrategy(config)).Data);
        return config;
    }

    private async Task<IRenderedComponent<T>> Panel<T>(WebContainer container = null) where T : CustomPage
    {
        var panel = Render<T>(p => p.Add(x => x.WebContainer, container ?? new WebContainer()));
        await panel.InvokeAsync(panel.Instance.OnLoaded);
        return panel;
    }

    private IEnumerable<JSRuntimeInvocation> Calls(string function) => JSInterop.Invocations.Where(x => x.Identifier == function);

    private List<JsonElement> Rows(string function) =>
        Calls("BlazorUIGrid." + function).Select(x => JsonDocument.Parse((string)x.Arguments[1]!).RootElement)
            .SelectMany(e => e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().ToArray() : [e]).ToList();

    private ActionHandler Grid => ((DotNetObjectReference<ActionHandler>)Calls("BlazorUIGrid.createGrid").Last().Arguments[1]!).Value;

    /// <summary>Clicks a header menu, row menu or button of the (last created) grid as the JS grid would.</summary>
    private Task Click(string text, string row = null)
    {
        var create = Calls("BlazorUIGrid.createGrid").Last().Arguments;
        var menus = (List<GridMenuItem>)create[2]!.GetType().GetProperty("Menus")!.GetValue(create[2]);
        var header = ((List<GridMenuItem>)create[3]!).FirstOrDefault(x => x.Header == text);
        return _dialogs.InvokeAsync(() =>
        {
            if (header != null) Grid.HandleHeaderActionClick(header.Id);
            else if (menus.FirstOrDefault(x => x.Header == text) is { } menu) Grid.HandleMenuActionClick(menu.Id, row);
            else Grid.HandleButtonActionClick(text, row);
        });
    }

    private static void ClickWhenThere<T>(IRenderedComponent<T> root, string selector, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        root.WaitForAssertion(() => root.FindAll(selector).Last(x => x.TextContent.Contains(text)).Click(), Wait);

    private Task Press(string text) => _dialogs.FindAll("button").Last(x => x.TextContent.Trim() == text).ClickAsync(new());

    [Fact]
    public async Task Strategies_CreateFromTemplateRefusedWithoutInstrumentThenSavedAndShown()
    {
        var user = await NewUser(91);
        await Panel<StrategiesPanel>();
        await Click("Add Strategy");
        ClickWhenThere(_dialogs, ".mud-list-item", "Spread / Relative Value");
        ClickWhenThere(_dialogs, ".mode-card", "Create New Strategy");
        ClickWhenThere(_dialogs, ".category-card", "Template: PairStrategy");
        _dialogs.WaitForAssertion(() => _dialogs.FindComponents<MudTextField<string>>().Single(x => x.Instance.Label == "Strategy Name").Find("input").Change("Pair AAA"), Wait);

        await Press("Save");
        await Task.Delay(300);
        Assert.Empty(user.Strategies);
        _dialogs.FindComponent<SearchBox<InstrumentConfig>>().Find("input").Input("AAA");
        ClickWhenThere(_popovers, ".ps-6 .mud-paper", "AAA (");
        await Press("Save");

        await Until(() => Rows("addUpdateData").Any());
        var stored = user.Strategies.Values.Single();
        Assert.True(stored.Registered);
        Assert.Equal(("Pair AAA", "AAA", "PairStrategy"), (stored.Config.Name, stored.Config.Legs.Single().Identifier, stored.Config.StrategyTypeName));
        Assert.Equal(stored.Config.Id, Rows("addUpdateData").Single().GetProperty("Id").GetString());
    }
}
