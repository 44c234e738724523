using System.Text.Json;
using Bunit;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Lanrafen.Tests.Server;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using NodeServer;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Accounts;
using SeldaTia.Component.Pages.DockApp.Instruments;
using SeldaTia.Component.Pages.DockApp.Orderbooks;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.Shared;

namespace Lanrafen.Tests.Ui;

/// <summary>
/// The instrument, order book, order, account and news panels as a new user works them, against
/// the stand-in. Grids live in JS, so what a panel sends to its grid (BlazorUIGrid.*) is read back
/// from bunit's JS interop, and the grid's clicks are made through the ActionHandler it was given.
/// </summary>
public class MarketPanelTests(NodeServerFixture server) : PanelContext(server)
{
    /// <summary>Clicks the element holding the text once it is rendered (a search answers after a debounce).</summary>
    private static void ClickWhenThere<T>(IRenderedComponent<T> root, string selector, string text) where T : IComponent =>
        root.WaitForAssertion(() => root.FindAll(selector).Single(x => x.TextContent.Contains(text)).Click(), Wait);

    /// <summary>
    /// Clicks the inner button of the first component whose instance matches; First throws when
    /// none matches, which fails the test.
    /// </summary>
    private static Task Press<T>(IEnumerable<IRenderedComponent<T>> found, Func<T, bool> which) where T : IComponent =>
        found.First(x => which(x.Instance)).Find("button").ClickAsync(new());

    [Fact]
    public async Task Instruments_SearchAndAddTwoShowsTheirPricesAndStreamsThem()
    {
        var user = await NewUser(81);
        await Panel<InstrumentPanel>();
        await Click("Add Instrument");
        foreach (var symbol in new[] { "AAA", "BBB" })
        {
            // Each symbol is typed into the dialog's search, and its result is clicked once the
            // debounced list shows it.
            _dialogs.WaitForElement("input", Wait).Input(symbol);
            ClickWhenThere(_popovers, ".ps-6", symbol);
        }

        await Until(() => Rows("addData").Count == 2);
        var now = DateTime.UtcNow;
        foreach (var row in Rows("addData"))
            Assert.Equal(Server.State.Row(row.GetProperty("Identifier").GetString(), now).BidPrice, row.GetProperty("BidPrice").GetDouble());
        // Adding the instruments stores an active config for each symbol on the user.
        Assert.Equal(["AAA", "BBB"], user.InstrumentConfigs.Keys.Order());
        Assert.All(user.InstrumentConfigs.Values, x => Assert.True(x.IsActive));
        // Streaming shows up as addUpdateDatas rows that name both identifiers.
        await Until(() => Rows("addUpdateDatas").Select(x => x.GetProperty("Identifier").GetString()).Distinct().Count() == 2);
    }

    [Fact]
    public async Task Instruments_EditPopupStoresTheConfig()
    {
        var user = await NewUser(82);
        // The config is stored through the engine first, and the container subscribes to CCC, so
        // the panel loads it without a search.
        await Services.GetRequiredService<IInstrumentEngine>().AddUpdateInstrumentConfig(Server.State.Instrument("CCC").Clone());
        await Panel<InstrumentPanel>(new WebContainer { Subscriptions = ["CCC"] });
        // SingleOrDefault returns a default JsonElement, whose kind is Undefined, until one
        // setData row exists.
        await Until(() => Rows("setData").SingleOrDefault().ValueKind != JsonValueKind.Undefined);
        Assert.Equal("CCC", Rows("setData").Single().GetProperty("Identifier").GetString());

        await Click("Edit Instrument", "CCC");
        _dialogs.WaitForAssertion(() => _dialogs.FindComponents<MudTextField<string>>().Single(x => x.Instance.Label == "Base Symbol").Find("input").Change("CCC-BASE"), Wait);
        // The filled button saves the popup, and the new base symbol then reaches the user's
        // stored config.
        await Press(_dialogs.FindComponents<MudButton>(), x => x.Variant == Variant.Filled);

        await Until(() => user.InstrumentConfigs["CCC"].BaseSymbol == "CCC-BASE");
    }

