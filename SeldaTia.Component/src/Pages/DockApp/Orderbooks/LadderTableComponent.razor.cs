/*
 * Renders a price ladder table for one instrument's order book and keeps its rows filled from
 * incoming book data. OnDataRecieved groups bid and ask levels into price steps of at least one
 * tick. It writes each level's price, side, volume, bar percentage and own order into the reused
 * OrderbookSide objects in Sides, then asks for a re-render. BuildRenderTree reads those rows in
 * order: a fixed header, one body row per filled level with a divider where a bid follows an ask,
 * and a sticky footer with cancel controls for each side and the last price. Cells call base-class
 * methods to place orders at a row's price, open a volume popup, cancel orders and handle drag and
 * drop of own orders.
 */
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace SeldaTia.Component.Pages.DockApp.Orderbooks;

public class LadderTableComponent: CommonTableComponent{

	/// <summary>
	/// Reused row objects, one per ladder row. UpdateRows resizes the list and OnDataRecieved
	/// refills it in place; the body renders them in list order, top row first.
	/// </summary>
	private readonly List<OrderbookSide> Sides = [];
	/// <summary>
	/// Side of the most recently built body row; BuildBidRow reads it to decide whether to put a
	/// divider line before itself.
	/// </summary>
	Side lastRowSide = Side.Buy;

