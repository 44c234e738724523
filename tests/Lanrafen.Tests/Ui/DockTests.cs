/*
 * Drives the dock app component Main, its golden-layout panels and its settings dialogs with
 * bUnit, checking each outcome in the node server's per-user state. No golden-layout script runs.
 * The tests read the dock's recorded JS calls (Calls), and JSInterop setups answer saveLayout and
 * getConfig so that a save sees a two-panel row. Dialogs open through IDialogService into the
 * shared MudDialogProvider, while menus and selects render into the MudPopoverProvider. Each step
 * therefore queries _dialogs or _popovers depending on where its element appears. Each test signs
 * in through SignInNewUser with its own seed.
 */
using System.Text.Json;
using Bunit;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using Lanrafen.Tests.Server;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using NodeServer;
using OtpNet;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.Dashboard;
using SeldaTia.Component.Pages.DockApp.Orders;
using SeldaTia.Component.Pages.DockApp.Settings;
using SeldaTia.Component.Pages.Shared;

namespace Lanrafen.Tests.Ui;

/// <summary>The dock app at /app (Main) and its settings dialogs, against the stand-in node.</summary>
public class DockTests : UiContext
{
    /// <summary>
    /// Kept so tests can search each provider's markup: dialog content renders under _dialogs,
    /// menus and popovers under _popovers.
    /// </summary>
    private readonly IRenderedComponent<MudPopoverProvider> _popovers;
    private readonly IRenderedComponent<MudDialogProvider> _dialogs;

    public DockTests(NodeServerFixture server) : base(server)
    {
        _popovers = Render<MudPopoverProvider>();
        _dialogs = Render<MudDialogProvider>();
    }

    /// <summary>Opens a dialog the way the dock's menus do, through the dialog service.</summary>
    private async Task Show<T>(DialogParameters parameters = null) where T : Microsoft.AspNetCore.Components.IComponent
    {
        // ShowAsync is called on the dialog provider's dispatcher with an empty title, and with
        // empty parameters when none are given.
        await _dialogs.InvokeAsync(() => Services.GetRequiredService<IDialogService>().ShowAsync<T>("", parameters ?? []));
    }

    private async Task<IRenderedComponent<Main>> Dock(string layout = null)
    {
        // Counts earlier createGoldenLayout calls, so the wait below ends on this render's call
        // and not on one from an earlier Main.
        var before = Calls("createGoldenLayout").Count();
        // layout is passed as CurrentLayout, and is null when no layout is named.
        var main = Render<Main>(p => p.Add(x => x.CurrentLayout, layout));
        await Until(() => Calls("createGoldenLayout").Count() > before);
        return main;
    }

    /// <summary>The panels the dock handed to golden-layout.</summary>
    private List<WebContainer> Added() => Calls("addLayout").Select(x => JsonSerializer.Deserialize<WebContainer>((string)x.Arguments[1])).ToList();

    private async Task<IRenderedComponent<Main>> DockWithTwoPanels()
    {
        var main = await Dock();
        // Each open is awaited until its panel has been handed to golden-layout, so the two
        // containers arrive in order.
        await main.InvokeAsync(() => main.Instance.OpenContainer(typeof(OrdersPanel)));
        await Until(() => Added().Count == 1);
        await main.InvokeAsync(() => main.Instance.OpenContainer(typeof(TradesPanel)));
        await Until(() => Added().Count == 2);
        // golden-layout hands its configuration back with the two panels side by side in a row
        var config = JsonSerializer.Serialize(new { content = new[] { new { type = "row", content = Added() } } });
        // saveLayout reports success; getConfig answers the two-panel configuration when its
        // second argument is 0, and null for any higher value.
        JSInterop.Setup<bool>("saveLayout", _ => true).SetResult(true);
        JSInterop.Setup<string>("getConfig", x => (int)x.Arguments[1] == 0).SetResult(config);
        JSInterop.Setup<string>("getConfig", x => (int)x.Arguments[1] > 0).SetResult(null);
        return main;
    }

    [Fact]
    public async Task PanelMenu_AddsTwoDifferentPanelsToTheDock()
    {
        await SignInNewUser(1);
        var main = await DockWithTwoPanels();

        // Panels are recorded by the full type name of their component and by their title.
        Assert.Equal([typeof(OrdersPanel).FullName, typeof(TradesPanel).FullName], Added().Select(x => x.componentState.panelType));
        Assert.Equal(["Orders", "Trades"], Added().Select(x => x.componentState.title));
        // each panel renders into the element golden-layout adopts by the container's id
        Assert.All(Added(), x => Assert.NotNull(main.Find($"[id='{x.id}']").QuerySelector(".w-100, div")));
    }

