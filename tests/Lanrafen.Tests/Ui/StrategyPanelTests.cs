/*
 * Works the strategy, portfolio, virtual order and chart panels for a newly signed-in user.
 * Strategies are made either through the panels' dialogs or directly with Saved. Each result is
 * checked on both sides: in the user's strategies on the server state, and in the rows, labels or
 * points the panel sent over JS interop. Click and Grid act on the last grid created, so the panel
 * under test has to be the last one rendered before they are used.
 */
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
public class StrategyPanelTests(NodeServerFixture server) : PanelContext(server)
{
    private IStrategyEngine Engine => Services.GetRequiredService<IStrategyEngine>();

    /// <summary>
    /// Hides the base overload and always adds a Paper account named "P-" plus the seed; seed 91
    /// gives "P-91".
    /// </summary>
    private Task<NodeUser> NewUser(int seed) => NewUser(seed, "P-" + seed);

    /// <summary>A strategy of the template on the instrument, saved and registered through the engine.</summary>
    private async Task<StrategyConfig> Saved(string template, string name, string identifier)
    {
        // Takes the first template with that type name and edits its Clone.
        var config = Server.State.StrategyTemplates.First(x => x.StrategyTypeName == template).Clone();
        config.Name = name;
        // The leg's account is "P-" plus the length of the strategy name: "Alpha" gives "P-5", not
        // the seeded user's account.
        config.Legs.Add(new LegConfig(Server.State.Instrument(identifier)) { AccountNumber = "P-" + name.Length });
        // The id returned by the save is written back, so RegisterStrategy acts on the stored
        // record.
        config.Id = (await Engine.AddUpdateStrategy(config)).Data.Id;
        Assert.True((await Engine.RegisterStrategy(config)).Data);
        return config;
    }

    /// <summary>
    /// Retries until some element matching the selector contains the text, then clicks the last
    /// such element.
    /// </summary>
    private static void ClickWhenThere<T>(IRenderedComponent<T> root, string selector, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        root.WaitForAssertion(() => root.FindAll(selector).Last(x => x.TextContent.Contains(text)).Click(), Wait);

    /// <summary>
    /// Clicks the last button in the dialog provider whose trimmed text is exactly the given text,
    /// retrying until one exists.
    /// </summary>
    private void Press(string text) => _dialogs.WaitForAssertion(() => _dialogs.FindAll("button").Last(x => x.TextContent.Trim() == text).Click(), Wait);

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

        Press("Save");
        // The first Save has no instrument; after 300 ms the user must still have no strategies,
        // which shows that the save was refused.
        await Task.Delay(300);
        Assert.Empty(user.Strategies);
        _dialogs.FindComponent<SearchBox<InstrumentConfig>>().Find("input").Input("AAA");
        ClickWhenThere(_popovers, ".ps-6 .mud-paper", "AAA (");
        Press("Save");

        // An addUpdateData row means the panel added the saved strategy to its grid, and that
        // row's Id must match the stored config's Id.
        await Until(() => Rows("addUpdateData").Any());
        var stored = user.Strategies.Values.Single();
        Assert.True(stored.Registered);
        Assert.Equal(("Pair AAA", "AAA", "PairStrategy"), (stored.Config.Name, stored.Config.Legs.Single().Identifier, stored.Config.StrategyTypeName));
        Assert.Equal(stored.Config.Id, Rows("addUpdateData").Single().GetProperty("Id").GetString());
    }