	/// <summary>
	/// Sequence numbers are spread across the helper methods and each call site keeps its own fixed
	/// number, which Blazor's diffing relies on; repeated rows reuse the same numbers on every loop
	/// pass. The footer cells span 2 + 1 + 2 columns to match the five header columns.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder) {
		BuildHeaderRow(__builder);
		BuildTableBody(__builder);
		__builder.AddMarkupContent(65, "\n\n");
		__builder.OpenElement(66, "tfoot");
		__builder.OpenElement(67, "tr");
		__builder.AddAttribute(68, "class", "bg-dark border-0 border-dark position-sticky bottom-0");
		__builder.AddAttribute(69, "style", "height:40px");
		BuildBuyActionButton(__builder);
		__builder.AddMarkupContent(103, "\n        ");
		BuildInformationCell(__builder);
		__builder.AddMarkupContent(108, "\n        ");
		BuildActionButton(__builder);
		__builder.CloseElement();
		__builder.CloseElement();
	}

	/// <summary>
	/// Footer cell over the Buy# and Bid# columns. Clicking Cancel cancels all buy orders through
	/// CancelOrders, and the menu lists each buy order for this instrument so one can be cancelled
	/// alone.
	/// </summary>
	void BuildBuyActionButton(RenderTreeBuilder __builder) {
		__builder.OpenElement(70, "th");
		__builder.AddAttribute(71, "colspan", "2");
		__builder.OpenElement(72, "div");
		__builder.AddAttribute(73, "class", "d-flex flex-fill align-items-center gap-1");
		__builder.OpenElement(74, "div");
		__builder.AddAttribute(75, "class", "border border-1 border-success rounded-2 border-opacity-75 d-flex ps-2 ms-1 align-items-center mud-ripple");
		__builder.OpenElement(76, "div");
		__builder.AddAttribute(77, "class", "flex-fill");
		__builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelOrders(Side.Buy)));
		__builder.AddContent(79, "Cancel");
		__builder.CloseElement();
		__builder.AddMarkupContent(80, "\n                    ");
		__builder.OpenComponent<MudBlazor.MudDivider>(81);
		__builder.AddComponentParameter(82, "Style", "height:15px");
		__builder.AddComponentParameter(83, "Vertical", true);
		__builder.AddComponentParameter(84, "Class", "opacity-75 px-1");
		__builder.CloseComponent();
		__builder.AddMarkupContent(85, "\n                    ");
		__builder.OpenComponent<MudBlazor.MudMenu>(86);
		__builder.AddAttribute(87, "ActivatorContent", (RenderFragment)(__builder2 => {
		__builder2.OpenComponent<MudBlazor.MudIcon>(88);
		__builder2.AddComponentParameter(89, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.41 15.41 12 10.83l4.59 4.58L18 14l-6-6-6 6z\"/>");
		__builder2.AddComponentParameter(90, "Color", MudBlazor.Color.Success);
		__builder2.CloseComponent();
		}
		));

		__builder.AddAttribute(91, "ChildContent", (RenderFragment)(__builder2 => {
			// The filter runs each time the menu content renders, so the list shows OrderEngine's
			// orders at that moment.
			var orders = OrderEngine.Data.Values.Where(x => x.Identifier == Config.Instrument?.Identifier && x.Side == Side.Buy);
			foreach (var buyOrder in orders) {
				__builder2.OpenComponent<MudBlazor.MudMenuItem>(92);
				// The foreach variable is captured fresh on each pass, so each menu item cancels
				// its own order.
				__builder2.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelOrder(buyOrder)));
				__builder2.AddAttribute(94, "ChildContent", (RenderFragment)(__builder3 => {
					__builder3.AddContent(95, "Cancel Buy ");
					__builder3.AddContent(96, buyOrder.Price);
					__builder3.AddContent(97, " Vol:");
					__builder3.AddContent(98, buyOrder.Volume);
				}));
				__builder2.CloseComponent();
			}
		}));
		__builder.CloseComponent();
		__builder.CloseElement();
		// The bid market total is shown only when the table is wider than 400; otherwise the cell
		// holds only the cancel controls.
		if(Config.TableWidth>400) {
			__builder.OpenElement(99, "div");
			__builder.AddAttribute(100, "class", "ms-auto me-1 text-end");
			__builder.AddAttribute(101, "style", "min-width:60px;width:60px");
			__builder.AddContent(102, Config.TotalBidMarket);
			__builder.CloseElement();
		}
		__builder.CloseElement();
		__builder.CloseElement();
	}

	/// <summary>
	/// Mirror of the buy footer cell for the Ask# and Sell# columns. The ask market total comes
	/// first and ms-auto pushes the cancel box right, so each side's controls sit at the table's
	/// outer edge.
	/// </summary>
	void BuildActionButton(RenderTreeBuilder __builder) {
		__builder.OpenElement(109, "th");
		__builder.AddAttribute(110, "colspan", "2");
		__builder.OpenElement(111, "div");
		__builder.AddAttribute(112, "class", "d-flex flex-fill align-items-center gap-1");
		if(Config.TableWidth>400) {
			__builder.OpenElement(113, "div");
			__builder.AddAttribute(114, "class", "mx-1");
			__builder.AddAttribute(115, "style", "min-width:60px;width:60px");
			__builder.AddContent(116, Config.TotalAskMarket);
			__builder.CloseElement();
		}
		__builder.OpenElement(117, "div");
		__builder.AddAttribute(118, "class", "border border-1 border-danger rounded-2 border-opacity-50 d-flex ps-2 ms-auto me-1 align-items-center mud-ripple");
		__builder.OpenElement(119, "div");
		__builder.AddAttribute(120, "class", "flex-fill");
		__builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelOrders(Side.Sell)));
		__builder.AddContent(122, "Cancel");
		__builder.CloseElement();
		__builder.AddMarkupContent(123, "\n                    ");
		__builder.OpenComponent<MudBlazor.MudDivider>(124);
		__builder.AddComponentParameter(125, "Style", "height:15px");
		__builder.AddComponentParameter(126, "Vertical", true);
		__builder.AddComponentParameter(127, "Class", "opacity-75 px-1");
		__builder.CloseComponent();
		__builder.AddMarkupContent(128, "\n                    ");
		__builder.OpenComponent<MudBlazor.MudMenu>(129);
		__builder.AddAttribute(130, "ActivatorContent", (RenderFragment)(__builder2 => {
		__builder2.OpenComponent<MudBlazor.MudIcon>(131);
		__builder2.AddComponentParameter(132, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.41 15.41 12 10.83l4.59 4.58L18 14l-6-6-6 6z\"/>");
		__builder2.AddComponentParameter(133, "Color", MudBlazor.Color.Error);
		__builder2.CloseComponent();
		}
		));
		
