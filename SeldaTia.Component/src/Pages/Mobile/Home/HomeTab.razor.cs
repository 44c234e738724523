/*
 * Renders a mobile home tab from code: a profile header from the user state provider, an
 * "Instruments" card with a virtualized list of quote rows, and a "Strategies" card that lays
 * strategy groups side by side in a horizontal scroll. Data reaches the view only through Refresh,
 * which reads saved id lists from the mobile navigator, fetches matching data from the stream
 * engines, swaps the two arrays and asks for a re-render. Tapping a row navigates to an instrument
 * or strategy detail page through the navigator, while "See All" hands the strategy type to the
 * parent through OnStrategyTypeSlect. The component never calls Refresh itself, so both cards stay
 * empty until a caller does.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Task = System.Threading.Tasks.Task;

namespace SeldaTia.Component.Pages.Mobile.Home;

public class HomeTab : ComponentBase
{

    /// <summary>
    /// Raised by a group's "See All" button with that group's StrategyType key, so the parent
    /// decides what to show.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnStrategyTypeSlect { get; set; }
  
    [Inject] private IStrategyEngine _strategy { get; set; }
    [Inject] private IInstrumentEngine _instrument { get; set; }
    [Inject] private MobileUINavigator _mobileNav { get; set; }
    [Inject] private UserStateProvider _provider { get; set; }
    /// <summary>
    /// Cast views of the injected engines; each is null when the engine does not implement the
    /// stream interface, and Refresh dereferences them with no check, so it relies on that
    /// interface being present.
    /// </summary>
    private IInstrumentStreamEngine? _instrumentStream => _instrument as IInstrumentStreamEngine;
    private IStreamStrategyEngine? _stratStream => _strategy as IStreamStrategyEngine;
    /// <summary>
    /// Both arrays start empty, so the first render shows empty cards; Refresh replaces them whole
    /// rather than changing them in place.
    /// </summary>
    InstrumentContainer[] Instruments = Array.Empty<InstrumentContainer>();
    StrategyData[] Strategies = Array.Empty<StrategyData>();

    /// <summary>
    /// SVG path markup passed straight to MudIcon's Icon parameter; BuildStrategyGroup picks this
    /// one for strategies whose IsTimerQue is true and RunningIcon for the rest.
    /// </summary>
    private const string TimerQueueIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm.5-13H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>";
    private const string RunningIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M13.5 5.5c1.1 0 2-.9 2-2s-.9-2-2-2-2 .9-2 2 .9 2 2 2zM9.8 8.9L7 23h2.1l1.8-8 2.1 2v6h2v-7.5l-2.1-2 .6-3C14.8 12 16.8 13 19 13v-2c-1.9 0-3.5-1-4.3-2.4l-1-1.6c-.56-.89-1.68-1.25-2.65-.84L6 8.3V13h2V9.6l1.8-.7\"/>";

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders by
    /// source position; the helper methods keep their own fixed ranges, and changing a number
    /// changes how diffs line up.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // User profile header
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(2, "Class", "p-2");
        builder.AddComponentParameter(3, "Row", true);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(profile =>
        {
            profile.OpenComponent<MudAvatar>(5);
            profile.AddComponentParameter(6, "Variant", Variant.Filled);
            profile.AddComponentParameter(7, "Class", "bg-dark border border-1 border-light border-opacity-25");
            profile.AddAttribute(8, "ChildContent", (RenderFragment)(avatar =>
                avatar.AddContent(9, string.IsNullOrEmpty(_provider.FullName) ? "" : _provider.FullName[0].ToString())));
            profile.CloseComponent();

            profile.OpenElement(11, "div");
            profile.OpenComponent<MudText>(12);
            profile.AddAttribute(13, "ChildContent", (RenderFragment)(name => name.AddContent(14, _provider.FullName)));
            profile.CloseComponent();
            profile.OpenComponent<MudText>(16);
            profile.AddComponentParameter(17, "Class", "fs-7 opacity-50");
            profile.AddAttribute(18, "ChildContent", (RenderFragment)(mail => mail.AddContent(19, _provider.EmailAddress)));
            profile.CloseComponent();
            profile.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(21);
        builder.AddComponentParameter(22, "DividerType", DividerType.Middle);
        builder.AddComponentParameter(23, "Class", "my-1 mx-3");
        builder.CloseComponent();

        // Instruments card
        builder.OpenComponent<MudCard>(25);
        builder.AddComponentParameter(26, "Class", "m-1");
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardHeader>(28);
            card.AddAttribute(29, "CardHeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(30);
                header.AddComponentParameter(31, "Class", "m-1");
                header.AddAttribute(32, "ChildContent", (RenderFragment)(title => title.AddContent(33, "Instruments")));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(35);
            card.AddComponentParameter(36, "Style", "min-height:200px");
            card.AddAttribute(37, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudVirtualize<InstrumentContainer>>(38);
                content.AddComponentParameter(39, "Enabled", true);
                // Passes the current array reference, so assigning a new array in Refresh is what
                // gives the virtualizer new items on the next render.
                content.AddComponentParameter(40, "Items", Instruments);
                // Builds one row fragment per item through BuildInstrumentRow; the virtualizer
                // renders only the rows in view.
                content.AddComponentParameter(41, "ChildContent", (RenderFragment<InstrumentContainer>)(item => row => BuildInstrumentRow(row, item)));
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        // Strategies card
        builder.OpenComponent<MudCard>(91);
        builder.AddComponentParameter(92, "Class", "m-1");
        builder.AddAttribute(93, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardHeader>(94);
            card.AddAttribute(95, "CardHeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(96);
                header.AddComponentParameter(97, "Class", "m-1");
                header.AddAttribute(98, "ChildContent", (RenderFragment)(title => title.AddContent(99, "Strategies")));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(101);
            // The nowrap, flex and overflow settings keep the group columns on one line, scrolling
            // sideways instead of wrapping.
            card.AddComponentParameter(102, "Style", "min-height:200px;overflow-x:auto; white-space:nowrap; display:flex");
            card.AddAttribute(103, "ChildContent", (RenderFragment)(content =>
            {
                // Groups are ordered by StrategyType with the default string comparer, so types
                // "B" then "A" in the data render as A then B; inside a group, strategies keep
                // their order in the Strategies array.
                foreach (var stratGroup in Strategies.GroupBy(x => x.StrategyType).OrderBy(x => x.Key))
                {
                    BuildStrategyGroup(content, stratGroup);
                }
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out one instrument as a tappable row with four columns: symbol over source name, bid,
    /// ask, and last price over daily change.
    /// </summary>
    private void BuildInstrumentRow(RenderTreeBuilder row, InstrumentContainer item)
    {
        row.OpenComponent<MudStack>(42);
        row.AddComponentParameter(43, "Class", "border border-1 border-light border-opacity-25 p-2 my-1 rounded-3 mud-ripple");
        // The lambda captures this row's item, so a tap navigates with that instrument's
        // Identifier.
        row.AddComponentParameter(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => SelectedItem(item.Identifier)));
        row.AddComponentParameter(45, "AlignItems", (AlignItems?)AlignItems.Center);
        row.AddComponentParameter(46, "Spacing", 1);
        row.AddComponentParameter(47, "Row", true);
        row.AddAttribute(48, "ChildContent", (RenderFragment)(cells =>
        {
            cells.OpenElement(49, "div");
            cells.AddAttribute(50, "class", "col");
            cells.OpenComponent<MudText>(51);
            cells.AddAttribute(52, "ChildContent", (RenderFragment)(text => text.AddContent(53, item.Symbol)));
            cells.CloseComponent();
            cells.OpenComponent<MudText>(55);
            cells.AddComponentParameter(56, "Class", "fs-8 opacity-50");
            cells.AddAttribute(57, "ChildContent", (RenderFragment)(text => text.AddContent(58, item.SourceName)));
            cells.CloseComponent();
            cells.CloseElement();

            cells.OpenElement(60, "div");
            cells.AddAttribute(61, "class", "col pe-1");
            cells.OpenComponent<MudText>(62);
            cells.AddComponentParameter(63, "Class", "fs-7");
            cells.AddComponentParameter(64, "Align", Align.End);
            cells.AddComponentParameter(65, "Color", Color.Success);
            // "N2" formats with the current culture, two decimals and group separators, e.g.
            // 1234.5 becomes "1,234.50" under an English culture.
            cells.AddAttribute(66, "ChildContent", (RenderFragment)(text => text.AddContent(67, item.BidPrice.ToString("N2"))));
            cells.CloseComponent();
            cells.CloseElement();

            cells.OpenElement(69, "div");
            cells.AddAttribute(70, "class", "col ps-1");
            cells.OpenComponent<MudText>(71);
            cells.AddComponentParameter(72, "Class", "fs-7");
            cells.AddComponentParameter(73, "Color", Color.Error);
            cells.AddAttribute(74, "ChildContent", (RenderFragment)(text => text.AddContent(75, item.AskPrice.ToString("N2"))));
            cells.CloseComponent();
            cells.CloseElement();

            cells.OpenElement(77, "div");
            cells.AddAttribute(78, "class", "ml-auto mr-0 d-flex flex-column col");
            cells.OpenComponent<MudText>(79);
            cells.AddComponentParameter(80, "Class", "fs-7 opacity-75 ml-auto mr-0");
            cells.AddAttribute(81, "ChildContent", (RenderFragment)(text => text.AddContent(82, item.LastPrice.ToString("N2"))));
            cells.CloseComponent();
            cells.OpenComponent<MudText>(84);
            // Zero counts as a gain, so an unchanged instrument shows in the success color.
            cells.AddComponentParameter(85, "Color", item.DailyChange >= 0d ? Color.Success : Color.Error);
            cells.AddComponentParameter(86, "Class", "fs-8 ml-auto mr-0");
            cells.AddAttribute(87, "ChildContent", (RenderFragment)(text =>
            {
                // The percent sign is a separate text node after the number, e.g. 1.234 renders as
                // "1.23%".
                text.AddContent(88, item.DailyChange.ToString("N2"));
                text.AddContent(89, "%");
            }));
            cells.CloseComponent();
            cells.CloseElement();
        }));
        row.CloseComponent();
    }

    /// <summary>
    /// Writes one bordered column for a strategy type: a header with the type name and a "See All"
    /// button, then a line and a divider for each strategy in the group.
    /// </summary>
    private void BuildStrategyGroup(RenderTreeBuilder content, IGrouping<string, StrategyData> stratGroup)
    {
        content.OpenElement(104, "div");
        content.AddAttribute(105, "class", "border border-light border-opacity-10 rounded-3 mr-3 py-2 px-1 d-inline-block");
        content.AddAttribute(106, "style", "min-width:300px");

        content.OpenElement(107, "div");
        content.AddAttribute(108, "class", "d-flex align-items-center mb-3");
        content.OpenComponent<MudText>(109);
        content.AddComponentParameter(110, "Color", Color.Tertiary);
        content.AddAttribute(111, "ChildContent", (RenderFragment)(text => text.AddContent(112, stratGroup.Key)));
        content.CloseComponent();
        content.OpenComponent<MudButton>(114);
        // Captures the group key, so the button reports the type of the column it sits in.
        content.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StrategySeeAllAction(stratGroup.Key)));
        content.AddComponentParameter(116, "Color", Color.Primary);
        content.AddComponentParameter(117, "Variant", Variant.Text);
        content.AddComponentParameter(118, "Class", "py-0 px-1 ml-auto mr-0 fs-7");
        content.AddAttribute(119, "ChildContent", (RenderFragment)(text => text.AddContent(120, "See All")));
        content.CloseComponent();
        content.CloseElement();

        // Each pass reuses the same sequence numbers and sets no key, so strategy lines are
        // matched across renders by their position inside the group.
        foreach (var strat in stratGroup)
        {
            content.OpenComponent<MudStack>(121);
            content.AddComponentParameter(122, "Row", true);
            // Each iteration gets its own strat variable, so every line's handler navigates with
            // its own strategy Id.
            content.AddComponentParameter(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectStrategy(strat.Id)));
            content.AddComponentParameter(124, "Class", "mx-1 mud-ripple");
            content.AddComponentParameter(125, "Spacing", 1);
            content.AddComponentParameter(126, "AlignItems", (AlignItems?)AlignItems.Center);
            content.AddAttribute(127, "ChildContent", (RenderFragment)(line =>
            {
                line.OpenComponent<MudIcon>(128);
                // The icon color comes from the strategy as an inline CSS color value, not from a
                // MudBlazor Color.
                line.AddComponentParameter(129, "Style", "color:" + strat.GetRunningtColor());
                line.AddComponentParameter(130, "Size", Size.Small);
                line.AddComponentParameter(131, "Icon", strat.IsTimerQue ? TimerQueueIcon : RunningIcon);
                line.CloseComponent();

                line.OpenComponent<MudText>(133);
                line.AddComponentParameter(134, "Color", Color.Surface);
                line.AddAttribute(135, "ChildContent", (RenderFragment)(text => text.AddContent(136, strat.Name)));
                line.CloseComponent();

                line.OpenComponent<MudText>(138);
                // The profit text color is chosen by UIHelper.GetColor from the profit value.
                line.AddComponentParameter(139, "Color", UIHelper.GetColor(strat.Profit));
                line.AddComponentParameter(140, "Class", "ml-auto mr-0");
                line.AddAttribute(141, "ChildContent", (RenderFragment)(text => text.AddContent(142, strat.Profit.ToString("N2"))));
                line.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenComponent<MudDivider>(144);
            content.AddComponentParameter(145, "Class", "mb-2 mt-1 opacity-10");
            content.CloseComponent();
        }

        content.CloseElement();
    }

    /// <summary>
    /// Runs two independent phases, instruments then strategies; a phase is skipped when its saved
    /// id list is empty, and a null fetch result leaves the old array, so neither case clears what
    /// is shown. Each successful phase triggers its own re-render, so one call can render twice.
    /// </summary>
    public async Task Refresh()
    {
        // The "MobileInstruments" setting holds the instrument ids the user saved for this tab,
        // and they are passed to the stream engine as given.
        var instruments = _mobileNav.GetSettings("MobileInstruments");
        if (instruments.Length != 0)
        {
            var containers = await _instrumentStream!.GetInstrumentContainers(instruments);
            if (containers != null)
            {
                Instruments = containers;
                // InvokeAsync moves StateHasChanged onto the renderer's context, so Refresh can be
                // awaited from a caller that is not on that context.
                await InvokeAsync(StateHasChanged);
            }

        }

        // The "MobileStrategies" setting supplies the strategy ids; it is read after the
        // instrument fetch has finished.
        var strategyIds = _mobileNav.GetSettings("MobileStrategies");
        if (strategyIds.Length != 0)
        {
            var list = await _stratStream!.GetStrategyDatas(strategyIds);
            if (list != null)
            {
                Strategies = list;
                await InvokeAsync(StateHasChanged);
            }
        }


    }

    /// <summary>
    /// Builds the parameter dictionary keyed by nameof the target page's Identifier property, so
    /// renaming that property keeps the key in step, and then navigates to the instrument page.
    /// </summary>
    private void SelectedItem(string identifier)
    {
        Dictionary<string, object?> param = new()
        {
            { nameof(Pages.Mobile.Instrument.MobileInstrument.Identifier), identifier },
        };

        _mobileNav.Navigate<Pages.Mobile.Instrument.MobileInstrument>(param);
    }
    /// <summary>
    /// Same pattern as SelectedItem, keyed by the strategy page's Id property.
    /// </summary>
    private void SelectStrategy(string id)
    {
        Dictionary<string, object?> param = new()
        {
            { nameof(Pages.Mobile.Strategy.MobileStrategy.Id), id },
        };

        _mobileNav.Navigate<Pages.Mobile.Strategy.MobileStrategy>(param);
    }

    /// <summary>
    /// Wired through a lambda that returns void, so the button's EventCallback finishes without
    /// waiting for the parent's handler, and any exception it throws surfaces outside that
    /// callback.
    /// </summary>
    private async void StrategySeeAllAction(string strategyType)
    {

        await OnStrategyTypeSlect.InvokeAsync(strategyType);
    }

}
