/*
 * A layout that renders Body inside a centered container over a background image. It first loads
 * the Font Awesome and identity stylesheets and the reCAPTCHA script. All of this markup is
 * emitted as literal HTML, so the partial tag reaches the browser as written and is not processed
 * by Razor.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeldaTia.Component.Pages.Shared;

public class AreaLayout : LayoutComponentBase
{
    /// <summary>
    /// The sequence numbers 0 to 7 must stay fixed per call so the renderer can diff frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<link rel=\"stylesheet\" href=\"_content/SeldaTia.Component/lib/fontawesome/css/all.min.css\">\n<link rel=\"stylesheet\" href=\"_content/SeldaTia.Component/css/identity.css\">\n<script src=\"https://www.google.com/recaptcha/api.js\" async defer></script>\n");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "main d-grid");
        __builder.AddAttribute(3, "style", "background-image:url(_content/SeldaTia.Component/images/head-top-bg.png)");
        __builder.AddMarkupContent(4, "<partial name=\"_CookieConsentPartial\" optional></partial>\n    ");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "m-auto");
        __builder.AddContent(7, Body);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
