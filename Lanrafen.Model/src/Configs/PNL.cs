using Lanrafen.Model.Core;

namespace Lanrafen.Model.Configs;

/// <summary>
///     PNL handles effects on any asset being traded.
///     It can both work on a single asset, or a portfolio of assets that tracks the same market.
///     Using a portfolio of assets that doesn't share the same market risk is not recommended - It will make interpretation of the PNL very difficult.
/// </summary>
public class PNL
{
    /// <summary>
    ///     The identifier of what the pnl is connected to.
    ///     It can either be a portfolio or an asset that the pnl is the answer for.
    /// </summary>
    public string Symbol { get; set; }

    /// <summary>
    ///     Entry price of the asset or portfolio.
    /// </summary>
    public double EntryPrice { get; set; }

    /// <summary>
    ///     Net position for the asset or portfolio.
    /// </summary>
    public double Position { get; set; }

    /// <summary>
    ///     Invested value, calculated by the EntryPrice, Position and fx rate.
    /// </summary>
    public double Invest { get; set; }

    /// <summary>
    ///     Cumulative PnL, calculated by entry price, position, LastPrice, multiplier and fx rate.
    ///     Equal to RealizedPnl + UnRealizedPnl
    /// </summary>
    public double Pnl { get; set; }

    /// <summary>
    ///     PnL sum of all funding intervals since we have been exposing risk
    /// </summary>
    public double FundingPnl { get; set; }

    /// <summary>
    ///     Last Funding time update.
    /// </summary>
    public DateTime LastFundingTimeStamp { get; set; }

    /// <summary>
    ///     Total slippage on all trades, Slippage is assuming that all trades can get their desired filled price.
    ///     Calculated by OrderPrice - TradeExecutedPrice
    /// </summary>
    public double Slippage { get; set; }

    /// <summary>
    ///     Position in money.
    ///     Calculated by posiition * LastPrice * price mulitplier
    ///     it will only show 0 if we have a zero position.
    /// </summary>
    public double Market { get; set; }

    /// <summary>
    ///     Unrealized PnL if we trade out the current position.
    /// </summary>
    public double UnRealizedPnl { get; set; }

    /// <summary>
    ///     Realized PNL by doing trades.
    /// </summary>
    public double RealizedPnl { get; set; }

    /// <summary>
    ///     Highest unrealized PnL seen while holding a position.
    ///     This will be checked on all price updates.
    ///     It is set to 0 when we have a zero position.
    /// </summary>
    public double MaxPNL { get; set; }

    /// <summary>
    ///     CumulativePNL is the sum of all the positions historic PNL
    /// </summary>
    public double CumulativePNL { get; set; }

    /// <summary>
    ///     Total Pnl
    ///     Equal to CumulativePNL + UnRealizedPnl + FundingPnl
    /// </summary>
    public double TotalPNL => CumulativePNL + UnRealizedPnl + FundingPnl;

    /// <summary>
    ///     Last price received
    /// </summary>
    public double LastPrice { get; set; }

    /// <summary>
    ///     Last Update of PnL
    /// </summary>
    public DateTime LastUpdate { get; set; }

    /// <summary>
    ///     How much the pnl changed compared to the start of the day.
    /// </summary>
    public double LastDayPnl { get; set; }

    /// <summary>
    ///     Todays pnl pr the account when the first market snapshot of the day comes in until we change date.
    /// </summary>
    public double TodaysPnl { get; set; }

    /// <summary>
    ///     An extended identifier of a PNL. it can simply be an amount of a portfolio and the symbol of the underlying asset.
    /// </summary>
    public string Identifier { get; set; }

    /// <summary>
    ///     source of all symbols in portfolio
    /// </summary>
    public string Source { get; set; }

    /// <summary>
    ///     FX rate is 1 if not nothing is set.
    /// </summary>
    public double LastForex { get; set; } = 1;

    /// <summary>
    ///     Portflio multiplier is 1 first.
    /// </summary>
    public double Multiplier { get; set; } = 1;