    [Fact]
    public async Task Strategies_InlineEditStartStopAndDelete()
    {
        var user = await NewUser(92);
        var config = await Saved("PairStrategy", "Pair BBB", "BBB");
        // The container subscribes to the strategy's id, and editing waits until the grid has
        // received its setData.
        await Panel<StrategiesPanel>(new WebContainer { Subscriptions = [config.Id] });
        await Until(() => Rows("setData").Any());
        // OnEditRequested is the grid's inline-edit path; the new BuyPrice must reach the stored
        // parameter and then come back in an addUpdateDatas row.
        await _dialogs.InvokeAsync(() => Grid.OnEditRequested(new EditRequest { RecId = config.Id, FieldDatas = { ["BuyPrice"] = 101.25 } }));
        await Until(() => user.Strategies[config.Id].Config.Parameters.Single(x => x.Key == "BuyPrice").DoubleData == 101.25);
        // The last row sent by addUpdateDatas, or a default element when none has been sent, which
        // is why its ValueKind is checked first.
        JsonElement Pushed() => Rows("addUpdateDatas").LastOrDefault();
        await Until(() => Pushed().ValueKind == JsonValueKind.Object && Pushed().GetProperty("BuyPrice").GetDouble() == 101.25);

        // Makes the grid's getData answer with the strategy's container, so the row actions below
        // get the row they act on.
        JSInterop.Setup<StrategyContainer>("BlazorUIGrid.getData", _ => true).SetResult(await ((IStreamStrategyEngine)Engine).GetStrategyContainer(config.Id));
        await Click("Start Strategy", config.Id);
        await Until(() => user.Strategies[config.Id].IsRunning && Pushed().GetProperty("IsRunning").GetBoolean());
        // Clicking the IsRunning cell of the running strategy stops it again.
        await Click("IsRunning", config.Id);
        await Until(() => !user.Strategies[config.Id].IsRunning && !Pushed().GetProperty("IsRunning").GetBoolean());

        // A clone saved from its editor gets its own row, and that row is streamed too.
        await Click("Clone Strategy", config.Id);
        // The Clone action's editor is saved unchanged, and its name gets " Clone" added.
        Press("Save");
        await Until(() => user.Strategies.Count == 2);
        var clone = user.Strategies.Values.Single(x => x.Config.Id != config.Id).Config;
        Assert.Equal("Pair BBB Clone", clone.Name);
        await _dialogs.InvokeAsync(() => Grid.OnEditRequested(new EditRequest { RecId = clone.Id, FieldDatas = { ["BuyPrice"] = 99.5 } }));
        await Until(() => Rows("addUpdateDatas").Any(x => x.GetProperty("Id").GetString() == clone.Id && x.GetProperty("BuyPrice").GetDouble() == 99.5));

        await Click("Delete Strategy", config.Id);
        _dialogs.WaitForAssertion(() => Assert.Contains("Pair BBB", _dialogs.Markup), Wait);
        // Deleting asks for confirmation in a dialog that names the strategy; after "Yes" only the
        // clone is left.
        Press("Yes");
        await Until(() => user.Strategies.Count == 1);
    }

    [Fact]
    public async Task Portfolio_OfTwoStrategiesShowsItsTreemap()
    {
        var user = await NewUser(93);
        var random = new Random(93);
        foreach (var (template, name, id) in new[] { ("PairStrategy", "Alpha", "AAA"), ("MomentumStrategy", "Beta", "CCC") })
        {
            await Saved(template, name, id);
            // Buys at the last price minus 1 to 4, for 1 to 9 units, on the user's "P-93" account,
            // under a lock on the user; the Random seeded with 93 repeats the same values on every
            // run.
            lock (user) Server.State.Trade(user, "P-93", id, Side.Buy, Server.State.Row(id, DateTime.UtcNow).LastPrice - random.Next(1, 5), random.Next(1, 10), new OrderData { StrategyName = name });
        }
        await Panel<PortfolioPanel>();
        await Click("Add Portfolio");
        foreach (var name in new[] { "Alpha", "Beta" })
        {
            // The dialog's second SearchBox of strategies is the member search, and each name is
            // typed and then picked from the popover.
            _dialogs.WaitForAssertion(() => _dialogs.FindComponents<SearchBox<StrategyData>>()[1].Find("input").Input(name), Wait);
            ClickWhenThere(_popovers, ".ps-6 .mud-paper", name);
        }
        Press("Save");
        await Until(() => Rows("addData").Any());
        var portfolio = user.Strategies.Values.Single(x => x.Config.IsPortfolio);
        // The new portfolio takes its name from its first member, "Alpha".
        Assert.Equal("Alpha Portfolio", portfolio.Config.Name);

        await Click("Portfolio Map");
        await Until(() => Calls("plotTreemap").Any());
        // Argument 1 holds the labels and argument 3 the values, in the same order as the labels.
        var labels = (List<string>)Calls("plotTreemap").Last().Arguments[1]!;
        var values = (List<double>)Calls("plotTreemap").Last().Arguments[3]!;
        var tree = Server.State.PnlTree(user, [portfolio.Config.Id], DateTime.UtcNow).SubPnls.Values.Single();
        Assert.Equal(["Portfolio", "Alpha Portfolio", "Alpha", "AAA", "Beta", "CCC"], labels);
        // Index 3 is AAA and index 5 is CCC in the label list; their values must equal the market
        // values of the PnL tree's leaves, rounded to 2 decimals.
        Assert.Equal(tree.SubPnls.Values.SelectMany(x => x.SubPnls.Values).Select(x => Math.Round(x.Market, 2)), [values[3], values[5]]);
        Assert.All(values.Skip(3), x => Assert.NotEqual(0, x));

        // The strategy list ("Show All Strategy") gives a portfolio its members' positions and profits.
        var listed = (await Engine.ListStrategy()).Data.ToDictionary(x => x.Name);
        // A portfolio's position and profit must be the sums of its members', with the profit
        // compared to 6 decimals.
        Assert.Equal(listed["Alpha"].Position + listed["Beta"].Position, listed["Alpha Portfolio"].Position);
        Assert.Equal(listed["Alpha"].Profit + listed["Beta"].Profit, listed["Alpha Portfolio"].Profit, 6);
        Assert.NotEqual(0, listed["Alpha Portfolio"].Position);
    }

