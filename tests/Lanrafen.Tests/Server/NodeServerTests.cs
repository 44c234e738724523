/*
 * Drives the node server's HTTP API and SignalR hub through one shared fixture server for the
 * whole class, so every test sees the users and data the others leave behind. Tests that change a
 * user's security settings register their own user under a seeded random address; the rest sign in
 * as the seeded trader or admin. Coverage spans registration and admin acceptance, token checks,
 * TOTP two-factor setup, layouts and backups, sources and accounts, dashboard settings,
 * notifications and logs, and hub calls.
 */
using System.Text;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.SignalR.Client;
using OtpNet;
using static Lanrafen.Tests.Server.NodeServerFixture;

namespace Lanrafen.Tests.Server;

/// <summary>
/// IClassFixture gives all tests here one server instance, started once before the first test.
/// </summary>
public class NodeServerTests(NodeServerFixture node) : IClassFixture<NodeServerFixture>
{
    private const string Trader = "trader@lanrafen.local", TraderPassword = "trader-pass";

    [Fact]
    public async Task User_RegisteredUserIsRefusedUntilTheAdminAccepts()
    {
        // Seed 1 gives a fixed address, and the "new" prefix keeps it apart from the fixture's
        // "user" addresses.
        var email = $"new{new Random(1).Next()}@test.local";
        var request = new RegisterRequest { Email = email, Password = "secret", PasswordConfirm = "secret" };
        Assert.True((await Call<bool>(node.Client(), "api/user/Register", request)).Data);
        // Registering the same address a second time must fail.
        Assert.False((await Call<bool>(node.Client(), "api/user/Register", request)).Success);

        var login = new LoginRequest { Email = email, Password = "secret" };
        var refused = await Call<CurrentUser>(node.Client(), "api/user/Login", login);
        Assert.False(refused.Success);
        // The refusal text names the admin account to contact.
        Assert.Contains("admin@lanrafen.local", refused.Error);

        var admin = await node.SignIn("admin@lanrafen.local", "admin-pass");
        var notes = await Call<Notification[]>(admin, "api/Dashboard/GetNotifications");
        Assert.Contains(notes.Data, x => x.Message.Contains(email));

        // Acceptance is set straight on NodeState, not through an API call.
        node.State.FindByEmail(email).IsAccepted = true;
        var accepted = await Call<CurrentUser>(node.Client(), "api/user/Login", login);
        Assert.True(accepted.Success, accepted.Error);
        Assert.False(string.IsNullOrEmpty(accepted.Data.TwoFAId));
    }

    [Fact]
    public async Task User_SeededUserSignsInAndEveryOtherCallNeedsTheToken()
    {
        Assert.False((await Call<CurrentUser>(node.Client(), "api/user/Login", new LoginRequest { Email = Trader, Password = "wrong" })).Success);
        // checkversion answers without a token and returns the settings' version number.
        Assert.Equal(node.State.Settings.Version, (await Call<long>(node.Client(), "api/user/checkversion", "win")).Data);

        // Without a token, and with a bad one, both calls are refused.
        Assert.False((await Call<CurrentUser>(node.Client(), "api/user/GetCurrentUser")).Success);
        Assert.False((await Call<bool>(node.Client("not-a-token"), "api/user/TouchLogin")).Data);

        var client = await node.SignIn(Trader, TraderPassword);
        var me = await Call<CurrentUser>(client, "api/user/GetCurrentUser");
        Assert.True(me.Data.IsAuthenticated);
        Assert.Equal(Trader, me.Data.EmailAddress);
        Assert.Equal("Tom Trader", me.Data.FullName);
        Assert.True((await Call<bool>(client, "api/user/TouchLogin")).Data);
    }

    [Fact]
    public async Task User_TwoFactorCodeIsCheckedWhenEnabledAndAtSignIn()
    {
        var email = await node.AcceptedUser(new Random(2));
        var client = await node.SignIn(email, "pw-" + email);
        Assert.StartsWith("data:image/png;base64,", (await Call<string>(client, "api/user/Get2FACode")).Data);
        // Codes are computed from the user's PendingSecret, read directly from NodeState.
        var totp = new Totp(Base32Encoding.ToBytes(node.State.FindByEmail(email).PendingSecret));
        // Adding 500,000 modulo 1,000,000 gives a six-digit code that always differs from the
        // current one; 123456 becomes 623456.
        var wrong = ((int.Parse(totp.ComputeTotp()) + 500_000) % 1_000_000).ToString("D6");

        Assert.False((await Call<bool>(client, "api/user/Enable2FA", new Enable2FARequest { AuthCode = wrong })).Success);
        Assert.True((await Call<bool>(client, "api/user/Enable2FA", new Enable2FARequest { AuthCode = totp.ComputeTotp() })).Data);

        var first = await Call<CurrentUser>(node.Client(), "api/user/Login", new LoginRequest { Email = email, Password = "pw-" + email });
        // With 2FA on, the first login's token is refused by TouchLogin; only the token in
        // Verify2FA's reply, after a current code, is accepted.
        Assert.True(first.Data.Require2FA);
        Assert.False((await Call<bool>(node.Client(first.Data.TwoFAId), "api/user/TouchLogin")).Data);
        var verified = await Call<CurrentUser>(node.Client(), "api/user/Verify2FA", new Login2FARequest { Token = first.Data.TwoFAId, AuthCode = totp.ComputeTotp() });
        Assert.True((await Call<bool>(node.Client(verified.Data.TwoFAId), "api/user/TouchLogin")).Data);
    }