    [Fact]
    public async Task Instruments_ListPopupMakesAGroupAndLoadsIt()
    {
        var user = await NewUser(83);
        await Panel<InstrumentPanel>();
        await Click("Edit List");
        _dialogs.WaitForComponent<InstrumentListPopup>(Wait);
        await Until(() => !_dialogs.Markup.Contains("mud-progress-linear"));
        // The green add button starts a new group, and typing BB into Search lists BBB.
        await Press(_dialogs.FindComponents<MudIconButton>(), x => x.Icon == Icons.Material.Filled.Add && x.Color == Color.Success);
        _dialogs.FindComponents<MudTextField<string>>().Single(x => x.Instance.Label == "Search").Find("input").Input("BB");
        await Until(() => _dialogs.Markup.Contains("BBB"));
        // The add icon with class p-0 puts BBB into the group, and Save stores the group.
        await Press(_dialogs.FindComponents<MudIconButton>(), x => x.Icon == Icons.Material.Filled.Add && x.Class == "p-0");
        await Press(_dialogs.FindComponents<MudIconButton>(), x => x.Icon == Icons.Material.Filled.Save);

        await Until(() => user.InstrumentGroups.Count == 1);
        // The group is named Group 1 and its Symbols hold BBB. The filled button then loads the
        // group into the grid.
        Assert.Equal(("Group 1", "BBB"), (user.InstrumentGroups.Values.Single().Name, user.InstrumentGroups.Values.Single().Symbols));
        await Press(_dialogs.FindComponents<MudButton>(), x => x.Variant == Variant.Filled);
        await Until(() => Rows("setData").Any(x => x.GetProperty("Identifier").GetString() == "BBB"));
    }

    [Fact]
    public async Task Orderbook_OpensOnAnInstrumentFromItsSearchAndListsItsLevels()
    {
        var user = await NewUser(84, "P-84");
        var panel = await Panel<OrderbookPanel>();
        // The search icon opens an input. Picking AAA from the list sets the instrument, which
        // removes the No instrument text.
        await Press(panel.FindComponents<MudIconButton>(), x => x.Icon == Icons.Material.Filled.Search);
        panel.Find("input").Input("AAA");
        ClickWhenThere(_popovers, ".mud-list-item", "AAA");
        await Until(() => !panel.Markup.Contains("No instrument"));

        // UpdateUI is called directly so that the book renders now.
        await panel.InvokeAsync(panel.Instance.UpdateUI);
        var book = Server.State.Book(user, "AAA", DateTime.UtcNow);
        // The best bid's price must appear in N2 format, with volume on that level and an ask
        // above it.
        panel.WaitForAssertion(() => Assert.Contains(book.BidDatas[0].Price.ToString("N2"), panel.Markup), Wait);
        Assert.True(book.BidDatas[0].Volume > 0 && book.AskDatas[0].Price > book.BidDatas[0].Price);
        // The cumulative view lists every level of each side, in the node's order (none skipped).
        foreach (var side in new[] { book.BidDatas, book.AskDatas })
        {
            var at = side.Select(x => panel.Markup.IndexOf(x.Price.ToString("N2"))).ToList();
            // Each side's prices must appear in the markup in ascending positions, so every level
            // is shown in the node's order.
            Assert.True(at[0] >= 0 && at.SequenceEqual(at.Order()), string.Join(",", at));
        }
    }

    [Fact]
    public async Task Orderbook_SizesTheDepthShadingAgainstEachSideTotal()
    {
        var user = await NewUser(89);
        var container = new WebContainer();
        // The identifier item in the container opens the panel on CCC without a search.
        container.SetItem("identifier", "CCC");
        var panel = await Panel<OrderbookPanel>(container);
        await Until(() => !panel.Markup.Contains("No instrument"));

        await panel.InvokeAsync(panel.Instance.UpdateUI);
        var book = Server.State.Book(user, "CCC", DateTime.UtcNow);
        // The best level's share of its side's volume x price sets the first row's stops (the rows
        // are read as text: they sit in no table element, so the markup's parser drops them).
        var bid = 50 - (int)(book.BidDatas[0].Volume * book.BidDatas[0].Price / book.BidDatas.Sum(x => x.Volume * x.Price) * 50);
        var ask = 50 + (int)(book.AskDatas[0].Volume * book.AskDatas[0].Price / book.AskDatas.Sum(x => x.Volume * x.Price) * 50);
        panel.WaitForAssertion(() =>
        {
            Assert.Contains($"transparent {(double)bid:N2}%,", panel.Markup);
            Assert.Contains($"#6a0000 {(double)ask:N2}%,", panel.Markup);
        }, Wait);
    }

