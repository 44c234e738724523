/*
 * Runs the node server in-process on a temporary copy of its data folder with a hand-written bar
 * file for AAA, signs in the seeded trader and adds a Paper source with account T-1. The tests
 * place orders over HTTP, then poll the server's NodeState until trades appear. They check that a
 * limit buy waits for a bar whose low reaches it and that market orders fill at the next bar's
 * open.
 */
using System.Globalization;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using NodeServer;

namespace Lanrafen.Tests.Server;

public class MarketServerTests
{
    /// <summary>
    /// The stand-in on a data folder whose bars reach past now (AAA: one bar before now, one 10 s
    /// after it, opening at 100 with its low at 98), and the trader's client with account T-1.
    /// </summary>
    private static async Task<(WebApplication App, HttpClient Client)> Start()
    {
        // Only the three config files are copied; the bars folder is written fresh so the test
        // sets every price.
        var shipped = Path.Combine(AppContext.BaseDirectory, "data");
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in new[] { "settings.json", "users.json", "instruments.json" }) File.Copy(Path.Combine(shipped, file), Path.Combine(folder, file));
        Directory.CreateDirectory(Path.Combine(folder, "bars"));
        // Times are relative to now: the first bar is 5 minutes old and the second 10 seconds
        // ahead, so an order placed meanwhile can only meet the later bar.
        var now = DateTime.UtcNow;
        // InvariantCulture keeps the decimal point a dot under any locale; each row is the time,
        // open 100, high 101, the given low, close 100.5 and volume 10.
        string Bar(DateTime t, double low) => string.Create(CultureInfo.InvariantCulture, $"{t:O},100,101,{low},100.5,10");
        File.WriteAllLines(Path.Combine(folder, "bars", "AAA.csv"), ["Time,Open,High,Low,Close,Volume", Bar(now.AddMinutes(-5), 99.9), Bar(now.AddSeconds(10), 98)]);

        // Port 0 lets the OS pick a free port; app.Urls then reports the bound address.
        var app = NodeServerHost.Build(["--urls", "http://127.0.0.1:0", "--data", folder]);
        await app.StartAsync();
        var client = new HttpClient { BaseAddress = new Uri(app.Urls.First() + "/") };
        var login = await NodeServerFixture.Call<CurrentUser>(client, "api/user/Login", new LoginRequest { Email = "trader@lanrafen.local", Password = "trader-pass" });
        client.DefaultRequestHeaders.Authorization = new("Bearer", login.Data.TwoFAId);
        await NodeServerFixture.Call<SourceConfig>(client, "api/Source/AddUpdateConfig", new SourceConfig { SourceName = "Paper", Username = "T-1" });
        return (app, client);
    }

    /// <summary>A resting buy fills only when a later bar trades through it.</summary>
    [Fact]
    public async Task Order_RestsUntilALaterBarTradesThroughItThenFillsIntoAPosition()
    {
        var (app, client) = await Start();
        await using var _ = app;

        // Price 99 is under the first bar's low of 99.9, so it cannot fill yet; the second bar's
        // low of 98 trades through it.
        var placed = await NodeServerFixture.Call<bool>(client, "api/Order/PlaceOrder", new OrderData { Identifier = "AAA", AccountNo = "T-1", Side = Side.Buy, Price = 99, Volume = 3 });
        Assert.True(placed.Data, placed.Error);
        var user = app.Services.GetRequiredService<NodeState>().FindByEmail("trader@lanrafen.local");
        Assert.Equal("ON_MARKET", user.Orders.Values.Single().OrderState);

        // Polls up to 200 times at 100 ms, about 20 seconds, for the first trade.
        for (int i = 0; i < 200 && user.Trades.Count == 0; i++) await Task.Delay(100);
        // A fully filled order is expected to end as DELETED with all 3 traded.
        Assert.Equal(("DELETED", 3d), (user.Orders.Values.Single().OrderState, user.Orders.Values.Single().TradedVolume));
        var account = app.Services.GetRequiredService<NodeState>().Positions(user, user.Accounts.Single(), DateTime.UtcNow);
        Assert.Equal((3d, 99d), (account.Positions.Single().Quantity, account.Positions.Single().EntryPrice));
        // Unrealized P&L is 3 × (100.5 − 99) = 4.5, marked at the close of 100.5.
        Assert.Equal(3 * (100.5 - 99), account.UPnL, 6);
    }

    /// <summary>A market order (price 0, as the mobile order entry sends it) fills at the next bar's open, a buy as a sell.</summary>
    [Fact]
    public async Task MarketOrder_FillsAtTheNextBarsOpen()
    {
        var (app, client) = await Start();
        await using var _ = app;

        foreach (var side in new[] { Side.Buy, Side.Sell })
        {
            // Price is left at 0, which together with OrderType MARKET makes this a market order.
            var placed = await NodeServerFixture.Call<bool>(client, "api/Order/PlaceOrder", new OrderData { Identifier = "AAA", AccountNo = "T-1", Side = side, Volume = 1, OrderType = "MARKET" });
            Assert.True(placed.Data, placed.Error);
        }
        var user = app.Services.GetRequiredService<NodeState>().FindByEmail("trader@lanrafen.local");

        for (int i = 0; i < 200 && user.Trades.Count < 2; i++) await Task.Delay(100);
        // Both fill at the open of 100, the same price for buy and sell, in the order they were
        // placed.
        Assert.Equal([(Side.Buy, 100d), (Side.Sell, 100d)], user.Trades.Select(x => (x.Side, x.Price)));
    }
}
