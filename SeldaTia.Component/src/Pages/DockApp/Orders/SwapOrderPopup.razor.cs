/*
 * Renders a fixed-size swap card where the user picks a pay token and a receive token, enters an
 * amount on either side, chooses a slippage setting and places the swap through the order engine.
 * After the first render it checks the user's source states. Only when the required source is
 * active does it load the tradable tokens and pick default pay and receive symbols. Edits, token
 * picks and reversals reset LastUpdate so the next UpdateUI call requests a fresh quote, whose
 * result replaces swapOrder and fills the amount field on the other side. The symbols, amounts,
 * slippage, search flags and swapOrder are read by BuildRenderTree on each render and written by
 * the handlers, which then rerender.
 */
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model.Configs;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Orders;

/// <summary>
/// IsBusy and the overridable UpdateUI come from CustomPage; this class sets IsBusy around loading
/// and quoting and reads it in the render to swap the quote details for skeletons.
/// </summary>
public class SwapOrderPopup : CustomPage, IDisposable
{
    /// <summary>
    /// Used only by ExecuteSwap to report the outcome of placing the swap.
    /// </summary>
    [Inject] private ISnackbar _snack { get; set; }
    /// <summary>
    /// Called twice: for the user's source states on first render, and for the accounts of the
    /// named source during LoadSwapTokens.
    /// </summary>
    [Inject] private ISourceEngine _sourceEngine { get; set; }
    /// <summary>
    /// Supplies the token list, the quotes through UpdateSwapOrder and the swap placement through
    /// PlaceSwapOrder.
    /// </summary>
    [Inject] private IOrderEngine _orderEngine { get; set; }

    /// <summary>
    /// One order object serves every quote and the swap itself. UpdateUI overwrites it with each
    /// successful quote response, so the Fee, Route and EstimatedSlippage shown in the card, and
    /// any other fields the engine returns, come from the latest quote.
    /// </summary>
    private Lanrafen.Model.Core.SwapOrder swapOrder = new Lanrafen.Model.Core.SwapOrder { StrategyReference = "Dashboard" };

    /// <summary>
    /// These SVG path markup constants are handed to MudBlazor Icon, EndIcon, ClearIcon and
    /// AdornmentIcon parameters.
    /// </summary>
    private const string DropDownIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 10l5 5 5-5z\"/>";
    private const string ClearListIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M5 13h14v-2H5v2zm-2 4h14v-2H3v2zM7 7v2h14V7H7z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string SwapVertIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 17.01V10h-2v7.01h-3L15 21l4-3.99h-3zM9 3L5 6.99h3V14h2V6.99h3L9 3z\"/>";
    private const string BoltIcon = "<path d=\"M11 21h-1l1-7H7.5c-.58 0-.57-.32-.38-.66.19-.34.05-.08.07-.12C8.48 10.94 10.42 7.54 13 3h1l-1 7h3.5c.49 0 .56.33.47.51l-.07.15C12.96 17.55 11 21 11 21z\"/>";

