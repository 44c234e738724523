// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Mvc;
using OtpNet;
using QRCoder;

namespace NodeServer.Controllers;

/// <summary>
/// IUserEngine. The bearer token of a finished sign-in travels in CurrentUser.TwoFAId; while a
/// second factor is still needed (Require2FA) TwoFAId is the id that Verify2FA takes instead.
/// </summary>
public class UserController(NodeState state, ILogger<UserController> log) : NodeController(state)
{
    [HttpPost]
    public ActionResponse<bool> Register([FromBody] RegisterRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrEmpty(request.Password))
            return new ActionResponse<bool>("Email and password are required");
        if (request.Password != request.PasswordConfirm) return new ActionResponse<bool>("Passwords do not match");
        lock (State.Users)
        {
            if (State.FindByEmail(request.Email) != null) return new ActionResponse<bool>("Email is already registered");
            State.AddUser(new NodeUser { Email = request.Email.Trim(), FirstName = request.FirstName, LastName = request.LastName, Password = request.Password });
        }
        log.LogInformation("Registered {Email}; waiting for {Admin}", request.Email, State.Settings.AcceptingAdmin);
        State.Notify(State.Settings.AcceptingAdmin, "New user", $"{request.Email} registered and waits for acceptance");
        return new ActionResponse<bool>(true);
    }

    [HttpPost]
    public ActionResponse<CurrentUser> Login([FromBody] LoginRequest request)
    {
        var user = State.FindByEmail(request.Email);
        if (user == null || !State.CheckPassword(user, request.Password)) return new ActionResponse<CurrentUser>("Wrong email or password");
        if (!user.IsAccepted) return new ActionResponse<CurrentUser>($"Account waits for acceptance by {State.Settings.AcceptingAdmin}");
        log.LogInformation("Login {Email}", user.Email);
        if (user.TwoFASecret == null) return new ActionResponse<CurrentUser>(user.ToCurrentUser(State.IssueToken(user)));
        var pending = user.ToCurrentUser(null);
        pending.TwoFAId = State.IssuePending2FA(user);
        return new ActionResponse<CurrentUser>(pending);
    }

    [HttpPost]
    public ActionResponse<CurrentUser> Verify2FA([FromBody] Login2FARequest request)
    {
        var user = State.FindPending2FA(request.Token);
        if (user == null) return new ActionResponse<CurrentUser>("Sign-in expired, log in again");
        if (!CodeMatches(user.TwoFASecret, request.AuthCode)) return new ActionResponse<CurrentUser>("Wrong code");
        State.TakePending2FA(request.Token);
        return new ActionResponse<CurrentUser>(user.ToCurrentUser(State.IssueToken(user)));
    }

    /// <summary>No mail service stands behind this node: a known user's request is logged, no mail is sent.</summary>
    [HttpPost]
    public ActionResponse<string> ForgotPassword([FromBody] string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return new ActionResponse<string>("Email is required");
        var user = State.FindByEmail(email);
        if (user == null) return new ActionResponse<string>("No user with this email");
        var line = $"Password reset requested for {user.Email}; no mail is sent from this node";
        log.LogInformation("{Line}", line);
        return new ActionResponse<string>(line, null);
    }

    /// <summary>Makes a new secret for the caller and answers it as a QR image (PNG data URL).</summary>
    [HttpGet]
    public ActionResponse<string> Get2FACode()
    {
        var user = Caller;
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        lock (user) user.PendingSecret = secret;
        var issuer = Uri.EscapeDataString(State.Settings.NodeName);
        var uri = $"otpauth://totp/{issuer}:{Uri.EscapeDataString(user.Email)}?secret={secret}&issuer={issuer}";
        var png = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q)).GetGraphic(5);
        // Not the (string) constructor: with T = string that one means an error.
        return new ActionResponse<string>("data:image/png;base64," + Convert.ToBase64String(png), null);
    }

    [HttpPost]
    public ActionResponse<bool> Enable2FA([FromBody] Enable2FARequest request)
    {
        var user = Caller;
        lock (user)
        {
            if (!CodeMatches(user.PendingSecret, request.AuthCode)) return new ActionResponse<bool>("Wrong code");
            user.TwoFASecret = user.PendingSecret;
            user.PendingSecret = null;
        }
        return new ActionResponse<bool>(true);
    }

    /// <summary>A caller without a token is answered as signed out, not refused.</summary>
    [HttpGet]
    public ActionResponse<CurrentUser> GetCurrentUser() => Caller == null ? new("Not signed in") : new(Caller.ToCurrentUser(Token));

    /// <summary>Answers whether the request's token is signed in.</summary>
    [HttpGet]
    public ActionResponse<bool> TouchLogin() => new(Caller != null);

    [HttpPost]
    public ActionResponse<long> CheckVersion([FromBody] string os) => new(State.Settings.Version);

    /// <summary>No external sign-in service stands behind this node: the browser returns with a failure.</summary>
    [HttpGet]
    public IActionResult GoogleLogin()
    {
        var back = Uri.TryCreate(Request.Headers.Referer, UriKind.Absolute, out var referer) ? referer.GetLeftPart(UriPartial.Authority) : "";
        return Redirect(back + "/CompleteExternalLogin?Response=Invalid");
    }

    private static bool CodeMatches(string secret, string code) =>
        secret != null && code != null && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code.Trim(), out _, VerificationWindow.RfcSpecifiedNetworkDelay);
}
