/*
 * Renders a fixed-size order ticket card for one instrument and sends either a direct order or a
 * newly registered strategy on Buy or Sell. After the first render, BuildInfo loads the
 * instrument's live container, the virtual strategy templates and the source's accounts into
 * fields. UpdateUI later refreshes the quote and the spread trend from the same container. The
 * render methods read those fields, and their callbacks write user choices back: SelectedIndex,
 * orderType, CurrentAccount, Current, Price and Volume. PlaceOrder then reads SelectedIndex to
 * choose between IOrderEngine.PlaceOrder and StartStrategy, which registers a clone of Current
 * with IStrategyEngine.
 */
namespace SeldaTia.Component.Pages.DockApp.Orders;

using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.StrategyEdits;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

/// <summary>
/// Dialog content that keeps all state in private fields and builds its markup by hand in
/// BuildRenderTree and the Build* helpers, instead of with Razor markup.
/// </summary>
public class PlaceOrderPopup : CustomPage
{
    /// <summary>
    /// Instrument to load. OnInstrumentSelected overwrites it locally, so UpdateUI then polls the
    /// newly picked instrument.
    /// </summary>
    [Parameter]
    public string Identifier { get; set; }

    /// <summary>
    /// Initial quantity for a direct order. The Volume numeric field writes edits back here, and
    /// PlaceOrder sends it as a double.
    /// </summary>
    [Parameter]
    public decimal Volume { get; set; }

    /// <summary>
    /// Preferred account. It is the first choice in BuildInfo's fallback chain, ahead of the
    /// source's default account and then its first account.
    /// </summary>
    [Parameter]
    public string AccountNumber { get; set; }

    /// <summary>
    /// Supplied by the surrounding dialog. StartStrategy closes it after registering a strategy.
    /// </summary>
    [CascadingParameter]
    DialogContainer DialogInstance { get; set; }

    [Inject]
    ISourceEngine _source { get; set; }

    [Inject]
    IOrderEngine _order { get; set; }

    [Inject]
    IStrategyEngine _strategy { get; set; }

    [Inject]
    IInstrumentEngine _instrument { get; set; }

    /// <summary>
    /// Names of every OrderType member. They feed the Order Type select, so orderType always holds
    /// a name that Enum.Parse in StartStrategy accepts.
    /// </summary>
    readonly string[] orderTypes = Enum.GetNames<OrderType>();
    /// <summary>
    /// Kept as a string because the select is bound as MudSelect&lt;string&gt;. It is converted
    /// back to the enum only when a strategy is started.
    /// </summary>
    string orderType = OrderType.Limit.ToString();
    private Account[] Accounts = [];
    /// <summary>
    /// Virtual strategy templates. They are loaded once by BuildInfo and then edited in place by
    /// OnStrategyUpdate and the template selector.
    /// </summary>
    StrategyConfig[] Configs = [];
    /// <summary>
    /// Lazily filled cache of every instrument config, used by SearchInstruments. It stays empty
    /// until a fetch succeeds.
    /// </summary>
    InstrumentConfig[] InstrumentConfigs = [];

    /// <summary>
    /// Standard numeric format for the bid and ask labels. BuildInfo replaces it with N plus the
    /// instrument's tick length, for example "N5" for a length of 5.
    /// </summary>
    string PriceFormat = "N2";
    string SpreadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13H5v-2h14v2z\"/>";
    /// <summary>
    /// Starts as an empty container so the render methods can read prices before BuildInfo has
    /// loaded anything.
    /// </summary>
    InstrumentContainer Instrument = new InstrumentContainer();
    /// <summary>
    /// Value shown by the search autocomplete. BuildInfo rebuilds it from the loaded container.
    /// </summary>
    InstrumentConfig CurrentConfig = new InstrumentConfig();
    StrategyConfig? _current;
    bool ShowSearch = false;
    /// <summary>
    /// Limit price for a direct order. BuildInfo seeds it from the ask price.
    /// </summary>
    decimal Price;
    decimal PriceTick;
    decimal VolumeTick;
    /// <summary>
    /// Spread measure computed in BuildInfo and UpdateUI. LastSpread keeps the previous value so
    /// the trend icon can be chosen.
    /// </summary>
    double SpreadPoint;
    double LastSpread;
    Color SpreadColor;
    Account? CurrentAccount;
    /// <summary>
    /// SelectedIndex 1 selects the direct-order form. PlaceOrder sends every other value to
    /// StartStrategy, and BuildOrderForm shows the strategy parameters only for 2.
    /// </summary>
    int SelectedIndex = 0;

