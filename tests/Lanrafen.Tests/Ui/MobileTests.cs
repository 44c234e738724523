/*
 * Drives the mobile home page and the /mobile supervision pages (instrument, strategy, orders,
 * account) with bUnit. It checks what they show against values computed from the server's state,
 * and checks clicks through that state. NewUser signs in a fresh user by seed and opens a Paper
 * source. Unless asked not to, it also initializes NodeFactory; tests passing false leave that to
 * the supervision MobileLayout, which Page<T> wraps around each page. Saved builds a PairStrategy
 * with one leg from the server's template and registers it. Seeded Random values keep prices and
 * volumes the same on every run.
 */
using Bunit;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Lanrafen.Tests.Server;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using NodeServer;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.MobileSupervision;

namespace Lanrafen.Tests.Ui;

/// <summary>
/// The mobile app's home and the /mobile/* supervision pages as a new user works them, against the
/// stand-in. The supervision layout's node and stream start is done as the layout does it.
/// </summary>
public class MobileTests(NodeServerFixture server) : UiContext(server)
{
    /// <summary>A fresh accepted user signed in with one Paper account; the node list is loaded by the mobile layout when <paramref name="nodes"/> is false.</summary>
    private async Task<NodeUser> NewUser(int seed, bool nodes = true)
    {
        // Providers are rendered first so that dialogs and popovers the pages open have hosts.
        Render<MudPopoverProvider>();
        Render<MudDialogProvider>();
        var email = await Server.AcceptedUser(new Random(seed));
        Assert.True((await Services.GetRequiredService<IUserEngine>().Login(new LoginRequest { Email = email, Password = "pw-" + email })).Success);
        var source = Services.GetRequiredService<ISourceEngine>();
        // The sign-in as the app's authentication state reads it (it fills the user's name for the pages).
        await Services.GetRequiredService<Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider>().GetAuthenticationStateAsync();
        // When nodes is true, NodeFactory is initialized here with the node configs from
        // ISourceEngine.
        if (nodes) await Services.GetRequiredService<NodeFactory>().Init((await source.GetNodeConfigs()).Data, false);
        // The Paper username is the account number later tests trade on; for example, seed 120
        // gives P-120.
        await source.AddUpdateConfig(new SourceConfig { SourceName = "Paper", Username = "P-" + seed });
        return Server.State.FindByEmail(email);
    }

    private async Task<StrategyConfig> Saved(string name, string identifier, string account)
    {
        var engine = Services.GetRequiredService<IStrategyEngine>();
        // Starts from the server's PairStrategy template and adds one leg on the given instrument
        // and account.
        var config = Server.State.StrategyTemplates.First(x => x.StrategyTypeName == "PairStrategy").Clone();
        config.Name = name;
        config.Legs.Add(new LegConfig(Server.State.Instrument(identifier)) { AccountNumber = account });
        // The Id from the server's stored copy is written back, so registration and the pages use
        // the server's id.
        config.Id = (await engine.AddUpdateStrategy(config)).Data.Id;
        Assert.True((await engine.RegisterStrategy(config)).Data);
        return config;
    }

    /// <summary>A /mobile/* page in the supervision layout, which loads the nodes and starts the streams.</summary>
    private IRenderedComponent<SeldaTia.Component.Pages.MobileSupervision.MobileLayout> Page<T>(string parameter = null, object value = null) where T : Microsoft.AspNetCore.Components.IComponent
        => Render<SeldaTia.Component.Pages.MobileSupervision.MobileLayout>(p => p.Add(x => x.Body, b =>
        {
            // The page gets sequence 0 and its single parameter, if any, sequence 1, inside the
            // layout's Body fragment.
            b.OpenComponent<T>(0);
            if (parameter != null) b.AddAttribute(1, parameter, value);
            b.CloseComponent();
        }));

    /// <summary>
    /// Clicks the first button inside the component on its dispatcher.
    /// </summary>
    private static Task Click<T>(IRenderedComponent<T> button) where T : Microsoft.AspNetCore.Components.IComponent => button.InvokeAsync(() => button.Find("button").Click());