    /// <summary>
    /// Builds the card with RenderTreeBuilder. Each sequence number is a fixed literal tied to its
    /// call site, and the Blazor diff uses these numbers to match frames between renders. A new
    /// call therefore needs its own unused literal, and a sequence number must never be computed at
    /// runtime. The calls inside the foreach loops reuse the same numbers on each pass, which is
    /// allowed because each pass goes through the same call site.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Style", "width:340px;height:600px");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cardBuilder =>
        {
            cardBuilder.OpenComponent<MudCardContent>(3);
            cardBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(contentBuilder =>
            {
                // hasSrc starts true and only turns false in OnAfterRenderAsync, so this message
                // appears only after the source check fails or finds no active matching source.
                // The return ends the card content, while the Swap button in the actions fragment
                // still renders, disabled.
                if (!hasSrc)
                {
                    contentBuilder.OpenComponent<MudText>(5);
                    contentBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(textBuilder =>
                    {
                        textBuilder.AddContent(7, "No Configured Source found to swap token");
                    }));
                    contentBuilder.CloseComponent();
                    return;
                }
                // SymbolA stays null until LoadSwapTokens finds at least one token, so the content
                // is empty while loading and stays empty if the token list is empty.
                if (SymbolA is null)
                {
                    return;
                }

                contentBuilder.OpenComponent<MudField>(8);
                contentBuilder.AddComponentParameter(9, "Label", "Pay");
                contentBuilder.AddComponentParameter(10, "Variant", Variant.Outlined);
                contentBuilder.AddComponentParameter(11, "Class", "rounded-pill");
                contentBuilder.AddComponentParameter(12, "Margin", Margin.Dense);
                contentBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(fieldBuilder =>
                {
                    fieldBuilder.OpenComponent<MudStack>(14);
                    fieldBuilder.AddComponentParameter(15, "Row", true);
                    fieldBuilder.AddComponentParameter(16, "Spacing", 1);
                    fieldBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(stackBuilder =>
                    {
                        stackBuilder.OpenComponent<MudButton>(18);
                        stackBuilder.AddComponentParameter(19, "EndIcon", DropDownIcon);
                        stackBuilder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnShowSearchA));
                        stackBuilder.AddAttribute(21, "ChildContent", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.OpenComponent<MudImage>(22);
                            // SymbolA was null-checked above. SymbolB in the receive field has no
                            // such check, so its image needs its own conditional.
                            buttonBuilder.AddComponentParameter(23, "Src", GetDriftImage(SymbolA.Symbol));
                            buttonBuilder.AddComponentParameter(24, "Class", "me-2");
                            buttonBuilder.AddComponentParameter(25, "Height", (int?)20);
                            buttonBuilder.AddComponentParameter(26, "Width", (int?)20);
                            buttonBuilder.CloseComponent();
                            buttonBuilder.AddMarkupContent(27, "\n                        ");
                            buttonBuilder.AddContent(28, SymbolA.Symbol);
                        }));
                        stackBuilder.CloseComponent();
                        stackBuilder.AddMarkupContent(29, "\n                    ");
                        stackBuilder.OpenComponent<MudDivider>(30);
                        stackBuilder.AddComponentParameter(31, "Vertical", true);
                        stackBuilder.AddComponentParameter(32, "Class", "my-auto mx-2");
                        stackBuilder.AddComponentParameter(33, "Style", "height:20px");
                        stackBuilder.CloseComponent();
                        stackBuilder.AddMarkupContent(34, "\n                    ");
                        stackBuilder.OpenComponent<MudNumericField<decimal>>(35);
                        stackBuilder.AddComponentParameter(36, "Underline", false);
                        stackBuilder.AddComponentParameter(37, "HideSpinButtons", true);
                        stackBuilder.AddComponentParameter(38, "Class", "flex-grow-1 float-end mr-0 text-end pt-1");
                        // Immediate makes ValueChanged fire on each keystroke. OnAmountChanged
                        // stores the value, marks the pay side as the one typed last and resets
                        // LastUpdate, so the next UpdateUI quotes from pay to receive.
                        stackBuilder.AddComponentParameter(39, "Value", amountVolume);
                        stackBuilder.AddComponentParameter(40, "Immediate", true);
                        stackBuilder.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<decimal>(this, OnAmountChanged));
                        stackBuilder.CloseComponent();
                    }));
                    fieldBuilder.CloseComponent();
                }));
                contentBuilder.CloseComponent();

                // At most one of showSearchA and showSearchB is true, because each show handler
                // sets one flag and clears the other. The popup is absolutely positioned with a
                // z-index, so it overlays the fields below it.
                if (showSearchA)
                {
                    contentBuilder.OpenComponent<MudPaper>(42);
                    contentBuilder.AddComponentParameter(43, "Class", "border border-1 border-success border-opacity-10 px-3 pb-2 mx-auto position-absolute");
                    contentBuilder.AddComponentParameter(44, "Style", "z-index:30;width:90%");
                    contentBuilder.AddAttribute(45, "ChildContent", (RenderFragment)(paperBuilder =>
                    {
                        paperBuilder.OpenComponent<MudTextField<string>>(46);
                        paperBuilder.AddComponentParameter(47, "AutoFocus", true);
                        // Closing is left to OnBlur, which waits before hiding the popup;
                        // OnSymbolAChanged does not clear showSearchA.
                        paperBuilder.AddComponentParameter(48, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
                        paperBuilder.AddComponentParameter(49, "ClearIcon", ClearListIcon);
                        paperBuilder.AddComponentParameter(50, "Adornment", Adornment.Start);
                        paperBuilder.AddComponentParameter(51, "AdornmentIcon", SearchIcon);
                        paperBuilder.AddComponentParameter(52, "DebounceInterval", 10d);
                        paperBuilder.AddComponentParameter(53, "Value", searchText);
                        // searchText is shared by both popups and is reset to empty whenever
                        // either one opens, so each popup starts with the full list.
                        paperBuilder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<string>(this, value => searchText = value));
                        paperBuilder.CloseComponent();
                        paperBuilder.AddMarkupContent(55, "\n                    ");
                        paperBuilder.OpenComponent<MudList<InstrumentConfig>>(56);
                        paperBuilder.AddComponentParameter(57, "Class", "overflow-auto");
                        paperBuilder.AddComponentParameter(58, "SelectionMode", SelectionMode.SingleSelection);
                        paperBuilder.AddComponentParameter(59, "Style", "height:300px");
                        paperBuilder.AddAttribute(60, "ChildContent", (RenderFragment)(listBuilder =>
                        {
                            // Filters by case-insensitive prefix on Symbol. An empty searchText
                            // matches every symbol, because every string starts with the empty
                            // string. For example, typing "ab" keeps "ABC" and "Abd" but drops
                            // "XAB". The filter runs again on each render, so each text update
                            // narrows the list.
                            foreach (var item in Symbols.Where(x => x.Symbol.StartsWith(searchText, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                listBuilder.OpenComponent<MudListItem<string>>(61);
                                // The lambda captures the foreach variable. C# gives each
                                // iteration its own variable, so each list item passes its own
                                // instrument.
                                listBuilder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSymbolAChanged(item)));
                                listBuilder.AddComponentParameter(63, "Value", item.Symbol);
                                listBuilder.AddComponentParameter(64, "ChildContent", (RenderFragment)(itemBuilder =>
                                {
                                    itemBuilder.OpenComponent<MudImage>(65);
                                    itemBuilder.AddComponentParameter(66, "Src", GetDriftImage(item.Symbol));
                                    itemBuilder.AddComponentParameter(67, "Class", "me-2");
                                    itemBuilder.AddComponentParameter(68, "Height", (int?)20);
                                    itemBuilder.AddComponentParameter(69, "Width", (int?)20);
                                    itemBuilder.CloseComponent();
                                    itemBuilder.AddMarkupContent(70, "\n                                ");
                                    itemBuilder.AddContent(71, item.Symbol);
                                }));
                                listBuilder.CloseComponent();
                                listBuilder.AddMarkupContent(72, "\n                            ");
                                listBuilder.OpenComponent<MudDivider>(73);
                                listBuilder.CloseComponent();
                            }
                        }));
                        paperBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();
                }

                contentBuilder.OpenElement(74, "div");
                contentBuilder.AddAttribute(75, "class", "w-100 justify-content-center d-flex");
                contentBuilder.OpenComponent<MudIconButton>(76);
                contentBuilder.AddComponentParameter(77, "Icon", SwapVertIcon);
                contentBuilder.AddComponentParameter(78, "Size", Size.Large);
                // Swaps which token is paid and which is received. The two amounts stay where they
                // are, and the next quote is recomputed from the side last marked by isAmount.
                contentBuilder.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReverseSymbol));
                contentBuilder.AddComponentParameter(80, "Class", "mx-auto my-4 text-center");
                contentBuilder.CloseComponent();
                contentBuilder.CloseElement();
                contentBuilder.AddMarkupContent(81, "\n            ");

                contentBuilder.OpenComponent<MudField>(82);
                contentBuilder.AddComponentParameter(83, "Label", "Recieve");
                contentBuilder.AddComponentParameter(84, "Variant", Variant.Outlined);
                contentBuilder.AddComponentParameter(85, "Margin", Margin.Dense);
                contentBuilder.AddAttribute(86, "ChildContent", (RenderFragment)(fieldBuilder =>
                {
                    fieldBuilder.OpenComponent<MudStack>(87);
                    fieldBuilder.AddComponentParameter(88, "Row", true);
                    fieldBuilder.AddComponentParameter(89, "Spacing", 1);
                    fieldBuilder.AddAttribute(90, "ChildContent", (RenderFragment)(stackBuilder =>
                    {
                        stackBuilder.OpenComponent<MudButton>(91);
                        stackBuilder.AddComponentParameter(92, "EndIcon", DropDownIcon);
                        stackBuilder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnShowSearchB));
                        stackBuilder.AddAttribute(94, "ChildContent", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.OpenComponent<MudImage>(95);
                            // SymbolB is null when LoadSwapTokens found only one token, so the
                            // image source and the label fall back to null.
                            buttonBuilder.AddComponentParameter(96, "Src", SymbolB is null ? null : GetDriftImage(SymbolB.Symbol));
                            buttonBuilder.AddComponentParameter(97, "Class", "me-2");
                            buttonBuilder.AddComponentParameter(98, "Height", (int?)20);
                            buttonBuilder.AddComponentParameter(99, "Width", (int?)20);
                            buttonBuilder.CloseComponent();
                            buttonBuilder.AddMarkupContent(100, "\n                        ");
                            buttonBuilder.AddContent(101, SymbolB?.Symbol);
                        }));
                        stackBuilder.CloseComponent();
                        stackBuilder.AddMarkupContent(102, "\n                    ");
                        stackBuilder.OpenComponent<MudDivider>(103);
                        stackBuilder.AddComponentParameter(104, "Vertical", true);
                        stackBuilder.AddComponentParameter(105, "Class", "my-auto mx-2");
                        stackBuilder.AddComponentParameter(106, "Style", "height:20px");
                        stackBuilder.CloseComponent();
                        stackBuilder.AddMarkupContent(107, "\n                    ");
                        stackBuilder.OpenComponent<MudNumericField<decimal>>(108);
                        stackBuilder.AddComponentParameter(109, "Underline", false);
                        stackBuilder.AddComponentParameter(110, "Immediate", true);
                        stackBuilder.AddComponentParameter(111, "HideSpinButtons", true);
                        stackBuilder.AddComponentParameter(112, "Class", "flex-grow-1 float-end mr-0 text-end pt-1");
                        // Shows the last quote result after a pay-side edit. Typing here sets
                        // isAmount to false, so UpdateUI quotes in the reverse direction and
                        // writes the result into amountVolume.
                        stackBuilder.AddComponentParameter(113, "Value", quoteVolume);
                        stackBuilder.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<decimal>(this, OnQuoteAmountChanged));
                        stackBuilder.CloseComponent();
                    }));
                    fieldBuilder.CloseComponent();
                }));
                contentBuilder.CloseComponent();

                if (showSearchB)
                {
                    contentBuilder.OpenComponent<MudPaper>(115);
                    contentBuilder.AddComponentParameter(116, "Class", "border border-1 border-success border-opacity-10 px-3 pb-2 mx-auto position-absolute");
                    contentBuilder.AddComponentParameter(117, "Style", "z-index:30;width:90%");
                    contentBuilder.AddAttribute(118, "ChildContent", (RenderFragment)(paperBuilder =>
                    {
                        paperBuilder.OpenComponent<MudTextField<string>>(119);
                        paperBuilder.AddComponentParameter(120, "AutoFocus", true);
                        paperBuilder.AddComponentParameter(121, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
                        paperBuilder.AddComponentParameter(122, "ClearIcon", ClearListIcon);
                        paperBuilder.AddComponentParameter(123, "Adornment", Adornment.Start);
                        paperBuilder.AddComponentParameter(124, "AdornmentIcon", SearchIcon);
                        paperBuilder.AddComponentParameter(125, "DebounceInterval", 10d);
                        paperBuilder.AddComponentParameter(126, "Value", searchText);
                        paperBuilder.AddComponentParameter(127, "ValueChanged", EventCallback.Factory.Create<string>(this, value => searchText = value));
                        paperBuilder.CloseComponent();
                        paperBuilder.AddMarkupContent(128, "\n                    ");
                        paperBuilder.OpenComponent<MudList<InstrumentConfig>>(129);
                        paperBuilder.AddComponentParameter(130, "Class", "overflow-auto");
                        paperBuilder.AddComponentParameter(131, "SelectionMode", SelectionMode.SingleSelection);
                        paperBuilder.AddComponentParameter(132, "Style", "height:300px");
                        paperBuilder.AddAttribute(133, "ChildContent", (RenderFragment)(listBuilder =>
                        {
                            foreach (var item in Symbols.Where(x => x.Symbol.StartsWith(searchText, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                listBuilder.OpenComponent<MudListItem<string>>(134);
                                listBuilder.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSymbolBChanged(item)));
                                listBuilder.AddComponentParameter(136, "Value", item.Symbol);
                                listBuilder.AddComponentParameter(137, "ChildContent", (RenderFragment)(itemBuilder =>
                                {
                                    itemBuilder.OpenComponent<MudImage>(138);
                                    itemBuilder.AddComponentParameter(139, "Src", GetDriftImage(item.Symbol));
                                    itemBuilder.AddComponentParameter(140, "Class", "me-2");
                                    itemBuilder.AddComponentParameter(141, "Height", (int?)20);
                                    itemBuilder.AddComponentParameter(142, "Width", (int?)20);
                                    itemBuilder.CloseComponent();
                                    itemBuilder.AddMarkupContent(143, "\n                                ");
                                    itemBuilder.AddContent(144, item.Symbol);
                                }));
                                listBuilder.CloseComponent();
                                listBuilder.AddMarkupContent(145, "\n                            ");
                                listBuilder.OpenComponent<MudDivider>(146);
                                listBuilder.CloseComponent();
                            }
                        }));
                        paperBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();
                }

                contentBuilder.OpenComponent<MudPaper>(147);
                contentBuilder.AddComponentParameter(148, "Elevation", 2);
                contentBuilder.AddAttribute(149, "ChildContent", (RenderFragment)(paperBuilder =>
                {
                    paperBuilder.OpenComponent<MudText>(150);
                    paperBuilder.AddComponentParameter(151, "Class", "fs-7 mt-3");
                    paperBuilder.AddComponentParameter(152, "GutterBottom", true);
                    paperBuilder.AddAttribute(153, "ChildContent", (RenderFragment)(textBuilder =>
                    {
                        textBuilder.AddContent(154, "Slippage Tolerance (");
                        // slippagePerc 0 stands for the dynamic setting, so 0 prints "Dynamic",
                        // while 0.5, for example, prints "0.5%".
                        textBuilder.AddContent(155, slippagePerc == 0 ? "Dynamic" : slippagePerc.ToString() + "%");
                        textBuilder.AddContent(156, ")");
                    }));
                    paperBuilder.CloseComponent();
                    paperBuilder.AddMarkupContent(157, "\n                ");
                    paperBuilder.OpenComponent<MudStack>(158);
                    paperBuilder.AddComponentParameter(159, "Row", true);
                    paperBuilder.AddComponentParameter(160, "Spacing", 0);
                    paperBuilder.AddAttribute(161, "ChildContent", (RenderFragment)(stackBuilder =>
                    {
                        stackBuilder.OpenComponent<MudChip<double>>(162);
                        stackBuilder.AddComponentParameter(163, "Value", 0.1);
                        // Each chip sets slippagePerc directly. The EventCallback rerenders the
                        // component afterwards, which switches the field below between the
                        // read-only Dynamic box and the numeric input.
                        stackBuilder.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => slippagePerc = 0.1));
                        stackBuilder.CloseComponent();
                        stackBuilder.AddMarkupContent(165, "\n                    ");
                        stackBuilder.OpenComponent<MudChip<double>>(166);
                        stackBuilder.AddComponentParameter(167, "Value", 0.5);
                        stackBuilder.AddComponentParameter(168, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => slippagePerc = 0.5));
                        stackBuilder.CloseComponent();
                        stackBuilder.AddMarkupContent(169, "\n                    ");
                        stackBuilder.OpenComponent<MudChip<double>>(170);
                        stackBuilder.AddComponentParameter(171, "Value", 1d);
                        stackBuilder.AddComponentParameter(172, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => slippagePerc = 1));
                        stackBuilder.CloseComponent();
                        stackBuilder.AddMarkupContent(173, "\n                    ");
                        // The chip holding BoltIcon sets slippagePerc to 0, the dynamic setting.
                        stackBuilder.OpenComponent<MudChip<int>>(174);
                        stackBuilder.AddComponentParameter(175, "Value", 0);
                        stackBuilder.AddComponentParameter(176, "Variant", (Variant?)Variant.Outlined);
                        stackBuilder.AddComponentParameter(177, "Color", (Color?)Color.Primary);
                        stackBuilder.AddComponentParameter(178, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => slippagePerc = 0));
                        stackBuilder.AddComponentParameter(179, "ChildContent", (RenderFragment)(chipBuilder =>
                        {
                            chipBuilder.OpenComponent<MudIcon>(180);
                            chipBuilder.AddComponentParameter(181, "Icon", BoltIcon);
                            chipBuilder.CloseComponent();
                        }));
                        stackBuilder.CloseComponent();

                        // A value of 0 shows a disabled read-only box. Any other value shows an
                        // editable field bounded to 0 through 99, and entering 0 there switches
                        // back to the Dynamic box on the next render.
                        if (slippagePerc == 0)
                        {
                            stackBuilder.OpenComponent<MudTextField<string>>(182);
                            stackBuilder.AddComponentParameter(183, "ReadOnly", true);
                            stackBuilder.AddComponentParameter(184, "Class", "flex-fill");
                            stackBuilder.AddComponentParameter(185, "Style", "width:100px");
                            stackBuilder.AddComponentParameter(186, "FullWidth", false);
                            stackBuilder.AddComponentParameter(187, "Variant", Variant.Text);
                            stackBuilder.AddComponentParameter(188, "Margin", Margin.Dense);
                            stackBuilder.AddComponentParameter(189, "Text", "Dynamic");
                            stackBuilder.AddComponentParameter(190, "Disabled", true);
                            stackBuilder.CloseComponent();
                        }
                        else
                        {
                            stackBuilder.OpenComponent<MudNumericField<double>>(191);
                            stackBuilder.AddComponentParameter(192, "Variant", Variant.Outlined);
                            stackBuilder.AddComponentParameter(193, "Margin", Margin.Dense);
                            stackBuilder.AddComponentParameter(194, "HideSpinButtons", true);
                            stackBuilder.AddComponentParameter(195, "Label", "Slippage (%)");
                            stackBuilder.AddComponentParameter(196, "Style", "width:100px");
                            stackBuilder.AddComponentParameter(197, "FullWidth", false);
                            stackBuilder.AddComponentParameter(198, "Class", "flex-fill p-0");
                            stackBuilder.AddComponentParameter(199, "Min", 0d);
                            stackBuilder.AddComponentParameter(200, "Max", 99d);
                            stackBuilder.AddComponentParameter(201, "Adornment", Adornment.End);
                            stackBuilder.AddComponentParameter(202, "AdornmentText", "%");
                            stackBuilder.AddComponentParameter(203, "Value", slippagePerc);
                            stackBuilder.AddComponentParameter(204, "ValueChanged", EventCallback.Factory.Create<double>(this, value => slippagePerc = value));
                            stackBuilder.CloseComponent();
                        }
                    }));
                    paperBuilder.CloseComponent();
                }));
                contentBuilder.CloseComponent();

                // IsBusy is set on first render and around each quote request in UpdateUI. While
                // it is true, two skeleton bars replace the fee, route and estimated slippage
                // lines, and the return skips those lines.
                if (IsBusy)
                {
                    contentBuilder.OpenComponent<MudSkeleton>(205);
                    contentBuilder.AddComponentParameter(206, "Class", "w-50");
                    contentBuilder.AddComponentParameter(207, "Height", "20");
                    contentBuilder.CloseComponent();
                    contentBuilder.AddMarkupContent(208, "\n                ");
                    contentBuilder.OpenComponent<MudSkeleton>(209);
                    contentBuilder.AddComponentParameter(210, "Class", "w-100");
                    contentBuilder.AddComponentParameter(211, "Height", "30");
                    contentBuilder.CloseComponent();
                    return;
                }

                contentBuilder.OpenComponent<MudText>(212);
                contentBuilder.AddComponentParameter(213, "Class", "fs-7 mt-3 px-1");
                contentBuilder.AddAttribute(214, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddMarkupContent(215, "<span class=\"opacity-25\">Fee:</span>  ");
                    // Fee, Route and EstimatedSlippage come from the order returned by the last
                    // successful quote. Before any quote, they hold whatever the initial SwapOrder
                    // carries.
                    textBuilder.AddContent(216, swapOrder.Fee);
                }));
                contentBuilder.CloseComponent();
                contentBuilder.AddMarkupContent(217, "\n                ");
                contentBuilder.OpenComponent<MudText>(218);
                contentBuilder.AddComponentParameter(219, "Class", "fs-7 mt-3 px-1");
                contentBuilder.AddAttribute(220, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddMarkupContent(221, "<span class=\"opacity-25\">Rount:</span>  ");
                    textBuilder.AddContent(222, swapOrder.Route);
                }));
                contentBuilder.CloseComponent();
                contentBuilder.AddMarkupContent(223, "\n                ");
                contentBuilder.OpenComponent<MudText>(224);
                contentBuilder.AddComponentParameter(225, "Class", "fs-7 mt-3 px-1");
                contentBuilder.AddAttribute(226, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddMarkupContent(227, "<span class=\"opacity-25\">Estimated Slippage:</span>  ");
                    textBuilder.AddContent(228, swapOrder.EstimatedSlippage);
                    textBuilder.AddContent(229, " %");
                }));
                contentBuilder.CloseComponent();
            }));
            cardBuilder.CloseComponent();
            cardBuilder.AddMarkupContent(230, "\n    ");
            cardBuilder.OpenComponent<MudCardActions>(231);
            cardBuilder.AddComponentParameter(232, "Class", "d-flex justify-content-center");
            cardBuilder.AddAttribute(233, "ChildContent", (RenderFragment)(actionsBuilder =>
            {
                actionsBuilder.OpenComponent<MudButton>(234);
                actionsBuilder.AddComponentParameter(235, "Class", "my-auto w-50");
                actionsBuilder.AddComponentParameter(236, "Color", Color.Success);
                actionsBuilder.AddComponentParameter(237, "Variant", Variant.Filled);
                // The button needs an active source, both tokens and a positive quoteVolume.
                // ExecuteSwap itself checks amountVolume instead and sends amountVolume from
                // SymbolA to SymbolB.
                actionsBuilder.AddComponentParameter(238, "Disabled", !hasSrc || SymbolA is null || SymbolB is null || quoteVolume <= 0);
                actionsBuilder.AddComponentParameter(239, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteSwap));
                actionsBuilder.AddAttribute(240, "ChildContent", (RenderFragment)(buttonBuilder =>
                {
                    buttonBuilder.AddMarkupContent(241, "\n            Swap\n        ");
                }));
                actionsBuilder.CloseComponent();
            }));
            cardBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Only the first render triggers setup. Blazor does not rerender when OnAfterRenderAsync
    /// completes, so each path ends with StateHasChanged, either directly here or inside
    /// LoadSwapTokens.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            this.IsBusy = true;
            var srcResp = await _sourceEngine.GetUserSourceStates();
            if (srcResp.Success)
            {
                // Setup continues only when the response succeeded and lists an active source
                // whose Name equals the literal. In that case hasSrc stays true and LoadSwapTokens
                // clears IsBusy. A failed response, a missing source or an inactive one all fall
                // through to hasSrc = false.
                if (srcResp.Data.Any(x => x.Name == "Drift" && x.IsActive))
                {
                    await LoadSwapTokens();
                    return;
                }
            }
            hasSrc = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Lowercases the symbol and inserts it into a fixed icon URL. ToLower needs a non-null symbol,
    /// and each caller in this class checks the instrument for null first.
    /// </summary>
    string GetDriftImage(string symbol)
    {
        return $"https://drift-public.s3.eu-central-1.amazonaws.com/assets/icons/markets/{symbol.ToLower()}.svg";
    }

    /// <summary>
    /// These flags show or hide the pay and receive search popups. The show handlers keep at most
    /// one of them set, and OnBlur clears both.
    /// </summary>
    private bool showSearchA = false;
    private bool showSearchB = false;

    /// <summary>
    /// Starts true, so no warning shows before the source check; OnAfterRenderAsync sets it to
    /// false when no active matching source is found.
    /// </summary>
    bool hasSrc = true;
    string searchText = string.Empty;

    private void OnShowSearchA()
    {
        this.searchText = string.Empty;
        this.showSearchA = true;
        this.showSearchB = false;
    }

    private void OnShowSearchB()
    {
        this.searchText = string.Empty;
        this.showSearchA = false;
        this.showSearchB = true;
    }

    /// <summary>
    /// Fetches the swap tokens and then the account list for the named source, one after the other.
    /// Only a successful token response updates Symbols, clears IsBusy and rerenders.
    /// </summary>
    private async Task LoadSwapTokens()
    {
        var swapTokensResp = await _orderEngine.GetSwapTokens();
        var acntResp = await _sourceEngine.GetAccounts("Drift");
        if (swapTokensResp.Success)
        {
            this.Symbols = swapTokensResp.Data;
            if (Symbols.Length > 0)
            {
                // The pay token defaults to the first instrument whose Symbol equals the preferred
                // literal, or to the first instrument if none does. The receive token is the one
                // at index 1, or null when only one came back. For example, with tokens [P, Q, R]
                // where R is the preferred symbol, SymbolA becomes R and SymbolB becomes Q.
                this.SymbolA = Symbols.FirstOrDefault(x => x.Symbol == "USDC") ?? Symbols.FirstOrDefault()!;
                this.SymbolB = Symbols.Length > 1 ? Symbols[1] : null;
            }
            this.IsBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Starts empty rather than null, so the search filter and the length checks in UpdateUI and
    /// the symbol handlers can run before the tokens load.
    /// </summary>
    private InstrumentConfig[] Symbols = new InstrumentConfig[] { };

    /// <summary>
    /// The handler returns at its first await, so the automatic rerender from the event callback
    /// happens before the flags change, and the method rerenders itself after the delay. The 250 ms
    /// wait keeps the list on screen long enough for a click on a list item, which arrives after
    /// the text field loses focus, to reach OnSymbolAChanged or OnSymbolBChanged. Hiding the list
    /// at once would remove the item before its click lands.
    /// </summary>
    private async void OnBlur()
    {
        await Task.Delay(250);
        this.showSearchA = false;
        this.showSearchB = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// MinValue forces the next UpdateUI to requote, since the time from MinValue to now is far
    /// beyond 10 seconds. The edit and selection handlers reset it to MinValue for that reason.
    /// </summary>
    DateTime LastUpdate = DateTime.MinValue;

    /// <summary>
    /// Records which side the user typed last: true after a pay-amount edit, false after a
    /// receive-amount edit. UpdateUI uses it to pick the quote direction.
    /// </summary>
    bool isAmount = true;

    /// <summary>
    /// Requotes at most once every 10 seconds, unless an edit, a token change or a reverse has
    /// reset LastUpdate to MinValue. When tokens are missing, or only one was loaded, it does
    /// nothing, so no quote is sent before LoadSwapTokens fills Symbols.
    /// </summary>
    public override async Task UpdateUI()
    {
        // With no tokens or no receive token there is no pair to quote.
        if (Symbols is null || Symbols.Length == 0 || SymbolB is null)
        {
            return;
        }
        // With LastUpdate at MinValue the check passes at once. Otherwise a quote goes out only
        // when more than 10 seconds have passed since the last one.
        if ((DateTime.UtcNow - this.LastUpdate).TotalSeconds > 10)
        {
            // Setting LastUpdate before the awaits means a second call made while the request is
            // running fails the 10-second check and starts no other quote.
            this.LastUpdate = DateTime.UtcNow;
            // slippagePerc is a percent, multiplied by 100 and truncated into a ushort. So 0.5
            // becomes 50, 1 becomes 100 and the 99 maximum becomes 9900, which fits; 0 stays 0 for
            // the dynamic setting.
            this.swapOrder.Slippage = (ushort)(this.slippagePerc * 100);
            // Pay-side path: quotes SymbolA to SymbolB for amountVolume and writes the quote into
            // quoteVolume. It needs both a positive amount and isAmount; when the pay amount is 0,
            // the branch below can run instead even with isAmount true.
            if (this.amountVolume > 0 && isAmount)
            {
                this.swapOrder.SwapTokenA = SymbolA.Symbol;
                this.swapOrder.SwapTokenB = SymbolB.Symbol;
                this.swapOrder.SwapAmount = (double)this.amountVolume;
                this.IsBusy = true;
                await InvokeAsync(StateHasChanged);
                // IsBusy is set and rendered before this call, so the skeletons show while the
                // engine computes the quote. A failed response leaves swapOrder and quoteVolume
                // unchanged but still clears IsBusy.
                var quoteResp = await _orderEngine.UpdateSwapOrder(swapOrder);
                if (quoteResp.Success)
                {
                    swapOrder = quoteResp.Data;
                    this.quoteVolume = (decimal)swapOrder.SwapQuote;
                }
                this.IsBusy = false;
                await InvokeAsync(StateHasChanged);
            } else if (this.quoteVolume > 0)
            {
                // Receive-side path: the token roles flip, quoteVolume is sent as the amount from
                // SymbolB to SymbolA, and the returned SwapQuote becomes amountVolume. For
                // example, after the user types 10 in the receive field, SwapAmount is 10 and
                // SwapTokenA is the receive symbol.
                this.swapOrder.SwapTokenA = SymbolB.Symbol;
                this.swapOrder.SwapTokenB = SymbolA.Symbol;
                this.swapOrder.SwapAmount = (double)this.quoteVolume;
                this.IsBusy = true;
                await InvokeAsync(StateHasChanged);
                var quoteResp = await _orderEngine.UpdateSwapOrder(swapOrder);
                if (quoteResp.Success)
                {
                    swapOrder = quoteResp.Data;
                    this.amountVolume = (decimal)swapOrder.SwapQuote;
                }
                this.IsBusy = false;
                await InvokeAsync(StateHasChanged);
            }
            // Setting LastUpdate again here restarts the 10-second window from when the quote came
            // back, not from when it was sent.
            this.LastUpdate = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// These are the amounts bound to the two numeric fields. UpdateUI converts them to double for
    /// the request and converts SwapQuote back to decimal. slippagePerc is a percent, where 0 means
    /// dynamic.
    /// </summary>
    decimal amountVolume = 0;
    decimal quoteVolume = 0;
    double  slippagePerc = 0;

    /// <summary>
    /// No quote is requested here. Clearing LastUpdate only makes the next UpdateUI call quote at
    /// once, and the EventCallback rerenders afterwards.
    /// </summary>
    private void OnAmountChanged(decimal amount)
    {
        this.amountVolume = amount;
        this.LastUpdate = DateTime.MinValue;
        isAmount = true;
    }

    /// <summary>
    /// Works like OnAmountChanged for the receive field; setting isAmount to false sends the next
    /// quote from SymbolB to SymbolA.
    /// </summary>
    private void OnQuoteAmountChanged(decimal amount)
    {
        this.quoteVolume = amount;
        this.LastUpdate = DateTime.MinValue;
        isAmount = false;
    }

    /// <summary>
    /// Places the swap from SymbolA to SymbolB for amountVolume, whichever side was typed last.
    /// Slippage and any field not set here keep whatever the last UpdateUI call or quote response
    /// left in swapOrder. A null Error counts as success; otherwise the error text goes to the
    /// snackbar. Nothing happens when either token is missing or amountVolume is 0 or less.
    /// </summary>
    private async void ExecuteSwap()
    {
        if (this.SymbolA is not null && this.SymbolB is not null)
        {
            if (this.amountVolume > 0)
            {
                this.swapOrder.SwapTokenA = SymbolA.Symbol;
                this.swapOrder.SwapTokenB = SymbolB.Symbol;
                this.swapOrder.SwapAmount = (double)this.amountVolume;
                var swapResp = await _orderEngine.PlaceSwapOrder(swapOrder);
                if (swapResp.Error is null) _snack.Add("Swap Success", Severity.Success);
                else _snack.Add(swapResp.Error, Severity.Error);
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// The pay-side instrument, set by LoadSwapTokens, the pay search list and ReverseSymbol. While
    /// it is null, the card content renders nothing past the hasSrc check.
    /// </summary>
    private InstrumentConfig? SymbolA;

    /// <summary>
    /// The receive-side instrument; it is null when LoadSwapTokens found only one token.
    /// </summary>
    private InstrumentConfig? SymbolB;

    /// <summary>
    /// Tuple assignment swaps both references in one step. Amounts and isAmount are kept, so the
    /// next UpdateUI requotes in the new direction from the same typed side. If SymbolB was null,
    /// SymbolA becomes null and the card content stops at its null check.
    /// </summary>
    private async void ReverseSymbol()
    {
        (this.SymbolA, this.SymbolB) = (this.SymbolB, this.SymbolA);
        this.LastUpdate = DateTime.MinValue;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Keeps the pay and receive tokens apart. If the user picks the current receive token for the
    /// pay side, the receive side moves to the first token that is not the new pick, compared with
    /// ==. For example, with Symbols [X, Y, Z], A = X and B = Y, picking Y for A sets B to X and A
    /// to Y.
    /// </summary>
    private async void OnSymbolAChanged(InstrumentConfig newSymbol)
    {
        if (newSymbol == SymbolB && Symbols.Length > 1)
        {
            SymbolB = Symbols.FirstOrDefault(s => s != newSymbol);
        }
        this.SymbolA = newSymbol;
        this.LastUpdate = DateTime.MinValue;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Works like OnSymbolAChanged for the receive side: if the user picks the current pay token,
    /// the pay side moves to the first other token before SymbolB is set.
    /// </summary>
    private async void OnSymbolBChanged(InstrumentConfig newSymbol)
    {
        if (newSymbol == SymbolA && Symbols.Length > 1)
        {
            SymbolA = Symbols.FirstOrDefault(s => s != newSymbol);
        }
        this.SymbolB = newSymbol;
        this.LastUpdate = DateTime.MinValue;
        await InvokeAsync(StateHasChanged);
    }
}