    /// <summary>
    /// Setting Current runs OnStrategyUpdate, which also adapts the template's parameters to the
    /// loaded instrument. Reading it returns the backing field.
    /// </summary>
    StrategyConfig? Current
    {
        get => _current;
        set => OnStrategyUpdate(value);
    }

    /// <summary>
    /// Null when the injected instrument engine does not also implement the stream interface.
    /// BuildInfo and UpdateUI both call through this property.
    /// </summary>
    private IInstrumentStreamEngine? _streamEngine => _instrument as IInstrumentStreamEngine;

    /// <summary>
    /// Loading waits until after the first render, so the card first appears with the empty default
    /// container. Without an Identifier nothing loads until the user picks an instrument in the
    /// search.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);

        if (firstRender && Identifier != null)
            await BuildInfo();
    }

    /// <summary>
    /// Loads everything for Identifier, in a set order. The instrument is assigned before Current
    /// is set, so OnStrategyUpdate uses the new instrument's ticks and prices.
    /// </summary>
    async Task BuildInfo()
    {
        var instrument = await _streamEngine.GetInstrumentContainer(Identifier);

        // An unknown identifier leaves all earlier state, including the previous instrument,
        // untouched.
        if (instrument is null)
            return;

        Instrument = instrument;

        // Rebuilt from the container so the search box shows the loaded symbol and flag.
        CurrentConfig = new()
        {
            Identifier = Instrument.Identifier,
            Symbol = Instrument.Symbol,
            SourceName = instrument.SourceName,
            Flag = instrument.FlagImage
        };

        PriceFormat = $"N{Instrument.PriceTickLength}";

        // First refresh, so the header and quote appear before the slower strategy and account
        // requests finish.
        await InvokeAsync(StateHasChanged);

        // Templates are fetched only while Configs is empty. A later instrument switch keeps the
        // already adapted templates and does not rerun OnStrategyUpdate.
        if (Configs is null || Configs.Length == 0)
        {
            var res = await _strategy.GetDefaultConfigsByStrategyType("BaseVirtualStrategy");

            if (res.Success)
            {
                Configs = res.Data.Where(x => x.IsVirtual).ToArray();
                // Goes through the Current setter, so the first template is adapted to this
                // instrument. It is null if no virtual template came back.
                Current = Configs.FirstOrDefault();
            }
        }

        var response = await _source.GetAccounts(Instrument.SourceName);

        // A failed request leaves an empty list. UpdateUI then keeps skipping its refresh, because
        // it requires at least one account.
        Accounts = response.Success ? response.Data : [];

        // Fallback order: the account matching the AccountNumber parameter, then the first one
        // flagged IsDefault, then the first account, then null.
        CurrentAccount = Accounts.FirstOrDefault(x => x.AccountNumber == AccountNumber);
        CurrentAccount ??= Accounts.FirstOrDefault(x => x.IsDefault);
        CurrentAccount ??= Accounts.FirstOrDefault();

        Price = (decimal)Instrument.AskPrice;
        PriceTick = (decimal)Instrument.PriceTick;
        VolumeTick = (decimal)Instrument.VolumeTick;
        // For example, ask 1.1002 and bid 1.1000 give 0.0002 * 10000 / 2.2002 ≈ 0.91.
        SpreadPoint = ((Instrument.AskPrice - Instrument.BidPrice) * 10000) / (Instrument.AskPrice + Instrument.BidPrice);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Refreshes the quote and spread trend. The account check makes it wait until BuildInfo has
    /// finished loading accounts.
    /// </summary>
    public override async Task UpdateUI()
    {
        if (Instrument != null && Accounts.Length != 0)
        {
            var container = await _streamEngine.GetInstrumentContainer(Identifier);

            if (container != null)
            {
                Instrument = container;

                // Keeps the previous value so the new spread can be compared with it.
                LastSpread = SpreadPoint;
                SpreadPoint = ((Instrument.AskPrice - Instrument.BidPrice) * 10000) / (Instrument.AskPrice + Instrument.BidPrice);

                // A wider spread shows the Success colour and a narrower one the Error colour. An
                // unchanged spread keeps the last icon and colour.
                if (SpreadPoint > LastSpread)
                {
                    SpreadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 14l5-5 5 5z\"/>";
                    SpreadColor = Color.Success;
                }
                else if (SpreadPoint < LastSpread)
                {
                    SpreadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 10l5 5 5-5z\"/>";
                    SpreadColor = Color.Error;
                }

                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Called by both action buttons. Mode 1 sends a single order straight to the order engine, and
    /// every other mode starts a strategy instead.
    /// </summary>
    async void PlaceOrder(Side side)
    {
        if (SelectedIndex == 1)
        {
            // Fixed strategy name attached to direct orders.
            var strategyName = "OrdersPanel";

            // Without an account the click does nothing and shows no message.
            if (CurrentAccount == null)
                return;

            // Decimal form values are converted to double here. orderType is passed as the
            // selected enum name.
            OrderData order = new()
            {
                AccountNo = CurrentAccount.AccountNumber,
                Identifier = Instrument.Identifier,
                Price = (double)Price,
                Volume = (double)Volume,
                Side = side,
                OrderType = orderType,
                StrategyName = strategyName,
                SourceName = Instrument.SourceName
            };

            // The result is not inspected, and the dialog stays open after a direct order.
            await _order.PlaceOrder(order);
        }
        else
            StartStrategy(side);
    }

    /// <summary>
    /// Registers a new strategy built from a clone of the selected template, with one leg for the
    /// current instrument. Nothing happens when no template is selected.
    /// </summary>
    async void StartStrategy(Side side)
    {
        if (Current != null)
        {
            // The leg needs the instrument's full config. If that request fails, the method
            // returns without registering or closing.
            var response = await _instrument.GetInstrumentConfig(Instrument.Identifier);

            if (!response.Success)
                return;

            // The local orderType hides the field of the same name, so this.orderType reads the
            // field.
            var orderType = Enum.Parse<OrderType>(this.orderType);
            StrategyConfig config = Current.Clone();
            LegConfig leg = new(response.Data);
            var uid = UIHelper.CreateId();
            // For example, type "Grid", symbol "EURUSD" and id "a1b2" give "Grid-EURUSD-a1b2". The
            // same string becomes both Id and Name.
            var name = $"{config.StrategyTypeName}-{Instrument.Symbol}-{uid}";
            config.Id = config.Name = name;

            config.OrderType = orderType;
            config.Legs.Add(leg);
            config.Side = side;

            await _strategy.RegisterStrategy(config);
            // Closes the dialog after registration, whatever RegisterStrategy returned.
            DialogInstance.Close();
        }
    }

    /// <summary>
    /// Stores the selection, then adapts the template's parameters in place to the loaded
    /// instrument. A null selection is stored without further work.
    /// </summary>
    void OnStrategyUpdate(StrategyConfig config)
    {
        _current = config;

        if (config == null)
            return;

        // Seeds the Price parameter from the bid price only while it is still 0. A value already
        // set, or kept from an earlier selection of the same template object, is left as it is.
        var priceParam = config.Parameters.FirstOrDefault(x => x.Name == "Price");

        if (priceParam != null && priceParam.DoubleData == 0)
        {
            priceParam.Step = Instrument.PriceTick;
            priceParam.DoubleData = Instrument.BidPrice;
        }

        // Only sliders linked to a named parameter get a step. "Price" sliders use the price tick,
        // "Volume" sliders use the volume tick, and any other name is left unchanged.
        var sliders = config.Parameters.Where(x => x.HasSlider && x.SliderParamName != null);

        foreach (var slider in sliders)
        {
            if (slider.SliderParamName == "Price")
                slider.Step = Instrument.PriceTick;
            else if (slider.SliderParamName == "Volume")
                slider.Step = Instrument.VolumeTick;
        }
    }

    /// <summary>
    /// Search function for the autocomplete. Input that is blank or shorter than 3 characters
    /// returns nothing and does not load the cache.
    /// </summary>
    async Task<IEnumerable<InstrumentConfig>> SearchInstruments(string value, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length < 3)
            return [];

        // Loads every instrument config on the first qualifying search. A failed load leaves the
        // cache empty, so the next search tries again.
        if (InstrumentConfigs.Length == 0)
        {
            var response = await _instrument.GetInstrumentConfigs();

            if (response.Success)
                InstrumentConfigs = response.Data;
        }

        // Case-insensitive prefix match on Symbol, returning at most 10 results in source order.
        // For example, "eur" matches "EURUSD".
        return InstrumentConfigs.Where(x => x.Symbol.StartsWith(value, StringComparison.InvariantCultureIgnoreCase)).Take(10).ToArray();
    }

    /// <summary>
    /// Closes the popover first. A null value, as sent when the box is cleared, changes nothing
    /// else.
    /// </summary>
    async void OnInstrumentSelected(InstrumentConfig config)
    {
        ShowSearch = false;

        if (config != null)
        {
            // Identifier is set before BuildInfo, which reads it to fetch the new container.
            Identifier = config.Identifier;
            CurrentConfig = config;
            await BuildInfo();
        }
    }

    /// <summary>
    /// Fixed 340×600 card with header, content and actions sections, each built by its own helper.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Style", "width:340px;height:600px");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardHeader>(3);
            card.AddAttribute(4, "ChildContent", (RenderFragment)BuildHeader);
            card.CloseComponent();

            card.OpenComponent<MudCardContent>(5);
            card.AddAttribute(6, "ChildContent", (RenderFragment)BuildContent);
            card.CloseComponent();

            card.OpenComponent<MudCardActions>(7);
            card.AddComponentParameter(8, "Class", "justify-center");
            card.AddAttribute(9, "ChildContent", (RenderFragment)BuildActions);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Clickable title showing the flag and symbol. A click toggles ShowSearch, and the popover
    /// below opens and closes with it.
    /// </summary>
    void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex mx-auto text-center align-items-center mud-ripple pane--cursor-pointer");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowSearch = !ShowSearch; }));

        builder.OpenElement(3, "img");
        builder.AddAttribute(4, "src", UIHelper.GetFlag(Instrument?.FlagImage));
        builder.AddAttribute(5, "height", "25");
        builder.AddAttribute(6, "width", "25");
        builder.AddAttribute(7, "class", "me-3");
        builder.CloseElement();

        builder.OpenComponent<MudText>(8);
        builder.AddComponentParameter(9, "Typo", Typo.h5);
        builder.AddComponentParameter(10, "Class", "mx-auto");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(0, Instrument?.Symbol)));
        builder.CloseComponent();

        builder.OpenComponent<MudIcon>(12);
        // The caret uses the same two icon paths that UpdateUI uses for a wider and a narrower
        // spread.
        builder.AddComponentParameter(13, "Icon", ShowSearch
            ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 14l5-5 5 5z\"/>"
            : "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 10l5 5 5-5z\"/>");
        builder.AddComponentParameter(14, "Size", Size.Small);
        builder.AddComponentParameter(15, "Class", "ms-1");
        builder.CloseComponent();

        builder.CloseElement();

        // The popover width follows its anchor and it opens below the title's bottom-left corner.
        builder.OpenComponent<MudPopover>(16);
        builder.AddComponentParameter(17, "Open", ShowSearch);
        builder.AddComponentParameter(18, "RelativeWidth", DropdownWidth.Relative);
        builder.AddComponentParameter(19, "AnchorOrigin", Origin.BottomLeft);
        builder.AddComponentParameter(20, "TransformOrigin", Origin.TopLeft);
        builder.AddAttribute(21, "ChildContent", (RenderFragment)BuildSearch);
        builder.CloseComponent();
    }

    /// <summary>
    /// Autocomplete in the popover. Choosing an item runs OnInstrumentSelected, and the clear
    /// button only hides the popover.
    /// </summary>
    void BuildSearch(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Height", "480px");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudAutocomplete<InstrumentConfig>>(0);
            paper.AddComponentParameter(1, "Margin", Margin.Dense);
            paper.AddComponentParameter(2, "Variant", Variant.Outlined);
            paper.AddComponentParameter(3, "Class", "mx-2");
            paper.AddComponentParameter(4, "AutoFocus", true);
            paper.AddComponentParameter(5, "Clearable", true);
            paper.AddComponentParameter(6, "OnClearButtonClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowSearch = false; }));
            paper.AddComponentParameter(7, "ToStringFunc", new Func<InstrumentConfig, string>(x => x?.Symbol));
            // Bound to CurrentConfig, so after a load it shows the current symbol.
            paper.AddComponentParameter(8, "Value", CurrentConfig);
            paper.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<InstrumentConfig>(this, OnInstrumentSelected));
            paper.AddComponentParameter(10, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<InstrumentConfig>>>(SearchInstruments));
            paper.AddAttribute(11, "ItemTemplate", (RenderFragment<InstrumentConfig>)(item => row =>
            {
                row.OpenComponent<MudStack>(0);
                row.AddComponentParameter(1, "Spacing", 1);
                row.AddComponentParameter(2, "Row", true);
                row.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudImage>(0);
                    stack.AddComponentParameter(1, "Class", "my-auto");
                    stack.AddComponentParameter(2, "Height", (int?)15);
                    stack.AddComponentParameter(3, "Width", (int?)15);
                    // Search rows use CountryFlag, while the header uses the container's
                    // FlagImage.
                    stack.AddComponentParameter(4, "Src", UIHelper.GetFlag(item?.CountryFlag));
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(5);
                    stack.AddComponentParameter(6, "Class", "my-auto");
                    stack.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, item?.Symbol)));
                    stack.CloseComponent();
                }));
                row.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows the quote row, then the mode chips bound to SelectedIndex, then a scrollable 360px
    /// form area.
    /// </summary>
    void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 0);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildQuote);
        builder.CloseComponent();

        builder.OpenComponent<MudChipSet<int>>(3);
        builder.AddComponentParameter(4, "SelectionMode", SelectionMode.SingleSelection);
        builder.AddComponentParameter(5, "Class", "justify-center ms-2");
        builder.AddComponentParameter(6, "SelectedValue", SelectedIndex);
        builder.AddComponentParameter(7, "SelectedValueChanged", EventCallback.Factory.Create<int>(this, value => { SelectedIndex = value; }));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildModeChips);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(9);
        builder.AddComponentParameter(10, "Style", "height:360px");
        builder.AddComponentParameter(11, "Class", "overflow-auto mt-2");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)BuildOrderForm);
        builder.CloseComponent();
    }

    /// <summary>
    /// Three columns sized 5, 2 and 5: bid price and volume, then the spread trend icon and value,
    /// then ask price and volume.
    /// </summary>
    void BuildQuote(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "sm", 5);
        builder.AddComponentParameter(2, "Class", "pe-4 mt-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudText>(0);
            item.AddComponentParameter(1, "Color", Color.Primary);
            item.AddComponentParameter(2, "Align", Align.Right);
            item.AddComponentParameter(3, "Typo", Typo.h5);
            item.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, Instrument.BidPrice.ToString(PriceFormat))));
            item.CloseComponent();

            item.OpenComponent<MudText>(5);
            item.AddComponentParameter(6, "Align", Align.Right);
            item.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, (object)Instrument.BidVolume)));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(4);
        builder.AddComponentParameter(5, "sm", 2);
        builder.AddComponentParameter(6, "Class", "d-flex flex-column");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudIcon>(0);
            item.AddComponentParameter(1, "Icon", SpreadIcon);
            item.AddComponentParameter(2, "Class", "mx-auto py-1");
            item.AddComponentParameter(3, "Size", Size.Large);
            item.AddComponentParameter(4, "Color", SpreadColor);
            item.CloseComponent();

            item.OpenComponent<MudText>(5);
            item.AddComponentParameter(6, "Class", "fs-7 opacity-75 mx-auto");
            // The spread always uses two decimals, unlike the prices, which use PriceFormat.
            item.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, SpreadPoint.ToString("N2"))));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(8);
        builder.AddComponentParameter(9, "sm", 5);
        builder.AddComponentParameter(10, "Class", "ps-4 mt-2");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudText>(0);
            item.AddComponentParameter(1, "Color", Color.Error);
            item.AddComponentParameter(2, "Align", Align.Left);
            item.AddComponentParameter(3, "Typo", Typo.h5);
            item.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, Instrument.AskPrice.ToString(PriceFormat))));
            item.CloseComponent();

            item.OpenComponent<MudText>(5);
            item.AddComponentParameter(6, "Align", Align.Left);
            item.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, (object)Instrument.AskVolume)));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Two mode chips. Value 1 is labelled "Basic", and value 2 takes its content from
    /// BuildStrategyChip.
    /// </summary>
    void BuildModeChips(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudChip<int>>(0);
        builder.AddComponentParameter(1, "Value", 1);
        builder.AddComponentParameter(2, "Variant", (Variant?)Variant.Outlined);
        builder.AddComponentParameter(3, "CheckedIcon", "null");
        builder.AddComponentParameter(4, "Style", "width:140px");
        builder.AddComponentParameter(5, "Default", (bool?)true);
        builder.AddComponentParameter(6, "Label", (bool?)true);
        builder.AddComponentParameter(7, "SelectedColor", (Color?)Color.Primary);
        builder.AddComponentParameter(8, "Text", "Basic");
        builder.CloseComponent();

        builder.OpenComponent<MudChip<int>>(9);
        builder.AddComponentParameter(10, "Value", 2);
        builder.AddComponentParameter(11, "Style", "width:140px");
        builder.AddComponentParameter(12, "Label", (bool?)true);
        builder.AddComponentParameter(13, "SelectedColor", (Color?)Color.Primary);
        builder.AddComponentParameter(14, "Variant", (Variant?)Variant.Outlined);
        builder.AddComponentParameter(15, "CheckedIcon", "null");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)BuildStrategyChip);
        builder.CloseComponent();
    }

    /// <summary>
    /// While mode 1 is selected the second chip only reads "Pro". Otherwise it holds the strategy
    /// template dropdown.
    /// </summary>
    void BuildStrategyChip(RenderTreeBuilder builder)
    {
        if (SelectedIndex == 1)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Pro")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudSelect<StrategyConfig>>(2);
        builder.AddComponentParameter(3, "Variant", Variant.Text);
        builder.AddComponentParameter(4, "Margin", Margin.Dense);
        builder.AddComponentParameter(5, "Style", "width:130px");
        builder.AddComponentParameter(6, "Class", "p-0 mb-0 mx-0");
        builder.AddComponentParameter(7, "Underline", false);
        builder.AddComponentParameter(8, "ToStringFunc", new Func<StrategyConfig, string>(x => x?.StrategyTypeName));
        builder.AddComponentParameter(9, "Value", Current);
        // Assigns through the Current setter, so a template picked here is adapted to the
        // instrument by OnStrategyUpdate.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<StrategyConfig>(this, value => { Current = value; }));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(select =>
        {
            foreach (var config in Configs)
            {
                select.OpenComponent<MudSelectItem<StrategyConfig>>(0);
                select.AddComponentParameter(1, "Value", config);
                select.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, config.StrategyTypeName)));
                select.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The order type and account selects always appear. Below them, mode 1 adds the price and
    /// volume fields, and mode 2 adds the parameter editor for the selected template.
    /// </summary>
    void BuildOrderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "Class", "mt-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(0);
            grid.AddComponentParameter(1, "xs", 6);
            grid.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<string>>(0);
                item.AddComponentParameter(1, "Dense", true);
                item.AddComponentParameter(2, "FullWidth", true);
                item.AddComponentParameter(3, "Variant", Variant.Outlined);
                item.AddComponentParameter(4, "Margin", Margin.Dense);
                item.AddComponentParameter(5, "Label", "Order Type");
                item.AddComponentParameter(6, "Value", orderType);
                item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { orderType = value; }));
                item.AddAttribute(8, "ChildContent", (RenderFragment)(select =>
                {
                    foreach (var type in orderTypes)
                    {
                        select.OpenComponent<MudSelectItem<string>>(0);
                        select.AddComponentParameter(1, "Value", type);
                        select.CloseComponent();
                    }
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(3);
            grid.AddComponentParameter(4, "xs", 6);
            grid.AddAttribute(5, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<Account>>(0);
                item.AddComponentParameter(1, "Dense", true);
                item.AddComponentParameter(2, "FullWidth", true);
                item.AddComponentParameter(3, "Variant", Variant.Outlined);
                item.AddComponentParameter(4, "Margin", Margin.Dense);
                item.AddComponentParameter(5, "ToStringFunc", new Func<Account, string>(x => x?.AccountNumber));
                item.AddComponentParameter(6, "Label", "Accounts");
                item.AddComponentParameter(7, "Value", CurrentAccount);
                item.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<Account>(this, value => { CurrentAccount = value; }));
                item.AddAttribute(9, "ChildContent", (RenderFragment)(select =>
                {
                    foreach (var account in Accounts)
                    {
                        select.OpenComponent<MudSelectItem<Account>>(0);
                        select.AddComponentParameter(1, "Value", account);
                        select.CloseComponent();
                    }
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        if (SelectedIndex == 1)
        {
            builder.OpenComponent<MudStack>(4);
            builder.AddComponentParameter(5, "Spacing", 1);
            builder.AddComponentParameter(6, "Class", "mt-1");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudNumericField<decimal>>(0);
                stack.AddComponentParameter(1, "Label", "Price");
                stack.AddComponentParameter(2, "Min", decimal.Zero);
                stack.AddComponentParameter(3, "Variant", Variant.Outlined);
                stack.AddComponentParameter(4, "Margin", Margin.Dense);
                // The price and volume steps come from the instrument's ticks, which BuildInfo
                // loads. They stay 0 until it runs.
                stack.AddComponentParameter(5, "Step", PriceTick);
                stack.AddComponentParameter(6, "Value", Price);
                stack.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { Price = value; }));
                stack.CloseComponent();

                stack.OpenComponent<MudNumericField<decimal>>(8);
                stack.AddComponentParameter(9, "Label", "Volume");
                stack.AddComponentParameter(10, "Min", decimal.Zero);
                stack.AddComponentParameter(11, "Step", VolumeTick);
                stack.AddComponentParameter(12, "Variant", Variant.Outlined);
                stack.AddComponentParameter(13, "Margin", Margin.Dense);
                stack.AddComponentParameter(14, "Value", Volume);
                stack.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { Volume = value; }));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (SelectedIndex == 2 && Current != null)
        {
            // Edits Current.Parameters in place. StartStrategy later clones that template, edits
            // included.
            builder.OpenComponent<StrategyTemplateSelector>(8);
            builder.AddComponentParameter(9, "Parameters", Current.Parameters);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Buy and Sell differ only in the Side passed to PlaceOrder and in their colours. PlaceOrder
    /// is async void, so the callback does not wait for it to finish.
    /// </summary>
    void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { PlaceOrder(Side.Buy); }));
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Class", "m-1 card_button");
        builder.AddComponentParameter(4, "Variant", Variant.Filled);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Buy")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(6);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { PlaceOrder(Side.Sell); }));
        builder.AddComponentParameter(8, "Color", Color.Error);
        builder.AddComponentParameter(9, "Class", "m-1 card_button");
        builder.AddComponentParameter(10, "Variant", Variant.Filled);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Sell")));
        builder.CloseComponent();
    }
}