    [Fact]
    public async Task Home_ListsTheWatchedInstrumentsAndStrategies()
    {
        await NewUser(120);
        var strategy = await Saved("Watch 120", "BBB", "P-120");
        // MobileInstruments holds the watched identifier and MobileStrategies the watched strategy
        // id.
        await Services.GetRequiredService<IDashboardEngine>().SaveSettings(new CustomSetting("MobileInstruments", "BBB"), new CustomSetting("MobileStrategies", strategy.Id));

        var home = Render<SeldaTia.Component.Pages.Mobile.Home.MobileLayout>();
        home.WaitForAssertion(() =>
        {
            // The page shows the instrument's symbol as read from server state.
            Assert.Contains(Server.State.Instrument("BBB").Symbol, home.Markup);
            Assert.Contains("Watch 120", home.Markup);
        }, Wait);

        // With no watched instruments, the watched strategies are still shown.
        await Services.GetRequiredService<IDashboardEngine>().SaveSettings(new CustomSetting("MobileInstruments", ""), new CustomSetting("MobileStrategies", strategy.Id));
        var strategiesOnly = Render<SeldaTia.Component.Pages.Mobile.Home.MobileLayout>();
        strategiesOnly.WaitForAssertion(() => Assert.Contains("Watch 120", strategiesOnly.Markup), Wait);
    }

    [Fact]
    public async Task InstrumentPage_ShowsTheBookAndPlacesAndCancelsAnOrder()
    {
        var user = await NewUser(121, false);
        var page = Page<InstrumentDetailPage>("Symbol", "AAA");
        // The book first shows its top level only, and the ExpandMore button opens the deeper
        // levels.
        page.WaitForAssertion(() => Assert.Contains("Top level only", page.Markup), Wait);

        await Click(page.FindComponents<MudIconButton>().First(x => x.Instance.Icon == Icons.Material.Filled.ExpandMore));
        // Counts the bid levels that currently have volume.
        var levels = Server.State.Book(user, "AAA", DateTime.UtcNow).BidDatas.Count(x => x.Volume > 0);
        // The page must show at least that many bid cells, up to 20, and the book must not be
        // empty; for example, 35 levels need 20 cells and 7 need 7.
        page.WaitForAssertion(() => Assert.True(page.FindAll("td.book-side-bid").Count >= Math.Min(levels, 20) && levels > 0), Wait);

        await Click(page.FindComponents<MudButton>().First(x => x.Markup.Contains("Submit Buy Order")));
        // The buy button places an order that must appear as open on the server.
        await Until(() => user.Orders.Values.Any(x => x.Identifier == "AAA" && x.HasOrder));
        page.WaitForAssertion(() => Assert.DoesNotContain("No open orders for this instrument.", page.Markup), Wait);

        // The last Warning-colored icon button cancels the order, leaving the table's empty
        // message.
        await Click(page.FindComponents<MudIconButton>().Last(x => x.Instance.Color == Color.Warning));
        await Until(() => !user.Orders.Values.Any(x => x.Identifier == "AAA" && x.HasOrder));
        page.WaitForAssertion(() => Assert.Contains("No open orders for this instrument.", page.Markup), Wait);
    }

