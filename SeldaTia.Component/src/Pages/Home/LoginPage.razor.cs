/*
 * Drives sign-in through _currentUser. While the visitor is not authenticated, a null _currentUser
 * shows the email and password form, and a set one shows the six-box two-factor form. LoginAsync
 * sends the credentials through the injected user engine and stores the returned CurrentUser, or
 * goes straight to /app when that user has no 2FA requirement. Submit2FACodeAsync joins the digits
 * held in TwoFACode and sends them with the user's TwoFAId for verification. Visitors who are
 * already authenticated are redirected to /app by the AuthorizeView.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using System.Linq;

namespace SeldaTia.Component.Pages.Home;

[Layout(typeof(AreaLayout))]
[Route("/login")]
public class LoginPage: ComponentBase
{
    [Inject] IJSRuntime _js { get; set; }
    [Inject] IDialogService _dialog { get; set; }
    [Inject] NavigationManager _nav { get; set; }
    [Inject] ISnackbar _snack { get; set; }
    [Inject] IUserEngine _user { get; set; }

    /// <summary>
    /// Bound by oninput in RenderSignIn, so it holds the email and password as typed, and its
    /// IsModelValid decides whether the Login button is live.
    /// </summary>
    public LoginRequest loginRequest = new LoginRequest();

    private bool IsBusy = false;
    /// <summary>
    /// Null until a login succeeds; once set, RenderNotAuthorized switches from the sign-in form to
    /// the two-factor form.
    /// </summary>
    private CurrentUser _currentUser;

    /// <summary>
    /// One slot per digit box; slots start as '\0' and only ever receive characters that pass
    /// char.IsDigit.
    /// </summary>
    public char[] TwoFACode = new char[6];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers stay unique across all render methods of this component: 2–3 live in
        // RenderAuthorized and 5 onward in the not-authorized branches. Both fragments ignore
        // their context argument.
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderAuthorized));
        builder.AddAttribute(4, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => RenderNotAuthorized));
        builder.CloseComponent();
    }

    private void RenderAuthorized(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RedirectComponent>(2);
        builder.AddComponentParameter(3, "Page", "/app");
        builder.CloseComponent();
    }

    private void RenderNotAuthorized(RenderTreeBuilder builder)
    {
        if (_currentUser == null)
        {
            RenderSignIn(builder);
        }
        else
        {
            RenderTwoFactor(builder);
        }
    }

    private void RenderSignIn(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card p-3 h-auto border-dark");
        builder.AddAttribute(7, "style", "width:auto");
        builder.AddMarkupContent(8, "<div class=\"card-header d-flex\"><h3>Sign In</h3></div>");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "input-group form-group");
        builder.AddMarkupContent(13, "<div class=\"input-group-prepend\"><span class=\"input-group-text h-100\"><i class=\"fas fa-user\"></i></span></div>");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "enterkeyhint", "next");
        builder.AddAttribute(16, "type", "email");
        builder.AddAttribute(17, "class", "form-control");
        builder.AddAttribute(18, "autocomplete", "on");
        builder.AddAttribute(19, "aria-required", "true");
        builder.AddAttribute(20, "placeholder", "name@example.com");
        builder.AddAttribute(21, "value", BindConverter.FormatValue(loginRequest.Email));
        // Uses oninput rather than onchange, so IsModelValid is checked again as the user types
        // and the Login button can enable without leaving the field.
        builder.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => loginRequest.Email = value, loginRequest.Email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "input-group form-group mt-2");
        builder.AddMarkupContent(26, "<div class=\"input-group-prepend\"><span class=\"input-group-text h-100\"><i class=\"fas fa-key\"></i></span></div>");
        builder.OpenElement(27, "input");
        // Enter in the password box submits through LoginAsync; other keys do nothing here.
        builder.AddAttribute(28, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Enter));
        builder.AddAttribute(29, "type", "password");
        builder.AddAttribute(30, "class", "form-control");
        builder.AddAttribute(31, "autocomplete", "on");
        builder.AddAttribute(32, "aria-required", "true");
        builder.AddAttribute(33, "placeholder", "password");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(loginRequest.Password));
        builder.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => loginRequest.Password = value, loginRequest.Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "form-group d-flex flex-column");
        if (loginRequest.IsModelValid)
        {
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoginAsync));
            builder.AddAttribute(42, "value", "Login");
            builder.AddAttribute(43, "class", "btn my-2 mx-auto login_btn");
            builder.CloseElement();
        }
        else
        {
            // When the model is invalid, a static disabled button is emitted as markup, with no
            // click handler.
            builder.AddMarkupContent(44, "<input type=\"button\" disabled value=\"Login\" class=\"btn my-2 mx-auto login_btn\">");
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "card-footer");

        builder.OpenElement(48, "form");
        builder.AddAttribute(49, "id", "external-account");
        builder.AddAttribute(50, "asp-page", "./ExternalLogin");
        builder.AddAttribute(51, "method", "post");
        builder.AddAttribute(52, "class", "row");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "col-md-6 col-sm-12 d-flex justify-content-center");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        // forceLoad true leaves the Blazor app and has the browser request the server endpoint as
        // a full page load.
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _nav.NavigateTo("/api/user/GoogleLogin", true)));
        builder.AddAttribute(58, "value", "Google");
        builder.AddAttribute(59, "style", "width:230px");
        builder.AddAttribute(60, "class", "google-button border border-light border-opacity-25 mx-auto my-1");
        builder.AddMarkupContent(61, "<img src=\"https://img.icons8.com/color/48/000000/google-logo.png\" alt=\"Google Logo\" width=\"24\" height=\"24\">\n                                Sign in with Google\n                            ");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "col-md-6 col-sm-12 d-flex justify-content-center");
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _nav.NavigateTo("/api/user/GoogleLogin", true)));
        builder.AddAttribute(67, "type", "button");
        builder.AddAttribute(68, "style", "width:230px");
        builder.AddAttribute(69, "value", "Facebook");
        builder.AddAttribute(70, "class", "facebook-button border border-light border-opacity-25 mx-auto my-1");
        builder.AddMarkupContent(71, "<img src=\"https://img.icons8.com/color/48/000000/facebook-new.png\" alt=\"Facebook Logo\" width=\"24\" height=\"24\">\n                                Sign in with Facebook\n                            ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "d-flex justify-content-center links mt-3");
        builder.AddMarkupContent(75, "Don't have an account? ");
        builder.OpenComponent<MudLink>(76);
        builder.AddComponentParameter(77, "Href", "/Register");
        builder.AddAttribute(78, "ChildContent", (RenderFragment)(content => content.AddContent(79, "Sign Up")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "d-flex justify-content-center");
        builder.OpenComponent<MudLink>(83);
        builder.AddComponentParameter(84, "Href", "/ForgotPassword");
        builder.AddAttribute(85, "ChildContent", (RenderFragment)(content => content.AddContent(86, "Forgot your password?")));
        builder.CloseComponent();
        builder.CloseElement();

        if (IsBusy)
        {
            builder.OpenComponent<MudProgressLinear>(87);
            builder.AddComponentParameter(88, "Indeterminate", true);
            builder.AddComponentParameter(89, "Color", Color.Primary);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Reached only when _currentUser is set; when Require2FA is false the card body stays empty.
    /// </summary>
    private void RenderTwoFactor(RenderTreeBuilder builder)
    {
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "card p-3 h-auto border-dark");
        builder.AddAttribute(92, "style", "width:auto");
        builder.AddMarkupContent(93, "<div class=\"card-header d-flex\"><h3>Two-Factor Authentication</h3></div>");

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "card-body");
        if (_currentUser.Require2FA)
        {
            builder.OpenComponent<MudAlert>(96);
            builder.AddComponentParameter(97, "Variant", Variant.Filled);
            builder.AddComponentParameter(98, "Severity", Severity.Error);
            builder.AddComponentParameter(99, "NoIcon", true);
            builder.AddAttribute(100, "ChildContent", (RenderFragment)(content => content.AddContent(101, "Please enter the 6-digit code from your authenticator app.")));
            builder.CloseComponent();

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "digit-wrapper");
            // Each of the six boxes reuses sequence numbers 104–110 and the diff pairs them by
            // order; their ids digit0 to digit5 are what OnDigitInput uses to move focus.
            for (int i = 0; i < 6; i++)
            {
                // Copies the loop variable so each lambda keeps its own position; capturing i
                // directly would leave every handler with its final value 6, past the end of
                // TwoFACode.
                int index = i;
                builder.OpenElement(104, "input");
                builder.AddAttribute(105, "class", "digit-input");
                builder.AddAttribute(106, "type", "text");
                builder.AddAttribute(107, "maxlength", "1");
                builder.AddAttribute(108, "value", GetDigit(index));
                // A plain ChangeEventArgs handler instead of a binder, because the text has to be
                // filtered down to one digit before it reaches TwoFACode.
                builder.AddAttribute(109, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnDigitInput(e.Value?.ToString(), index)));
                builder.AddAttribute(110, "id", $"digit{index}");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "form-group d-flex " + (IsBusy ? "disabled" : ""));
            builder.OpenElement(114, "input");
            builder.AddAttribute(115, "type", "button");
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit2FACodeAsync));
            builder.AddAttribute(117, "value", "Verify Code");
            builder.AddAttribute(118, "class", "btn my-2 mx-auto login_btn");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "card-footer");
        if (IsBusy)
        {
            builder.OpenComponent<MudProgressLinear>(122);
            builder.AddComponentParameter(123, "Indeterminate", true);
            builder.AddComponentParameter(124, "Color", Color.Primary);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wired as an Action, so the framework re-renders only after the synchronous part up to the
    /// first await; later changes need the explicit StateHasChanged at the end.
    /// </summary>
    private async void LoginAsync()
    {
        // Stops a second submit while one is running, for example Enter followed quickly by a
        // click.
        if (IsBusy) return;
        IsBusy = true;

        var res = await _user.Login(loginRequest);
        if (res.Success)
        {
            _currentUser = res.Data;
            // Without 2FA the flow ends here: the page reloads at /app and the method returns
            // early, so IsBusy stays true until the reload.
            if (!_currentUser.Require2FA)
            {
                _snack.Add("2FA is not enabled. Enable it from top right menu", Severity.Error);
                //wait for a second before redirecting
                await Task.Delay(1000);
                _nav.NavigateTo("/app", true);
                return;
            }
        }
        else
        {
            _snack.Add(res.Error, Severity.Error);
        }
        IsBusy = false;
        // Re-renders so the two-factor form replaces the sign-in form once _currentUser is set, or
        // so the progress bar clears after a failure.
        StateHasChanged();
    }

    public void Enter(KeyboardEventArgs e)
    {
        // Compares physical key codes, so both the main Enter key and the keypad Enter submit.
        if (e.Code == "Enter" || e.Code == "NumpadEnter")
        {
            LoginAsync();
        }
    }

    /// <summary>
    /// Gives an empty box for any unfilled slot, so the '\0' defaults never show in an input.
    /// </summary>
    private string GetDigit(int index)
    {
        if (char.IsDigit(TwoFACode[index]))
        {
            return TwoFACode[index].ToString();
        }
        else
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Keeps only the last character of the box's text, and only if it is a digit; any other
    /// character leaves TwoFACode unchanged.
    /// </summary>
    private async void OnDigitInput(string? input, int index)
    {
        // Clearing a box arrives as an empty string and returns here, so that slot keeps its
        // previous digit.
        if (string.IsNullOrEmpty(input))
            return;

        if (char.IsDigit(input[input.Length - 1]))
        {
            TwoFACode[index] = input[input.Length - 1];

            // Move focus to the next input if it exists
            if (index < TwoFACode.Length - 1)
            {
                var nextElementId = $"digit{index + 1}";
                // Relies on a page-level JavaScript function named focusElement and on the digitN
                // ids set in RenderTwoFactor.
                await _js.InvokeVoidAsync("focusElement", nextElementId);
            }
            await Task.Delay(100);
            // InvokeAsync puts the re-render back on the renderer's dispatcher, because this
            // method resumes after its awaits outside any framework-run callback.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async void Submit2FACodeAsync()
    {
        // Unfilled slots stay '\0', which Trim does not remove, so the string is always six
        // characters long; with only boxes 0–4 filled it is '12345\0' and fails the all-digit test
        // below.
        string _2FACode = new string(TwoFACode).Trim();
        // Anything but exactly six digits gets a snackbar at the default severity and sends
        // nothing to the engine.
        if(string.IsNullOrEmpty(_2FACode) || _2FACode.Length != 6 || !_2FACode.All(char.IsDigit))
        {
            _snack.Add("Wrong code");
            return;
        }

        // Token carries the TwoFAId that Login returned, so this request depends on _currentUser
        // still being set.
        Login2FARequest login2FARequest = new Login2FARequest()
        {
            AuthCode = _2FACode,
            Token = _currentUser.TwoFAId,
        };

        var res = await _user.Verify2FA(login2FARequest);
        if(res.Success)
        {
            _nav.NavigateTo("/app", true);
        }
        else
        {
            // On failure the digits stay in TwoFACode, so the user can fix a box and submit again.
            _snack.Add(res.Error, Severity.Error);
        }
    }
}