// Lists only sell orders for the current instrument; each item cancels the order captured on its
// own pass.
__builder.AddAttribute(134, "ChildContent", (RenderFragment)(__builder2 => {
			var orders = OrderEngine.Data.Values.Where(x => x.Identifier == Config.Instrument?.Identifier && x.Side == Side.Sell);
			foreach (var sellOrder in orders) {
				__builder2.OpenComponent<MudBlazor.MudMenuItem>(135);
				__builder2.AddComponentParameter(136, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelOrder(sellOrder)));
				__builder2.AddAttribute(137, "ChildContent", (RenderFragment)(__builder3 => {
					__builder3.AddContent(138, "Cancel Sell ");
					__builder3.AddContent(139, sellOrder.Price);
					__builder3.AddContent(140, " Vol:");
					__builder3.AddContent(141, sellOrder.Volume);
				}));
				__builder2.CloseComponent();
			}
		}));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
	}

	void BuildInformationCell(RenderTreeBuilder __builder)
	{
		// Middle footer cell under the Price column; it stays empty while OrderBookData is null.
		__builder.OpenElement(104, "th");
		__builder.AddAttribute(105, "colspan", "1");
		__builder.AddAttribute(106, "class", "px-1 text-light text-center");
		__builder.AddContent(107, Config.OrderBookData?.LastPrice);
		__builder.CloseElement();
	}

	/// <summary>
	/// Ask rows leave Buy# empty and give a tinted empty Bid# cell that still places buys and opens
	/// the buy volume popup. They show the volume bar in Ask# and the own sell order in Sell#.
	/// Setting lastRowSide here lets the next bid row add the divider.
	/// </summary>
	void BuildAskRow(RenderTreeBuilder __builder,OrderbookSide side) {
		lastRowSide = Side.Sell;
		__builder.OpenElement(2, "tr");
		__builder.AddAttribute(3, "class", "border-1 border-dark border-opacity-50");
		__builder.AddMarkupContent(4, "<td class=\"text-center fs-grid p-1\"></td>\n                    ");
		__builder.OpenElement(5, "td");
		__builder.AddAttribute(6, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowVolumePopup(side.Price, Side.Buy)));
		__builder.AddAttribute(7, "role", "button");
		__builder.AddAttribute(8, "class", "px-1 py-1 fs-grid text-end bg-success bg-opacity-10");
		// Stops the browser's own context menu, so a right-click only opens the volume popup.
		__builder.AddEventPreventDefaultAttribute(9, "oncontextmenu", true);
		// Config.OrderVolume is read when the click happens, not when the row renders.
		__builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlaceOrder(side.Price, Config.OrderVolume, Side.Buy)));
		__builder.CloseElement();
		__builder.AddMarkupContent(11, "\n                    ");
		__builder.OpenElement(12, "td");
		__builder.AddAttribute(13, "role", "button");
		__builder.AddAttribute(14, "class", "p-1 text-center dropzone fs-grid");
		__builder.AddContent(15, GetPrice(side.Price));
		__builder.CloseElement();
		__builder.AddMarkupContent(16, "\n                    ");
		__builder.OpenElement(17, "td");
		__builder.AddAttribute(18, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowVolumePopup(side.Price, Side.Sell)));
		__builder.AddEventPreventDefaultAttribute(19, "oncontextmenu", true);
		__builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlaceOrder(side.Price, Config.OrderVolume, Side.Sell)));
		__builder.AddAttribute(21, "role", "button");
		__builder.AddAttribute(22, "style", GetLadderStyle(side));
		__builder.AddAttribute(23, "class", "px-1 py-1 fs-grid w-20");
		__builder.AddContent(24, GetVolume(side.Volume));
		__builder.CloseElement();
		__builder.AddMarkupContent(25, "\n                    ");
		__builder.OpenElement(26, "td");
		__builder.AddAttribute(27, "class", "p-1 fs-grid text-center");
		// Drop and drag both pass this row's OrderbookSide to the base-class handlers.
		__builder.AddAttribute(28, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, x => OnDrop(side)));
		__builder.AddAttribute(29, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDrag(side)));
		// A plain script string cancels dragover in the browser, which makes the cell accept
		// drops.
		__builder.AddAttribute(30, "ondragover", "event.preventDefault();");
		// Only an own order in the ON_MARKET state can be dragged; with no order the comparison is
		// false.
		__builder.AddAttribute(31, "draggable", (side.CurrentOrder?.OrderState == "ON_MARKET").ToString());
		// Empty when the row has no own order.
		__builder.AddContent(32, side.CurrentOrder?.Volume);
		__builder.CloseElement();
		__builder.CloseElement();
	}
	void BuildBidRow(RenderTreeBuilder __builder,OrderbookSide side) {
		// A one-pixel row spanning all five columns separates asks from bids; it is emitted only
		// for a bid row built right after an ask row.
		if(lastRowSide==Side.Sell) {
			__builder.AddMarkupContent(33, "<tr><td colspan=\"5\" height=\"1px\" style=\"background-color:dimgray\"></td></tr>");
		}
		lastRowSide = Side.Buy;
		__builder.OpenElement(34, "tr");
		__builder.AddAttribute(35, "class", "border-1 border-dark border-opacity-50");
		// Bid rows put the own buy order in Buy#, the volume bar in Bid#, and a tinted empty Ask#
		// cell that still places sells; Sell# stays empty.
		__builder.OpenElement(36, "td");
		__builder.AddAttribute(37, "class", "text-center fs-grid  px-1 py-1");
		__builder.AddAttribute(38, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, x => OnDrop(side)));
		__builder.AddAttribute(39, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDrag(side)));
		__builder.AddAttribute(40, "ondragover", "event.preventDefault();");
		__builder.AddAttribute(41, "draggable", (side.CurrentOrder?.OrderState == "ON_MARKET").ToString());
		__builder.AddContent(42, side.CurrentOrder?.Volume);
		__builder.CloseElement();
		__builder.AddMarkupContent(43, "\n                    ");
		__builder.OpenElement(44, "td");
		__builder.AddAttribute(45, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowVolumePopup(side.Price, Side.Buy)));
		__builder.AddAttribute(46, "role", "button");
		__builder.AddAttribute(47, "class", "px-1 py-1 fs-grid text-end");
		__builder.AddAttribute(48, "style", GetLadderStyle(side));
		__builder.AddEventPreventDefaultAttribute(49, "oncontextmenu", true);
		__builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlaceOrder(side.Price, Config.OrderVolume, Side.Buy)));
		__builder.AddContent(51, GetVolume(side.Volume));
		__builder.CloseElement();
		__builder.AddMarkupContent(52, "\n                    ");
		__builder.OpenElement(53, "td");
		__builder.AddAttribute(54, "role", "button");
		__builder.AddAttribute(55, "class", "px-1 py-1 fs-grid text-center");
		__builder.AddContent(56, GetPrice(side.Price));
		__builder.CloseElement();
		__builder.AddMarkupContent(57, "\n                    ");
		__builder.OpenElement(58, "td");
		__builder.AddAttribute(59, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowVolumePopup(side.Price, Side.Sell)));
		__builder.AddEventPreventDefaultAttribute(60, "oncontextmenu", true);
		__builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlaceOrder(side.Price, Config.OrderVolume, Side.Sell)));
		__builder.AddAttribute(62, "role", "button");
		__builder.AddAttribute(63, "class", "px-1 py-1 fs-grid bg-danger bg-opacity-10");
		__builder.CloseElement();
		__builder.AddMarkupContent(64, "\n                    <td class=\"px-1 py-1 fs-grid text-center\"></td>");
		__builder.CloseElement();
	}

	void BuildHeaderRow(RenderTreeBuilder __builder) {
		// Static header for the five ladder columns; the sticky top row keeps it in view while the
		// body scrolls.
		__builder.AddMarkupContent(0, "<thead><tr class=\"bg-dark border-0 border-dark position-sticky top-0\"><th class=\"px-1 w-15 text-light text-center\">Buy#</th>\n        <th class=\"px-1 w-25 text-light text-end\">Bid#</th>\n        <th class=\"px-1 w-20 text-light text-center\">Price</th>\n        <th class=\"px-1 text-light w-25\">Ask#</th>\n        <th class=\"px-1 text-light w-15\">Sell#</th></tr></thead>\n\n");
	}



	void BuildTableBody(RenderTreeBuilder __builder) {
		{
			__builder.OpenElement(1, "tbody");
			// No rows render until book data exists, even if Sides already holds values.
			if (Config.OrderBookData != null)
			{
				
				foreach (var side in Sides)
				{
					// Rows are emitted in Sides order; a row whose Side is neither Buy nor Sell
					// produces no markup.
					if (side.Side == Side.Buy)
					{
						BuildBidRow(__builder, side);
					}
					else if (side.Side == Side.Sell){
						BuildAskRow(__builder, side);
					}
				}
				
			}			
			__builder.CloseElement();
		}
	}


	/// <summary>
	/// Fills Sides from the latest book snapshot. Returns without changes when the snapshot is
	/// missing or either side is empty, leaving the previous rows in place.
	/// </summary>
	public override void OnDataRecieved()
	{
		var data = Config.OrderBookData;
		if (data is null || data.BidDatas.Count == 0 || data.AskDatas.Count == 0) return;

		// Runs before the grouping below, so a later early return can leave newly allocated rows
		// unfilled.
		UpdateRows();

		// Grouping is never finer than one price tick.
		double step = Math.Max(Config.GroupStep, Config.Instrument!.PriceTick);

		// Bids round down and asks round up to a multiple of step, keeping each group on its own
		// side of the spread. The inner round to 5 places absorbs floating error before Floor or
		// Ceiling, and the outer round makes keys exact for lookup. With step 0.5, a bid at 100.3
		// gives 200.6, floor 200, key 100.0; an ask at 100.3 gives ceiling 201, key 100.5.
		var bids = data.BidDatas.Where(x => x != null && x.Volume > 0)
			.GroupBy(x => Math.Round(Math.Floor(Math.Round(x.Price / step, 5)) * step, Config.Instrument!.PriceTickLength, MidpointRounding.AwayFromZero))
			.ToDictionary(y => y.Key, y => y.ToArray());
		var asks = data.AskDatas.Where(x => x != null && x.Volume > 0)
			.GroupBy(x => Math.Round(Math.Ceiling(Math.Round(x.Price / step, 5)) * step, Config.Instrument!.PriceTickLength, MidpointRounding.AwayFromZero))
			.ToDictionary(y => y.Key, y => y.ToArray());
		// Every remaining level may have had zero volume.
		if (asks.Count == 0 || bids.Count == 0) return;

		var maxBidPrice = bids.Keys.Max();
		var minAskPrice = asks.Keys.Min();
		// Upper bound on currentIndex in the gap-skipping loop.
		var totalRow = asks.Count + bids.Count;

		// use switch empty row if first
		var previousSide = Side.Undefined;

		// With ShowEmpty on, SkipRow moves the best ask up: RowCount 10 and SkipRow 2 give 8, so
		// row 7 holds the best ask.
		var rowCountCenter = Config.RowCount - Config.SkipRow;
		var currentIndex = 0;

		// to remove empty row
		List<double> prices = [];
		if (!Config.ShowEmpty)
		{
			prices.AddRange(bids.Keys);
			prices.AddRange(asks.Keys);
			// Descending order puts asks above bids, as in the ladder layout; a price that is a
			// key in both dictionaries appears twice.
			prices = [.. prices.OrderByDescending(x => x)];
			// Picks the start in the descending list so the lowest ask lands in row RowCount -
			// SkipRow - 1. With 30 ask levels and RowCount 10, the list starts at index 20, so
			// index 29 falls in row 9. The value is clamped to 0 when there are few asks.
			rowCountCenter = Math.Max(0, asks.Count - Config.RowCount + Config.SkipRow);
		}


		// currentIndex counts grid positions: the gap skip below can advance it, so it may run
		// ahead of the row's place in Sides.
		foreach (var level in Sides)
		{
			double price = 0;
			// With ShowEmpty, prices follow a fixed step grid anchored at the best ask; otherwise
			// each row takes the next listed price, and rows past the end of the list all take the
			// last, lowest price.
			if (Config.ShowEmpty)
			{
				// The row at index rowCountCenter - 1 gets the best ask, and each row below is one
				// step lower. With RowCount 10 and SkipRow 0, row 9 is the best ask and row 0 is
				// nine steps above it.
				price = Math.Round(minAskPrice + (rowCountCenter - currentIndex - 1) * step, Config.Instrument.PriceTickLength);
				// Skips prices strictly inside the spread, so no empty rows sit between best ask
				// and best bid. With best ask 101, best bid 100, step 0.5 and rowCountCenter 10,
				// row 9 gets 101, position 10 gives 100.5 and is skipped, and row 10 gets 100.
				while (price < minAskPrice && price > maxBidPrice && currentIndex < totalRow)
				{
					currentIndex++;
					price = Math.Round(minAskPrice + (rowCountCenter - currentIndex - 1) * step, Config.Instrument.PriceTickLength);
				}
			}
			else
			{
				// index >= list.count
				price = prices[Math.Min(prices.Count - 1, rowCountCenter + currentIndex)];
			}


			// Each branch below sets Side, Volume, PercentData and CurrentOrder, so every row is
			// fully rewritten on each call.
			level.Price = price;


			// Asks are checked first, so a price that keys both dictionaries becomes a sell row.
			if (asks.TryGetValue(price, out var askArray))
			{
				level.Side = Side.Sell;
				previousSide = Side.Sell;
				level.Volume = askArray.Sum(x => x.Volume);
				// PercentData sets the bar width. 50 / RowCount is integer division, so RowCount
				// 10 gives 5; volume 2 at price 100 with TotalAsk 20000 then gives
				// 2*100*100*5/20000 = 5, and anything above 100 is capped.
				level.PercentData = Math.Round(Math.Min(level.Volume * level.Price * 100 * (50 / Config.RowCount) / Config.TotalAsk, 100));
				// Picks the first own sell order in (price - step, price]. Bids use [price,
				// price + step) instead.
				level.CurrentOrder = data.CurrentOrders.FirstOrDefault(x => x.Side == Side.Sell && x.Price <= level.Price && x.Price > level.Price - step);
			}
			else if (bids.TryGetValue(price, out var bidArray))
			{
				level.Side = Side.Buy;
				previousSide = Side.Buy;
				level.Volume = bidArray.Sum(x => x.Volume);
				// Same scaling, measured against TotalBid.
				level.PercentData = Math.Round(Math.Min(level.Volume * level.Price * 100 * (50 / Config.RowCount) / Config.TotalBid, 100));
				level.CurrentOrder = data.CurrentOrders.FirstOrDefault(x => x.Side == Side.Buy && x.Price >= level.Price && x.Price < level.Price + step);
			}
			else
			{
				// An empty row takes the side of the row above it; only before any row has a side
				// does its price against the best ask decide.
				if (previousSide == Side.Undefined)
				{
					if (price >= minAskPrice)
						previousSide = Side.Sell;
					else
						previousSide = Side.Buy;
				}

				level.Volume = 0;
				level.PercentData = 0;
				level.Side = previousSide;
				level.CurrentOrder = null;
			}

			currentIndex++;
		}
		// InvokeAsync runs the re-render on the component's dispatcher, so this method also works
		// when called from outside it; the returned task is discarded, not awaited.
		_ = InvokeAsync(StateHasChanged);
	}
	

	/// <summary>
	/// New objects hold OrderbookSide's defaults until OnDataRecieved fills them; when the count
	/// already matches, the existing objects and their values are kept.
	/// </summary>
	void UpdateRows()
	{
		// Rows are reallocated only when RowCount changes; RowCount levels a side, as in the
		// cumulative view, take twice as many ladder rows.
		if (Sides.Count != Config.RowCount * 2)
		{
			Sides.Clear();
			for (int i = 0; i < Config.RowCount * 2; i++)
			{
				Sides.Add(new());
			}
		}
	}

	/// <summary>
	/// Draws the volume bar as a two-colour gradient with a hard stop at PercentData: the first
	/// colour covers 0 to PercentData percent and the second the rest, so PercentData 30 gives a
	/// 30% bar. Sell bars start at the left edge and buy bars, through to left, at the right edge,
	/// so both grow outward from the Price column. Any side other than Sell gets the green scheme.
	/// </summary>
	static string GetLadderStyle(OrderbookSide line)
	{
    	const string greenBG = "#02c77a40";
    	const string redBG = "#6a0000";

    	const string greenLight = "#133026";
    	const string redLight = "#441B22";

    	if (line.Side == Side.Sell)
    	{
        	return $"background: linear-gradient(to right, {redBG} 0%, {redBG} {line.PercentData}%, {redLight} {line.PercentData}%, {redLight} 100%)";
    	}
    	else
    	{
        	return $"background: linear-gradient(to left, {greenBG} 0%, {greenBG} {line.PercentData}%, {greenLight} {line.PercentData}%,{greenLight} 100%)";
    	}
	}
}