    [Fact]
    public async Task StrategyPage_ShowsItsPnlAndValueAndStartsAndStopsIt()
    {
        var user = await NewUser(122, false);
        var strategy = await Saved("Pnl 122", "BBB", "P-122");
        var random = new Random(122);
        for (int i = 0; i < 4; i++)
            Server.State.Trade(user, "P-122", "BBB", Side.Buy, 90 + random.NextDouble() * 20, random.Next(1, 5), new OrderData { StrategyName = "Pnl 122" });
        var page = Page<StrategyDetailPage>("StrategyId", strategy.Id);
        // Sums the Pnl of the rows after the first, formatted N0 as the page shows it.
        string Pnl() => Server.State.PositionRows(user, strategy.Id, DateTime.UtcNow).Skip(1).Sum(x => x.Pnl).ToString("N0");
        // The first row's MarketValue is the value the page shows as exposure, notional and leg
        // value.
        double Value() => Server.State.PositionRows(user, strategy.Id, DateTime.UtcNow)[0].MarketValue;
        page.WaitForAssertion(() =>
        {
            // Values are matched between > and <, so each must be an element's whole text.
            Assert.Contains(">" + Pnl() + "<", page.Markup);
            // Exposure and Net Notional, and the one leg's Market Value: position × price.
            Assert.Contains(">" + Value().ToString("N0") + "<", page.Markup);
            Assert.Contains(">+" + Value().ToString("N2") + "<", page.Markup);
        }, Wait);
        // A nonzero PnL keeps the check from passing on an empty strategy.
        Assert.NotEqual("0", Pnl());

        IRenderedComponent<MudIconButton> IconButton(string icon) => page.FindComponents<MudIconButton>().First(x => x.Instance.Icon == icon);
        await Click(IconButton(Icons.Material.Filled.PlayArrow));
        // Play and Stop flip IsRunning on the server, and the page then shows RUNNING or PAUSED.
        await Until(() => user.Strategies[strategy.Id].IsRunning);
        page.WaitForAssertion(() => Assert.Contains("RUNNING", page.Markup), Wait);

        await Click(IconButton(Icons.Material.Filled.Stop));
        await Until(() => !user.Strategies[strategy.Id].IsRunning);
        page.WaitForAssertion(() => Assert.Contains("PAUSED", page.Markup), Wait);
    }

    [Fact]
    public async Task OrdersPage_ListsModifiesAndCancelsOrders()
    {
        var user = await NewUser(123, false);
        var orders = Services.GetRequiredService<IOrderEngine>();
        var random = new Random(123);
        // Limit prices from 50 to 60, rounded to 2 decimals, are kept per identifier for
        // comparison after the modify.
        var prices = new[] { "AAA", "CCC" }.ToDictionary(x => x, x => Math.Round(50 + random.NextDouble() * 10, 2));
        foreach (var (identifier, price) in prices)
            Assert.True((await orders.PlaceOrder(new OrderData { Identifier = identifier, Symbol = identifier, Side = Side.Buy, Price = price, Volume = 2, OrderType = "LIMIT", AccountNo = "P-123", SourceName = Server.State.Instrument(identifier).SourceName })).Success);
        var page = Page<OrdersPage>();
        // Waits until both orders render with their Info-colored icon buttons.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindComponents<MudIconButton>().Count(x => x.Instance.Color == Color.Info)), Wait);

        await Click(page.FindComponents<MudIconButton>().First(x => x.Instance.Color == Color.Info));
        // After the first Info click, exactly one open order must sit above the price it was
        // placed at.
        await Until(() => user.Orders.Values.Count(x => x.HasOrder && x.Price > prices[x.Identifier]) == 1);

        await Click(page.FindComponents<MudIconButton>().First(x => x.Instance.Color == Color.Warning));
        // The Warning button cancels one order, leaving one open order and one Info button.
        await Until(() => user.Orders.Values.Count(x => x.HasOrder) == 1);
        page.WaitForAssertion(() => Assert.Single(page.FindComponents<MudIconButton>(), x => x.Instance.Color == Color.Info), Wait);
    }

    [Fact]
    public async Task AccountPage_ShowsTheBalances()
    {
        var user = await NewUser(124, false);
        var random = new Random(124);
        lock (user)
            for (int i = 0; i < 3; i++)
                Server.State.Trade(user, "P-124", "CCC", Side.Buy, 80 + random.NextDouble() * 40, random.Next(1, 20));
        var page = Page<AccountPage>();
        // The account's equity is computed from server state at now, and the page must show it
        // formatted N0.
        var account = Server.State.Positions(user, new Account { AccountNumber = "P-124", SourceName = "Paper" }, DateTime.UtcNow);
        page.WaitForAssertion(() =>
        {
            Assert.Contains("P-124", page.Markup);
            Assert.Contains(">" + account.Equity.ToString("N0") + "<", page.Markup);
        }, Wait);
    }
}
