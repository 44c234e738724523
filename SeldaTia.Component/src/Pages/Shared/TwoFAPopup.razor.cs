/*
 * Dialog for turning on two-factor authentication. After the first render it asks the user engine
 * for a QR image and shows it above six single-digit text boxes. Typing in a box stores the last
 * digit typed at that box's index in TwoFACode, moves focus to the next box through JS interop and
 * re-renders. Confirm joins the six slots into a code and sends it to the user engine. On success
 * it closes the dialog through the cascaded reference; on failure it shows the engine's error in
 * the snackbar.
 */
using System.Threading.Tasks;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared;

public class TwoFAPopup : ComponentBase
{
    /// <summary>
    /// One slot per input box, indexed 0 to 5. Unfilled slots hold the default char, which GetDigit
    /// renders as an empty box.
    /// </summary>
    public char[] TwoFACode = new char[6];
    
    private CurrentUser _currentUser;
    private string QRImage;
    private bool IsBusy;
    
    /// <summary>
    /// Cascaded by MudBlazor when the component is opened as a dialog; used only to close it after
    /// success.
    /// </summary>
    [CascadingParameter]
    public IDialogReference DialogReference { get; set; }

    
    [Inject]
    private UserStateProvider _provider { get; set; }
    
    [Inject]
    private ISnackbar _snack { get; set; }
    
    [Inject]
    private IUserEngine _user { get; set; }
    
    [Inject]
    private IJSRuntime _js { get; set; }


    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::MudBlazor.MudDialog>(0);
        __builder.AddAttribute(1, "Class", "border border-light border-opacity-10");
        __builder.AddAttribute(2, "DialogContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudAlert>(3);
            __builder2.AddAttribute(4, "Variant", global::MudBlazor.Variant.Filled);
            __builder2.AddAttribute(5, "Class", "mt-3");
            __builder2.AddAttribute(6, "Severity", global::MudBlazor.Severity.Success);
            __builder2.AddAttribute(7, "NoIcon", true);
            __builder2.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(9, "Scan the QR code using Google Authenticator, then enter the code to confirm.");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\n        ");
            __builder2.OpenElement(11, "div");
            __builder2.AddAttribute(12, "class", "text-center my-3");
            __builder2.OpenElement(13, "img");
            __builder2.AddAttribute(14, "height", "200");
            // QRImage stays null until the request succeeds, so at first the image has no source.
            __builder2.AddAttribute(15, "src", QRImage);
            __builder2.AddAttribute(16, "alt", "QR Code");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(17, "\n        ");
            __builder2.OpenElement(18, "div");
            __builder2.AddAttribute(19, "class", "digit-wrapper");
             for (int i = 0; i < 6; i++)
            {
                // A for loop shares one i across all iterations, so lambdas capturing i would all
                // see 6 after the loop. digitIndex gives each box its own index.
                int digitIndex = i;
            __builder2.OpenElement(20, "input");
            __builder2.AddAttribute(21, "class", "digit-input");
            __builder2.AddAttribute(22, "type", "text");
            __builder2.AddAttribute(23, "value", GetDigit(digitIndex));
            __builder2.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(24, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (e) =>
                        {
                            OnDigitInput(e.Value?.ToString(), digitIndex);
                        }));
            // Ids digit0 to digit5 are the names OnDigitInput passes to focusElement to reach the
            // next box.
            __builder2.AddAttribute(25, "id", (string)($"digit{digitIndex}"));
            __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(26, "\n        ");
            __builder2.OpenElement(27, "div");
            __builder2.AddAttribute(28, "class", "w-100 d-flex");
            __builder2.OpenComponent<global::MudBlazor.MudButton>(29);
            __builder2.AddAttribute(30, "Variant", global::MudBlazor.Variant.Outlined);
            __builder2.AddAttribute(31, "Class", "mx-auto my-2");
            __builder2.AddAttribute(32, "Color", global::MudBlazor.Color.Primary);
            __builder2.AddAttribute(33, "Disabled", (System.Boolean)(IsBusy));
            __builder2.AddAttribute(34, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Enable2FACodeAsync));
            __builder2.AddAttribute(35, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(36, "Confirm 2FA");
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
    }

    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if (firstRender)
        {
            // The first StateHasChanged renders before the slower 2FA request. The second shows
            // the QR image, or leaves it empty if the request failed.
            _currentUser = _provider.CurrentUser;
            await InvokeAsync(StateHasChanged);


            var twoFA = await _user.Get2FACode();
            if (twoFA.Success)
            {
                QRImage = twoFA.Data;
            }

            await InvokeAsync(StateHasChanged);
        }
    }

    private async void Enable2FACodeAsync()
    {
        // Builds the code from all six slots in order; only a result of exactly six characters is
        // sent.
        var str = new string(TwoFACode).Trim();
        if (string.IsNullOrEmpty(str) || str.Length != 6)
        {
            _snack.Add("Wrong code", Severity.Normal);
            return;
        }

        var request = new Enable2FARequest
        {
            AuthCode = str,
        };

        var enable2FaResponse = await _user.Enable2FA(request);
        if (enable2FaResponse.Success)
        {
            _snack.Add("TwoFA enabled successfully", Severity.Success);
            // Null-conditional, so a component not hosted as a dialog still reports success
            // without throwing.
            DialogReference?.Close();
        }
        else
        {
            _snack.Add(enable2FaResponse.Error, Severity.Error);
        }
    }

    /// <summary>
    /// Returns the stored digit as text, or an empty string for a slot without a digit, which keeps
    /// unfilled boxes blank.
    /// </summary>
    private string GetDigit(int index)
    {
        if (char.IsDigit(TwoFACode[index]))
        {
            return TwoFACode[index].ToString();
        }
        return string.Empty;
    }

    private async void OnDigitInput(string input, int index)
    {
        // Uses the box's last character. Typing 7 into a box already showing 3 gives input "37"
        // and stores 7. Empty input or a non-digit last character leaves the slot unchanged.
        if (string.IsNullOrEmpty(input) || !char.IsDigit(input[input.Length - 1]))
        {
            return;
        }

        TwoFACode[index] = input[input.Length - 1];
        // Index 5 is the last box, so focus moves on only from boxes 0 to 4.
        if (index < 5)
        {
            var nextDigit = $"digit{index + 1}";
            await _js.InvokeVoidAsync("focusElement", nextDigit);
        }

        // Re-renders after a 100 ms pause, so the box shows the single stored digit.
        await Task.Delay(100);
        await InvokeAsync(StateHasChanged);
    }
}