    [Fact]
    public async Task Layout_KeepsLayoutsAndTemplatesPerUserAndRestoresABackup()
    {
        var client = await node.SignIn(Trader, TraderPassword);
        var other = await node.SignIn("admin@lanrafen.local", "admin-pass");
        Assert.True((await Call<bool>(client, "api/Layout/AddUpdateLayoutRoot", new LayoutRoot { Name = "Desk", RawWebLayout = "{\"content\":[]}" })).Data);
        var info = Assert.Single((await Call<LayoutInfo[]>(client, "api/Layout/GetLayoutInfos")).Data, x => x.Name == "Desk");
        // Layouts are per user, so the admin must not see the trader's.
        Assert.DoesNotContain((await Call<LayoutInfo[]>(other, "api/Layout/GetLayoutInfos")).Data, x => x.Id == info.Id);

        info.Name = "Desk 2";
        Assert.True((await Call<bool>(client, "api/Layout/UpdateLayoutInfos", info)).Data);
        var root = (await Call<LayoutRoot>(client, "api/Layout/GetLayoutRoot", info.Id)).Data;
        // Renaming through UpdateLayoutInfos keeps the raw layout unchanged.
        Assert.Equal(("Desk 2", "{\"content\":[]}"), (root.Name, root.RawWebLayout));

        await Call<bool>(client, "api/Layout/AddUpdateGridTemplate", new GridTemplate { Name = "g", TemplateType = "OrdersPanel" });
        // Templates come back filtered by TemplateType.
        Assert.Single((await Call<GridTemplate[]>(client, "api/Layout/GetGridTemplates", "OrdersPanel")).Data);
        Assert.Empty((await Call<GridTemplate[]>(client, "api/Layout/GetGridTemplates", "TradesPanel")).Data);

        // The backup arrives as bytes and is sent back as UTF-8 text; it must restore the deleted
        // layout under its old Id.
        var backup = (await Call<byte[]>(client, "api/Layout/DownloadBackup")).Data;
        Assert.True((await Call<bool>(client, "api/Layout/DeleteLayout", info.Id)).Data);
        Assert.False((await Call<LayoutRoot>(client, "api/Layout/GetLayoutRoot", info.Id)).Success);
        Assert.True((await Call<bool>(client, "api/Layout/UploadBackup", Encoding.UTF8.GetString(backup))).Data);
        Assert.Equal("Desk 2", (await Call<LayoutRoot>(client, "api/Layout/GetLayoutRoot", info.Id)).Data.Name);
    }

    [Fact]
    public async Task Source_KeepsConfigsAccountsStatesAndAnswersNews()
    {
        var email = await node.AcceptedUser(new Random(3));
        var client = await node.SignIn(email, "pw-" + email);
        var nodes = (await Call<NodeConfig[]>(client, "api/Source/GetNodeConfigs")).Data;
        // Exactly one node is configured, and it is the primary.
        Assert.True(Assert.Single(nodes).PrimaryNode);

        // Two configs on Paper give accounts acc-1 and acc-2, and acc-2 is then made the only
        // default.
        var config = (await Call<SourceConfig>(client, "api/Source/AddUpdateConfig", new SourceConfig("x", "Paper") { Username = "acc-1" })).Data;
        Assert.Equal("acc-1", (await Call<SourceConfig>(client, "api/Source/GetSourceConfig", config.Id)).Data.Username);
        await Call<SourceConfig>(client, "api/Source/AddUpdateConfig", new SourceConfig("x", "Paper") { Username = "acc-2" });
        Assert.True((await Call<bool>(client, "api/Source/UpdateDefaultAccount", new Account { SourceName = "Paper", AccountNumber = "acc-2" })).Data);
        var accounts = (await Call<Account[]>(client, "api/Source/GetAccounts", "")).Data;
        Assert.Equal(["acc-2"], accounts.Where(x => x.IsDefault).Select(x => x.AccountNumber));

        var state = (await Call<SourceState[]>(client, "api/Source/GetUserSourceStates")).Data.Single(x => x.Name == "Paper");
        // The Paper state must report data before it is switched on.
        Assert.True(state.HasData);
        state.IsActive = true;
        Assert.True((await Call<bool>(client, "api/Source/SetSourceState", state)).Data);
        Assert.True((await Call<SourceState[]>(client, "api/Source/GetUserSourceStates")).Data[0].IsActive);

        // Deleting the acc-1 config leaves a single Paper account.
        Assert.True((await Call<bool>(client, "api/Source/DeleteAccount", config)).Data);
        Assert.Single((await Call<Account[]>(client, "api/Source/GetAccounts", "Paper")).Data);

        var news = (await Call<NewsData[]>(client, "api/Source/GetAllNews")).Data[0];
        // News lists come without bodies; GetFullNews fills in the body of one item.
        Assert.Null(news.Body);
        Assert.NotNull((await Call<NewsData>(client, "api/Source/GetFullNews", news)).Data.Body);
    }

