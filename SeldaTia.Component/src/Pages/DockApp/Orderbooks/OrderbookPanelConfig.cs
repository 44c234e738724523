/*
 * Holds the settings and display state of one orderbook panel, shared by reference with its table
 * components. Most values are plain settings with defaults such as 10 rows and cumulative view,
 * and a few are derived from the instrument or from each other.
 */
using SeldaTia.Component.Containers;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace SeldaTia.Component.Pages.DockApp.Orderbooks
{
    public class OrderbookPanelConfig
    {
        public double GroupStep { get; set; }

        public Account CurrentAccount { get; set; }

        public Account[] Accounts { get; set; } = [];

        public bool IsCumulative { get; set; } = true;

        /// <summary>
        /// Format string for price cells, passed to double.ToString by GetPrice.
        /// </summary>
        public string FloatingData { get; set; } = "N2";

        public bool HasFullWidth { get; set; }

        public bool ShowOrders { get; set; }

        public bool ShowAdvancedOrders { get; set; }

        public bool ShowSettings { get; set; }

        public bool ShowSearch { get; set; }

        public OrderType OrderType { get; set; }

        public int RowCount { get; set; } = 10;

        /// <summary>
        /// Decimal view of GroupStep, so both stay one stored value; 0.25 set here stores 0.25d.
        /// </summary>
        public decimal GroupStepDec { get => (decimal)GroupStep; set => GroupStep = (double)value; }

        public InstrumentContainer Instrument { get; set; } = default!;

        public OrderBookData OrderBookData { get; set; } = default!;

        public StrategyConfig CurrentStrategyConfig { get; set; } = default!;

        public double OrderVolume { get; set; }

        public bool ShowEmpty { get; set; } = false;

        public int SkipRow { get; set; }

        /// <summary>
        /// Uses the instrument's price tick, or 0.001 when there is no instrument or no tick; a 0.5
        /// tick gives 0.5m.
        /// </summary>
        public decimal PriceStepDec => (decimal)(Instrument?.PriceTick ?? 0.001d);
        /// <summary>
        /// Totals have internal setters, so they can only be set from inside this assembly.
        /// </summary>
        public string TotalAskMarket { get; internal set; } = default!;
        public string TotalBidMarket { get; internal set; } = default!;
        public double TableWidth { get; internal set; } = default!;
        public double TotalAsk { get; internal set; } = default!;
        public double TotalBid { get; internal set; } = default!;
    }
}