    /// <summary>
    ///     Position will be 0.
    /// </summary>
    public PNL()
    {
    }

    /// <summary>
    /// Copies only the trade-derived figures. Symbol, prices, forex, funding, MaxPNL, day figures
    /// and LastUpdate keep this instance's current values.
    /// </summary>
    public virtual void Load(PNL pnl)
    {
        EntryPrice = pnl.EntryPrice;
        Position = pnl.Position;
        Invest = pnl.Invest;
        Pnl = pnl.Pnl;
        Slippage = pnl.Slippage;
        Market = pnl.Market;
        Multiplier = pnl.Multiplier;
        UnRealizedPnl = pnl.UnRealizedPnl;
        RealizedPnl = pnl.RealizedPnl;
        CumulativePNL = pnl.CumulativePNL;
    }

    /// <summary>
    ///     Reset position and all PnL values to zero.
    /// </summary>
    public void Reset()
    {
        // Symbol, LastPrice, LastForex, Multiplier, FundingPnl and LastUpdate are kept. MaxPNL
        // drops to 0 on the next price update because the position is then 0.
        Position = 0;
        Invest = 0;
        Pnl = 0;
        Slippage = 0;
        Market = 0;
        UnRealizedPnl = RealizedPnl = 0;
        EntryPrice = 0;
        TodaysPnl = 0;
        LastDayPnl = 0;
        CumulativePNL = 0;
    }


    /// <summary>
    ///     Resets position and  any PnL that might impact account PnL
    ///     Will still keep day and total PnL
    /// </summary>
    public void PartialReset()
    {
        // EntryPrice, UnRealizedPnl, Slippage, CumulativePNL and the day figures are kept, so
        // TotalPNL still includes the historic PnL.
        Position = 0;
        Invest = 0;
        Market = 0;
        MaxPNL = 0;
        RealizedPnl = Pnl = 0;
    }


    /// <summary>
    ///     Updates market with a new price.
    ///     Will update UnrealizedPnl and total Pnl of portfolio.
    ///     Called on every market update.
    /// </summary>
    public void PriceUpdate(double price, double forexRate = 1)
    {
        // Stored first because TradeUpdate converts realized PnL with LastForex, the rate from the
        // latest price update.
        LastForex = forexRate;
        LastPrice = price;

        // Signed by position. Entry 100, price 105, position 2, fx 1, multiplier 1 gives 10;
        // position -2 gives -10.
        UnRealizedPnl = (price - EntryPrice) * Position * LastForex * Multiplier;
        Pnl = RealizedPnl + UnRealizedPnl;
        // Negative for a short position.
        Market = forexRate * Position * LastPrice * Multiplier;
        MaxPNL = Math.Max(MaxPNL, UnRealizedPnl);
        // IsNormal is false for 0, NaN, infinity and subnormal values, so any of those, or a flat
        // position, gives 0.
        MaxPNL = double.IsNormal(MaxPNL) && Position != 0 ? MaxPNL : 0;
        //hopefully this is not to slow.
        if (LastUpdate == DateTime.MinValue)
        {
            // The first update only sets the day baseline. LastUpdate holds the UTC date at
            // midnight, so later checks compare calendar days.
            LastUpdate = DateTime.UtcNow.Date;
            LastDayPnl = Pnl;
        }
        else
        {
            if (LastUpdate.Date == DateTime.UtcNow.Date)
            {
                // Change since the baseline taken by the first update of this UTC day.
                TodaysPnl = Pnl - LastDayPnl;
            }
            else
            {
                // On a new UTC day the first update only re-bases. TodaysPnl keeps the previous
                // day's value until the next update.
                LastDayPnl = Pnl;
                LastUpdate = DateTime.UtcNow.Date;
            }
        }
    }

