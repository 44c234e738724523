/*
 * Drives the admin pages (users grid, admin settings, admin layout) and the trades, logs and
 * funding history pages as bUnit components against the node server of NodeServerFixture, then
 * checks each UI action by reading the server's State. Each test signs in, through the registered
 * IUserEngine or the server's HTTP API, then renders a page. It waits with WaitForAssertion or
 * Until for the asynchronously loaded data, and then acts on it. The private Platform class is
 * registered as IPlatformService, so the tests can read the messages and JS calls that pages send
 * through it.
 */
using Bunit;
using Lanrafen.Analytics.PythonEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Lanrafen.Tests.Server;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Admin;
using SeldaTia.Component.Pages.Histories;
using SeldaTia.Component.Pages.Shared;

namespace Lanrafen.Tests.Ui;

/// <summary>The admin pages and the history pages (/trades, /logs, /funding) against the stand-in.</summary>
public class AdminHistoryTests : UiContext
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so Messages and Calls start empty in every
    /// test.
    /// </summary>
    private readonly Platform _platform = new();

    public AdminHistoryTests(NodeServerFixture server) : base(server)
    {
        // Registered before the first Render: bUnit builds its service provider on the first
        // render, and no services can be added after that.
        Services.AddSingleton<IPlatformService>(_platform);
        // Rendered up front so that MudBlazor components opening popovers have a provider to
        // render into.
        Render<MudPopoverProvider>();
    }

    private async Task Login(string email, string password)
    {
        // Signs in through this test's own service container, so later renders act as this user.
        // On failure, the assertion message carries the server's error text.
        var login = await Services.GetRequiredService<IUserEngine>().Login(new LoginRequest { Email = email, Password = password });
        Assert.True(login.Success, login.Error);
    }

    /// <summary>Clicks the first button (accept or block) of the users grid row of the given user.</summary>
    private async Task ClickUserAction(string email)
    {
        var page = Render<UsersPage>();
        // The users load after render, so this waits until a row holding the email exists. The row
        // is looked up again below to get the current DOM node.
        page.WaitForAssertion(() => Assert.True(page.FindAll("tr").Any(r => r.TextContent.Contains(email))), Wait);
        page.FindAll("tr").First(r => r.TextContent.Contains(email)).QuerySelector("button").Click();
    }

    [Fact]
    public async Task UsersPage_AcceptedUserCanSignIn()
    {
        var email = "waiting@test.local";
        // Registers through the HTTP API, then checks that login fails before acceptance. A later
        // successful sign-in can therefore only come from the accept click.
        var register = await NodeServerFixture.Call<bool>(Server.Client(), "api/user/Register",
            new RegisterRequest { Email = email, Password = "pw-1", PasswordConfirm = "pw-1", FirstName = "W" });
        Assert.True(register.Data);
        Assert.False((await NodeServerFixture.Call<CurrentUser>(Server.Client(), "api/user/Login", new LoginRequest { Email = email, Password = "pw-1" })).Success);
        await Login("admin@lanrafen.local", "admin-pass");

        await ClickUserAction(email);

        // The click's request completes asynchronously, so the server flag is polled until it
        // flips.
        await Until(() => Server.State.FindByEmail(email).IsAccepted);
        await Server.SignIn(email, "pw-1");
    }

    [Fact]
    public async Task UsersPage_BlockedUserCannotSignIn()
    {
        // The seeded AcceptedUser already has acceptance; its password is "pw-" followed by the
        // email, as the login below uses.
        var email = await Server.AcceptedUser(new Random(21));
        await Login("admin@lanrafen.local", "admin-pass");

        // For an already accepted user, the row's first button is the block action.
        await ClickUserAction(email);

        await Until(() => !Server.State.FindByEmail(email).IsAccepted);
        var login = await NodeServerFixture.Call<CurrentUser>(Server.Client(), "api/user/Login", new LoginRequest { Email = email, Password = "pw-" + email });
        Assert.False(login.Success);
    }

    [Fact]
    public async Task AdminSettings_AreSavedAndReadBack()
    {
        await Login("admin@lanrafen.local", "admin-pass");
        var page = Render<AdminSettings>();
        // The settings load after render, and the ChatGPT field is found by its label text inside
        // its .mud-input-control.
        await Until(() => page.FindAll(".mud-input-control").Any(x => x.TextContent.Contains("Chatgpt")));
        page.FindAll(".mud-input-control").First(x => x.TextContent.Contains("Chatgpt")).QuerySelector("input").Change("gpt-key-7");
        // Waits for the bound MudTextField value to hold the new key, so Save does not post the
        // old one.
        page.WaitForAssertion(() => Assert.Contains(page.FindComponents<MudTextField<string>>(), x => x.Instance.Value == "gpt-key-7"), Wait);
        page.FindAll("button").First(x => x.TextContent.Trim() == "Save").Click();

        // The value is read from the server under the key ChatGPT4, while the page's label reads
        // Chatgpt.
        await Until(() => Server.State.AdminSettings.GetValueOrDefault("ChatGPT4")?.Data == "gpt-key-7");
        // A second render reads the settings back from the server, so the check covers the stored
        // value and not the first page's state.
        var again = Render<AdminSettings>();
        again.WaitForAssertion(() => Assert.True(again.FindAll("input").Any(x => x.GetAttribute("value") == "gpt-key-7")), Wait);
    }

    [Fact]
    public async Task AdminHome_ShowsTheServersRefusalToANonAdmin()
    {
        await Login("trader@lanrafen.local", "trader-pass");

        // A trader, not an admin, renders AdminHome inside AdminLayout, passed as the layout's
        // Body fragment.
        var layout = Render<AdminLayout>(p => p.Add(x => x.Body, b => { b.OpenComponent<AdminHome>(0); b.CloseComponent(); }));

        // The server's refusal reaches the page, which reports it through IPlatformService.Add;
        // Platform records it as a Forbidden error.
        await Until(() => _platform.Messages.Contains(("Forbidden", Severity.Error)));
        // The layout's markup still holds the users link even though the admin call was refused.
        Assert.Contains("/admin/users", layout.Markup);
    }

    [Fact]
    public async Task TradesPage_ShowsTheTradesWithPnlAndDownloadsThemAsCsv()
    {
        var email = await Server.AcceptedUser(new Random(31));
        // Seeded, so volumes and prices, and with them the expected PnL, repeat on every run.
        var random = new Random(31);
        var user = Server.State.FindByEmail(email);
        double expected = 0;
        for (int i = 0; i < 6; i++)
        {
            // Six round trips alternate between AAA and BBB, with volume 1 to 4 and prices between
            // 95.0 and 104.9. For example, volume 3 with buy 97.5 and sell 101.2 adds 3 × 3.7 =
            // 11.1 to expected.
            var (symbol, volume, buy, sell) = (i % 2 == 0 ? "AAA" : "BBB", random.Next(1, 5), 100 + random.Next(-50, 50) / 10.0, 100 + random.Next(-50, 50) / 10.0);
            expected += (sell - buy) * volume;
            // Round trips start 30 hours back and lie 4 hours apart, so the last starts 10 hours
            // back; each sell comes one hour after its buy.
            var time = DateTime.UtcNow.AddHours(-30 + i * 4);
            foreach (var (side, price, at) in new[] { (Side.Buy, buy, time), (Side.Sell, sell, time.AddHours(1)) })
                user.Trades.Add(new TradeOrderData { Symbol = symbol, Identifier = symbol, Reference = $"o{i}{side}", StrategyName = "S", Side = side,
                    Price = price, OpenPrice = price, Volume = volume, TotalVolume = volume, CreatedOn = at });
        }
        await Login(email, "pw-" + email);

        var page = Render<TradesPage>();

        // Returns the element right after the "Total PnL" label, or null until the label renders,
        // so WaitForAssertion keeps retrying.
        string Kpi() => page.FindAll("span, p").FirstOrDefault(x => x.TextContent.Trim() == "Total PnL")?.NextElementSibling.TextContent.Trim();
        // The expected total is rounded and formatted with "0.##" as the page shows it; for
        // example, 37.6 becomes "38".
        page.WaitForAssertion(() => Assert.Equal(Math.Round(expected).ToString("0.##"), Kpi()), Wait);
        // Twelve rows: one buy and one sell for each of the six round trips.
        Assert.Equal(12, page.FindAll("tbody tr").Count(r => r.TextContent.Contains("Buy") || r.TextContent.Contains("Sell")));

        // The CSV download button is found by a fragment of its icon's SVG path.
        page.FindAll("button").First(b => b.InnerHtml.Contains("M9 3L5 6.99")).Click();
        await Until(() => _platform.Calls.Any(x => x.Name == "downloadFileFromStream"));
        // Exactly one download call is recorded; its arguments are the file name and a
        // DotNetStreamReference over the CSV.
        var (name, args) = Assert.Single(_platform.Calls, x => x.Name == "downloadFileFromStream");
        Assert.Equal("Trades_Main.csv", args[0]);
        var csv = new StreamReader(((DotNetStreamReference)args[1]).Stream).ReadToEnd().Trim().Split('\n');
        // One line for each of the 12 trades, plus one more line.
        Assert.Equal(13, csv.Length);
        Assert.Contains(csv, x => x.Contains("o5Sell"));
    }

    [Fact]
    public async Task TradesPage_NetsAClosePositionAgainstThePositionItCloses()
    {
        var email = await Server.AcceptedUser(new Random(46));
        await Login(email, "pw-" + email);
        var sources = Services.GetRequiredService<ISourceEngine>();
        // Opens a Paper source whose username P-46 is the account that the direct trade below
        // uses.
        await sources.AddUpdateConfig(new SourceConfig { SourceName = "Paper", Username = "P-46" });
        var user = Server.State.FindByEmail(email);
        // Buys 6 BBB at 200 directly in server state, with the user object locked around the
        // change.
        lock (user) Server.State.Trade(user, "P-46", "BBB", Side.Buy, 200, 6, new OrderData { StrategyName = "OrdersPanel" });
        // Closing the position through ISourceEngine records a closing trade in user.Trades.
        await sources.ClosePositions([new PositionData { SourceName = "Paper", Symbol = "BBB" }]);

        var page = Render<TradesPage>();

        // The last trade is the close, so the net is 6 × (close − 200); for example, a close at
        // 203.5 gives 21, shown as "21".
        var expected = Math.Round(6 * (user.Trades.Last().Price - 200)).ToString("0.##");
        page.WaitForAssertion(() => Assert.Equal(expected, page.FindAll("span, p").First(x => x.TextContent.Trim() == "Total PnL").NextElementSibling.TextContent.Trim()), Wait);
    }

    /// <summary>
    /// The trades page redraws its PnL chart twice at once on load: one redraw's Clear awaits the
    /// script while the other adds its line.
    /// </summary>
    [Fact]
    public async Task PnlChart_ClearOutlivesALineAddedWhileItAwaitsTheScript()
    {
        var chart = Render<TradingViewChart>();
        // The first line exists before Clear starts, so Clear has a series to delete.
        await chart.InvokeAsync(() => chart.Instance.CreateLine(new ChartHandler { DisplayName = "Cumulative" }, Array.Empty<ChartContent>()));
        // deleteSeries stays pending until SetVoidResult, which suspends Clear at that script
        // call.
        var delete = JSInterop.SetupVoid("deleteSeries", _ => true);
        Task clear = null;
        await chart.InvokeAsync(() => { clear = chart.Instance.Clear(); });

        // The Drawdown line is added while Clear is still suspended, and only then is the script
        // call released.
        await chart.InvokeAsync(() => chart.Instance.CreateLine(new ChartHandler { DisplayName = "Drawdown" }, Array.Empty<ChartContent>()));
        delete.SetVoidResult();

        // Awaiting rethrows any exception Clear hit after resuming, so the test fails if Clear
        // cannot cope with the line added meanwhile.
        await clear;
    }

    [Fact]
    public async Task LogsPage_ListsTheLogFilesAndShowsTheLinesOfOne()
    {
        var email = await Server.AcceptedUser(new Random(41));
        await Login(email, "pw-" + email);
        var page = Render<LogsPage>();

        page.WaitForAssertion(() => Assert.True(page.FindAll("button").Any(x => x.TextContent.Trim() == "Info")), Wait);
        // Clicks go through InvokeAsync so the handler runs on the renderer's dispatcher.
        await page.InvokeAsync(() => page.FindAll("button").First(x => x.TextContent.Trim() == "Info").Click());
        // A file is listed under its node by the day it was started.
        var day = Server.State.Started.ToString("dd MMM yyyy");
        // The tree items load after the Info click, so the day node is waited for before it is
        // clicked.
        page.WaitForAssertion(() => Assert.True(page.FindAll(".mud-treeview-item-content").Any(x => x.TextContent.Trim() == day)), Wait);
        await page.InvokeAsync(() => page.FindAll(".mud-treeview-item-content").First(x => x.TextContent.Trim() == day).Click());

        // The table is virtualized: the node's first lines are the ones shown.
        var first = Server.App.Services.GetRequiredService<NodeServer.LogStore>().Read(true)[0];
        // Both texts are trimmed, since the cell and the stored line may differ in surrounding
        // whitespace.
        page.WaitForAssertion(() => Assert.True(page.FindAll("td").Any(x => x.TextContent.Trim() == first.Data.Trim())), Wait);
    }

    [Fact]
    public async Task FundingPage_ShowsFundingRowsOfTheInstruments()
    {
        var email = await Server.AcceptedUser(new Random(51));
        await Login(email, "pw-" + email);
        var page = Render<FundingPage>();

        // Waits for exactly two symbol cells; Order sorts them so the check does not depend on row
        // order.
        page.WaitForAssertion(() => Assert.True(page.FindAll("td.funding-symbol").Count == 2), Wait);
        Assert.Equal(["BTC", "ETH"], page.FindAll("td.funding-symbol").Select(x => x.TextContent).Order());
    }

    /// <summary>
    /// The funding the Funding page and panel show is each perpetual's newest record at or before now, dated as
    /// that record (the shipped funding.csv runs a day past the bars, so ReplayToday moves its last lines past now).
    /// </summary>
    [Fact]
    public async Task MarketInfo_FundingIsTheNewestRecordAtOrBeforeNow()
    {
        var email = await Server.AcceptedUser(new Random(61));
        await Login(email, "pw-" + email);

        // Market info is fetched with an empty list, and only tickers that carry a funding rate
        // are checked.
        var markets = await Services.GetRequiredService<IInstrumentEngine>().GetAllMarketInfo([]);

        var now = DateTime.UtcNow;
        var tickers = markets.Data.SelectMany(x => x.TickerInfo.Values).Where(x => x.FundingRate != null).ToList();
        Assert.NotEmpty(tickers);
        // Each ticker's date and rate must equal the last record the server returns from
        // DateTime.MinValue up to now.
        Assert.All(tickers, x => Assert.Equal(Server.State.Funding([x.Identifier], DateTime.MinValue, now).Select(f => (f.DateTime, f.FundingRate)).Last(), (x.DateTime, x.FundingRate)));
    }

    /// <summary>The host's platform service for these tests: it keeps the messages and JS calls.</summary>
    private sealed class Platform : IPlatformService
    {
        /// <summary>
        /// Holds each (text, severity) pair that pages report through Add; Add locks the list while
        /// appending.
        /// </summary>
        public readonly List<(string, Severity)> Messages = [];
        /// <summary>
        /// Holds each InvokeJSVoid call with its function name and arguments; the trades test finds
        /// the CSV download here.
        /// </summary>
        public readonly List<(string Name, object[] Args)> Calls = [];
        public bool IsRunning { get; set; }
        public int GetStreamDelay() => 0;
        public void NavigateToNew(string page) { }
        public void Refresh(string page) { }
        public void Add(string message, Severity severity) { lock (Messages) Messages.Add((message, severity)); }
        /// <summary>
        /// Runs no script and returns default(T), so awaited script calls give pages null or zero.
        /// </summary>
        public Task<T> InvokeJSAsync<T>(string identifier, params object[] args) => Task.FromResult(default(T));
        public void InvokeJSVoid(string function, params object[] args) => Calls.Add((function, args));
        /// <summary>
        /// Returns a response built from "not here" without running the engine.
        /// </summary>
        public Task<ActionResponse<string>> RunExternalScript(BasePythonEngine engine) => Task.FromResult(new ActionResponse<string>("not here"));
    }
}
