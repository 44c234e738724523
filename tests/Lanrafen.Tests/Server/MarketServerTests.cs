using System.Globalization;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Microsoft.Extensions.DependencyInjection;
using NodeServer;

namespace Lanrafen.Tests.Server;

public class MarketServerTests
{
    /// <summary>A data folder whose bars reach past now: a resting buy fills only when a later bar trades through it.</summary>
    [Fact]
    public async Task Order_RestsUntilALaterBarTradesThroughItThenFillsIntoAPosition()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "data");
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in new[] { "settings.json", "users.json", "instruments.json" }) File.Copy(Path.Combine(shipped, file), Path.Combine(folder, file));
        Directory.CreateDirectory(Path.Combine(folder, "bars"));
        var now = DateTime.UtcNow;
        string Bar(DateTime t, double low) => string.Create(CultureInfo.InvariantCulture, $"{t:O},100,101,{low},100.5,10");
        File.WriteAllLines(Path.Combine(folder, "bars", "AAA.csv"), ["Time,Open,High,Low,Close,Volume", Bar(now.AddMinutes(-5), 99.9), Bar(now.AddSeconds(6), 98)]);

        await using var app = NodeServerHost.Build(["--urls", "http://127.0.0.1:0", "--data", folder]);
        await app.StartAsync();
        var client = new HttpClient { BaseAddress = new Uri(app.Urls.First() + "/") };
        var login = await NodeServerFixture.Call<CurrentUser>(client, "api/user/Login", new LoginRequest { Email = "trader@lanrafen.local", Password = "trader-pass" });
        client.DefaultRequestHeaders.Authorization = new("Bearer", login.Data.TwoFAId);
        await NodeServerFixture.Call<SourceConfig>(client, "api/Source/AddUpdateConfig", new SourceConfig { SourceName = "Paper", Username = "T-1" });

        var placed = await NodeServerFixture.Call<bool>(client, "api/Order/PlaceOrder", new OrderData { Identifier = "AAA", AccountNo = "T-1", Side = Side.Buy, Price = 99, Volume = 3 });
        Assert.True(placed.Data, placed.Error);
        var user = app.Services.GetRequiredService<NodeState>().FindByEmail("trader@lanrafen.local");
        Assert.Equal("ON_MARKET", user.Orders.Values.Single().OrderState);

        for (int i = 0; i < 150 && user.Trades.Count == 0; i++) await Task.Delay(100);
        Assert.Equal(("DELETED", 3d), (user.Orders.Values.Single().OrderState, user.Orders.Values.Single().TradedVolume));
        var account = app.Services.GetRequiredService<NodeState>().Positions(user, user.Accounts.Single(), DateTime.UtcNow);
        Assert.Equal((3d, 99d), (account.Positions.Single().Quantity, account.Positions.Single().EntryPrice));
        Assert.Equal(3 * (100.5 - 99), account.UPnL, 6);
    }
}