    [Fact]
    public async Task Dashboard_KeepsSettingsAndNotificationsAndShowsItsOwnLog()
    {
        var client = await node.SignIn(Trader, TraderPassword);
        Assert.True((await Call<bool>(client, "api/Dashboard/CheckForState")).Data);
        // SaveSettings takes an array; GetSetting reads the value back through IntData.
        await Call<bool>(client, "api/Dashboard/SaveSettings", new[] { new CustomSetting("TradeDuration", 5) });
        Assert.Equal(5, (await Call<CustomSetting>(client, "api/Dashboard/GetSetting", "TradeDuration")).Data.IntData);
        // An unknown key still returns a setting, with null Data, while GetSettings leaves it out,
        // giving one row for two keys.
        Assert.Null((await Call<CustomSetting>(client, "api/Dashboard/GetSetting", "Unknown")).Data.Data);
        Assert.Single((await Call<CustomSetting[]>(client, "api/Dashboard/GetSettings", new[] { "TradeDuration", "Unknown" })).Data);

        // Notify is called directly on NodeState to plant a notification for the trader.
        node.State.Notify(Trader, "t", "m");
        var note = (await Call<Notification[]>(client, "api/Dashboard/GetNotifications")).Data.First();
        Assert.True((await Call<bool>(client, "api/Dashboard/RemoveNotification", note)).Data);
        Assert.DoesNotContain((await Call<Notification[]>(client, "api/Dashboard/GetNotifications")).Data, x => x.NotifyId == note.NotifyId);

        // The one log marked Info must hold the trader's login line, written by the sign-in above.
        var log = (await Call<LogData[]>(client, "api/Dashboard/GetLogNames")).Data.Single(x => x.Info);
        Assert.Contains((await Call<LogLine[]>(client, "api/Dashboard/GetLogs", log)).Data, x => x.Data.Contains("Login " + Trader));
    }

    [Fact]
    public async Task Hub_AnswersStreamCallsAndPushesUserStateWithTheToken()
    {
        var login = await Call<CurrentUser>(node.Client(), "api/user/Login", new LoginRequest { Email = Trader, Password = TraderPassword });
        // The token goes in through AccessTokenProvider, which the SignalR client sends when it
        // connects.
        HubConnection Hub(string token) => new HubConnectionBuilder()
            .WithUrl(node.BaseAddress + "signalHub", o => o.AccessTokenProvider = () => Task.FromResult(token)).Build();

        // A bad token must stop the connection from starting.
        await Assert.ThrowsAnyAsync<Exception>(() => Hub("bad").StartAsync());
        await using var hub = Hub(login.Data.TwoFAId);
        var pushed = new TaskCompletionSource<NodeServer.UserState>();
        // The handler is registered before StartAsync, so a push sent right after connecting is
        // not missed.
        hub.On<NodeServer.UserState>("OnUserStateUpdate", x => pushed.TrySetResult(x));
        await hub.StartAsync();

        Assert.True(await hub.InvokeAsync<bool>("SetStreamDelay", 100));
        Assert.True(await hub.InvokeAsync<bool>("CheckStream", "Main"));
        Assert.Equal("Paper", (await hub.InvokeAsync<SourceState[]>("GetSourceStates"))[0].Name);
        // The 3-second delay caps the wait; Assert.Same passes only if the push arrived first.
        Assert.Same(pushed.Task, await Task.WhenAny(pushed.Task, Task.Delay(3000)));
    }
}
