/*
 * Shows a password-reset form that takes an email, asks the injected user engine for a reset, and
 * reports the result in a snackbar. After the first render, the component passes a .NET reference
 * to itself to a JavaScript function. That function draws a reCAPTCHA widget into the
 * google_recaptcha div and can call back into CallbackOnSuccess or CallbackOnExpired. IsBusy is
 * the one piece of state shared by the submit handler and rendering.
 */
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using System.ComponentModel;

namespace SeldaTia.Component.Pages.Home;

[Layout(typeof(AreaLayout))]
[Route("/forgotPassword")]
public class ForgotPassword: ComponentBase
{
    [Inject] IJSRuntime _js { get; set; }
    [Inject] ISnackbar _snack { get; set; }
    [Inject] IUserEngine _user { get; set; }

    // Empty, not null, until typed: a null payload would go out as a GET.
    private string Email = "";
    /// <summary>
    /// True only while ForgetPassClick awaits the engine; while it is set, an indeterminate
    /// progress bar shows under the footer links.
    /// </summary>
    private bool IsBusy = false;

    /// <summary>
    /// Sequence numbers are fixed literals so that every render produces frames the renderer's diff
    /// can line up with the previous tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card p-3 h-auto border-dark");
        builder.AddAttribute(2, "style", "width:auto");
        builder.AddMarkupContent(3, "<div class=\"card-header d-flex\"><h3>Enter your email.</h3></div>");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-body");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "input-group form-group");
        builder.AddMarkupContent(8, "<div class=\"input-group-prepend\"><span class=\"input-group-text h-100\"><i class=\"fas fa-user\"></i></span></div>");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "email");
        builder.AddAttribute(11, "class", "form-control");
        builder.AddAttribute(12, "autocomplete", "on");
        builder.AddAttribute(13, "aria-required", "true");
        builder.AddAttribute(14, "placeholder", "name@example.com");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(Email));
        // Binds on onchange, so Email changes only when the field loses focus or its value is
        // committed, not on each keystroke.
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Email = value, Email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "mt-6 form-group d-flex");
        // Left empty on purpose: the reCAPTCHA script fills this div by its id after the first
        // render, so the id must match the one passed in OnAfterRender.
        builder.AddMarkupContent(20, "<div class=\"mt-2 mx-auto\" id=\"google_recaptcha\"></div>");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ForgetPassClick));
        builder.AddAttribute(24, "value", "Submit");
        builder.AddAttribute(25, "class", "btn my-2 mx-auto login_btn");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "card-footer");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "d-flex justify-content-center links mt-3");
        builder.AddMarkupContent(31, "Don't have an account? ");
        builder.OpenComponent<MudLink>(32);
        builder.AddComponentParameter(33, "Href", "/Register");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(content => content.AddContent(35, "Sign Up")));
        builder.CloseComponent();
        builder.CloseElement();
        if (IsBusy)
        {
            builder.OpenComponent<MudProgressLinear>(36);
            builder.AddComponentParameter(37, "Indeterminate", true);
            builder.AddComponentParameter(38, "Color", Color.Primary);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Run through an EventCallback that returns a Task, so the component re-renders when the await
    /// yields and again when the task ends; that is how the progress bar appears and then goes
    /// away.
    /// </summary>
    private async Task ForgetPassClick()
    {
        IsBusy = true;
        var res = await _user.ForgotPassword(Email);
        // On success the engine's Data string is shown as info; on failure its Error string is
        // shown as an error.
        _snack.Add(res.Success ? res.Data : res.Error, res.Success ? Severity.Info : Severity.Error);
        IsBusy = false;
    }

    /// <summary>
    /// The widget is set up here, and only on the first render, because the google_recaptcha div
    /// must already be in the browser's DOM.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if(firstRender)
        {
            // The reference lets the script invoke the JSInvokable methods below on this instance.
            var dotnetHelper = DotNetObjectReference.Create(this);
            await _js.InvokeVoidAsync("googleRecaptcha", dotnetHelper, "google_recaptcha", "YOUR_RECAPTCHA_SITE_KEY");
        }
    }

    [JSInvokable, EditorBrowsable(EditorBrowsableState.Never)]
    public void CallbackOnSuccess(string response)
    {
        StateHasChanged();
    }

    [JSInvokable, EditorBrowsable(EditorBrowsableState.Never)]
    public void CallbackOnExpired(string response)
    {
        // Shows whatever text the script passes in.
        _snack.Add(response, Severity.Error);
        StateHasChanged();
    }
}