    [Fact]
    public async Task TradePosition_ValuesThePositionAtTheNewestFill()
    {
        var user = await NewUser(88, "P-88");
        lock (user)
        {
            // Five units at 106.85 dated a second earlier, then three at 105.68, so 105.68 is the
            // newest fill.
            Server.State.Trade(user, "P-88", "AAA", Side.Buy, 106.85, 5).CreatedOn = DateTime.UtcNow.AddSeconds(-1);
            Server.State.Trade(user, "P-88", "AAA", Side.Buy, 105.68, 3);
        }
        await Panel<TradePositionPanel>();
        await Until(() => Rows("setData").Any());
        // All eight units are valued at the newest fill, 8 x 105.68 = 845.44, and not at an
        // average price.
        Assert.Equal(8 * 105.68, Rows("setData").Single().GetProperty("MktValue").GetDouble(), 6);
    }

    [Fact]
    public async Task TradePosition_ShowsOneTotalThatFollowsAClose()
    {
        var user = await NewUser(91, "P-91");
        lock (user) Server.State.Trade(user, "P-91", "AAA", Side.Buy, 105.68, 6);
        await Panel<TradePositionPanel>();
        await Until(() => Rows("setData").Any());
        // Confirming a source selection reloads the panel; the close is still counted once.
        await Click("Select Sources");
        _dialogs.WaitForElements("button", Wait);
        // The primary button confirms the source selection and reloads the panel, which makes a
        // second setData call.
        await Press(_dialogs.FindComponents<MudButton>(), x => x.Color == Color.Primary);
        await Until(() => GridCalls("setData").Count == 2);
        // Closing the Paper source's AAA position must bring the summary's net volume to zero.
        await Services.GetRequiredService<ISourceEngine>().ClosePositions([new PositionData { SourceName = "Paper", Symbol = "AAA" }]);

        await Until(() => Rows("setSummary").LastOrDefault() is { ValueKind: JsonValueKind.Object } total && total.GetProperty("NetVolume").GetDouble() == 0);
        // Checking again after a second shows the zero still holds after later summary updates.
        await Task.Delay(1000);
        Assert.Equal(0, Rows("setSummary").Last().GetProperty("NetVolume").GetDouble());
        // The total appears only in setSummary; no data row is named Total.
        Assert.DoesNotContain(Rows("setData").Concat(Rows("addData")), x => x.GetProperty("Identifier").GetString() == "Total");
    }

    [Fact]
    public async Task Orders_PlaceRefusesNoVolumeThenRestsModifiesAndCancels()
    {
        var user = await NewUser(85, "P-85");
        await Panel<OrdersPanel>();
        // The popup is rendered on its own for AAA and must list the user's P-85 account.
        var popup = Render<PlaceOrderPopup>(p => p.Add(x => x.Identifier, "AAA"));
        popup.WaitForAssertion(() => Assert.Contains("P-85", popup.Markup), Wait);
        var buy = popup.FindComponents<MudButton>().First(x => x.Markup.Contains("Buy")).Find("button");
        buy.Click();
        // Buy with no volume entered must place no order.
        await Task.Delay(300);
        Assert.Empty(user.Orders);

        var price = Server.State.Row("AAA", DateTime.UtcNow).BidPrice - 1;
        // Field 0 is the price and field 1 the volume; the invariant culture writes the price with
        // a decimal point.
        popup.FindComponents<MudNumericField<decimal>>()[0].Find("input").Change(price.ToString(System.Globalization.CultureInfo.InvariantCulture));
        popup.FindComponents<MudNumericField<decimal>>()[1].Find("input").Change("5");
        buy.Click();
        await Until(() => Rows("addUpdateDatas").Any());
        var order = user.Orders.Values.Single();
        Assert.Equal(("ON_MARKET", price, 5d), (order.OrderState, order.Price, order.Volume));
        Assert.Equal(order.Reference, Rows("addUpdateDatas").Single().GetProperty("Reference").GetString());

        // The edit action reads the row through getData, so the mock returns the order the engine
        // holds.
        JSInterop.Setup<OrderData>("BlazorUIGrid.getData", _ => true).SetResult((await Services.GetRequiredService<IOrderEngine>().GetOrderDatas()).Data.Single());
        await Click("edit", order.Reference);
        _dialogs.WaitForComponent<OrderEditPopup>(Wait).WaitForElements("input", Wait)[0].Change("90.5");
        await Press(_dialogs.FindComponents<MudButton>(), x => x.Variant == Variant.Filled);
        await Until(() => order.Price == 90.5);

        await Click("cancel", order.Reference);
        await Until(() => order.OrderState == "DELETED");
        // Cancelling sets the order to DELETED, and a deleteDatas call whose second argument names
        // the reference then removes the row.
        await Until(() => GridCalls("deleteDatas").Any(x => ((string)x.Arguments[1]!).Contains(order.Reference)));
    }

