/*
 * Renders the application root: a MudBlazor theme provider forced into dark mode, hosts for
 * popovers, dialogs and snackbars, and a router that shows each matched page behind an
 * authorization check. The theme is one MudTheme built in the constructor and kept in a field.
 * Every render passes that field through GetTheme, which sets a global dialog focus default and
 * lifts the popover z-index above the app bar before handing the theme on. The providers sit
 * beside the router rather than wrapping it.
 */
using MudBlazor;

namespace SeldaTia.Component
{
    /// <summary>
    /// Takes no parameters and injects no services, so what it renders depends only on the theme
    /// field and the current route.
    /// </summary>
    public class Routes : Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// An RGB triple with no alpha, spliced into every rgba() in the shadow scale. For example,
        /// rgba({ElevationColor},0.2) becomes rgba(105,105,105,0.2), so all shadows share one grey
        /// tint and differ only in opacity and geometry.
        /// </summary>
        private const string ElevationColor = "105,105,105";

        /// <summary>
        /// Created once per instance in the constructor and changed in place by GetTheme. The same
        /// object goes to the theme provider on every render.
        /// </summary>
        private MudBlazor.MudTheme darkTheme;

        /// <summary>
        /// The integer passed with each frame is its sequence number, which the renderer uses to
        /// diff one render against the next. Each number must stay unique and fixed within this
        /// method, including inside the nested templates.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudBlazor.MudThemeProvider>(0);
            // GetTheme runs on every render, not only the first, so its side effects repeat each
            // time. As written they are idempotent, because they only assign the same values
            // again.
            __builder.AddComponentParameter(1, "Theme", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.MudTheme>(GetTheme()));
            // Fixed at true, so the provider always applies PaletteDark from the theme.
            __builder.AddComponentParameter(2, "IsDarkMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n");
            // Hosts through which MudBlazor shows popovers, dialogs and snackbars requested from
            // any page. The popover and snackbar hosts keep library defaults.
            __builder.OpenComponent<MudBlazor.MudPopoverProvider>(4);
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\n");
            __builder.OpenComponent<MudBlazor.MudDialogProvider>(6);
            // These four values become the defaults for dialogs shown through this host: a close
            // button, full width capped at the Small breakpoint, and a centred position. A
            // dialog's own options can override them.
            __builder.AddComponentParameter(7, "CloseButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<bool>>(new System.Nullable<bool>(true)));
            __builder.AddComponentParameter(8, "MaxWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<MudBlazor.MaxWidth>>(new System.Nullable<MudBlazor.MaxWidth>(MudBlazor.MaxWidth.Small)));
            __builder.AddComponentParameter(9, "FullWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<bool>>(new System.Nullable<bool>(true)));
            __builder.AddComponentParameter(10, "Position", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<MudBlazor.DialogPosition>>(new System.Nullable<MudBlazor.DialogPosition>(MudBlazor.DialogPosition.Center)));
            __builder.CloseComponent();
            __builder.AddMarkupContent(11, "\n");
            __builder.OpenComponent<MudBlazor.MudSnackbarProvider>(12);
            __builder.CloseComponent();
            __builder.AddMarkupContent(13, "\n");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(14);
            // Routable components are found only in the assembly that contains ServiceHolder. No
            // additional assemblies are passed, so pages in any other assembly are not routed.
            __builder.AddComponentParameter(15, "AppAssembly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(ServiceHolder).Assembly));
            // Only a Found template is supplied. Its routeData carries the matched page type and
            // route parameters into both components below.
            __builder.AddAttribute(16, "Found", (System.MulticastDelegate)(Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((Microsoft.AspNetCore.Components.RouteData routeData) => (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
            {
                // Checks the matched page's authorization requirements against the cascaded
                // authentication state before rendering the page inside its layout.
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(17);
                __builder2.AddComponentParameter(18, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                // Pages that declare no layout of their own render inside MainLayout.
                __builder2.AddComponentParameter(19, "DefaultLayout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(SeldaTia.Component.Pages.MainLayout)));
                // Shown in place of the page when the user fails its authorization check. The
                // authentication state passed in as context is ignored.
                __builder2.AddAttribute(20, "NotAuthorized", (System.MulticastDelegate)(Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((Microsoft.AspNetCore.Components.Authorization.AuthenticationState context) => (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
                {
                    __builder3.AddMarkupContent(21, "<p>Not Authourized</p>");
                })));
                // Shown while the authentication state is still being resolved: full-viewport
                // markup on a black background with a muted loading heading.
                __builder2.AddAttribute(22, "Authorizing", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
                {
                    __builder3.AddMarkupContent(23, "<div class=\"vh-100 vw-100 overflow-hidden d-flex align-items-center justify-content-center bg-black\"><h5 class=\"text-muted\">Loading...</h5></div>");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(24, "\n        ");
                // After each navigation, moves keyboard focus to the first element on the new page
                // that matches the selector, here the first h1.
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(25);
                __builder2.AddComponentParameter(26, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                __builder2.AddComponentParameter(27, "Selector", (object)"h1");
                __builder2.CloseComponent();
            })));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Returns the field itself rather than a copy, so the z-index change made here stays on
        /// darkTheme. The dialog default set here is global and affects every MudBlazor dialog in
        /// the app, not only ones opened under this component.
        /// </summary>
        private MudTheme GetTheme()
        {
            // With DefaultFocus set to None, a dialog does not move focus to an element inside it
            // when it opens.
            MudGlobal.DialogDefaults.DefaultFocus = DefaultFocus.None;

            var theme = darkTheme;
            // Puts popovers one layer above the app bar so that menus and dropdowns opened near
            // the top are not drawn beneath it. For example, if AppBar is 1300, Popover becomes
            // 1301.
            theme.ZIndex.Popover = theme.ZIndex.AppBar + 1;

            return theme;
        }

        /// <summary>
        /// Builds the theme once per instance. Only shadows, the default border radius and the dark
        /// palette are set, so typography, layout sizes and the light palette keep MudBlazor
        /// defaults.
        /// </summary>
        public Routes()
        {
            // Elevation holds 26 entries, one for each elevation from 0 to 25. Each entry after
            // index 0 stacks three shadows at 0.2, 0.14 and 0.12 opacity, except the last, which
            // uses much lower opacities. OverlayDark is an eight-digit hex value whose final pair
            // is the alpha channel.
            darkTheme = new MudTheme()
            {
                Shadows = new Shadow()
                {
                    Elevation = new string[]
                    {
                        "none",
                        $"0px 2px 1px -1px rgba({ElevationColor},0.2), 0px 1px 1px 0px rgba({ElevationColor},0.14), 0px 1px 3px 0px rgba({ElevationColor},0.12)",
                        $"0px 3px 1px -2px rgba({ElevationColor},0.2), 0px 2px 2px 0px rgba({ElevationColor},0.14), 0px 1px 5px 0px rgba({ElevationColor},0.12)",
                        $"0px 3px 3px -2px rgba({ElevationColor},0.2), 0px 3px 4px 0px rgba({ElevationColor},0.14), 0px 1px 8px 0px rgba({ElevationColor},0.12)",
                        $"0px 2px 4px -1px rgba({ElevationColor},0.2), 0px 4px 5px 0px rgba({ElevationColor},0.14), 0px 1px 10px 0px rgba({ElevationColor},0.12)",
                        $"0px 3px 5px -1px rgba({ElevationColor},0.2), 0px 5px 8px 0px rgba({ElevationColor},0.14), 0px 1px 14px 0px rgba({ElevationColor},0.12)",
                        $"0px 3px 5px -1px rgba({ElevationColor},0.2), 0px 6px 10px 0px rgba({ElevationColor},0.14), 0px 1px 18px 0px rgba({ElevationColor},0.12)",
                        $"0px 4px 5px -2px rgba({ElevationColor},0.2), 0px 7px 10px 1px rgba({ElevationColor},0.14), 0px 2px 16px 1px rgba({ElevationColor},0.12)",
                        $"0px 5px 5px -3px rgba({ElevationColor},0.2), 0px 8px 10px 1px rgba({ElevationColor},0.14), 0px 3px 14px 2px rgba({ElevationColor},0.12)",
                        $"0px 5px 6px -3px rgba({ElevationColor},0.2), 0px 9px 12px 1px rgba({ElevationColor},0.14), 0px 3px 16px 2px rgba({ElevationColor},0.12)",
                        $"0px 6px 6px -3px rgba({ElevationColor},0.2), 0px 10px 14px 1px rgba({ElevationColor},0.14), 0px 4px 18px 3px rgba({ElevationColor},0.12)",
                        $"0px 6px 7px -4px rgba({ElevationColor},0.2), 0px 11px 15px 1px rgba({ElevationColor},0.14), 0px 4px 20px 3px rgba({ElevationColor},0.12)",
                        $"0px 7px 8px -4px rgba({ElevationColor},0.2), 0px 12px 17px 2px rgba({ElevationColor},0.14), 0px 5px 22px 4px rgba({ElevationColor},0.12)",
                        $"0px 7px 8px -4px rgba({ElevationColor},0.2), 0px 13px 19px 2px rgba({ElevationColor},0.14), 0px 5px 24px 4px rgba({ElevationColor},0.12)",
                        $"0px 7px 9px -4px rgba({ElevationColor},0.2), 0px 14px 21px 2px rgba({ElevationColor},0.14), 0px 5px 26px 4px rgba({ElevationColor},0.12)",
                        $"0px 8px 9px -5px rgba({ElevationColor},0.2), 0px 15px 22px 2px rgba({ElevationColor},0.14), 0px 6px 28px 5px rgba({ElevationColor},0.12)",
                        $"0px 8px 10px -5px rgba({ElevationColor},0.2), 0px 16px 24px 2px rgba({ElevationColor},0.14), 0px 6px 30px 5px rgba({ElevationColor},0.12)",
                        $"0px 8px 11px -5px rgba({ElevationColor},0.2), 0px 17px 26px 2px rgba({ElevationColor},0.14), 0px 6px 32px 5px rgba({ElevationColor},0.12)",
                        $"0px 9px 11px -5px rgba({ElevationColor},0.2), 0px 18px 28px 2px rgba({ElevationColor},0.14), 0px 7px 34px 6px rgba({ElevationColor},0.12)",
                        $"0px 9px 12px -6px rgba({ElevationColor},0.2), 0px 19px 29px 2px rgba({ElevationColor},0.14), 0px 7px 36px 6px rgba({ElevationColor},0.12)",
                        $"0px 10px 13px -6px rgba({ElevationColor},0.2), 0px 20px 31px 3px rgba({ElevationColor},0.14), 0px 8px 38px 7px rgba({ElevationColor},0.12)",
                        $"0px 10px 13px -6px rgba({ElevationColor},0.2), 0px 21px 33px 3px rgba({ElevationColor},0.14), 0px 8px 40px 7px rgba({ElevationColor},0.12)",
                        $"0px 10px 14px -6px rgba({ElevationColor},0.2), 0px 22px 35px 3px rgba({ElevationColor},0.14), 0px 8px 42px 7px rgba({ElevationColor},0.12)",
                        $"0px 11px 14px -7px rgba({ElevationColor},0.2), 0px 23px 36px 3px rgba({ElevationColor},0.14), 0px 9px 44px 8px rgba({ElevationColor},0.12)",
                        $"0px 11px 15px -7px rgba({ElevationColor},0.2), 0px 24px 38px 3px rgba({ElevationColor},0.14), 0px 9px 46px 8px rgba({ElevationColor},0.12)",
                        $"0 5px 5px -3px rgba({ElevationColor},.06), 0 8px 10px 1px rgba({ElevationColor},.042), 0 3px 14px 2px rgba({ElevationColor},.036)"
                    }
                },
                LayoutProperties = new LayoutProperties
                {
                    DefaultBorderRadius = "8px"
                },
                PaletteDark = new PaletteDark()
                {
                    Dark = "#05070A",
                    Background = "#111419",
                    BackgroundGray = "#0B0E15",
                    Surface = "#11151d",
                    Primary = Colors.Cyan.Darken1,
                    Secondary = "#3dde38",
                    Tertiary = "#ff615c",
                    AppbarBackground = "#11151C",
                    DrawerBackground = "#0B0E13",
                    DrawerText = "rgba(229,229,229,1)",
                    TextPrimary = "rgba(229,229,229, 1.0)",
                    TextSecondary = "rgba(139,143,153, 1.0)",
                    Divider = Colors.Gray.Lighten3,
                    TableLines = "#454545",
                    TableStriped = "#111317",
                    TableHover = "#16181c",
                    DarkContrastText = "#b5b5b5",
                    ActionDefault = "#848B9E",
                    ActionDisabled = "#2C303B",
                    ActionDisabledBackground = "#1E2229",
                    OverlayDark = "#11131760",
                    LinesInputs = Colors.Gray.Darken1
                },
            };
        }
    }
}
