/*
 * Builds the mobile instrument detail screen directly with a RenderTreeBuilder. When CurrentConfig
 * is null it shows only a warning alert; otherwise it shows a vertical stack of cards: quote
 * header, microstructure stats, order book, order entry form, related strategies, active orders
 * and a collapsible price chart. Display values are read from CurrentConfig, CurrentContainer and
 * members of the partial class such as BookRows, RelatedOrders and the _entry fields, and
 * formatting is left to helpers like FormatPrice, FormatPercent and GetMoveClass. User actions go
 * back into the page through EventCallbacks bound to this component, and form controls read their
 * shown values back from the page fields on every render. Every frame carries a fixed sequence
 * number that Blazor's diff uses to match output between renders, and each Open call must be
 * closed in strict nesting order.
 */
using System;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.MobileSupervision;

public partial class InstrumentDetailPage : MobilePage
{
    /// <summary>
    /// Runs on every render of the page and rebuilds the whole tree from current state, with no
    /// caching. A change to the config, the container or the entry fields becomes visible only
    /// after a render is triggered, for example by one of the EventCallbacks below.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A missing configuration is the only case that skips the detail cards. The early return
        // below keeps every later CurrentConfig access in this method out of the null case.
        if (CurrentConfig == null)
        {
            // This branch uses its own sequence numbers (0 to 6), separate from the main layout's
            // (7 and up). Blazor's diff therefore treats a switch between the two branches as
            // replacing the content rather than patching matching frames.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "algo-mobile-page");
            __builder.OpenComponent<MudAlert>(2);
            __builder.AddComponentParameter(3, "Severity", Severity.Warning);
            __builder.AddComponentParameter(4, "Variant", Variant.Outlined);
            // Child content is passed as a RenderFragment delegate. MudAlert runs the delegate
            // when it renders itself, and the delegate writes to the builder it is given
            // (builder2), not to __builder.
            __builder.AddAttribute(5, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(6, "Instrument not found.")));
            __builder.CloseComponent();
            __builder.CloseElement();
            // Returning here closes nothing further; the div and the alert component opened above
            // are already closed, so the frame tree stays balanced.
            return;
        }

        // Uses the same wrapper class as the warning branch, so the page container has the same
        // styling whether or not the instrument was found.
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "algo-mobile-page");
        __builder.OpenComponent<MudStack>(9);
        // Spacing 2 sets the gap between the stacked cards. Each card that follows is a direct
        // child of this single MudStack, in the order written.
        __builder.AddComponentParameter(10, "Spacing", 2);
        // This lambda and every nested one below run when the owning component renders its
        // content, not at the moment BuildRenderTree runs. Values such as
        // CurrentContainer.LastPrice are therefore read during the child's render.
        __builder.AddAttribute(11, "ChildContent", (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<MudCard>(12);
            builder2.AddComponentParameter(13, "Class", "algo-mobile-card glass-card instrument-detail-header-card");
            builder2.AddAttribute(14, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<MudCardContent>(15);
                builder3.AddAttribute(16, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudStack>(17);
                    // With SpaceBetween, the back-button-and-symbol group built first ends up at
                    // the left edge of the header row and the favorite button at the right edge.
                    builder4.AddComponentParameter(18, "Row", true);
                    builder4.AddComponentParameter(19, "AlignItems", AlignItems.Center);
                    builder4.AddComponentParameter(20, "Justify", Justify.SpaceBetween);
                    builder4.AddComponentParameter(21, "Class", "mb-1");
                    builder4.AddAttribute(22, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.OpenComponent<MudStack>(23);
                        builder5.AddComponentParameter(24, "Row", true);
                        builder5.AddComponentParameter(25, "AlignItems", AlignItems.Center);
                        builder5.AddComponentParameter(26, "Spacing", 1);
                        builder5.AddAttribute(27, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudIconButton>(28);
                            builder6.AddComponentParameter(29, "Icon", Icons.Material.Filled.ArrowBack);
                            builder6.AddComponentParameter(30, "Size", Size.Small);
                            builder6.AddComponentParameter(31, "Color", Color.Default);
                            // Passing this as the receiver routes the click through this page's
                            // own event handling. For a ComponentBase-derived page, that handling
                            // re-renders the page after GoBack finishes.
                            builder6.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                            builder6.CloseComponent();

                            builder6.OpenComponent<MudStack>(34);
                            builder6.AddComponentParameter(35, "Spacing", 0);
                            builder6.AddAttribute(36, "ChildContent", (RenderFragment)(builder7 =>
                            {
                                builder7.OpenComponent<MudText>(37);
                                builder7.AddComponentParameter(38, "Typo", Typo.subtitle1);
                                builder7.AddComponentParameter(39, "Class", "mono");
                                // The symbol uses the mono class, like the prices and counters
                                // further down, so characters line up in fixed-width columns.
                                builder7.AddAttribute(40, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(41, CurrentConfig.Symbol)));
                                builder7.CloseComponent();

                                builder7.OpenComponent<MudText>(43);
                                builder7.AddComponentParameter(44, "Typo", Typo.caption);
                                builder7.AddComponentParameter(45, "Class", "dashboard-subtle");
                                builder7.AddAttribute(46, "ChildContent", (RenderFragment)(builder8 =>
                                {
                                    builder8.AddContent(47, "Venue: ");
                                    // The venue label and the source name are added as two
                                    // separate content frames, so the label text is never joined
                                    // into the data string.
                                    builder8.AddContent(48, CurrentConfig.SourceName);
                                }));
                                builder7.CloseComponent();
                            }));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudIconButton>(50);
                        // IsFavorite decides the icon. A favorite gets the filled Material star;
                        // anything else gets the literal markup string given as the second
                        // operand.
                        builder5.AddComponentParameter(51, "Icon", IsFavorite(CurrentConfig.Identifier)
                            ? Icons.Material.Filled.Star
                            : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M22 9.24l-7.19-.62L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21 12 17.27 18.18 21l-1.63-7.03L22 9.24zM12 15.4l-3.76 2.27 1-4.28-3.32-2.88 4.38-.38L12 6.1l1.71 4.04 4.38.38-3.32 2.88 1 4.28L12 15.4z\"/>");
                        builder5.AddComponentParameter(52, "Size", Size.Small);
                        // IsFavorite is called a second time for the color with the same
                        // identifier. Icon and color agree as long as the favorite state does not
                        // change between the two calls within this render.
                        builder5.AddComponentParameter(53, "Color", IsFavorite(CurrentConfig.Identifier) ? Color.Warning : Color.Default);
                        // ToggleFavorite carries no identifier, so it has to work out which
                        // instrument to toggle from page state.
                        builder5.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFavorite));
                        builder5.CloseComponent();
                    }));
                    builder4.CloseComponent();

                    builder4.OpenComponent<MudStack>(56);
                    builder4.AddComponentParameter(57, "Row", true);
                    builder4.AddComponentParameter(58, "AlignItems", AlignItems.End);
                    builder4.AddComponentParameter(59, "Justify", Justify.SpaceBetween);
                    builder4.AddComponentParameter(60, "Class", "mb-1");
                    builder4.AddAttribute(61, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.OpenComponent<MudText>(62);
                        builder5.AddComponentParameter(63, "Typo", Typo.h6);
                        builder5.AddComponentParameter(64, "Class", "mono mb-0");
                        // Last price and daily change share one row aligned to the End. The large
                        // h6 price and the smaller subtitle change therefore sit on a common
                        // bottom edge rather than being centered.
                        builder5.AddAttribute(65, "ChildContent", (RenderFragment)(builder6 => builder6.AddContent(66, FormatPrice(CurrentContainer.LastPrice))));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudText>(68);
                        builder5.AddComponentParameter(69, "Typo", Typo.subtitle2);
                        // The move class from GetMoveClass is appended after "mono " to form one
                        // class attribute, so it must be a CSS class name that can sit next to
                        // mono.
                        builder5.AddComponentParameter(70, "Class", $"mono {GetMoveClass(CurrentContainer.DailyChange)}");
                        // The same DailyChange value drives both the color class above and the
                        // percentage text, so the color always matches the sign shown for that
                        // render.
                        builder5.AddAttribute(71, "ChildContent", (RenderFragment)(builder6 => builder6.AddContent(72, FormatPercent(CurrentContainer.DailyChange))));
                        builder5.CloseComponent();
                    }));
                    builder4.CloseComponent();

                    builder4.OpenComponent<MudStack>(74);
                    builder4.AddComponentParameter(75, "Row", true);
                    builder4.AddComponentParameter(76, "AlignItems", AlignItems.Center);
                    builder4.AddComponentParameter(77, "Justify", Justify.SpaceBetween);
                    builder4.AddAttribute(78, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.OpenComponent<MudText>(79);
                        builder5.AddComponentParameter(80, "Typo", Typo.caption);
                        builder5.AddComponentParameter(81, "Class", "dashboard-subtle mono");
                        builder5.AddAttribute(82, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.AddContent(83, "Bid ");
                            // Bid and ask go through the same FormatPrice as the last price, so
                            // all three header prices use one precision and style.
                            builder6.AddContent(84, FormatPrice(CurrentContainer.BidPrice));
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudText>(86);
                        builder5.AddComponentParameter(87, "Typo", Typo.caption);
                        builder5.AddComponentParameter(88, "Class", "dashboard-subtle mono");
                        builder5.AddAttribute(89, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.AddContent(90, "Ask ");
                            builder6.AddContent(91, FormatPrice(CurrentContainer.AskPrice));
                        }));
                        builder5.CloseComponent();
                    }));
                    builder4.CloseComponent();

                    builder4.OpenComponent<MudStack>(93);
                    builder4.AddComponentParameter(94, "Row", true);
                    builder4.AddComponentParameter(95, "AlignItems", AlignItems.Center);
                    builder4.AddComponentParameter(96, "Justify", Justify.SpaceBetween);
                    builder4.AddComponentParameter(97, "Class", "mt-1");
                    builder4.AddAttribute(98, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.OpenComponent<MudText>(99);
                        builder5.AddComponentParameter(100, "Typo", Typo.caption);
                        builder5.AddComponentParameter(101, "Class", "dashboard-subtle mono");
                        builder5.AddAttribute(102, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.AddContent(103, "Spread: ");
                            // FormatSpread takes no arguments and works from page state. The same
                            // call is repeated in both order book layouts, so all three spread
                            // labels come from one source.
                            builder6.AddContent(104, FormatSpread());
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudText>(106);
                        builder5.AddComponentParameter(107, "Typo", Typo.caption);
                        builder5.AddComponentParameter(108, "Class", "dashboard-subtle mono");
                        builder5.AddAttribute(109, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.AddContent(110, "24h Vol: ");
                            // Daily volume goes through GetVolumeLabel, while open interest below
                            // uses FormatCompactNumber; the two figures are formatted by different
                            // helpers.
                            builder6.AddContent(111, GetVolumeLabel(CurrentContainer.DailyVolume));
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudText>(113);
                        builder5.AddComponentParameter(114, "Typo", Typo.caption);
                        builder5.AddComponentParameter(115, "Class", "dashboard-subtle mono");
                        builder5.AddAttribute(116, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.AddContent(117, "OI: ");
                            builder6.AddContent(118, FormatCompactNumber(CurrentContainer.OpenInterest));
                        }));
                        builder5.CloseComponent();
                    }));
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();

            // Second card: a compact two-by-two grid of microstructure readings, followed by a
            // spread stability line.
            builder2.OpenComponent<MudCard>(120);
            builder2.AddComponentParameter(121, "Class", "algo-mobile-card glass-card instrument-micro-card");
            builder2.AddAttribute(122, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<MudCardContent>(123);
                builder3.AddComponentParameter(124, "Class", "py-2");
                builder3.AddAttribute(125, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudGrid>(126);
                    // MudGrid uses a 12-column layout. Each MudItem below sets xs to 6 (half
                    // width), so the four items wrap into two rows of two: Micro and OFI on the
                    // first row, Depth and Vol (1m) on the second.
                    builder4.AddComponentParameter(127, "Spacing", 1);
                    builder4.AddAttribute(128, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.OpenComponent<MudItem>(129);
                        builder5.AddComponentParameter(130, "xs", 6);
                        builder5.AddAttribute(131, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudText>(132);
                            builder6.AddComponentParameter(133, "Typo", Typo.caption);
                            builder6.AddComponentParameter(134, "Class", "dashboard-subtle");
                            builder6.AddAttribute(135, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(136, "Micro")));
                            builder6.CloseComponent();

                            builder6.OpenComponent<MudText>(138);
                            builder6.AddComponentParameter(139, "Typo", Typo.caption);
                            builder6.AddComponentParameter(140, "Class", $"mono {GetMoveClass(MicroTickDelta)}");
                            // MicroTickDelta feeds both the move class and FormatTicks, so the
                            // tick count and its color come from the same value.
                            builder6.AddAttribute(141, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(142, FormatTicks(MicroTickDelta))));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(144);
                        builder5.AddComponentParameter(145, "xs", 6);
                        builder5.AddAttribute(146, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudText>(147);
                            builder6.AddComponentParameter(148, "Typo", Typo.caption);
                            builder6.AddComponentParameter(149, "Class", "dashboard-subtle");
                            builder6.AddAttribute(150, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(151, "OFI")));
                            builder6.CloseComponent();

                            builder6.OpenComponent<MudText>(153);
                            builder6.AddComponentParameter(154, "Typo", Typo.caption);
                            // Order flow imbalance reuses FormatPercent and GetMoveClass, the same
                            // pair used for the daily change, so sign coloring follows one rule
                            // across the page.
                            builder6.AddComponentParameter(155, "Class", $"mono {GetMoveClass(OrderFlowImbalancePct)}");
                            builder6.AddAttribute(156, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(157, FormatPercent(OrderFlowImbalancePct))));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(159);
                        builder5.AddComponentParameter(160, "xs", 6);
                        builder5.AddAttribute(161, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudText>(162);
                            builder6.AddComponentParameter(163, "Typo", Typo.caption);
                            builder6.AddComponentParameter(164, "Class", "dashboard-subtle");
                            builder6.AddAttribute(165, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(166, "Depth")));
                            builder6.CloseComponent();

                            builder6.OpenComponent<MudText>(168);
                            builder6.AddComponentParameter(169, "Typo", Typo.caption);
                            // Depth skew follows the same pattern: its value drives both the color
                            // class and the percentage text.
                            builder6.AddComponentParameter(170, "Class", $"mono {GetMoveClass(DepthSkewPct)}");
                            builder6.AddAttribute(171, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(172, FormatPercent(DepthSkewPct))));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(174);
                        builder5.AddComponentParameter(175, "xs", 6);
                        builder5.AddAttribute(176, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudText>(177);
                            builder6.AddComponentParameter(178, "Typo", Typo.caption);
                            builder6.AddComponentParameter(179, "Class", "dashboard-subtle");
                            builder6.AddAttribute(180, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(181, "Vol (1m)")));
                            builder6.CloseComponent();

                            builder6.OpenComponent<MudText>(183);
                            builder6.AddComponentParameter(184, "Typo", Typo.caption);
                            builder6.AddComponentParameter(185, "Class", "mono");
                            // One-minute volatility gets no move class and is shown with the "N4"
                            // standard format: four decimals with culture group separators. For
                            // example, 0.012345 becomes "0.0123" under an invariant-style culture.
                            builder6.AddAttribute(186, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(187, VolatilityOneMinute.ToString("N4"))));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();
                    }));
                    builder4.CloseComponent();

                    builder4.OpenComponent<MudText>(189);
                    builder4.AddComponentParameter(190, "Typo", Typo.caption);
                    builder4.AddComponentParameter(191, "Class", "dashboard-subtle mono mt-1 d-block");
                    builder4.AddAttribute(192, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.AddContent(193, "Spread ");
                        // SpreadStabilityLabel is shown as provided, after a fixed "Spread "
                        // prefix. The d-block class makes this caption take its own line under the
                        // grid.
                        builder5.AddContent(194, SpreadStabilityLabel);
                    }));
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();

            // Order book card. Its header holds the title on one side and a timestamp plus expand
            // toggle on the other; the body switches between a one-row top-of-book view and a
            // full-depth table.
            builder2.OpenComponent<MudCard>(196);
            builder2.AddComponentParameter(197, "Class", "algo-mobile-card glass-card");
            builder2.AddAttribute(198, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<MudCardHeader>(199);
                builder3.AddComponentParameter(200, "Class", "pb-0");
                // MudCardHeader exposes separate slots: CardHeaderContent holds the title and
                // CardHeaderActions holds the controls. Each slot gets its own RenderFragment.
                builder3.AddAttribute(201, "CardHeaderContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudText>(202);
                    builder4.AddComponentParameter(203, "Typo", Typo.subtitle1);
                    builder4.AddAttribute(204, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(205, "Order Book")));
                    builder4.CloseComponent();
                }));
                builder3.AddAttribute(206, "CardHeaderActions", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudStack>(207);
                    builder4.AddComponentParameter(208, "Row", true);
                    builder4.AddComponentParameter(209, "AlignItems", AlignItems.Center);
                    builder4.AddComponentParameter(210, "Spacing", 1);
                    builder4.AddAttribute(211, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.OpenComponent<MudText>(212);
                        builder5.AddComponentParameter(213, "Typo", Typo.caption);
                        builder5.AddComponentParameter(214, "Class", "dashboard-subtle mono");
                        builder5.AddAttribute(215, "ChildContent", (RenderFragment)(builder6 => builder6.AddContent(216, BookTimestampLabel)));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudIconButton>(218);
                        // The icon reflects _showOrderBook: ExpandLess while the full book is
                        // open, ExpandMore while only the top level shows. It flips only after
                        // ToggleOrderbookVisibility changes that flag and the page re-renders.
                        builder5.AddComponentParameter(219, "Icon", _showOrderBook ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
                        builder5.AddComponentParameter(220, "Size", Size.Small);
                        builder5.AddComponentParameter(221, "Color", Color.Info);
                        builder5.AddComponentParameter(222, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOrderbookVisibility));
                        builder5.CloseComponent();
                    }));
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();

                builder3.OpenComponent<MudCardContent>(224);
                builder3.AddComponentParameter(225, "Class", "pt-1");
                builder3.AddAttribute(226, "ChildContent", (RenderFragment)(builder4 =>
                {
                    // The collapsed view reads TopBidLevel and TopAskLevel, and the expanded view
                    // reads BookRows. The two sources are checked separately, so one view can show
                    // data while the other shows its empty-state message.
                    if (!_showOrderBook)
                    {
                        // The placeholder appears only when both sides are missing. If exactly one
                        // side is null, the table below still renders, and that side's
                        // FormatBookVolume, FormatBookPrice and GetDepthStyle calls receive null,
                        // so those helpers must accept it.
                        if (TopBidLevel == null && TopAskLevel == null)
                        {
                            builder4.OpenComponent<MudText>(227);
                            builder4.AddComponentParameter(228, "Typo", Typo.caption);
                            builder4.AddComponentParameter(229, "Class", "dashboard-subtle");
                            builder4.AddAttribute(230, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(231, "Top of book is not available yet.")));
                            builder4.CloseComponent();
                        }
                        else
                        {
                            // Mid price and spread head the compact table. The layout matches the
                            // expanded view, so toggling keeps the summary row in place.
                            builder4.OpenComponent<MudStack>(232);
                            builder4.AddComponentParameter(233, "Row", true);
                            builder4.AddComponentParameter(234, "AlignItems", AlignItems.Center);
                            builder4.AddComponentParameter(235, "Justify", Justify.SpaceBetween);
                            builder4.AddComponentParameter(236, "Class", "mb-1");
                            builder4.AddAttribute(237, "ChildContent", (RenderFragment)(builder5 =>
                            {
                                builder5.OpenComponent<MudText>(238);
                                builder5.AddComponentParameter(239, "Typo", Typo.caption);
                                builder5.AddComponentParameter(240, "Class", "mono");
                                builder5.AddAttribute(241, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.AddContent(242, "MID ");
                                    builder6.AddContent(243, FormatPrice(MidPrice));
                                }));
                                builder5.CloseComponent();

                                builder5.OpenComponent<MudText>(245);
                                builder5.AddComponentParameter(246, "Typo", Typo.caption);
                                builder5.AddComponentParameter(247, "Class", "mono");
                                builder5.AddAttribute(248, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.AddContent(249, "Spread ");
                                    builder6.AddContent(250, FormatSpread());
                                }));
                                builder5.CloseComponent();
                            }));
                            builder4.CloseComponent();

                            builder4.OpenElement(251, "table");
                            builder4.AddAttribute(252, "class", "instrument-book-table instrument-book-table-horizontal mono");
                            // AddMarkupContent inserts the header row as raw HTML in one frame.
                            // That suits fixed text, but anything added this way is not encoded,
                            // unlike AddContent.
                            builder4.AddMarkupContent(253, "<thead><tr><th>Bid#</th><th>Bid</th><th>Ask</th><th>Ask#</th></tr></thead>");
                            builder4.OpenElement(254, "tbody");
                            // Only a single row is built in this view. It has four cells in header
                            // order: bid volume, bid price, ask price, ask volume.
                            builder4.OpenElement(255, "tr");

                            builder4.OpenElement(256, "td");
                            builder4.AddAttribute(257, "class", "book-side-bid");
                            builder4.OpenElement(258, "div");
                            builder4.AddAttribute(259, "class", "book-depth-cell");
                            builder4.OpenElement(260, "div");
                            builder4.AddAttribute(261, "class", "book-depth-fill bid");
                            // Both the bid bar and the ask bar are scaled against the same
                            // TopDepthVolume, so their widths can be compared directly.
                            builder4.AddAttribute(262, "style", GetDepthStyle(TopBidLevel, TopDepthVolume));
                            builder4.CloseElement();
                            builder4.OpenElement(264, "span");
                            builder4.AddAttribute(265, "class", "book-depth-text");
                            // The volume text sits in a span inside the same depth cell as the
                            // fill div, so the number is drawn on top of its own bar.
                            builder4.AddContent(266, FormatBookVolume(TopBidLevel));
                            builder4.CloseElement();
                            builder4.CloseElement();
                            builder4.CloseElement();

                            builder4.OpenElement(268, "td");
                            builder4.AddAttribute(269, "class", "book-price-bid");
                            builder4.AddContent(270, FormatBookPrice(TopBidLevel));
                            builder4.CloseElement();

                            builder4.OpenElement(272, "td");
                            builder4.AddAttribute(273, "class", "book-price-ask");
                            builder4.AddContent(274, FormatBookPrice(TopAskLevel));
                            builder4.CloseElement();

                            builder4.OpenElement(276, "td");
                            builder4.AddAttribute(277, "class", "book-side-ask");
                            builder4.OpenElement(278, "div");
                            builder4.AddAttribute(279, "class", "book-depth-cell");
                            builder4.OpenElement(280, "div");
                            builder4.AddAttribute(281, "class", "book-depth-fill ask");
                            builder4.AddAttribute(282, "style", GetDepthStyle(TopAskLevel, TopDepthVolume));
                            builder4.CloseElement();
                            builder4.OpenElement(284, "span");
                            builder4.AddAttribute(285, "class", "book-depth-text");
                            builder4.AddContent(286, FormatBookVolume(TopAskLevel));
                            builder4.CloseElement();
                            builder4.CloseElement();
                            builder4.CloseElement();

                            // These three closes end the tr, tbody and table opened above,
                            // innermost first. Dropping or reordering one leaves the frame tree
                            // unbalanced and breaks rendering of everything after it.
                            builder4.CloseElement();
                            builder4.CloseElement();
                            builder4.CloseElement();

                            // The hint tells the user that the header toggle reveals the full
                            // book. It appears only in the collapsed view, when at least one top
                            // level exists.
                            builder4.OpenComponent<MudText>(287);
                            builder4.AddComponentParameter(288, "Typo", Typo.caption);
                            builder4.AddComponentParameter(289, "Class", "dashboard-subtle mt-1 d-block");
                            builder4.AddAttribute(290, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(291, "Top level only. Expand for full depth.")));
                            builder4.CloseComponent();
                        }
                    }
                    else
                    {
                        // An empty BookRows list shows a placeholder instead of an empty table. A
                        // non-empty list produces exactly one tr per row.
                        if (BookRows.Count == 0)
                        {
                            builder4.OpenComponent<MudText>(292);
                            builder4.AddComponentParameter(293, "Typo", Typo.caption);
                            builder4.AddComponentParameter(294, "Class", "dashboard-subtle");
                            builder4.AddAttribute(295, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(296, "Order book is not available yet.")));
                            builder4.CloseComponent();
                        }
                        else
                        {
                            builder4.OpenComponent<MudStack>(297);
                            builder4.AddComponentParameter(298, "Row", true);
                            builder4.AddComponentParameter(299, "AlignItems", AlignItems.Center);
                            builder4.AddComponentParameter(300, "Justify", Justify.SpaceBetween);
                            builder4.AddComponentParameter(301, "Class", "mb-1");
                            builder4.AddAttribute(302, "ChildContent", (RenderFragment)(builder5 =>
                            {
                                builder5.OpenComponent<MudText>(303);
                                builder5.AddComponentParameter(304, "Typo", Typo.caption);
                                builder5.AddComponentParameter(305, "Class", "mono");
                                builder5.AddAttribute(306, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.AddContent(307, "MID ");
                                    builder6.AddContent(308, FormatPrice(MidPrice));
                                }));
                                builder5.CloseComponent();

                                builder5.OpenComponent<MudText>(310);
                                builder5.AddComponentParameter(311, "Typo", Typo.caption);
                                builder5.AddComponentParameter(312, "Class", "mono");
                                builder5.AddAttribute(313, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.AddContent(314, "Spread ");
                                    builder6.AddContent(315, FormatSpread());
                                }));
                                builder5.CloseComponent();
                            }));
                            builder4.CloseComponent();

                            builder4.OpenElement(316, "table");
                            builder4.AddAttribute(317, "class", "instrument-book-table instrument-book-table-horizontal mono");
                            builder4.AddMarkupContent(318, "<thead><tr><th>Bid#</th><th>Bid</th><th>Ask</th><th>Ask#</th></tr></thead>");
                            builder4.OpenElement(319, "tbody");

                            // The maximum depth volume is computed once from all rows before the
                            // loop. Every bar in every row is then scaled against the same value
                            // rather than against its own row, and GetMaxDepthVolume runs once per
                            // render instead of once per row.
                            var maxDepthVolume = GetMaxDepthVolume(BookRows);
                            foreach (var row in BookRows)
                            {
                                // Each iteration reuses the same sequence numbers (320 to 351).
                                // That is expected for loop bodies; the key set next is what lets
                                // the diff tell the rows apart.
                                builder4.OpenElement(320, "tr");
                                // SetKey attaches to the tr just opened. Row.Index must be unique
                                // within BookRows, because Blazor throws when sibling keys repeat.
                                // Keying by index lets a row keep its DOM element when prices in
                                // it change.
                                builder4.SetKey($"book-row-{row.Index}");

                                builder4.OpenElement(321, "td");
                                builder4.AddAttribute(322, "class", "book-side-bid");
                                builder4.OpenElement(323, "div");
                                builder4.AddAttribute(324, "class", "book-depth-cell");
                                builder4.OpenElement(325, "div");
                                builder4.AddAttribute(326, "class", "book-depth-fill bid");
                                // Each bar width comes from GetDepthStyle, using that row's level
                                // and the shared maximum. Bid and ask bars are therefore drawn on
                                // one scale.
                                builder4.AddAttribute(327, "style", GetDepthStyle(row.Bid, maxDepthVolume));
                                builder4.CloseElement();
                                builder4.OpenElement(329, "span");
                                builder4.AddAttribute(330, "class", "book-depth-text");
                                builder4.AddContent(331, FormatBookVolume(row.Bid));
                                builder4.CloseElement();
                                builder4.CloseElement();
                                builder4.CloseElement();

                                builder4.OpenElement(333, "td");
                                builder4.AddAttribute(334, "class", "book-price-bid");
                                // The bid and ask sides of a row are formatted separately. A row
                                // that has only one side still renders all four cells, and the
                                // helpers get whatever row.Bid or row.Ask holds.
                                builder4.AddContent(335, FormatBookPrice(row.Bid));
                                builder4.CloseElement();

                                builder4.OpenElement(337, "td");
                                builder4.AddAttribute(338, "class", "book-price-ask");
                                builder4.AddContent(339, FormatBookPrice(row.Ask));
                                builder4.CloseElement();

                                builder4.OpenElement(341, "td");
                                builder4.AddAttribute(342, "class", "book-side-ask");
                                builder4.OpenElement(343, "div");
                                builder4.AddAttribute(344, "class", "book-depth-cell");
                                builder4.OpenElement(345, "div");
                                builder4.AddAttribute(346, "class", "book-depth-fill ask");
                                builder4.AddAttribute(347, "style", GetDepthStyle(row.Ask, maxDepthVolume));
                                builder4.CloseElement();
                                builder4.OpenElement(349, "span");
                                builder4.AddAttribute(350, "class", "book-depth-text");
                                builder4.AddContent(351, FormatBookVolume(row.Ask));
                                builder4.CloseElement();
                                builder4.CloseElement();
                                builder4.CloseElement();

                                // Closes this row's tr. It must run inside the loop so each row is
                                // a sibling under tbody rather than nested in the previous one.
                                builder4.CloseElement();
                            }

                            // Closes tbody, then table. These two closes sit after the loop so
                            // every row stays inside the same table body.
                            builder4.CloseElement();
                            builder4.CloseElement();

                            // The divider separates the table from the aggregate depth figures,
                            // which appear only in the expanded view.
                            builder4.OpenComponent<MudDivider>(352);
                            builder4.AddComponentParameter(353, "Class", "my-2");
                            builder4.CloseComponent();

                            builder4.OpenComponent<MudStack>(354);
                            builder4.AddComponentParameter(355, "Row", true);
                            builder4.AddComponentParameter(356, "AlignItems", AlignItems.Center);
                            builder4.AddComponentParameter(357, "Justify", Justify.SpaceBetween);
                            builder4.AddAttribute(358, "ChildContent", (RenderFragment)(builder5 =>
                            {
                                builder5.OpenComponent<MudText>(359);
                                builder5.AddComponentParameter(360, "Typo", Typo.caption);
                                builder5.AddComponentParameter(361, "Class", "dashboard-subtle mono");
                                builder5.AddAttribute(362, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.AddContent(363, "Depth Imbalance: ");
                                    // DepthImbalancePct is a different member from DepthSkewPct in
                                    // the micro card. The two are read and formatted separately,
                                    // even though both go through FormatPercent.
                                    builder6.AddContent(364, FormatPercent(DepthImbalancePct));
                                }));
                                builder5.CloseComponent();

                                builder5.OpenComponent<MudText>(366);
                                builder5.AddComponentParameter(367, "Typo", Typo.caption);
                                builder5.AddComponentParameter(368, "Class", "dashboard-subtle mono");
                                builder5.AddAttribute(369, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    // The prefix is added as markup because it contains the
                                    // plus-minus character. It holds no tags, so it renders as
                                    // plain text.
                                    builder6.AddMarkupContent(370, "Liquidity ±5t: ");
                                    builder6.AddContent(371, FormatCompactNumber(LiquidityFiveTicks));
                                }));
                                builder5.CloseComponent();
                            }));
                            builder4.CloseComponent();
                        }
                    }
                }));
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();

            // Order entry card. Each control shows its value from an _entry field and reports
            // edits through a ValueChanged callback, and the summary, insight and submit button
            // below are rebuilt from those same fields.
            builder2.OpenComponent<MudCard>(373);
            builder2.AddComponentParameter(374, "Class", "algo-mobile-card glass-card");
            builder2.AddAttribute(375, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<MudCardHeader>(376);
                builder3.AddComponentParameter(377, "Class", "pb-0");
                builder3.AddAttribute(378, "CardHeaderContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudText>(379);
                    builder4.AddComponentParameter(380, "Typo", Typo.subtitle1);
                    builder4.AddAttribute(381, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(382, "Order Entry")));
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();

                builder3.OpenComponent<MudCardContent>(384);
                builder3.AddComponentParameter(385, "Class", "pt-1");
                builder3.AddAttribute(386, "ChildContent", (RenderFragment)(builder4 =>
                {
                    // In the 12-column grid, account, side buttons, price summary, insight box,
                    // submit and feedback take full width (xs 12). Type sits next to Price Ref,
                    // and Offset sits next to Quantity (xs 6 each).
                    builder4.OpenComponent<MudGrid>(387);
                    builder4.AddComponentParameter(388, "Spacing", 1);
                    builder4.AddComponentParameter(389, "Class", "instrument-order-entry-grid");
                    builder4.AddAttribute(390, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.OpenComponent<MudItem>(391);
                        builder5.AddComponentParameter(392, "xs", 12);
                        builder5.AddAttribute(393, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudSelect<string>>(394);
                            // Value is one-way: each render puts _entryAccountId back into the
                            // select. A new choice stays visible only if OnOrderAccountChanged
                            // stores it in that field; otherwise the next render shows the old
                            // value again.
                            builder6.AddComponentParameter(395, "Value", _entryAccountId);
                            builder6.AddComponentParameter(396, "ValueChanged", EventCallback.Factory.Create<string>(this, OnOrderAccountChanged));
                            builder6.AddComponentParameter(397, "Label", "Account");
                            builder6.AddComponentParameter(398, "Margin", Margin.Dense);
                            builder6.AddComponentParameter(399, "Variant", Variant.Outlined);
                            // With no accounts the select is disabled, so its list is empty and
                            // _entryAccountId keeps whatever it held before.
                            builder6.AddComponentParameter(400, "Disabled", AvailableAccounts.Count == 0);
                            builder6.AddAttribute(401, "ChildContent", (RenderFragment)(builder7 =>
                            {
                                foreach (var account in AvailableAccounts)
                                {
                                    builder7.OpenComponent<MudSelectItem<string>>(402);
                                    // Items use GetAccountKey as their value and GetAccountLabel
                                    // as their text. _entryAccountId must be in the key format for
                                    // the select to show a matching item as selected.
                                    builder7.AddComponentParameter(403, "Value", GetAccountKey(account));
                                    builder7.AddAttribute(404, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(405, GetAccountLabel(account))));
                                    builder7.CloseComponent();
                                }
                            }));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(407);
                        builder5.AddComponentParameter(408, "xs", 12);
                        builder5.AddAttribute(409, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudStack>(410);
                            builder6.AddComponentParameter(411, "Row", true);
                            builder6.AddComponentParameter(412, "Spacing", 1);
                            builder6.AddAttribute(413, "ChildContent", (RenderFragment)(builder7 =>
                            {
                                builder7.OpenComponent<MudButton>(414);
                                // Buy and Sell act as a two-state toggle. The button matching
                                // _entrySide is Filled and the other Outlined; if _entrySide is
                                // neither Buy nor Sell, both show Outlined.
                                builder7.AddComponentParameter(415, "Variant", _entrySide == Side.Buy ? Variant.Filled : Variant.Outlined);
                                builder7.AddComponentParameter(416, "Color", Color.Success);
                                builder7.AddComponentParameter(417, "Size", Size.Small);
                                builder7.AddComponentParameter(418, "Class", "flex-grow-1");
                                // The lambda passes a fixed side to SetEntrySide, so one handler
                                // serves both buttons.
                                builder7.AddComponentParameter(419, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetEntrySide(Side.Buy)));
                                builder7.AddAttribute(420, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(421, "Buy")));
                                builder7.CloseComponent();

                                builder7.OpenComponent<MudButton>(423);
                                builder7.AddComponentParameter(424, "Variant", _entrySide == Side.Sell ? Variant.Filled : Variant.Outlined);
                                builder7.AddComponentParameter(425, "Color", Color.Error);
                                builder7.AddComponentParameter(426, "Size", Size.Small);
                                builder7.AddComponentParameter(427, "Class", "flex-grow-1");
                                builder7.AddComponentParameter(428, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetEntrySide(Side.Sell)));
                                builder7.AddAttribute(429, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(430, "Sell")));
                                builder7.CloseComponent();
                            }));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(432);
                        builder5.AddComponentParameter(433, "xs", 6);
                        builder5.AddAttribute(434, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudSelect<MobileOrderType>>(435);
                            // Order type uses the same one-way Value and ValueChanged pattern.
                            // OnOrderTypeChanged has to update _entryOrderType, and that field
                            // also affects RequiresExplicitPrice-based controls when the page
                            // renders again.
                            builder6.AddComponentParameter(436, "Value", _entryOrderType);
                            builder6.AddComponentParameter(437, "ValueChanged", EventCallback.Factory.Create<MobileOrderType>(this, OnOrderTypeChanged));
                            builder6.AddComponentParameter(438, "Label", "Type");
                            builder6.AddComponentParameter(439, "Margin", Margin.Dense);
                            builder6.AddComponentParameter(440, "Variant", Variant.Outlined);
                            builder6.AddAttribute(441, "ChildContent", (RenderFragment)(builder7 =>
                            {
                                foreach (var type in EntryOrderTypes)
                                {
                                    builder7.OpenComponent<MudSelectItem<MobileOrderType>>(442);
                                    builder7.AddComponentParameter(443, "Value", type);
                                    // Each option is shown through AddContent on the enum value
                                    // itself, so the label is the value's ToString text.
                                    builder7.AddAttribute(444, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(445, type)));
                                    builder7.CloseComponent();
                                }
                            }));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(447);
                        builder5.AddComponentParameter(448, "xs", 6);
                        builder5.AddAttribute(449, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudSelect<PriceReference>>(450);
                            builder6.AddComponentParameter(451, "Value", _entryPriceReference);
                            builder6.AddComponentParameter(452, "ValueChanged", EventCallback.Factory.Create<PriceReference>(this, OnPriceReferenceChanged));
                            builder6.AddComponentParameter(453, "Label", "Price Ref");
                            builder6.AddComponentParameter(454, "Margin", Margin.Dense);
                            builder6.AddComponentParameter(455, "Variant", Variant.Outlined);
                            // Price reference and offset are disabled whenever
                            // RequiresExplicitPrice is false, yet they stay in the layout, so the
                            // grid keeps the same shape for every order type.
                            builder6.AddComponentParameter(456, "Disabled", !RequiresExplicitPrice);
                            builder6.AddAttribute(457, "ChildContent", (RenderFragment)(builder7 =>
                            {
                                foreach (var reference in EntryPriceReferences)
                                {
                                    builder7.OpenComponent<MudSelectItem<PriceReference>>(458);
                                    builder7.AddComponentParameter(459, "Value", reference);
                                    builder7.AddAttribute(460, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(461, GetPriceReferenceLabel(reference))));
                                    builder7.CloseComponent();
                                }
                            }));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(463);
                        builder5.AddComponentParameter(464, "xs", 6);
                        builder5.AddAttribute(465, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudNumericField<int>>(466);
                            // The offset is an integer tick count with Step 1, so the spin buttons
                            // move it by one tick per press. No Min is set, so negative offsets
                            // are allowed by the field.
                            builder6.AddComponentParameter(467, "Value", _entryOffsetTicks);
                            builder6.AddComponentParameter(468, "ValueChanged", EventCallback.Factory.Create<int>(this, OnOffsetTicksChanged));
                            builder6.AddComponentParameter(469, "Label", "Offset (ticks)");
                            builder6.AddComponentParameter(470, "Margin", Margin.Dense);
                            builder6.AddComponentParameter(471, "Variant", Variant.Outlined);
                            builder6.AddComponentParameter(472, "Step", 1);
                            builder6.AddComponentParameter(473, "Disabled", !RequiresExplicitPrice);
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(475);
                        builder5.AddComponentParameter(476, "xs", 6);
                        builder5.AddAttribute(477, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudNumericField<decimal>>(478);
                            // Quantity has Min 0m, so the field's own controls keep it from going
                            // below zero.
                            builder6.AddComponentParameter(479, "Value", _entryQuantity);
                            builder6.AddComponentParameter(480, "ValueChanged", EventCallback.Factory.Create<decimal>(this, OnQuantityChanged));
                            builder6.AddComponentParameter(481, "Label", "Quantity");
                            builder6.AddComponentParameter(482, "Margin", Margin.Dense);
                            builder6.AddComponentParameter(483, "Variant", Variant.Outlined);
                            builder6.AddComponentParameter(484, "Min", 0m);
                            // The step depends on the current last price through GetQuantityStep.
                            // It is recomputed on every render, so the increment can change as the
                            // price moves.
                            builder6.AddComponentParameter(485, "Step", GetQuantityStep((decimal)CurrentContainer.LastPrice));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(487);
                        builder5.AddComponentParameter(488, "xs", 12);
                        builder5.AddAttribute(489, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudText>(490);
                            builder6.AddComponentParameter(491, "Typo", Typo.caption);
                            builder6.AddComponentParameter(492, "Class", "dashboard-subtle mono");
                            builder6.AddAttribute(493, "ChildContent", (RenderFragment)(builder7 =>
                            {
                                builder7.AddContent(494, "Price: ");
                                // With an explicit price the caption shows GetEntryPrice converted
                                // to double for FormatPrice; otherwise it shows the fixed word
                                // Market. GetEntryPrice is not called at all in the Market case.
                                builder7.AddContent(495, RequiresExplicitPrice ? FormatPrice((double)GetEntryPrice()) : "Market");
                            }));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(497);
                        builder5.AddComponentParameter(498, "xs", 12);
                        builder5.AddAttribute(499, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudPaper>(500);
                            builder6.AddComponentParameter(501, "Outlined", true);
                            builder6.AddComponentParameter(502, "Class", "pa-2 instrument-insight-box");
                            builder6.AddAttribute(503, "ChildContent", (RenderFragment)(builder7 =>
                            {
                                builder7.OpenComponent<MudText>(504);
                                builder7.AddComponentParameter(505, "Typo", Typo.caption);
                                builder7.AddComponentParameter(506, "Class", "dashboard-subtle");
                                builder7.AddAttribute(507, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(508, "Execution Insight")));
                                builder7.CloseComponent();

                                builder7.OpenComponent<MudText>(510);
                                builder7.AddComponentParameter(511, "Typo", Typo.caption);
                                builder7.AddComponentParameter(512, "Class", "mono");
                                builder7.AddAttribute(513, "ChildContent", (RenderFragment)(builder8 =>
                                {
                                    builder8.AddContent(514, "Fill Prob: ");
                                    // "N0" rounds to a whole number with group separators, so an
                                    // estimate of 72.4 shows as "72%". The percent sign is added
                                    // as separate text, so the value is expected on a 0–100 scale.
                                    builder8.AddContent(515, EstimatedFillProbability.ToString("N0"));
                                    builder8.AddContent(516, "%");
                                }));
                                builder7.CloseComponent();

                                builder7.OpenComponent<MudText>(518);
                                builder7.AddComponentParameter(519, "Typo", Typo.caption);
                                builder7.AddComponentParameter(520, "Class", "mono");
                                builder7.AddAttribute(521, "ChildContent", (RenderFragment)(builder8 =>
                                {
                                    builder8.AddContent(522, "Est Slippage: ");
                                    // "N2" keeps two decimals, so 1.234 shows as "1.23 tick". The
                                    // unit stays singular for every value.
                                    builder8.AddContent(523, EstimatedSlippageTicks.ToString("N2"));
                                    builder8.AddContent(524, " tick");
                                }));
                                builder7.CloseComponent();

                                builder7.OpenComponent<MudText>(526);
                                builder7.AddComponentParameter(527, "Typo", Typo.caption);
                                builder7.AddComponentParameter(528, "Class", "mono");
                                builder7.AddAttribute(529, "ChildContent", (RenderFragment)(builder8 =>
                                {
                                    builder8.AddContent(530, "Internal Match: ");
                                    builder8.AddContent(531, EstimatedInternalMatchPct.ToString("N0"));
                                    builder8.AddContent(532, "%");
                                }));
                                builder7.CloseComponent();

                                builder7.OpenComponent<MudText>(534);
                                builder7.AddComponentParameter(535, "Typo", Typo.caption);
                                builder7.AddComponentParameter(536, "Class", "mono");
                                builder7.AddAttribute(537, "ChildContent", (RenderFragment)(builder8 =>
                                {
                                    builder8.AddContent(538, "Micro Bias: ");
                                    // MicroBiasLabel is shown as provided; the other three insight
                                    // lines format numbers here instead.
                                    builder8.AddContent(539, MicroBiasLabel);
                                }));
                                builder7.CloseComponent();
                            }));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudItem>(541);
                        builder5.AddComponentParameter(542, "xs", 12);
                        builder5.AddAttribute(543, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudButton>(544);
                            builder6.AddComponentParameter(545, "FullWidth", true);
                            builder6.AddComponentParameter(546, "Variant", Variant.Filled);
                            // The submit button takes green for Buy and red for anything else,
                            // matching the side toggle, and its text names the side in the same
                            // way.
                            builder6.AddComponentParameter(547, "Color", _entrySide == Side.Buy ? Color.Success : Color.Error);
                            // The async handler is wrapped in an EventCallback, so the click is
                            // awaited through the page's event handling rather than fired and
                            // forgotten.
                            builder6.AddComponentParameter(548, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitOrderAsync));
                            builder6.AddAttribute(549, "ChildContent", (RenderFragment)(builder7 =>
                            {
                                builder7.AddContent(550, "Submit ");
                                builder7.AddContent(551, _entrySide == Side.Buy ? "Buy" : "Sell");
                                builder7.AddContent(552, " Order");
                            }));
                            builder6.CloseComponent();
                        }));
                        builder5.CloseComponent();

                        // The alert is added only when _entryFeedback has visible text. Empty or
                        // whitespace-only feedback removes it from the tree on the next render,
                        // and its color comes from _entryFeedbackSeverity.
                        if (!string.IsNullOrWhiteSpace(_entryFeedback))
                        {
                            builder5.OpenComponent<MudItem>(553);
                            builder5.AddComponentParameter(554, "xs", 12);
                            builder5.AddAttribute(555, "ChildContent", (RenderFragment)(builder6 =>
                            {
                                builder6.OpenComponent<MudAlert>(556);
                                builder6.AddComponentParameter(557, "Severity", _entryFeedbackSeverity);
                                builder6.AddComponentParameter(558, "Variant", Variant.Outlined);
                                builder6.AddComponentParameter(559, "Dense", true);
                                builder6.AddAttribute(560, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(561, _entryFeedback)));
                                builder6.CloseComponent();
                            }));
                            builder5.CloseComponent();
                        }
                    }));
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();

            // The strategies card exists only when at least one related strategy is present.
            // Unlike the orders card, there is no empty-state text here; the card is left out
            // entirely.
            if (RelatedStrategies.Count > 0)
            {
                builder2.OpenComponent<MudCard>(562);
                builder2.AddComponentParameter(563, "Class", "algo-mobile-card glass-card");
                builder2.AddAttribute(564, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenComponent<MudCardHeader>(565);
                    builder3.AddComponentParameter(566, "Class", "pb-0");
                    builder3.AddAttribute(567, "CardHeaderContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<MudText>(568);
                        builder4.AddComponentParameter(569, "Typo", Typo.subtitle1);
                        builder4.AddAttribute(570, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(571, "Used In Strategies")));
                        builder4.CloseComponent();
                    }));
                    builder3.AddAttribute(572, "CardHeaderActions", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<MudBadge>(573);
                        builder4.AddComponentParameter(574, "Color", Color.Info);
                        // The badge shows the list count, the same number as the paper rows
                        // produced by the loop below.
                        builder4.AddComponentParameter(575, "Content", RelatedStrategies.Count);
                        builder4.CloseComponent();
                    }));
                    builder3.CloseComponent();

                    builder3.OpenComponent<MudCardContent>(577);
                    builder3.AddAttribute(578, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        // The foreach variable is fresh in each iteration, so the lambdas that
                        // capture strategy for each row see that row's strategy, not the last one.
                        foreach (var strategy in RelatedStrategies)
                        {
                            builder4.OpenComponent<MudPaper>(579);
                            builder4.AddComponentParameter(580, "Outlined", true);
                            builder4.AddComponentParameter(581, "Class", "mb-1 pa-2 order-row");
                            builder4.AddAttribute(582, "ChildContent", (RenderFragment)(builder5 =>
                            {
                                builder5.OpenComponent<MudStack>(583);
                                builder5.AddComponentParameter(584, "Row", true);
                                builder5.AddComponentParameter(585, "AlignItems", AlignItems.Center);
                                builder5.AddComponentParameter(586, "Justify", Justify.SpaceBetween);
                                builder5.AddAttribute(587, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.OpenComponent<MudStack>(588);
                                    builder6.AddComponentParameter(589, "Spacing", 0);
                                    builder6.AddAttribute(590, "ChildContent", (RenderFragment)(builder7 =>
                                    {
                                        builder7.OpenComponent<MudText>(591);
                                        builder7.AddComponentParameter(592, "Typo", Typo.body2);
                                        builder7.AddComponentParameter(593, "Class", "mono");
                                        builder7.AddAttribute(594, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(595, strategy.Name)));
                                        builder7.CloseComponent();

                                        builder7.OpenComponent<MudText>(597);
                                        builder7.AddComponentParameter(598, "Typo", Typo.caption);
                                        builder7.AddComponentParameter(599, "Class", "dashboard-subtle");
                                        builder7.AddAttribute(600, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(601, strategy.StrategyType)));
                                        builder7.CloseComponent();
                                    }));
                                    builder6.CloseComponent();

                                    builder6.OpenComponent<MudStack>(603);
                                    builder6.AddComponentParameter(604, "Row", true);
                                    builder6.AddComponentParameter(605, "AlignItems", AlignItems.Center);
                                    builder6.AddComponentParameter(606, "Spacing", 1);
                                    builder6.AddAttribute(607, "ChildContent", (RenderFragment)(builder7 =>
                                    {
                                        builder7.OpenComponent<MudIcon>(608);
                                        // Icon and color come from two separate helpers, each
                                        // given the same strategy, so they must agree on how the
                                        // state is read.
                                        builder7.AddComponentParameter(609, "Icon", GetStrategyStateIcon(strategy));
                                        builder7.AddComponentParameter(610, "Color", GetStrategyStateColor(strategy));
                                        builder7.AddComponentParameter(611, "Size", Size.Small);
                                        builder7.CloseComponent();

                                        builder7.OpenComponent<MudText>(613);
                                        builder7.AddComponentParameter(614, "Typo", Typo.caption);
                                        builder7.AddComponentParameter(615, "Class", "mono");
                                        // IsStrategyRunning gives a two-way label: any strategy
                                        // that is not running shows PAUSED, whatever other state
                                        // it may be in.
                                        builder7.AddAttribute(616, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(617, IsStrategyRunning(strategy) ? "RUNNING" : "PAUSED")));
                                        builder7.CloseComponent();
                                    }));
                                    builder6.CloseComponent();
                                }));
                                builder5.CloseComponent();

                                builder5.OpenComponent<MudText>(619);
                                builder5.AddComponentParameter(620, "Typo", Typo.caption);
                                builder5.AddComponentParameter(621, "Class", "dashboard-subtle mono");
                                builder5.AddAttribute(622, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.AddContent(623, "Position: ");
                                    // Position uses "N3" and exposure uses "N2". For example,
                                    // 1.23456 shows as "1.235" and 15234.5 as "15,234.50" under a
                                    // culture with comma grouping.
                                    builder6.AddContent(624, GetStrategyPosition(strategy).ToString("N3"));
                                }));
                                builder5.CloseComponent();

                                builder5.OpenComponent<MudText>(626);
                                builder5.AddComponentParameter(627, "Typo", Typo.caption);
                                builder5.AddComponentParameter(628, "Class", "dashboard-subtle mono");
                                builder5.AddAttribute(629, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.AddContent(630, "Exposure: ");
                                    builder6.AddContent(631, GetStrategyNotionalExposure(strategy).ToString("N2"));
                                }));
                                builder5.CloseComponent();
                            }));
                            // The key is set after the child content but before CloseComponent, so
                            // it applies to this MudPaper. Strategy Ids must be unique among
                            // siblings, or Blazor throws.
                            builder4.SetKey(strategy.Id);
                            builder4.CloseComponent();
                        }
                    }));
                    builder3.CloseComponent();
                }));
                builder2.CloseComponent();
            }

            // Active orders card. The header shows the order count and a Cancel All action; the
            // body lists each order with its side, age, queue estimate, fill progress and a cancel
            // button.
            builder2.OpenComponent<MudCard>(632);
            builder2.AddComponentParameter(633, "Class", "algo-mobile-card glass-card");
            builder2.AddAttribute(634, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<MudCardHeader>(635);
                builder3.AddComponentParameter(636, "Class", "pb-0");
                builder3.AddAttribute(637, "CardHeaderContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudText>(638);
                    builder4.AddComponentParameter(639, "Typo", Typo.subtitle1);
                    builder4.AddAttribute(640, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(641, "Active Orders")));
                    builder4.CloseComponent();
                }));
                builder3.AddAttribute(642, "CardHeaderActions", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudStack>(643);
                    builder4.AddComponentParameter(644, "Row", true);
                    builder4.AddComponentParameter(645, "AlignItems", AlignItems.Center);
                    builder4.AddComponentParameter(646, "Spacing", 1);
                    builder4.AddAttribute(647, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.OpenComponent<MudBadge>(648);
                        builder5.AddComponentParameter(649, "Color", Color.Info);
                        builder5.AddComponentParameter(650, "Content", RelatedOrders.Count);
                        builder5.CloseComponent();

                        builder5.OpenComponent<MudButton>(652);
                        builder5.AddComponentParameter(653, "Variant", Variant.Text);
                        builder5.AddComponentParameter(654, "Size", Size.Small);
                        builder5.AddComponentParameter(655, "Color", Color.Warning);
                        // Cancel All is disabled when RelatedOrders is empty, so
                        // CancelAllOrdersAsync is reached only from a list with at least one
                        // order.
                        builder5.AddComponentParameter(656, "Disabled", RelatedOrders.Count == 0);
                        builder5.AddComponentParameter(657, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAllOrdersAsync));
                        builder5.AddAttribute(658, "ChildContent", (RenderFragment)(builder6 => builder6.AddContent(659, "Cancel All")));
                        builder5.CloseComponent();
                    }));
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();

                builder3.OpenComponent<MudCardContent>(661);
                builder3.AddAttribute(662, "ChildContent", (RenderFragment)(builder4 =>
                {
                    // An empty list shows a message instead of rows. The badge above still renders
                    // and shows zero.
                    if (RelatedOrders.Count == 0)
                    {
                        builder4.OpenComponent<MudText>(663);
                        builder4.AddComponentParameter(664, "Typo", Typo.caption);
                        builder4.AddComponentParameter(665, "Class", "dashboard-subtle");
                        builder4.AddAttribute(666, "ChildContent", (RenderFragment)(builder5 => builder5.AddContent(667, "No open orders for this instrument.")));
                        builder4.CloseComponent();
                    }
                    else
                    {
                        foreach (var order in RelatedOrders)
                        {
                            builder4.OpenComponent<MudPaper>(668);
                            builder4.AddComponentParameter(669, "Outlined", true);
                            builder4.AddComponentParameter(670, "Class", "mb-1 pa-2 order-row");
                            builder4.AddAttribute(671, "ChildContent", (RenderFragment)(builder5 =>
                            {
                                builder5.OpenComponent<MudStack>(672);
                                builder5.AddComponentParameter(673, "Row", true);
                                builder5.AddComponentParameter(674, "AlignItems", AlignItems.Center);
                                builder5.AddComponentParameter(675, "Justify", Justify.SpaceBetween);
                                builder5.AddAttribute(676, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.OpenComponent<MudText>(677);
                                    builder6.AddComponentParameter(678, "Typo", Typo.body2);
                                    builder6.AddComponentParameter(679, "Class", "mono");
                                    // The headline text for each order comes entirely from
                                    // GetOrderHeadline.
                                    builder6.AddAttribute(680, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(681, GetOrderHeadline(order))));
                                    builder6.CloseComponent();

                                    builder6.OpenComponent<MudChip<string>>(683);
                                    builder6.AddComponentParameter(684, "Size", Size.Small);
                                    // The chip is colored by side (green for Buy, red otherwise),
                                    // and its text is the Side value's ToString.
                                    builder6.AddComponentParameter(685, "Color", order.Side == Side.Buy ? Color.Success : Color.Error);
                                    builder6.AddComponentParameter(686, "Variant", Variant.Outlined);
                                    builder6.AddAttribute(687, "ChildContent", (RenderFragment)(builder7 => builder7.AddContent(688, order.Side)));
                                    builder6.CloseComponent();
                                }));
                                builder5.CloseComponent();

                                builder5.OpenComponent<MudStack>(690);
                                builder5.AddComponentParameter(691, "Row", true);
                                builder5.AddComponentParameter(692, "AlignItems", AlignItems.Center);
                                builder5.AddComponentParameter(693, "Justify", Justify.SpaceBetween);
                                builder5.AddComponentParameter(694, "Class", "mb-1");
                                builder5.AddAttribute(695, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.OpenComponent<MudText>(696);
                                    builder6.AddComponentParameter(697, "Typo", Typo.caption);
                                    builder6.AddComponentParameter(698, "Class", "dashboard-subtle mono");
                                    builder6.AddAttribute(699, "ChildContent", (RenderFragment)(builder7 =>
                                    {
                                        builder7.AddContent(700, "Age: ");
                                        builder7.AddContent(701, GetOrderAge(order));
                                    }));
                                    builder6.CloseComponent();

                                    builder6.OpenComponent<MudText>(703);
                                    builder6.AddComponentParameter(704, "Typo", Typo.caption);
                                    builder6.AddComponentParameter(705, "Class", "dashboard-subtle mono");
                                    builder6.AddAttribute(706, "ChildContent", (RenderFragment)(builder7 =>
                                    {
                                        builder7.AddContent(707, "Queue: ");
                                        builder7.AddContent(708, GetQueueEstimate(order));
                                    }));
                                    builder6.CloseComponent();
                                }));
                                builder5.CloseComponent();

                                builder5.OpenComponent<MudStack>(710);
                                builder5.AddComponentParameter(711, "Row", true);
                                builder5.AddComponentParameter(712, "AlignItems", AlignItems.Center);
                                builder5.AddComponentParameter(713, "Spacing", 1);
                                builder5.AddAttribute(714, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.OpenComponent<MudProgressLinear>(715);
                                    builder6.AddComponentParameter(716, "Color", order.Side == Side.Buy ? Color.Success : Color.Error);
                                    // Math.Clamp keeps the bar within 0 to 100. For example, a
                                    // progress of 130 fills the bar to 100 and -5 shows it empty.
                                    builder6.AddComponentParameter(717, "Value", Math.Clamp(order.Progress, 0d, 100d));
                                    builder6.AddComponentParameter(718, "Class", "flex-grow-1");
                                    builder6.CloseComponent();

                                    builder6.OpenComponent<MudText>(720);
                                    builder6.AddComponentParameter(721, "Typo", Typo.caption);
                                    builder6.AddComponentParameter(722, "Class", "dashboard-subtle mono");
                                    builder6.AddAttribute(723, "ChildContent", (RenderFragment)(builder7 =>
                                    {
                                        // The text shows the unclamped progress with one decimal,
                                        // so a progress of 130 reads "130.0%" while the bar sits
                                        // at 100.
                                        builder7.AddContent(724, order.Progress.ToString("N1"));
                                        builder7.AddContent(725, "%");
                                    }));
                                    builder6.CloseComponent();

                                    builder6.OpenComponent<MudIconButton>(727);
                                    // The cancel button's icon is a literal markup string passed
                                    // directly as the Icon parameter, like the non-favorite icon
                                    // in the header.
                                    builder6.AddComponentParameter(728, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\" opacity=\".87\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8zm3.59-13L12 10.59 8.41 7 7 8.41 10.59 12 7 15.59 8.41 17 12 13.41 15.59 17 17 15.59 13.41 12 17 8.41z\"/>");
                                    builder6.AddComponentParameter(729, "Size", Size.Small);
                                    builder6.AddComponentParameter(730, "Color", Color.Warning);
                                    // Each closure captures the order from its own iteration, so
                                    // clicking a row cancels that row's order.
                                    builder6.AddComponentParameter(731, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelOrder(order)));
                                    builder6.CloseComponent();
                                }));
                                builder5.CloseComponent();
                            }));
                            // GetOrderKey supplies the key for each MudPaper. It must return
                            // distinct values across RelatedOrders, because Blazor throws when
                            // sibling keys repeat.
                            builder4.SetKey(GetOrderKey(order));
                            builder4.CloseComponent();
                        }
                    }
                }));
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();

            // Chart card: a single expansion panel holding period buttons and the chart component.
            builder2.OpenComponent<MudCard>(733);
            builder2.AddComponentParameter(734, "Class", "algo-mobile-card glass-card");
            builder2.AddAttribute(735, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<MudCardContent>(736);
                builder3.AddComponentParameter(737, "Class", "py-1");
                builder3.AddAttribute(738, "ChildContent", (RenderFragment)(builder4 =>
                {
                    builder4.OpenComponent<MudExpansionPanels>(739);
                    // MultiExpansion false limits the panels container to one open panel; with
                    // only one panel here, it simply opens or closes.
                    builder4.AddComponentParameter(740, "MultiExpansion", false);
                    builder4.AddComponentParameter(741, "Elevation", 0);
                    builder4.AddComponentParameter(742, "Outlined", false);
                    builder4.AddAttribute(743, "ChildContent", (RenderFragment)(builder5 =>
                    {
                        builder5.OpenComponent<MudExpansionPanel>(744);
                        // Expanded is bound one-way from _chartExpanded. OnChartExpandedChanged
                        // must store the new state, or the panel goes back to the field's value on
                        // the next render.
                        builder5.AddComponentParameter(745, "Expanded", _chartExpanded);
                        builder5.AddComponentParameter(746, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, OnChartExpandedChanged));
                        // The panel title includes GetPeriodLabel for the selected period. For
                        // instance, it reads "Price Chart (" + label + ")" and updates whenever
                        // _selectedPeriod changes and the page re-renders.
                        builder5.AddComponentParameter(747, "Text", "Price Chart (" + GetPeriodLabel(_selectedPeriod) + ")");
                        builder5.AddAttribute(748, "ChildContent", (RenderFragment)(builder6 =>
                        {
                            builder6.OpenComponent<MudStack>(749);
                            builder6.AddComponentParameter(750, "Row", true);
                            builder6.AddComponentParameter(751, "Spacing", 1);
                            builder6.AddComponentParameter(752, "Class", "mb-1 mt-1 instrument-period-strip");
                            builder6.AddAttribute(753, "ChildContent", (RenderFragment)(builder7 =>
                            {
                                // One button per entry in PeriodOptions. The button whose Period
                                // equals _selectedPeriod is Filled and Info-colored; all others
                                // are Outlined and Default.
                                foreach (var option in PeriodOptions)
                                {
                                    builder7.OpenComponent<MudButton>(754);
                                    builder7.AddComponentParameter(755, "Variant", option.Period == _selectedPeriod ? Variant.Filled : Variant.Outlined);
                                    builder7.AddComponentParameter(756, "Color", option.Period == _selectedPeriod ? Color.Info : Color.Default);
                                    builder7.AddComponentParameter(757, "Size", Size.Small);
                                    builder7.AddComponentParameter(758, "Class", "instrument-period-btn");
                                    // Each closure captures its own option, so every button passes
                                    // its own Period to SelectPeriod.
                                    builder7.AddComponentParameter(759, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPeriod(option.Period)));
                                    builder7.AddAttribute(760, "ChildContent", (RenderFragment)(builder8 => builder8.AddContent(761, option.Label)));
                                    builder7.CloseComponent();
                                }
                            }));
                            builder6.CloseComponent();

                            builder6.OpenElement(763, "div");
                            builder6.AddAttribute(764, "class", "instrument-chart-wrap instrument-mini-chart-wrap");
                            // The chart gets no data parameters here; it only receives ShowLabels
                            // and a CSS class. Any price data has to reach it through the captured
                            // reference below.
                            builder6.OpenComponent<TradingViewChart>(765);
                            builder6.AddComponentParameter(766, "ShowLabels", false);
                            builder6.AddComponentParameter(767, "Class", "instrument-tv-chart");
                            // The reference is assigned when the chart component instance is
                            // created during rendering. _priceChart is therefore null until the
                            // panel content has rendered at least once, and code using it must
                            // allow for that.
                            builder6.AddComponentReferenceCapture(768, value => _priceChart = (TradingViewChart)value);
                            builder6.CloseComponent();
                            builder6.CloseElement();
                        }));
                        builder5.CloseComponent();
                    }));
                    builder4.CloseComponent();
                }));
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();
        }));
        // Closes the outer MudStack and then the page div opened at the start of this branch, in
        // reverse of the order they were opened.
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