    [Fact]
    public async Task Layout_IsSavedASecondIsSwitchedToAndTheFirstComesBackWithItsPanels()
    {
        var user = await SignInNewUser(2);
        var main = await DockWithTwoPanels();

        // SaveSettings posts the layout read through getConfig; the wait ends when the user's
        // single stored layout holds the Trades panel.
        await main.InvokeAsync(main.Instance.SaveSettings);
        await Until(() => user.Layouts.Values.Single().RawWebLayout.Contains(typeof(TradesPanel).FullName));

        var layouts = Render<LayoutPage>();
        // The layout page lists the one saved layout as a single input.
        layouts.WaitForAssertion(() => Assert.Single(layouts.FindAll("input")), Wait);
        // Add New creates a second layout on the server, named "Layout 1".
        layouts.FindAll("button").Single(x => x.TextContent.Contains("Add New")).Click();
        await Until(() => user.Layouts.Count == 2);
        var second = user.Layouts.Values.Single(x => x.Name == "Layout 1");

        // Opening the second layout is observed as a localStorage.setItem call carrying its name;
        // the page stays at /app.
        await main.InvokeAsync(() => main.Instance.OpenLayout(second.Name));
        await Until(() => Calls("localStorage.setItem").Any(x => JsonSerializer.Serialize(x.Arguments).Contains("Layout 1")));
        Assert.EndsWith("/app", Uri);

        // A fresh Main with CurrentLayout "Default" must restore the first layout. The
        // configuration passed to createGoldenLayout holds the Orders panel, and one Orders and
        // one Trades panel render.
        var reloaded = await Dock("Default");
        var restored = (string)Calls("createGoldenLayout").Last().Arguments[1];
        Assert.Contains(typeof(OrdersPanel).FullName, restored);
        reloaded.WaitForAssertion(() => Assert.Equal((1, 1), (reloaded.FindComponents<OrdersPanel>().Count, reloaded.FindComponents<TradesPanel>().Count)), Wait);
    }

    [Fact]
    public async Task GridColumns_AreEditedAndSavedAsAGridTemplate()
    {
        var user = await SignInNewUser(3);
        // Two columns are given, and the container's componentState names the Orders panel, whose
        // type becomes the template's type.
        await Show<EditTabDialog>(new DialogParameters
        {
            ["Items"] = new[] { new UIGridConfig { field = "Symbol" }, new UIGridConfig { field = "Price" } },
            ["WebContainer"] = new WebContainer { componentState = new WebComponent("a1", "Orders", typeof(OrdersPanel).FullName) },
        });

        _dialogs.WaitForAssertion(() => Assert.Equal(2, _dialogs.FindAll("input[type=checkbox]").Count), Wait);
        // Each step waits for what the one before rendered (the dialog and its popovers render as they open).
        _dialogs.WaitForAssertion(() => _dialogs.FindAll("input[type=checkbox]")[1].Change(false), Wait);
        _dialogs.WaitForAssertion(() => Assert.False(_dialogs.FindComponents<MudCheckBox<bool>>()[1].Instance.Value), Wait);
        // The dialog's menu opens a popover holding Add Template; the name field and Save live in
        // that popover.
        _dialogs.WaitForAssertion(() => _dialogs.Find(".mud-menu button").Click(), Wait);
        _popovers.WaitForAssertion(() => _popovers.FindAll(".mud-menu-item").Single(x => x.TextContent.Contains("Add Template")).Click(), Wait);
        _popovers.WaitForAssertion(() => _popovers.Find("input").Change("Compact"), Wait);
        _popovers.WaitForAssertion(() => Assert.Contains(_popovers.FindComponents<MudTextField<string>>(), x => x.Instance.Text == "Compact"), Wait);
        _popovers.WaitForAssertion(() => _popovers.FindAll("button").Single(x => x.TextContent.Contains("Save")).Click(), Wait);

        await Until(() => user.GridTemplates.Count == 1);
        var template = user.GridTemplates.Values.Single();
        Assert.Equal(("Compact", typeof(OrdersPanel).FullName), (template.Name, template.TemplateType));
        // ColumnDefination is stored as the JSON of the column array: Symbol stays visible and
        // Price is hidden.
        var columns = JsonSerializer.Deserialize<UIGridConfig[]>(template.ColumnDefination);
        Assert.Equal([false, true], columns.Select(x => x.hidden));

        // Opened again, the dialog lists the saved template as soon as its fetch returns.
        await Show<EditTabDialog>(new DialogParameters
        {
            ["Items"] = new[] { new UIGridConfig { field = "Symbol" } },
            ["WebContainer"] = new WebContainer { componentState = new WebComponent("a2", "Orders", typeof(OrdersPanel).FullName) },
        });
        // Index 1 selects the dialog opened second, since the first is still in the provider.
        _dialogs.WaitForAssertion(() => Assert.Equal("Compact", _dialogs.FindComponents<EditTabDialog>()[1].FindComponents<MudSelectItem<GridTemplate>>().Single().Instance.Value.Name), Wait);
    }