    [Fact]
    public async Task Accounts_SearchAnAccountShowsItsPositionsFromTrades()
    {
        var user = await NewUser(86, "P-86");
        // Seeded trades on BBB: about one in three is a sell, volumes run from 1 to 9, and net is
        // their signed sum.
        var random = new Random(86);
        double net = 0;
        lock (user)
            for (int i = 0; i < 6; i++)
            {
                var side = random.Next(3) == 0 ? Side.Sell : Side.Buy;
                var volume = random.Next(1, 10);
                net += side == Side.Buy ? volume : -volume;
                Server.State.Trade(user, "P-86", "BBB", side, 100 + random.NextDouble(), volume);
            }

        await Panel<AccountsPanel>();
        await Click("Search Account");
        // P-8 is typed as a partial match, and the entry holding P-86 is clicked once it shows.
        _dialogs.WaitForElement("input", Wait).Input("P-8");
        ClickWhenThere(_popovers, ".ps-6 .mud-paper", "P-86");

        await Until(() => Rows("setData").Any());
        var position = Rows("setData").Single();
        // The account's single position row is BBB, with a quantity equal to net.
        Assert.Equal(("BBB", net), (position.GetProperty("Symbol").GetString(), position.GetProperty("Quantity").GetDouble()));
    }

    [Fact]
    public async Task News_ArrivesIsReadAndFilteredByReference()
    {
        await NewUser(87);
        var panel = await Panel<NewsPanel>();
        string[] types = ["Earnings", "Macro", "Earnings"];
        // Three published items, two of them tagged Earnings.
        for (int i = 0; i < types.Length; i++)
            Server.State.Publish(new NewsData { Id = "t" + i, Headline = "H" + i, Body = "Body " + i, ReferenceData = types[i], Provider = "Wire", CreatedOn = DateTime.Now });
        await Until(() => GridCalls("insertData").Any());

        JSInterop.Setup<NewsData>("BlazorUIGrid.getData", _ => true).SetResult(new NewsData { Id = "t1", Headline = "H1" });
        // The double-click on t1 goes straight to the grid's handler. The mocked row has no body,
        // so the Body 1 in the dialog does not come from it.
        await panel.InvokeAsync(() => Grid.HandleDblActionClick("t1", 0, 0));
        _dialogs.WaitForAssertion(() => Assert.Contains("Body 1", _dialogs.Markup), Wait);

        await Click("Filter");
        var reference = _dialogs.WaitForElements("input", Wait)[0];
        // Earnings is typed as the reference filter and confirmed with Enter; the primary button
        // then applies the filter.
        reference.Input("Earnings");
        reference.KeyDown("Enter");
        await Press(_dialogs.FindComponents<MudButton>(), x => x.Color == Color.Primary);
        // The first setData is the initial load and the second is the filtered one.
        await Until(() => GridCalls("setData").Count() == 2);
        // The filter's rows (the first load also lists the shipped news of today).
        var filtered = JsonDocument.Parse((string)GridCalls("setData").Last().Arguments[1]!).RootElement.EnumerateArray();
        // Only t0 and t2 carry the Earnings reference.
        Assert.Equal(["t0", "t2"], filtered.Select(x => x.GetProperty("Id").GetString()).Order());
    }
}
