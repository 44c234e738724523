/*
 * Page at /mobile/instruments/{Symbol}, shown in MobileLayout, holding state for an instrument's
 * price chart, order book drawer and entry order.
 */
using SeldaTia.Component.Pages.Shared;
using Lanrafen.Model;
using Lanrafen.Model.Core;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.MobileSupervision
{
    [Layout(typeof(MobileLayout))]
    [Route("/mobile/instruments/{Symbol}")]
    public partial class InstrumentDetailPage : MobilePage
    {
        // ─── TradingView Chart ──────────────────────────────
        private TradingViewChart? _priceChart;
        /// <summary>
        /// Starts false, so the chart opens collapsed.
        /// </summary>
        private bool _chartExpanded;

        // ─── Orderbook drawer ───────────────────────────────
        private bool _showOrderBook;
        /// <summary>
        /// Kept apart from _showOrderBook's drawer visibility.
        /// </summary>
        private bool _isOrderbookSubscribed;
        /// <summary>
        /// Null until order book data is assigned.
        /// </summary>
        private OrderBookData? _currentOrderbook;

        // ─── Entry Order State ──────────────────────────────
        private MobileOrderType _entryOrderType = MobileOrderType.Market;
        private PriceReference _entryPriceReference = PriceReference.Market;
        /// <summary>
        /// Zero offset from the Market reference, so the default entry is a market buy.
        /// </summary>
        private int _entryOffsetTicks = 0;
        private Side _entrySide = Side.Buy;
    }
}