    [Fact]
    public async Task Settings_AreSavedAndReadBack()
    {
        var user = await SignInNewUser(4);
        // Saved through IDashboardEngine before render, so the page must load 9 from the server.
        await Services.GetRequiredService<IDashboardEngine>().SaveSettings(new CustomSetting("TradeDuration", 9));
        var page = Render<SettingsPage>();
        page.WaitForAssertion(() => Assert.Equal("9", page.FindAll("input")[0].GetAttribute("value")), Wait);
        page.FindAll("input")[0].Change("12");
        // Waits for the bound value to reach 12 before Save, so the page posts the new number.
        page.WaitForAssertion(() => Assert.Equal(12, page.FindComponents<MudNumericField<int>>()[0].Instance.Value), Wait);
        page.FindAll("button").Single(x => x.TextContent.Contains("Save")).Click();
        // The server stores the value in IntData under the same key.
        await Until(() => user.Settings.TryGetValue("TradeDuration", out var s) && s.IntData == 12);

        var again = Render<SettingsPage>();
        again.WaitForAssertion(() => Assert.Equal("12", again.FindAll("input")[0].GetAttribute("value")), Wait);
    }

    [Fact]
    public async Task LayoutBackup_IsDownloadedAndUploadedAgain()
    {
        var user = await SignInNewUser(5);
        // Created through ILayoutEngine, so the downloaded backup has a layout to include.
        await Services.GetRequiredService<ILayoutEngine>().AddUpdateLayoutRoot(new LayoutRoot { Name = "Trading", RawWebLayout = "{\"content\":[]}" });
        var page = Render<SettingsPage>();
        // Counts earlier downloads, so the wait ends on this click's call.
        var download = Calls("downloadFileFromStream").Count();
        page.WaitForAssertion(() => page.FindAll("button").Single(x => x.TextContent.Contains("Download Config")).Click(), Wait);
        await Until(() => Calls("downloadFileFromStream").Count() > download);
        // The second argument is the DotNetStreamReference whose stream holds the backup text.
        var stream = (Microsoft.JSInterop.DotNetStreamReference)Calls("downloadFileFromStream").Last().Arguments[1];
        var backup = await new StreamReader(stream.Stream).ReadToEndAsync();
        Assert.Contains("Trading", backup);

        // Clearing the server's layouts means the Trading layout can only come back from the
        // uploaded file.
        lock (user) user.Layouts.Clear();
        // The same backup text is uploaded through the page's InputFile.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(backup, "layout.config"));

        await Until(() => user.Layouts.Values.Any(x => x.Name == "Trading"));
    }

    /// <summary>Dock → Sources as the dashboard opens it.</summary>
    private async Task ShowSources()
    {
        await Show<SourcePopup>();
        // The popup is found under the dialog provider, where ShowAsync rendered it.
        var popup = _dialogs.FindComponent<SourcePopup>();
        // OnLoaded is called on the popup's dispatcher after it is shown.
        await popup.InvokeAsync(popup.Instance.OnLoaded);
    }

