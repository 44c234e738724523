/*
 * Renders a cumulative order book table where each row pairs a bid price level with an ask price
 * level and draws a depth bar out from the centre. OnDataRecieved groups the raw book into price
 * steps, walks outward from the best bid and best ask to fill the reused BidSides and AskSides
 * rows, then requests a re-render. GetStyle and GetRowStyle turn the filled rows into CSS. Running
 * totals carry across rows, so each bar reflects all volume up to and including its row.
 */
using Lanrafen.Model.Core;
using SeldaTia.Component.Pages.DockApp.Orders;
using Microsoft.AspNetCore.Components.Web;

namespace SeldaTia.Component.Pages.DockApp.Orderbooks
{
    public partial class CumulativeTableComponent : CommonTableComponent
    {
        /// <summary>
        /// Row objects are reused across updates and overwritten in place; UpdateRows keeps their
        /// count equal to Config.RowCount.
        /// </summary>
        private readonly List<OrderbookSide> BidSides = [];
        private readonly List<OrderbookSide> AskSides = [];
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            // On the first render with a Config present, the rows are sized so the table has its
            // row count before any data arrives.
            if (firstRender && Config != null)
            {
                UpdateRows(BidSides);
                UpdateRows(AskSides);
            }
        }
        public override async void OnDataRecieved()
        {
            if (Config == null) return;
            // Rows are resized first because the loop below indexes BidSides[i] and AskSides[i] up
            // to RowCount.
            UpdateRows(BidSides);
            UpdateRows(AskSides);
            var ticker = Config.OrderBookData;
            if (ticker != null && ticker.AskDatas.Count > 0 && ticker.BidDatas.Count > 0)
            {

                // Grouping is never finer than one price tick.
                var priceStep = Math.Max(Config.GroupStep, Config.Instrument.PriceTick);
                // Bids are floored to the step and asks ceiled, so each bucket rounds away from
                // the spread. With step 0.5, a price of 100.3 lands in bid bucket 100.0 and ask
                // bucket 100.5. The inner 5-decimal rounding keeps a quotient like 200.9999999
                // from flooring to 200. The outer rounding to PriceTickLength makes the keys match
                // the row prices computed later.
                var bidList = ticker.BidDatas
                
                    .Where(x => x != null)
                    .GroupBy(x => Math.Round(Math.Floor(Math.Round(x.Price / (priceStep), 5)) * (priceStep),Config
                        .Instrument
                        .PriceTickLength, MidpointRounding.AwayFromZero))
                    .ToDictionary(y => y.Key, y => y.ToArray());
                var askList = ticker.AskDatas
                    .Where(x => x != null)
                    .GroupBy(x => Math.Round(Math.Ceiling(Math.Round(x.Price / (priceStep), 5)) * (priceStep),Config
                        .Instrument
                        .PriceTickLength, MidpointRounding.AwayFromZero))
                    .ToDictionary(y => y.Key, y => y.ToArray());

                // The best bid is the highest bucket and the best ask the lowest; the opposite
                // extremes mark where the walk below runs out of data.
                var firstBid = bidList.Keys.Max();
                var firstAsk = askList.Keys.Min();
                var lastbid = bidList.Keys.Min();
                var lastAsk = askList.Keys.Max();
                // Negative skip counts are clamped to zero and written back to Config.
                Config.SkipRow = Math.Max(Config.SkipRow, 0);

                var totalBid = 0d;
                var totalAsk = 0d;
                // Skipped levels are not shown, but their notional (volume times price) is still
                // added, so the first visible bar starts from the correct cumulative amount.
                for (var i = 0; i < Config.SkipRow; i++)
                {
                    var rawBidPrice = Math.Round(firstBid - (i * priceStep), Config.Instrument.PriceTickLength);
                    var rawAskPrice = Math.Round(firstAsk + (i * priceStep), Config.Instrument.PriceTickLength);
                    if (bidList.TryGetValue(rawBidPrice, out var bidItem))
                    {
                        totalBid += bidItem.Sum(x => x.Volume) * rawBidPrice;
                    }
                    if (askList.TryGetValue(rawAskPrice, out var askItem))
                    {
                        totalAsk += askItem.Sum(x => x.Volume) * rawAskPrice;
                    }
                }
                // The counters persist across rows, so each row resumes at the level after the one
                // the previous row consumed; bids and asks advance independently.
                var bidCounter = 0;
                var askCounter = 0;
                for (var i = 0; i < Config.RowCount; i++)
                {
                    var bid = BidSides[i];
                    var ask = AskSides[i];
                    var bidOk = false;
                    // Steps one bucket at a time, skipping empty levels, until a filled bucket is
                    // found or the price passes the lowest bid. After that point, every remaining
                    // row gets zero volume and the unchanged total.
                    while (!bidOk)
                    {
                        var key = Config.SkipRow + bidCounter;
                        bidCounter++;
                        bid.Price = Math.Round(firstBid - (key * priceStep), Config.Instrument.PriceTickLength);
                        if (bidList.TryGetValue(bid.Price, out var bidItem))
                        {
                    
                            // Own bid orders match the range [Price, Price + step).
                            var innerOrder = ticker.CurrentOrders
                                .FirstOrDefault(x => x.Side == Side.Buy && x.Price >= bid.Price && x.Price < bid.Price + priceStep);
                         
                            bid.Volume = bidItem.Sum(x => x.Volume);
                            bid.CurrentOrder = innerOrder;
                            totalBid += bid.Volume * bid.Price;
                            // Bid bars grow left from the 50% centre. With TotalBid 1000 and a
                            // running total of 400, PercentData is 50 - 20 = 30.
                            bid.PercentData = 50 - (int)(totalBid / Config.TotalBid * 50);
                            bidOk = true;
                        }
                        else
                        {
                            if (bid.Price < lastbid)
                            {
                                bid.Volume = 0;
                                bid.PercentData = 50 - (int)(totalBid / Config.TotalBid * 50);
                                bid.CurrentOrder = null;
                                bidOk = true;
                            }
                        }

                    }
                    var askOk = false;
                    while (!askOk)
                    {
                        var key = Config.SkipRow + askCounter;
                        askCounter++;
                        ask.Price = Math.Round(firstAsk + (key * priceStep), Config.Instrument.PriceTickLength);

                        if (askList.TryGetValue(ask.Price, out var askItem))
                        {




                            // Own ask orders match the range (Price - step, Price].
                            var innerOrder = ticker.CurrentOrders
                                .FirstOrDefault(x => x.Side == Side.Sell && x.Price <= ask.Price && x.Price > ask.Price - priceStep);

                          
                                ask.Volume = askItem.Sum(x => x.Volume);
                                ask.CurrentOrder = innerOrder;
                                totalAsk += ask.Volume * ask.Price;
                            
                       
                            // Ask bars mirror the bid bars and grow right from the centre toward
                            // 100%.
                            ask.PercentData = 50 + (int)(totalAsk / Config.TotalAsk * 50);
                            askOk = true;
                        }
                        else
                        {
                            if (ask.Price > lastAsk)
                            {
                                ask.Volume = 0;
                                ask.PercentData = 50 + (int)(totalAsk / Config.TotalAsk * 50);
                                ask.CurrentOrder = null;
                                askOk = true;
                            }
                        }



                    }

                }
            }


            // InvokeAsync runs StateHasChanged on the component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Rebuilds the list with new rows only when its length differs from Config.RowCount;
        /// otherwise the existing row objects are kept.
        /// </summary>
        private void UpdateRows(List<OrderbookSide> sides)
        {
            if (sides.Count != Config.RowCount)
            {
                sides.Clear();
                for (var i = 0; i < Config.RowCount; i++)
                {
                    sides.Add(new OrderbookSide());
                }
            }
        }
        private string GetStyle(OrderbookSide bid, OrderbookSide ask)
        {
            // A row where either side has price zero gets no background.
            if (bid.Price == 0 || ask.Price == 0)
                return string.Empty;
            var bidColor = "rgba(2, 199, 122, 0.25)";
            var askColor = "#6a0000";
            // Draws one gradient across the row: transparent up to the bid percentage, bid colour
            // to the centre, ask colour from the centre to the ask percentage, then transparent.
            // For bid 30 and ask 80, green spans 30–50% and red spans 50–80%.
            return $"background: linear-gradient(to right, transparent 0%, transparent {bid.PercentData:N2}%,{bidColor} {bid.PercentData:N2}%,"
               + $" {bidColor} 50%, {askColor} 50%, {askColor} {ask.PercentData:N2}%, transparent {ask.PercentData:N2}%, transparent 100%)";
        }
        private static string GetRowStyle(OrderbookSide line, Side side)
        {
            // Rows holding an own order (CurrentOrder set) get a border, with a different border
            // class for the sell and buy sides.
            if (side == Side.Sell && line.CurrentOrder != null)
                return "border-2 border-warning";
            else if (side == Side.Buy && line.CurrentOrder != null)
                return "border-2 border-danger";
            return string.Empty;
        }
    }


}