    [Fact]
    public async Task Charts_ChartPanelAndIndicatorChartShowTheBars()
    {
        await NewUser(94);
        var panel = await Panel<MultiChartPanel>();
        panel.Find("input").Input("BBB");
        ClickWhenThere(_popovers, ".mud-list-item", "BBB");
        await Until(() => Calls("setData").Any());
        var now = DateTime.UtcNow;
        // Argument 2 of the chart's setData holds the points that are compared with the server's
        // bars.
        var points = ((IEnumerable<Lanrafen.Model.App.ChartContent>)Calls("setData").Last().Arguments[2]!).ToList();
        // The server's BBB bars from the last day up to now, inclusive at both ends.
        var bars = Server.State.Bars("BBB").Where(x => x.DateTime >= now.AddDays(-1) && x.DateTime <= now).ToList();
        // The engine's compression to the handler's 300 s starts at the second bar.
        Assert.Equal(bars.Skip(1).Select(x => (x.DateTime, x.Close)), points.Select(x => (x.Id, x.Value)));
        // Exactly one series is created, and its handler shows BBB.
        Assert.Equal("BBB", Calls("createSeries").Single().Arguments[1] is ChartHandler h ? h.DisplayName : null);

        await Panel<IndicatorChartPanel>();
        await Until(() => Calls("open_indicator").Any());
        var open = Calls("open_indicator").Single().Arguments;
        // The indicator chart opens on the first configured instrument.
        Assert.Equal((await Services.GetRequiredService<IInstrumentEngine>().GetInstrumentConfigs()).Data.First().Identifier, open[1]);
        var handler = ((DotNetObjectReference<IndicatorChartHandler>)open[4]!).Value;
        Assert.NotNull(await handler.ResolveSymbol("AAA"));
        var to = new DateTimeOffset(now).ToUnixTimeSeconds();
        // Asks for one day (86400 s) of AAA up to now at resolution "5"; the expected bars start
        // one second before now minus a day.
        var data = await handler.GetData(["AAA"], to - 86400, to, "5");
        Assert.Equal(Server.State.Bars("AAA").Where(x => x.DateTime >= now.AddDays(-1).AddSeconds(-1) && x.DateTime <= now).Select(x => x.Close), data["AAA"].Select(x => x.Close));
    }

    [Fact]
    public async Task AdvancedOrders_APlacedVirtualOrderIsListedAndStopped()
    {
        var user = await NewUser(95);
        await Services.GetRequiredService<IInstrumentEngine>().AddUpdateInstrumentConfig(Server.State.Instrument("AAA").Clone());
        // The popup gets a DialogContainer as a cascading value and AAA as its identifier, and it
        // must list the user's account "P-95".
        var popup = Render<PlaceOrderPopup>(p => p.AddCascadingValue(new DialogContainer<PlaceOrderPopup>(new DialogParameters(), "Order")).Add(x => x.Identifier, "AAA"));
        popup.WaitForAssertion(() => Assert.Contains("P-95", popup.Markup), Wait);
        popup.FindComponents<MudChip<int>>().Single(x => x.Instance.Value == 2).Find(".mud-chip").Click();
        await popup.FindComponents<MudButton>().First(x => x.Markup.Contains("Sell")).Find("button").ClickAsync(new());
        await Until(() => user.Strategies.Count == 1);
        var order = user.Strategies.Values.Single();
        // Placing the order creates a virtual strategy that is running with only its sell side
        // active.
        Assert.True(order.Config.IsVirtual && order.IsRunning && order.SellActive && !order.BuyActive);

        // the panel's saved grid state is what its grid restores
        await Panel<VirtualStrategyPanel>(new WebContainer { UIGridConfig = "{\"columns\":[]}" });
        await Until(() => Rows("setData").Any());
        // The container's UIGridConfig string must reach the grid's setState unchanged.
        Assert.Equal("{\"columns\":[]}", GridCalls("setState").Single().Arguments[1]);
        Assert.Equal(order.Config.Name, Rows("setData").Single().GetProperty("Name").GetString());
        JSInterop.Setup<StrategyContainer>("BlazorUIGrid.getData", _ => true).SetResult(await ((IStreamStrategyEngine)Engine).GetStrategyContainer(order.Config.Id));
        await Click("IsRunning", order.Config.Id);
        // Clicking IsRunning stops the order, and the last addUpdateData row must show it stopped.
        await Until(() => !order.IsRunning && Rows("addUpdateData").LastOrDefault() is { ValueKind: JsonValueKind.Object } row && !row.GetProperty("IsRunning").GetBoolean());
    }
}
