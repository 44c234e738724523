/*
 * Exercises the sign-in pages through bunit against the node server fixture: registration, login
 * and roles, the redirect of an already signed-in user, a wrong password, the two-factor step,
 * forgot password and logout. Each test renders a page, fills its inputs, clicks its submit input
 * and then polls the navigation URI, the snackbar or the server's user state. SignIn only submits
 * the form; each caller waits for the outcome itself.
 */
using Bunit;
using Lanrafen.Tests.Server;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using OtpNet;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Home;

namespace Lanrafen.Tests.Ui;

public class SignInTests(NodeServerFixture server) : UiContext(server)
{
    /// <summary>
    /// Uses Input, which fires oninput, so the Login button's enabled state follows the typing; the
    /// email field is awaited because the form may appear only after the page has loaded.
    /// </summary>
    private IRenderedComponent<LoginPage> SignIn(string email, string password)
    {
        var page = Render<LoginPage>();
        page.WaitForElement("input[type=email]", Wait).Input(email);
        page.Find("input[type=password]").Input(password);
        page.Find("input[value=Login]").Click();
        return page;
    }

    [Fact]
    public async Task Register_CreatesAUserThatWaitsForTheAdmin()
    {
        var page = Render<Register>();
        page.Find("input[placeholder='First Name']").Change("Reg");
        page.Find("input[type=email]").Change("new.user@test.local");
        page.FindAll("input[type=password]")[0].Change("secret-1");
        page.FindAll("input[type=password]")[1].Change("secret-1");
        page.Find("input[value=Register]").Click();

        // Registration is checked on the server's state: the user must exist but must not yet be
        // accepted.
        await Until(() => Server.State.FindByEmail("new.user@test.local") != null);
        Assert.False(Server.State.FindByEmail("new.user@test.local").IsAccepted);
    }

    [Fact]
    public async Task Login_LeadsToAppAndGivesTheUserItsRoles()
    {
        SignIn("admin@lanrafen.local", "admin-pass");

        await Until(() => Uri.EndsWith("/app"));
        // Roles and the name are read from the AuthenticationStateProvider after the redirect, so
        // they come from the signed-in state and not from the form.
        var state = await Services.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync();
        Assert.True(state.User.IsInRole("Admin"));
        Assert.Equal("admin@lanrafen.local", state.User.Identity.Name);
    }

    [Fact]
    public async Task LoginPage_SendsASignedInUserToAFreshlyLoadedAppInItsPlace()
    {
        // The session is signed in through the engine before the login page renders, so the page
        // itself has to move on to /app.
        Assert.True((await Services.GetRequiredService<IUserEngine>().Login(new Lanrafen.Model.Node.LoginRequest { Email = "trader@lanrafen.local", Password = "trader-pass" })).Success);
        Render<LoginPage>();

        await Until(() => Uri.EndsWith("/app"));
        // Back must not find /login under an /app that runs in the same session (leaving it disposes its HttpClient).
        var redirect = Services.GetRequiredService<Bunit.TestDoubles.BunitNavigationManager>().History.Single();
        Assert.True(redirect.Options.ForceLoad && redirect.Options.ReplaceHistoryEntry);
    }

    [Fact]
    public async Task Login_ShowsTheServersErrorForAWrongPasswordAndNeedsBothFields()
    {
        var page = Render<LoginPage>();
        page.WaitForElement("input[type=email]", Wait).Input("trader@lanrafen.local");
        // With only the email filled in, Login stays disabled.
        Assert.True(page.Find("input[value=Login]").HasAttribute("disabled"));

        // SignIn renders a second LoginPage; its error must show and the URI must not reach /app.
        SignIn("trader@lanrafen.local", "wrong");

        var snackbar = Services.GetRequiredService<ISnackbar>();
        await Until(() => snackbar.ShownSnackbars.Any(s => s.Message.Contains("Wrong email or password")));
        Assert.DoesNotContain("/app", Uri);
    }

    [Fact]
    public async Task TwoFactorStep_VerifiesTheAuthenticatorCodeAfterAWrongOne()
    {
        var email = await Server.AcceptedUser(new Random(5));
        // Giving the user a 20-byte random Base32 secret makes the login stop at the six-box code
        // step.
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        Server.State.FindByEmail(email).TwoFASecret = secret;

        var page = SignIn(email, "pw-" + email);
        page.WaitForElement("#digit5", Wait);
        var code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
        var snackbar = Services.GetRequiredService<ISnackbar>();
        // The first entry shifts every digit up by one modulo 10, so "093519" becomes "104620" and
        // differs from the real code in every position; the real code follows.
        foreach (var typed in new[] { new string(code.Select(c => (char)('0' + (c - '0' + 1) % 10)).ToArray()), code })
        {
            // Each character goes into its own box, #digit0 to #digit5, through the renderer's
            // dispatcher.
            for (int i = 0; i < 6; i++) await page.InvokeAsync(() => page.Find($"#digit{i}").Input(typed[i].ToString()));
            page.Find("input[value='Verify Code']").Click();
            // The wait comes only after the wrong code, so the real code is typed once the first
            // attempt has been rejected with an error.
            if (typed != code) await Until(() => snackbar.ShownSnackbars.Any(s => s.Message == "Wrong code" && s.Severity == Severity.Error));
        }

        await Until(() => Uri.EndsWith("/app"));
        Assert.True((await Services.GetRequiredService<IUserEngine>().GetCurrentUser()).Success);
    }

    [Fact]
    public async Task ForgotPassword_ShowsTheNodesAnswer()
    {
        var page = Render<ForgotPassword>();
        var snackbar = Services.GetRequiredService<ISnackbar>();
        // An empty email, an unknown email and a known email must each produce exactly their own
        // message.
        foreach (var (email, answer) in new[] { ("", "Email is required"), ("nobody@test.local", "No user with this email"),
                     ("trader@lanrafen.local", "Password reset requested for trader@lanrafen.local; no mail is sent from this node") })
        {
            page.Find("input[type=email]").Change(email);
            page.Find("input[value=Submit]").Click();
            await Until(() => snackbar.ShownSnackbars.Any(s => s.Message == answer));
        }
    }

    [Fact]
    public async Task Logout_ClearsTheToken()
    {
        SignIn("trader@lanrafen.local", "trader-pass");
        await Until(() => Uri.EndsWith("/app"));
        var user = Services.GetRequiredService<IUserEngine>();
        Assert.True((await user.GetCurrentUser()).Success);

        // Rendering LogoutPage signs the user out. It must lead to /login, make GetCurrentUser
        // fail and call localStorage.clear over JS interop.
        Render<LogoutPage>();

        await Until(() => Uri.EndsWith("/login"));
        Assert.False((await user.GetCurrentUser()).Success);
        JSInterop.VerifyInvoke("localStorage.clear");
    }
}