    /// <summary>
    ///     Updates position, entry price, realized PnL and slippage from a trade.
    /// </summary>
    public void TradeUpdate(TradeOrderData trade)
    {
        // Volume is taken as positive and Side gives the direction. Positions are rounded to 9
        // decimals so float drift cannot leave a tiny non-zero position past the flat check below.
        // Adding to a long: 2 at 100 plus 2 at 110 gives entry (200 + 220) / 4 = 105.
        if (trade.Side == Side.Buy)
        {
            //before we add all the volume
            var newPosition = Math.Round(Position + trade.Volume, 9);
            //everything is positive here. I am buying
            if (Position >= 0)
            {
                //this could be the first time - then the price is average price.
                //but for the first time position will be zero so it will work.
                EntryPrice = (EntryPrice * Position + trade.Price * trade.Volume) / newPosition;
            }
            //there is a switch of sing. if the trade is larger than the invested capital.
            else
            {
                //if the trade is bigger than the current position.
                if (trade.Volume > Math.Abs(Position))
                {
                    //pnl on the part of the position that is closed
                    var diff = (EntryPrice - trade.Price) * Math.Abs(Position);
                    //the new price is the trade price.
                    EntryPrice = trade.Price;
                    // Covering more than the short: -3 at 50, buy 5 at 45 gives realized (50 - 45)
                    // * 3 = 15, entry 45, position 2.
                    var realpnl = diff * LastForex * Multiplier;
                    RealizedPnl += realpnl;
                    CumulativePNL += realpnl;
                }
                //if not, the average price will still be the same.
                else
                {
                    // Partial cover keeps the entry: -3 at 50, buy 1 at 45 gives +5, position -2,
                    // entry 50.
                    var realpnl = (EntryPrice - trade.Price) * trade.Volume * LastForex * Multiplier;
                    RealizedPnl += realpnl;
                    CumulativePNL += realpnl;
                }
            }

            // Assigned last because the branches above read the old position.
            Position = newPosition;
        }

        // Mirror of the buy side. Long 2 at 100, sell 5 at 110 gives realized (110 - 100) * 2 =
        // 20, entry 110, position -3.
        if (trade.Side == Side.Sell)
        {
            //zero or short, adding to the short position
            if (Position <= 0)
            {
                //this is always positive
                var curvol = Math.Abs(Position);
                //this is the first time, and for the first time the position will be 0.
                EntryPrice = (EntryPrice * curvol + trade.Price * trade.Volume) / (trade.Volume + curvol);
            }
            //there is a switch of sing. if the trade is larger than the invested capital.
            else
            {
                //if the trade is bigger than the current position.
                if (trade.Volume > Math.Abs(Position))
                {
                    //pnl on the part of the position that is closed
                    var diff = (trade.Price - EntryPrice) * Math.Abs(Position);
                    //the new price is the trade price.
                    EntryPrice = trade.Price;
                    var realpnl = diff * LastForex * Multiplier;
                    RealizedPnl += realpnl;
                    CumulativePNL += realpnl;
                }
                //if not, the average price will still be the same.
                else
                {
                    // Partial close keeps the entry: long 2 at 100, sell 1 at 110 gives +10.
                    var realpnl = (trade.Price - EntryPrice) * trade.Volume * LastForex * Multiplier;
                    RealizedPnl += realpnl;
                    CumulativePNL += realpnl;
                }
            }

            //this has to be done after so we can calculate realized pnl
            Position = Math.Round(Position - trade.Volume, 9);
        }

        //if we are completely out there is no entry price.
        EntryPrice = Position == 0 ? 0 : EntryPrice;
        // Signed like Position, so a short gives a negative value.
        Invest = EntryPrice * Position * LastForex;
        if (trade.ExcludeSlippage)
        {
            // This clears the whole accumulated total, not only this trade's part.
            Slippage = 0;
        }
        else
        {
            // Paying worse than OpenPrice counts negative. Buy 2 at 101 with open 100 gives (100 -
            // 101) * 2 = -2. Sell 2 at 99 with open 100 gives (100 - 99) * -2 = -2.
            var signedVolume = trade.Side == Side.Buy ? trade.Volume : -trade.Volume;
            Slippage += (trade.OpenPrice - trade.Price) * signedVolume;
        }
    }
}