    [Fact]
    public async Task Sources_PaperTileMakesAnAccountAndOpensItsConfigAgain()
    {
        var user = await SignInNewUser(7);
        // The sign-in as the app's authentication state reads it (the editor saves under the user's name).
        await Services.GetRequiredService<Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider>().GetAuthenticationStateAsync();
        await ShowSources();
        // Clicking the Paper tile opens its editor, whose first text field takes the account
        // number.
        _dialogs.WaitForAssertion(() => _dialogs.FindAll(".mud-paper").Single(x => x.TextContent.Contains("Paper")).Click(), Wait);
        _dialogs.WaitForAssertion(() => _dialogs.Find("input").Change("PAPER-1"), Wait);
        _dialogs.WaitForAssertion(() => Assert.Equal("PAPER-1", _dialogs.FindComponents<MudTextField<string>>()[0].Instance.Value), Wait);
        _dialogs.FindAll("button").Single(x => x.TextContent.Contains("Save")).Click();
        // Saving must create the account and mark the Paper source active on the server.
        await Until(() => user.Accounts.Any(x => x.AccountNumber == "PAPER-1") && user.SourceStates["Paper"].IsActive);

        // The active tile's menu opens the stored config.
        await ShowSources();
        // With the source active, its tile sits inside a menu, and the menu's Edit Config item is
        // rendered in the popovers.
        _dialogs.WaitForAssertion(() => _dialogs.Find(".mud-menu .mud-paper").Click(), Wait);
        _popovers.WaitForAssertion(() => _popovers.FindAll(".mud-menu-item").Single(x => x.TextContent.Contains("Edit Config")).Click(), Wait);
        // The reopened editor must show the stored account number.
        _dialogs.WaitForAssertion(() => Assert.Equal("PAPER-1", _dialogs.FindComponents<MudTextField<string>>()[0].Instance.Value), Wait);
    }

    [Fact]
    public async Task Notification_IsListedAndCleared()
    {
        var user = await SignInNewUser(6);
        // The notification is added straight into server state, so the dialog must fetch it.
        Server.State.Notify(user.Email, "Fill", "AAA bought at 100");
        await Show<NotificationPage>();
        _dialogs.WaitForAssertion(() => Assert.Contains("AAA bought at 100", _dialogs.Markup), Wait);

        _dialogs.FindAll("button").Single(x => x.TextContent.Contains("Clear")).Click();

        // Clear must empty the user's list on the server, not just the dialog.
        await Until(() => user.Notifications.Count == 0);
    }

    [Fact]
    public async Task TwoFactorDialog_OfTheAccountMenuClosesAfterTheRightCode()
    {
        var user = await SignInNewUser(8);
        // The account menu's Two-factor item starts enrolment, and the server stores a
        // PendingSecret.
        Render<DashboardPanel>().Find(".mud-menu button").Click();
        _popovers.WaitForAssertion(() => _popovers.FindAll(".mud-menu-item").Single(x => x.TextContent.Contains("Two-factor")).Click(), Wait);
        await Until(() => user.PendingSecret != null);
        // Computes the current TOTP code from the Base32 pending secret with OtpNet.
        var code = new Totp(Base32Encoding.ToBytes(user.PendingSecret)).ComputeTotp();
        // The last digit input is waited for, since the dialog renders after the menu click.
        _dialogs.WaitForElement("#digit5", Wait);
        // Each of the six digits goes into its own #digitN input through the dispatcher.
        for (int i = 0; i < 6; i++) await _dialogs.InvokeAsync(() => _dialogs.Find($"#digit{i}").Input(code[i].ToString()));
        _dialogs.FindAll("button").Single(x => x.TextContent.Contains("Confirm 2FA")).Click();

        // Confirming stores the secret as TwoFASecret, after which the dialog must close.
        await Until(() => user.TwoFASecret != null);
        _dialogs.WaitForAssertion(() => Assert.Empty(_dialogs.FindComponents<TwoFAPopup>()), Wait);
    }

    [Fact]
    public async Task DrawerLinks_LoadTheirPagesAfresh()
    {
        var login = await Services.GetRequiredService<IUserEngine>().Login(new LoginRequest { Email = "admin@lanrafen.local", Password = "admin-pass" });
        Assert.True(login.Success, login.Error);
        var menu = Render<DockNavMenu>();
        // Seven links render for the admin.
        menu.WaitForAssertion(() => Assert.Equal(7, menu.FindAll("a").Count), Wait);

        // Blazor keeps in the same session (whose HttpClient leaving /app disposes) only a link that
        // opens in its own frame: one with no target or target _self.
        Assert.Equal(["/logout"], menu.FindAll("a").Where(a => a.GetAttribute("target") is null or "_self").Select(a => a.GetAttribute("href")));
    }
}
