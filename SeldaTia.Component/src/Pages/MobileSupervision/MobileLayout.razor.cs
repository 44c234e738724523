/*
 * Builds the mobile supervision shell: a dark MudBlazor theme, a fixed top bar, the routed page
 * body, and a bottom navigation grid made from a fixed list of routes. The top bar shows strategy
 * and order counts from the cache, a clock, and a chip for the current node. BuildRenderTree reads
 * cache, provider and navigation state each time the layout renders. OnAfterRenderAsync runs its
 * work once, after the first render: it sets up nodes and streams if no node is set, loads the
 * current user, then asks for a re-render so the chip updates. Navigate and IsRouteActive both
 * turn the current URI into a path with a leading slash, to skip redundant navigation and to pick
 * the highlighted button.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.MobileSupervision.Services;
using SeldaTia.Component.MobileSupervision.Theme;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.MobileSupervision
{
    /// <summary>
    /// Layout for pages under the mobile routes; the routed page arrives through Body and is placed
    /// between the top bar and the bottom navigation.
    /// </summary>
    public class MobileLayout : LayoutComponentBase
    {
        [Inject]
        private UserStateProvider Provider { get; set; } = default!;

        [Inject]
        private IUserEngine UserEngine { get; set; } = default!;

        [Inject]
        private CacheState Cache { get; set; } = default!;

        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        /// <summary>
        /// Built once per layout instance and passed to the theme provider on every render, so a
        /// render reuses the same theme object.
        /// </summary>
        private readonly MudTheme _theme = QuataNiaMudTheme.Build();

        /// <summary>
        /// Each entry is a button label, inline SVG markup handed to MudIcon as its icon, and the
        /// route it opens; array order is the left-to-right button order. The route is also the
        /// render key and the prefix used for active matching.
        /// </summary>
        private readonly (string Label, string IconPath, string Route)[] _navItems =
        [
            ("Dashboard", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 5v2h-4V5h4M9 5v6H5V5h4m10 8v6h-4v-6h4M9 17v2H5v-2h4M21 3h-8v6h8V3zM11 3H3v10h8V3zm10 8h-8v10h8V11zm-10 4H3v6h8v-6z\"/>", "/mobile/dashboard"),
            ("Strats", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 17v2h6v-2H3zM3 5v2h10V5H3zm10 16v-2h8v-2h-8v-2h-2v6h2zM7 9v2H3v2h4v2h2V9H7zm14 4v-2H11v2h10zm-6-4h2V7h4V5h-4V3h-2v6z\"/>", "/mobile/strategies"),
            ("Instruments", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M9,4H7v2H5v12h2v2h2v-2h2V6H9V4z M9,16H7V8h2V16z\"/><path d=\"M19,8h-2V4h-2v4h-2v7h2v5h2v-5h2V8z M17,13h-2v-3h2V13z\"/></g></g>", "/mobile/instruments"),
            ("Orders", "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H3v3c0,1.66,1.34,3,3,3h12c1.66,0,3-1.34,3-3V2 L19.5,3.5z M15,20H6c-0.55,0-1-0.45-1-1v-1h10V20z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-3H8V5h11V19z\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"7\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"7\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"10\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"10\"/></g>", "/mobile/orders"),
            ("Funding", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6.5 10h-2v7h2v-7zm6 0h-2v7h2v-7zm8.5 9H2v2h19v-2zm-2.5-9h-2v7h2v-7zm-7-6.74L16.71 6H6.29l5.21-2.74m0-2.26L2 6v2h19V6l-9.5-5z\"/>", "/mobile/funding"),
            ("Account", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM7.35 18.5C8.66 17.56 10.26 17 12 17s3.34.56 4.65 1.5c-1.31.94-2.91 1.5-4.65 1.5s-3.34-.56-4.65-1.5zm10.79-1.38C16.45 15.8 14.32 15 12 15s-4.45.8-6.14 2.12C4.7 15.73 4 13.95 4 12c0-4.42 3.58-8 8-8s8 3.58 8 8c0 1.95-.7 3.73-1.86 5.12z\"/><path d=\"M12 6c-1.93 0-3.5 1.57-3.5 3.5S10.07 13 12 13s3.5-1.57 3.5-3.5S13.930 6 12 6zm0 5c-.83 0-1.5-.67-1.5-1.5S11.17 8 12 8s1.5.67 1.5 1.5S12.83 11 12 11z\"/></g></g>", "/mobile/account")
        ];

        /// <summary>
        /// Sequence numbers are constant literals so Blazor's diff can match frames between
        /// renders; a new frame needs its own unused number.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudThemeProvider>(0);
            __builder.AddComponentParameter(1, "Theme", _theme);
            // Dark mode is fixed on; nothing in this layout switches it.
            __builder.AddComponentParameter(2, "IsDarkMode", true);
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\n\n");

            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "algo-mobile-shell");

            __builder.OpenComponent<MudAppBar>(6);
            __builder.AddComponentParameter(7, "Dense", true);
            __builder.AddComponentParameter(8, "Fixed", true);
            __builder.AddComponentParameter(9, "Elevation", 1);
            __builder.AddComponentParameter(10, "Class", "algo-mobile-appbar");
            __builder.AddAttribute(11, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<MudStack>(12);
                __builder2.AddComponentParameter(13, "Row", true);
                __builder2.AddComponentParameter(14, "AlignItems", (AlignItems?)AlignItems.Center);
                __builder2.AddComponentParameter(15, "Justify", (Justify?)Justify.SpaceBetween);
                __builder2.AddComponentParameter(16, "Class", "w-100");
                __builder2.AddAttribute(17, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    __builder3.OpenComponent<MudStack>(18);
                    __builder3.AddComponentParameter(19, "Spacing", 0);
                    __builder3.AddAttribute(20, "ChildContent", (RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenComponent<MudText>(21);
                        __builder4.AddComponentParameter(22, "Typo", Typo.subtitle2);
                        __builder4.AddAttribute(23, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.AddContent(24, "QuataNia Supervision");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(25, "\n                ");
                        __builder4.OpenComponent<MudText>(26);
                        __builder4.AddComponentParameter(27, "Typo", Typo.caption);
                        __builder4.AddComponentParameter(28, "Class", "text-secondary");
                        __builder4.AddAttribute(29, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            // The counts are read from the cache when the layout renders, so new
                            // values appear only after this layout re-renders.
                            __builder5.AddContent(30, Cache.RunningStrategies);
                            __builder5.AddContent(31, " running | ");
                            __builder5.AddContent(32, Cache.ActiveOrders);
                            __builder5.AddMarkupContent(33, " active orders\n                ");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(34, "\n            ");
                    __builder3.OpenComponent<MudStack>(35);
                    __builder3.AddComponentParameter(36, "Row", true);
                    __builder3.AddComponentParameter(37, "AlignItems", (AlignItems?)AlignItems.Center);
                    __builder3.AddComponentParameter(38, "Spacing", 1);
                    __builder3.AddAttribute(39, "ChildContent", (RenderFragment)((__builder4) =>
                    {
                        __builder4.OpenComponent<Pages.MobileSupervision.Components.MobileTopClock>(40);
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(41, "\n                ");
                        __builder4.OpenComponent<MudChip<string>>(42);
                        __builder4.AddComponentParameter(43, "Size", (Size?)Size.Small);
                        // A blank node gives a warning-colored chip; the same blank test at the
                        // chip text shows "Init", so color and label stay in step.
                        __builder4.AddComponentParameter(44, "Color", (Color?)(string.IsNullOrWhiteSpace(Provider.CurrentNode) ? Color.Warning : Color.Success));
                        __builder4.AddComponentParameter(45, "Variant", (Variant?)Variant.Filled);
                        __builder4.AddAttribute(46, "ChildContent", (RenderFragment)((__builder5) =>
                        {
                            __builder5.AddContent(47, string.IsNullOrWhiteSpace(Provider.CurrentNode) ? "Init" : Provider.CurrentNode);
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(48, "\n\n    ");
            __builder.OpenElement(49, "main");
            __builder.AddAttribute(50, "class", "algo-mobile-main");
            // The routed page renders here.
            __builder.AddContent(51, Body);
            __builder.CloseElement();
            __builder.AddMarkupContent(52, "\n\n    ");
            __builder.OpenComponent<MudPaper>(53);
            __builder.AddComponentParameter(54, "Elevation", 8);
            __builder.AddComponentParameter(55, "Class", "algo-mobile-bottom-nav");
            __builder.AddAttribute(56, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<MudGrid>(57);
                __builder2.AddComponentParameter(58, "Spacing", 0);
                __builder2.AddAttribute(59, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    // Six entries at xs=2 each fill 2 × 6 = 12 grid columns, which keeps every
                    // button in one row; a seventh entry would exceed 12 columns.
                    foreach (var item in _navItems)
                    {
                        __builder3.OpenComponent<MudItem>(60);
                        __builder3.AddComponentParameter(61, "xs", 2);
                        __builder3.AddAttribute(62, "ChildContent", (RenderFragment)((__builder4) =>
                        {
                            __builder4.OpenComponent<MudButton>(63);
                            __builder4.AddComponentParameter(64, "Variant", Variant.Text);
                            // Highlighting is worked out anew on each render from the current URI.
                            __builder4.AddComponentParameter(65, "Color", IsRouteActive(item.Route) ? Color.Info : Color.Default);
                            __builder4.AddComponentParameter(66, "Class", "algo-mobile-nav-btn");
                            // The lambda captures this iteration's item, so each button opens its
                            // own route.
                            __builder4.AddComponentParameter(67, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Navigate(item.Route)));
                            __builder4.AddAttribute(68, "ChildContent", (RenderFragment)((__builder5) =>
                            {
                                __builder5.OpenComponent<MudStack>(69);
                                __builder5.AddComponentParameter(70, "Spacing", 0);
                                __builder5.AddComponentParameter(71, "AlignItems", (AlignItems?)AlignItems.Center);
                                __builder5.AddAttribute(72, "ChildContent", (RenderFragment)((__builder6) =>
                                {
                                    __builder6.OpenComponent<MudIcon>(73);
                                    __builder6.AddComponentParameter(74, "Icon", item.IconPath);
                                    __builder6.AddComponentParameter(75, "Size", Size.Small);
                                    __builder6.CloseComponent();
                                    __builder6.AddMarkupContent(76, "\n                            ");
                                    __builder6.OpenComponent<MudText>(77);
                                    __builder6.AddComponentParameter(78, "Typo", Typo.caption);
                                    __builder6.AddAttribute(79, "ChildContent", (RenderFragment)((__builder7) =>
                                    {
                                        __builder7.AddContent(80, item.Label);
                                    }
                                    ));
                                    __builder6.CloseComponent();
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        // Keying each grid item by route lets the diff match buttons by route
                        // rather than by position; routes must stay unique across the list.
                        __builder3.SetKey(item.Route);
                        __builder3.CloseComponent();
                    }
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        /// <summary>
        /// Work runs only after the first render; later renders return at once, so a node set up
        /// elsewhere is never re-initialized here.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender)
                return;

            try
            {
                // Setup is skipped when a node is already set, so returning to this layout does
                // not start nodes and streams again.
                if (string.IsNullOrWhiteSpace(Provider.CurrentNode))
                {
                    // Nodes are initialized before streams, and both calls are awaited in that
                    // order before the user is loaded.
                    await Provider.InitializeNodes(false);
                    await Provider.InitializeStreams();
                }

                await UserEngine.GetCurrentUser();
                // A re-render is requested after the awaits so the chip and counts show the node
                // and data loaded above.
                await InvokeAsync(StateHasChanged);
            }
            catch
            {
                // Mobile layout should remain renderable even when auth refresh fails.
            }
        }

        /// <summary>
        /// Example: with Uri ".../mobile/orders?id=3#top", the base-relative path
        /// "mobile/orders?id=3#top" is split at the first '?' or '#' and gets a leading slash,
        /// giving "/mobile/orders". It equals the route "/mobile/orders" case-insensitively, so no
        /// navigation happens.
        /// </summary>
        private void Navigate(string route)
        {
            var relative = "/" + Navigation.ToBaseRelativePath(Navigation.Uri).TrimStart('/').Split('?', '#')[0];
            if (relative.Equals(route, StringComparison.OrdinalIgnoreCase))
                return;

            Navigation.NavigateTo(route);
        }

        /// <summary>
        /// Unlike Navigate, the query and fragment are kept, but the prefix test still matches:
        /// "/mobile/orders?id=3" starts with "/mobile/orders". Deeper paths such as
        /// "/mobile/orders/7" also highlight the orders button.
        /// </summary>
        private bool IsRouteActive(string route)
        {
            var relative = "/" + Navigation.ToBaseRelativePath(Navigation.Uri).TrimStart('/');
            // The bare "/mobile" path has no entry of its own, so it highlights the dashboard
            // button.
            if (relative.Equals("/mobile", StringComparison.OrdinalIgnoreCase) &&
                route.Equals("/mobile/dashboard", StringComparison.OrdinalIgnoreCase))
                return true;

            return relative.StartsWith(route, StringComparison.OrdinalIgnoreCase);
        }
    }
}
