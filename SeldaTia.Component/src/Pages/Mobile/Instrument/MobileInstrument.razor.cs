/*
 * Shows a mobile page for one trading instrument: a header with its symbol, source, price, daily
 * change and a favourite toggle, then statistics, a mid-price chart and an order form. After the
 * first render, OnAfterRender loads the InstrumentContainer for Identifier. UpdateInformations
 * then seeds the form, the favourite flag and the chart line, and it loads accounts. The base page
 * calls UpdateUI to refresh the container, and that method pushes a new mid-price point to the
 * chart at most once every ten seconds. LoadMoreData fills the chart backwards one window at a
 * time and shares the IsChartLoading flag with UpdateUI, so history loads and live updates never
 * overlap.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.Mobile.Instrument
{
    public class MobileInstrument : MobilePage
    {
        /// <summary>
        /// SVG inner markup handed to the favourite toggle as its untoggled icon; MudBlazor takes
        /// icons as markup strings rather than icon names.
        /// </summary>
        private const string BookmarkIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17 3H7c-1.1 0-2 .9-2 2v16l7-3 7 3V5c0-1.1-.9-2-2-2zm0 15l-5-2.18L7 18V5h10v13z\"/>";
        /// <summary>
        /// Icon shown while the instrument is marked as a favourite.
        /// </summary>
        private const string BookmarkToggledIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H7c-1.1 0-1.99.9-1.99 2L5 21l7-3 7 3V5c0-1.1-.9-2-2-2z\"/>";
        /// <summary>
        /// Start adornment of the account selector.
        /// </summary>
        private const string AccountIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 4c1.93 0 3.5 1.57 3.5 3.5S13.93 13 12 13s-3.5-1.57-3.5-3.5S10.07 6 12 6zm0 14c-2.03 0-4.43-.82-6.140-2.88C7.55 15.8 9.68 15 12 15s4.45.8 6.14 2.12C16.43 19.18 14.03 20 12 20z\"/></g>";

        /// <summary>
        /// Route or caller value naming the instrument; if it is blank, the page navigates back and
        /// loads nothing.
        /// </summary>
        [Parameter] public string Identifier { get; set; }
        /// <summary>
        /// Stays null until the first container lookup succeeds; BuildRenderTree shows only a
        /// progress bar while it is null, and every Render* helper reads it without a null check.
        /// </summary>
        private InstrumentContainer Container;
        [Inject] private ISnackbar _snack { get; set; }
        [Inject] private IOrderEngine _order { get; set; }
        [Inject] private ISourceEngine _source { get; set; }
        [Inject] private IHistoryEngine _history { get; set; }
        [Inject] private IInstrumentEngine _instrument { get; set; }
        /// <summary>
        /// Container lookups go through this stream view of the injected instrument engine rather
        /// than the base interface.
        /// </summary>
        private IInstrumentStreamEngine _insStream => _instrument as IInstrumentStreamEngine;
        /// <summary>
        /// Starts empty so the account selector can render before GetAccounts returns, and stays
        /// empty if that call fails.
        /// </summary>
        private Account[] Accounts = System.Array.Empty<Account>();
        /// <summary>
        /// Order types are offered as their enum names, and the chosen name is sent as a string in
        /// OrderData.OrderType.
        /// </summary>
        private readonly string[] orderTypes = System.Enum.GetNames(typeof(OrderType));
        
        private bool IsFavourite;
        private decimal Price;
        private decimal Volume;
        private decimal PriceTick;
        private decimal VolumeTick;
        private Account CurrentAccount;
        /// <summary>
        /// Defaults to the Limit name so the type selector starts with a valid entry from
        /// orderTypes.
        /// </summary>
        private string orderType = OrderType.Limit.ToString();
        /// <summary>
        /// MinValue makes the first UpdateUI after load count as more than ten seconds since the
        /// last chart push, so the first live point is sent right away.
        /// </summary>
        private System.DateTime lastUpdate = System.DateTime.MinValue;
        /// <summary>
        /// Guard shared by LoadMoreData and UpdateUI, so history loads and live points are never in
        /// flight together.
        /// </summary>
        private bool IsChartLoading;
        /// <summary>
        /// Filled by the reference capture in RenderChart, so it is null until the chart has been
        /// rendered with a non-null Container.
        /// </summary>
        private TradingViewChart chart;
        /// <summary>
        /// Describes the mid-price series: its display name is the key for all later chart updates,
        /// and its Start and End are rewritten before each history request.
        /// </summary>
        private ChartHandler _midPriceLine;

        /// <summary>
        /// Renders the nav bar and a scrolling body; the body holds a progress bar until Container
        /// is loaded, and the four sections after that.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MobileNavBar>(0);
            builder.AddComponentParameter(1, "Name", "Instrument");
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n\n");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "overflow-y:auto;padding-bottom:50px");
            builder.AddAttribute(5, "class", "h-100");
            if (Container == null)
            {
                builder.OpenComponent<MudProgressLinear>(6);
                builder.AddComponentParameter(7, "Class", "my-2");
                builder.AddComponentParameter(8, "Indeterminate", true);
                builder.AddComponentParameter(9, "Color", Color.Primary);
                builder.CloseComponent();
            }
            else
            {
                // Each section helper restarts its sequence numbers at 0, and the regions keep
                // those numbers apart so the diff can match elements within each section.
                builder.OpenRegion(10);
                RenderHeader(builder);
                builder.CloseRegion();

                builder.OpenRegion(11);
                RenderStatistics(builder);
                builder.CloseRegion();

                builder.OpenRegion(12);
                RenderChart(builder);
                builder.CloseRegion();

                builder.OpenRegion(13);
                RenderOrderForm(builder);
                builder.CloseRegion();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Builds three rows: the symbol with the favourite toggle, the source name, and the last
        /// price with the daily percentage change.
        /// </summary>
        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "Class", "mx-1");
            builder.AddComponentParameter(2, "Row", true);
            builder.AddComponentParameter(3, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(0);
                content.AddComponentParameter(1, "Align", Align.Center);
                content.AddComponentParameter(2, "Typo", Typo.h6);
                content.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, Container.Symbol)));
                content.CloseComponent();
                content.AddMarkupContent(4, "\n            ");
                content.OpenComponent<MudToggleIconButton>(5);
                content.AddComponentParameter(6, "Size", Size.Medium);
                // The toggle is controlled: it shows IsFavourite and reports clicks to
                // SetFavourite, which updates both the flag and the stored settings.
                content.AddComponentParameter(7, "Toggled", IsFavourite);
                content.AddComponentParameter(8, "ToggledChanged", EventCallback.Factory.Create<bool>(this, SetFavourite));
                content.AddComponentParameter(9, "Icon", BookmarkIcon);
                content.AddComponentParameter(10, "ToggledIcon", BookmarkToggledIcon);
                content.AddComponentParameter(11, "ToggledColor", (Color?)Color.Warning);
                content.AddComponentParameter(12, "Class", "ml-auto mr-0");
                content.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(5, "\n        ");
            builder.OpenComponent<MudText>(6);
            builder.AddComponentParameter(7, "Class", "fs-8 mx-1 mt-n2");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, Container.SourceName)));
            builder.CloseComponent();

            builder.AddMarkupContent(9, "\n        ");
            builder.OpenComponent<MudStack>(10);
            builder.AddComponentParameter(11, "Class", "mx-1");
            builder.AddComponentParameter(12, "Row", true);
            builder.AddComponentParameter(13, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(0);
                // Last price is formatted with the instrument's price tick length, so it shows as
                // many decimals as the tick allows.
                content.AddAttribute(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, UIHelper.Format(Container.LastPrice, Container.PriceTickLength))));
                content.CloseComponent();
                content.AddMarkupContent(2, "\n            ");
                content.OpenComponent<MudText>(3);
                content.AddComponentParameter(4, "Class", "ml-auto mr-0");
                // Colour is chosen by UIHelper.GetColor from the sign or size of the daily change;
                // the value itself is always shown with two decimals and a percent sign.
                content.AddComponentParameter(5, "Color", UIHelper.GetColor(Container.DailyChange));
                content.AddAttribute(6, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(0, UIHelper.Format(Container.DailyChange, 2));
                    text.AddMarkupContent(1, "%\n            ");
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out four label and value pairs in one flex row; the two price figures are formatted
        /// to the tick length, and volume and turnover are shown as given.
        /// </summary>
        private void RenderStatistics(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "\n        ");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "row mx-1 d-flex");

            builder.OpenRegion(3);
            RenderStatistic(builder, "Index", UIHelper.Format(Container.IndexPrice, Container.PriceTickLength));
            builder.CloseRegion();
            builder.AddMarkupContent(4, "\n            ");

            builder.OpenRegion(5);
            RenderStatistic(builder, "VWAP", UIHelper.Format(Container.Vwap, Container.PriceTickLength));
            builder.CloseRegion();
            builder.AddMarkupContent(6, "\n             ");

            builder.OpenRegion(7);
            RenderStatistic(builder, "Volume", Container.DailyVolume);
            builder.CloseRegion();
            builder.AddMarkupContent(8, "\n            ");

            builder.OpenRegion(9);
            RenderStatistic(builder, "TurnOver", Container.DailyTurnOver);
            builder.CloseRegion();

            builder.CloseElement();
        }

        /// <summary>
        /// Static so it can be reused per statistic inside a region; the label goes into raw
        /// markup, so only fixed strings from RenderStatistics should be passed, while value is
        /// added as encoded text content.
        /// </summary>
        private static void RenderStatistic(RenderTreeBuilder builder, string label, object value)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "col fs-7");
            builder.AddMarkupContent(2, "<span class=\"opacity-50\">" + label + "</span>\n                ");
            builder.OpenElement(3, "span");
            builder.AddContent(4, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Fixes the chart at 350px high and wires the chart's request for older data to a
        /// LoadMoreData call that appends rather than creates.
        /// </summary>
        private void RenderChart(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "w-100");
            builder.AddAttribute(2, "style", "height:350px");
            builder.OpenComponent<TradingViewChart>(3);
            builder.AddComponentParameter(4, "OnLoadMoreData", EventCallback.Factory.Create<double>(this, () => LoadMoreData(false)));
            // Captures the rendered chart instance; LoadMoreData and UpdateUI call its methods
            // through this field.
            builder.AddComponentReferenceCapture(5, value => chart = (TradingViewChart)value);
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows best bid and ask with their volumes, then price and volume inputs, account and
        /// order type selectors, and Buy and Sell buttons that all feed PlaceOrder.
        /// </summary>
        private void RenderOrderForm(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "\n        ");
            builder.OpenComponent<MudPaper>(1);
            builder.AddComponentParameter(2, "Class", "d-flex flex-wrap m-3 px-1");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(0);
                content.AddComponentParameter(1, "Color", Color.Primary);
                content.AddComponentParameter(2, "Align", Align.Right);
                content.AddComponentParameter(3, "Class", "px-2 w-50");
                content.AddComponentParameter(4, "Typo", Typo.h5);
                content.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, Container.BidPrice)));
                content.CloseComponent();
                content.AddMarkupContent(6, "\n            ");

                content.OpenComponent<MudText>(7);
                content.AddComponentParameter(8, "Color", Color.Error);
                content.AddComponentParameter(9, "Class", "px-2 w-50");
                content.AddComponentParameter(10, "Typo", Typo.h5);
                content.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(0, Container.AskPrice)));
                content.CloseComponent();
                content.AddMarkupContent(12, "\n            ");

                content.OpenComponent<MudText>(13);
                content.AddComponentParameter(14, "Class", "px-3 w-50");
                content.AddComponentParameter(15, "Align", Align.Right);
                content.AddComponentParameter(16, "Typo", Typo.subtitle2);
                content.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(0, Container.BidVolume)));
                content.CloseComponent();
                content.AddMarkupContent(18, "\n            ");

                content.OpenComponent<MudText>(19);
                content.AddComponentParameter(20, "Class", "px-3 w-50");
                content.AddComponentParameter(21, "Typo", Typo.subtitle2);
                content.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(0, Container.AskVolume)));
                content.CloseComponent();
                content.AddMarkupContent(23, "\n            ");

                content.OpenComponent<MudNumericField<decimal>>(24);
                content.AddComponentParameter(25, "Label", "Price");
                // Immediate makes Price update on each keystroke; the Volume field below omits it,
                // so its value is committed when the field loses focus or the user confirms it.
                content.AddComponentParameter(26, "Immediate", true);
                content.AddComponentParameter(27, "Min", decimal.Zero);
                content.AddComponentParameter(28, "Variant", Variant.Outlined);
                content.AddComponentParameter(29, "Margin", Margin.Dense);
                content.AddComponentParameter(30, "Class", "pt-2 px-2 w-50");
                // Spinner step follows the instrument's price tick, which UpdateInformations
                // copies from the container.
                content.AddComponentParameter(31, "Step", PriceTick);
                content.AddComponentParameter(32, "Value", Price);
                content.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Price = value));
                content.CloseComponent();
                content.AddMarkupContent(34, "\n            ");

                content.OpenComponent<MudNumericField<decimal>>(35);
                content.AddComponentParameter(36, "Label", "Volume");
                content.AddComponentParameter(37, "Min", decimal.Zero);
                content.AddComponentParameter(38, "Variant", Variant.Outlined);
                content.AddComponentParameter(39, "Margin", Margin.Dense);
                content.AddComponentParameter(40, "Step", VolumeTick);
                content.AddComponentParameter(41, "Class", "pt-2 px-2 w-50");
                content.AddComponentParameter(42, "Value", Volume);
                content.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Volume = value));
                content.CloseComponent();
                content.AddMarkupContent(44, "\n            ");

                content.OpenComponent<MudSelect<Account>>(45);
                content.AddComponentParameter(46, "Dense", true);
                content.AddComponentParameter(47, "Class", "p-2");
                content.AddComponentParameter(48, "Variant", Variant.Outlined);
                content.AddComponentParameter(49, "Margin", Margin.Dense);
                content.AddComponentParameter(50, "Adornment", Adornment.Start);
                content.AddComponentParameter(51, "AdornmentIcon", AccountIcon);
                // Selector items display the account number, and the null-conditional lets an
                // empty selection render as no text.
                content.AddComponentParameter(52, "ToStringFunc", new System.Func<Account, string>(x => x?.AccountNumber));
                content.AddComponentParameter(53, "Label", "Accounts");
                content.AddComponentParameter(54, "Value", CurrentAccount);
                content.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<Account>(this, value => CurrentAccount = value));
                content.AddAttribute(56, "ChildContent", (RenderFragment)(items =>
                {
                    // Options are rebuilt from Accounts on each render, so accounts that arrive
                    // after load appear on the next render.
                    foreach (var account in Accounts)
                    {
                        items.OpenComponent<MudSelectItem<Account>>(0);
                        items.AddComponentParameter(1, "Value", account);
                        items.CloseComponent();
                    }
                }));
                content.CloseComponent();
                content.AddMarkupContent(57, "\n            ");

                content.OpenComponent<MudSelect<string>>(58);
                content.AddComponentParameter(59, "Dense", true);
                content.AddComponentParameter(60, "Variant", Variant.Outlined);
                content.AddComponentParameter(61, "Margin", Margin.Dense);
                content.AddComponentParameter(62, "Class", "px-2");
                content.AddComponentParameter(63, "Label", "Type");
                content.AddComponentParameter(64, "Value", orderType);
                content.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<string>(this, value => orderType = value));
                content.AddAttribute(66, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var type in orderTypes)
                    {
                        items.OpenComponent<MudSelectItem<string>>(0);
                        items.AddComponentParameter(1, "Value", type);
                        items.CloseComponent();
                    }
                }));
                content.CloseComponent();
                content.AddMarkupContent(67, "\n            ");

                content.OpenComponent<MudStack>(68);
                content.AddComponentParameter(69, "Class", "mx-1 my-2 w-100");
                content.AddComponentParameter(70, "Spacing", 0);
                content.AddComponentParameter(71, "Row", true);
                content.AddComponentParameter(72, "AlignItems", (AlignItems?)AlignItems.Center);
                content.AddAttribute(73, "ChildContent", (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<MudButton>(0);
                    buttons.AddComponentParameter(1, "Color", Color.Success);
                    buttons.AddComponentParameter(2, "Class", "w-50 m-1");
                    buttons.AddComponentParameter(3, "Variant", Variant.Outlined);
                    // Both buttons share PlaceOrder and differ only in the Side they pass.
                    buttons.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlaceOrder(Side.Buy)));
                    buttons.AddAttribute(5, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(0, "\n                    Buy\n                ")));
                    buttons.CloseComponent();
                    buttons.AddMarkupContent(6, "\n                ");
                    buttons.OpenComponent<MudButton>(7);
                    buttons.AddComponentParameter(8, "Color", Color.Error);
                    buttons.AddComponentParameter(9, "Variant", Variant.Outlined);
                    buttons.AddComponentParameter(10, "Class", "w-50 m-1");
                    buttons.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlaceOrder(Side.Sell)));
                    buttons.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(0, "\n                    Sell\n                ")));
                    buttons.CloseComponent();
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// On the first render only, resolves the instrument from Identifier; a blank identifier or
        /// a failed lookup sends the user back, and success starts UpdateInformations.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                if (string.IsNullOrWhiteSpace(Identifier))
                {
                    Navigator.GoBack();
                    return;
                }

                // The await lets the first render finish with the progress bar showing; setting
                // Container switches the layout to the full page on the next render.
                Container = await _insStream.GetInstrumentContainer(Identifier);
                if (Container == null)
                {
                    Navigator.GoBack();
                    return;
                }
                UpdateInformations();
            }
        }

        /// <summary>
        /// Periodic refresh: it re-fetches the container by identifier, re-renders, and every ten
        /// seconds or more, if no history load is running, adds a mid-price point to the chart.
        /// </summary>
        public override async Task UpdateUI()
        {
            await base.UpdateUI();
            if (Container != null)
            {
                var container = await _insStream.GetInstrumentContainer(Container.Identifier);
                // If a refresh lookup returns null, the previous container is kept and nothing is
                // re-rendered.
                if (container != null)
                {
                    Container = container;                    
                    await InvokeAsync(StateHasChanged);

                    // Throttle example: with a push at 12:00:00 and refreshes every 3 s, refreshes
                    // at :03, :06 and :09 are skipped and the one at :12 pushes and resets
                    // lastUpdate.
                    if ((System.DateTime.UtcNow - lastUpdate).TotalSeconds >= 10 && !IsChartLoading)
                    {
                        lastUpdate = System.DateTime.UtcNow;
                        // Mid price is the mean of the best ask and bid; for ask 101 and bid 99 it
                        // is 100.
                        var value = (Container.AskPrice + Container.BidPrice) / 2;

                        // A zero or negative mid, as when both sides are zero, is not plotted, but
                        // lastUpdate has already advanced, so the next attempt waits another ten
                        // seconds.
                        if (value > 0)
                        {
                            // The point is keyed by the handler's display name, which has to match
                            // the line created in LoadMoreData.
                            var newData = new ChartContent(_midPriceLine.DisplayName, value);
                            await chart.UpdateData(_midPriceLine.DisplayName, newData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One-time setup after the container loads; it runs as fire-and-forget from OnAfterRender.
        /// </summary>
        private async void UpdateInformations()
        {
            // The order price starts at the best bid, and the spinner steps come from the
            // container's ticks.
            Price = (decimal)Container.BidPrice;
            PriceTick = (decimal)Container.PriceTick;
            VolumeTick = (decimal)Container.VolumeTick;

            // Favourites are stored as settings entries under the "MobileInstruments" key, and
            // SetFavourite writes to the same key.
            var favourites = Navigator.GetSettings("MobileInstruments");
            IsFavourite = favourites.Contains(Container.Identifier);

            // Mid-price series definition: bucket size 10, and a display name built from symbol,
            // source and " Mid", used as the chart line key.
            this._midPriceLine = new ChartHandler()
            {
                BucketSize = 10,
                DisplayName = Container.Symbol + Container.SourceName + " Mid",
                Identifier = Container.Identifier,
            }; 
            
            // The render requested here shows the loaded layout, including the TradingViewChart
            // whose reference LoadMoreData then reads.
            await InvokeAsync(StateHasChanged);
            // Not awaited: history loading continues on its own while accounts are fetched.
            LoadMoreData(true);
            var result = await _source.GetAccounts(Container.SourceName);

            if (result.Success)
            {
                Accounts = result.Data;
                // Picks the account flagged as default, or falls back to the first one; with no
                // accounts CurrentAccount stays null and PlaceOrder rejects orders.
                CurrentAccount = Accounts.FirstOrDefault(x => x.IsDefault);
                if (CurrentAccount == null)
                {
                    CurrentAccount = Accounts.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Fetches one window of history ending just before the chart's current start and moves
        /// that start back; with setData true it creates the line, otherwise it prepends history to
        /// it.
        /// </summary>
        private async void LoadMoreData(bool setData = false)
        {
            // The _midPriceLine check covers requests that arrive before UpdateInformations has built the
            // handler.
            if (IsChartLoading || _midPriceLine == null)
            {
                return;
            }

            // Set before any await, so chart scroll requests and UpdateUI pushes that arrive
            // during the request are dropped rather than queued.
            IsChartLoading = true;
            // Window example: with StartTime at 14:30:00 on some day, the request covers 00:00:00
            // of the previous day through 14:29:59, so each call reaches back one full day beyond
            // the previous start date.
            var startTime = chart.StartTime.Date.AddDays(-1);
            var endTime = chart.StartTime.AddSeconds(-1);
            _midPriceLine.Start = startTime;
            _midPriceLine.End = endTime;

            // The handler carries the identifier, bucket size and the window just set, and the
            // history engine reads them from it.
            var result = await _history.GetHistoryDatas(_midPriceLine);
            if (!result.Success)
            {
                // On failure only the flag is cleared; StartTime is unchanged, so the next request
                // retries the same window.
                IsChartLoading = false;
                return;
            }

            if (setData)
            {
                // The first load creates the line from the handler together with the data; later
                // loads add data to the existing line by display name.
                await chart.CreateLine(_midPriceLine, result.Data);
            }
            else
            {
                await chart.HistoryData(_midPriceLine.DisplayName, result.Data);
            }

            // Moving StartTime back is what makes the next request cover the earlier day.
            chart.StartTime = startTime;
            IsChartLoading = false;
        }

        /// <summary>
        /// Validates the form, builds an OrderData from the form state and container, submits it,
        /// and reports the outcome in a snackbar.
        /// </summary>
        private async void PlaceOrder(Side side)
        {
            // Only the volume and the account are checked here; the price field's Min of zero
            // limits the input control.
            if (Volume <= 0)
            {
                _snack.Add("Invalid Volume", Severity.Error);
                return;
            }

            if (CurrentAccount == null)
            {
                _snack.Add("Invalid Account", Severity.Error);
                return;
            }

            // Form decimals are converted to double for the order model, and every order from this
            // page is tagged with the strategy name "OrdersPanel".
            OrderData newData = new()
            {
                AccountNo = CurrentAccount.AccountNumber,
                Identifier = Container.Identifier,
                Symbol = Container.Symbol,
                Side = side,
                Price = (double)Price,
                Volume = (double)Volume,
                OrderType = orderType,
                SourceName = Container.SourceName,
                StrategyName = "OrdersPanel"
            };

            var result = await _order.PlaceOrder(newData);
            // Success and failure each raise a snackbar.
            if (result.Success)
            {
                _snack.Add($"Order Placed", Severity.Success);
            }
            else
            {
                _snack.Add("Order Failed", Severity.Error);
            }
        }

        /// <summary>
        /// Updates the toggle state, then adds or removes this instrument's identifier under the
        /// same settings key that UpdateInformations reads.
        /// </summary>
        private void SetFavourite(bool isFavourite)
        {
            IsFavourite = isFavourite;

            if (isFavourite)
            {
                Navigator.SetSettings("MobileInstruments", Container.Identifier);
            }
            else
            {
                Navigator.RemoveSettings("MobileInstruments", Container.Identifier);
            }
        }
    }
}
