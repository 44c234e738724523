/*
 * Shows a mobile page of working orders and filled trades, with cancel, bulk cancel and a one-tick
 * price edit for each order. On each update, UpdateUI does the work at most once a second: it
 * reloads orders from the order engine into the shared CacheState and re-renders. ActiveOrders
 * then reads the orders back from that cache. Trades come from the concrete HistoryEngine's
 * TradeOrders and are de-duplicated by key. Each order action calls the engine, then reloads the
 * cache and re-renders, so the list shows what the engine reports rather than local edits.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Handlers;
using SeldaTia.Component.MobileSupervision.Services;
using SeldaTia.Component.Pages.Shared;
using SeldaTia.Component.Interfaces;
using Lanrafen.Analytics;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OrderDataModel = Lanrafen.Model.Core.OrderData;
using TradeOrderDataModel = Lanrafen.Model.Core.TradeOrderData;
using MudBlazor;

namespace SeldaTia.Component.Pages.MobileSupervision
{
    [Layout(typeof(MobileLayout))]
    [Route("/mobile/orders")]
    public partial class OrdersPage : MobilePage
    {
        private enum OrdersViewMode
        {
            Active,
            Trades
        }

        [Inject] private CacheState Cache { get; set; } = null!;
        [Inject] private IHistoryEngine HistoryEngine { get; set; } = null!;
        [Inject] private IOrderEngine OrderEngine { get; set; } = null!;
        [Inject] private IInstrumentEngine InstrumentEngine { get; set; } = null!;

        /// <summary>
        /// Starts at MinValue so the first UpdateUI always passes the one-second check.
        /// </summary>
        private DateTime _lastRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Selects which tab the markup shows; the page opens on the active orders.
        /// </summary>
        private OrdersViewMode _viewMode = OrdersViewMode.Active;

        public override async Task UpdateUI()
        {
            // Trades are only loaded for the concrete engine; with any other engine the Trades tab
            // stays empty. Updates come once the layout has set up the nodes, which a page opened
            // by its address has not at its start; later calls return at once.
            if (HistoryEngine is HistoryEngine engine)
                engine.InitTradesForMobile();
            // A call less than a second after the last accepted refresh stops here, skipping the
            // fetch, the render and the base update; a call 0.4 s after the previous refresh does
            // only the trade setup above.
            if ((DateTime.UtcNow - _lastRefreshUtc).TotalSeconds < 1)
                return;
            _lastRefreshUtc = DateTime.UtcNow;

            await RefreshOrdersAsync();
            await InvokeAsync(StateHasChanged);
            await base.UpdateUI();
        }

        /// <summary>
        /// Recomputed on every read from the cache: only orders with HasOrder, newest CreatedOn
        /// first.
        /// </summary>
        private List<OrderDataModel> ActiveOrders => Cache.Orders
            .Where(x => x.HasOrder)
            .OrderByDescending(x => x.CreatedOn)
            .ToList();

        /// <summary>
        /// Drops null trades and those with non-positive volume, keeps the newest record for each
        /// GetTradeKey (keys compared ignoring case), then sorts newest first; two fills with
        /// TradeId "a1" and "A1" become one row.
        /// </summary>
        private List<TradeOrderDataModel> FilledTrades => GetLiveTrades()
            .Where(x => x != null && x.Volume > 0)
            .GroupBy(GetTradeKey, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.OrderByDescending(y => y.CreatedOn).First())
            .OrderByDescending(x => x.CreatedOn)
            .ToList();

        /// <summary>
        /// Only stores the tab; the markup picks up _viewMode on its next render.
        /// </summary>
        private Task OnViewModeChanged(OrdersViewMode mode)
        {
            _viewMode = mode;
            return Task.CompletedTask;
        }

        private async Task RefreshOrdersAsync()
        {
            var response = await OrderEngine.GetOrderDatas();
            // A failed or empty response leaves the cached orders as they were, so the list keeps
            // its last loaded state.
            if (!response.Success || response.Data == null)
                return;

            Cache.SetOrders(response.Data);
        }

        private async Task CancelOrder(OrderDataModel? order)
        {
            if (order == null)
                return;

            await OrderEngine.CancelOrder(order.Clone());
            // Reloads from the engine instead of removing the card locally.
            await RefreshOrdersAsync();
            await InvokeAsync(StateHasChanged);
        }

        private async Task EditOrder(OrderDataModel? order)
        {
            // CanEditOrder keeps market and unpriced orders out of the tick edit.
            if (order == null || !CanEditOrder(order))
                return;

            // The instrument page fills the configs; a page opened without it loads them here.
            if (Cache.InstrumentConfigs.Count == 0)
                Cache.SetInstrumentConfigs((await InstrumentEngine.GetInstrumentConfigs()).Data);
            // A buy moves up one tick and a sell moves down one tick, but never below one tick.
            // For example, a sell at 0.0003 with tick 0.0005 gives -0.0002, which is raised to
            // 0.0005.
            var priceTick = ResolvePriceTick(order);
            var revised = order.Clone();
            revised.Price = order.Side == Side.Buy
                ? order.Price + priceTick
                : Math.Max(order.Price - priceTick, priceTick);

            await OrderEngine.ModifyOrder(revised);
            await RefreshOrdersAsync();
            await InvokeAsync(StateHasChanged);
        }

        private async Task BulkCancel()
        {
            // Cancels one order at a time from a snapshot and refreshes once at the end, not after
            // each order.
            var activeOrders = ActiveOrders.ToList();
            foreach (var order in activeOrders)
            {
                await OrderEngine.CancelOrder(order.Clone());
            }

            await RefreshOrdersAsync();
            await InvokeAsync(StateHasChanged);
        }

        private static string GetOrderCardClass(Side side)
        {
            return side == Side.Buy
                ? "order-card-shell order-card-buy order-compact-card mb-1 pa-2"
                : "order-card-shell order-card-sell order-compact-card mb-1 pa-2";
        }

        private static string GetOrderSideClass(Side side)
            => side == Side.Buy ? "order-side-buy" : "order-side-sell";

        private static string GetInstrument(OrderDataModel order)
            => !string.IsNullOrWhiteSpace(order.Symbol) ? order.Symbol : order.Identifier ?? string.Empty;

        private static string GetTradeInstrument(TradeOrderDataModel trade)
            => !string.IsNullOrWhiteSpace(trade.Symbol) ? trade.Symbol : trade.Identifier ?? string.Empty;

        /// <summary>
        /// When OrderId is blank, builds a composite of identifier, creation ticks and open volume
        /// to four decimals.
        /// </summary>
        private static string GetOrderKey(OrderDataModel order)
            => !string.IsNullOrWhiteSpace(order.OrderId)
                ? order.OrderId
                : $"{order.Identifier}|{order.CreatedOn.Ticks}|{order.OpenVolume:N4}";

        /// <summary>
        /// The prefixes keep the kinds of id apart, so a TradeId and an OrderId with the same text
        /// give different keys. A trade with none of the three ids uses identifier, ticks and
        /// volume.
        /// </summary>
        private static string GetTradeKey(TradeOrderDataModel trade)
        {
            if (!string.IsNullOrWhiteSpace(trade.TradeId))
                return "tid:" + trade.TradeId;
            if (!string.IsNullOrWhiteSpace(trade.OrderId))
                return "oid:" + trade.OrderId;
            if (!string.IsNullOrWhiteSpace(trade.Reference))
                return "ref:" + trade.Reference;

            return $"{trade.Identifier}|{trade.CreatedOn.Ticks}|{trade.Volume:N4}";
        }

        private static string GetPriceDisplay(OrderDataModel order)
        {
            // A positive price shows with four decimals. Otherwise the price condition text is
            // shown, and if that is blank, "Market".
            if (order.Price > 0)
                return order.Price.ToString("N4");
            if (!string.IsNullOrWhiteSpace(order.PriceCondition))
                return order.PriceCondition;
            return "Market";
        }

        private static string FormatOrderTime(DateTime createdOn)
            => createdOn.ToLocalTime().ToString("MM-dd HH:mm");

        private IEnumerable<TradeOrderDataModel> GetLiveTrades()
        {
            // With any other engine type, no trades are listed.
            return HistoryEngine is HistoryEngine engine
                ? engine.TradeOrders
                : Array.Empty<TradeOrderDataModel>();
        }

        private static bool CanEditOrder(OrderDataModel order)
            => order != null
               && order.HasOrder
               && order.Price > 0
               && !string.Equals(order.OrderType, "MARKET", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Tries the instrument container by identifier, then the config by identifier, then the
        /// config by symbol. It skips any tick that is not positive and falls back to 0.0001.
        /// </summary>
        private double ResolvePriceTick(OrderDataModel order)
        {
            if (order == null)
                return 0.0001;

            if (!string.IsNullOrWhiteSpace(order.Identifier) &&
                Cache.InstrumentContainers.TryGetValue(order.Identifier, out var container) &&
                container != null &&
                container.PriceTick > 0)
            {
                return container.PriceTick;
            }

            if (!string.IsNullOrWhiteSpace(order.Identifier))
            {
                var configByIdentifier = Cache.InstrumentConfigs
                    .FirstOrDefault(x => x.Identifier.Equals(order.Identifier, StringComparison.OrdinalIgnoreCase));

                if (configByIdentifier != null && configByIdentifier.PriceTick > 0)
                    return configByIdentifier.PriceTick;
            }

            if (!string.IsNullOrWhiteSpace(order.Symbol))
            {
                var configBySymbol = Cache.InstrumentConfigs
                    .FirstOrDefault(x => x.Symbol.Equals(order.Symbol, StringComparison.OrdinalIgnoreCase));

                if (configBySymbol != null && configBySymbol.PriceTick > 0)
                    return configBySymbol.PriceTick;
            }

            return 0.0001;
        }
    }
}
