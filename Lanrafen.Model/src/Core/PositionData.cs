/*
 * Models a position row that is either a leaf summing an array of PNL records or a group summing
 * child positions, with a w2ui style object for display. UpdatePosition refreshes a leaf through
 * UpdateData, which records changes in the hasUpdate flag, and refreshes a group by recursing into
 * its children and then calling UpdateHeader. Updating never clears the flag, so a change keeps
 * being reported until ResetUpdate clears it down the tree.
 */
using AppConstants = Lanrafen.Model.App.AppConstants;
using Lanrafen.Model.Configs;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.Core;

public class PositionData
{
    public bool IsStrategy { get; set; }
    private PNL[] _pnls;
    private PositionData[] _subPosition;

    public bool IsRunning { get; set; }
    public string Id { get; set; }
    public string StrategyName { get; set; }
    public double GrossExposure { get; set; }
    public DateTime OpenTime { get; set; }
    public string AccountNo { get; set;}
    public double NetDigitalDelta { get; set; }
    public double NetDigitalGamma { get; set; }
    public double DigitalPnl { get; set; }
    public double DigitalFeeDrag { get; set; }
    public double DigitalHedgeCost { get; set; }
    public double DigitalGammaPnl { get; set; }
    /// <summary>
    /// Sticky change flag shared by UpdateData and UpdatePosition; only ResetUpdate sets it back to
    /// false.
    /// </summary>
    private bool hasUpdate = false;
    /// <summary>
    /// Example: Symbol "ETH" with Leverage 5 gives "ETH (5x)"; a Leverage of 1 or below gives just
    /// the symbol.
    /// </summary>
    public string Title => Leverage <= 1 ? Symbol : $"{Symbol} ({Leverage}x)";
    public string Symbol { get; set; }
    public string Identifier { get; set; }
    public int Leverage { get; set; } = 1;
    public double Pnl { get; set; }

    public double TotalPnl { get; set; }
    public double PnlTod { get; set; }
    public Side Side { get; set; }

    public double EntryPrice { get; set; }

    public double Quantity { get; set; }
    public double MarketValue { get; set; }
    public double LiquadationPrice { get; set; }

    public double MaintainanceMargin { get; set; }

    public double UnrealizedPNL { get; set; }
    public double RealizedPNL { get; set; }
    public double BuyVol { get; set; }
    public double SellVol { get; set; }
    public string SourceName { get; set; }

    public double FundingPayment { get; set; }
    public double Slippage { get; set; }
    public double Beta { get; set; }
    public double Invest { get; set; }
    public DateTime LastUpdate { get; set; }

    public string StrategyId { get; set; }

    public PositionData()
    {

    }

    public PositionData(PNL[] pNLs)
    {
        _pnls = pNLs;
    }

    // group position
    public PositionData(PositionData[] subPosition)
    {
        _subPosition = subPosition;
    }

    public PositionData[] GetPositionDatas()
    {
        return _subPosition;
    }
    

    /// <summary>
    /// Returns true if this call or any earlier unreset call changed a value; a position with
    /// neither PNL records nor children just returns the current flag.
    /// </summary>
    public bool UpdatePosition()
    {
        if (_pnls is not null)
        {
            Quantity = UpdateData(Quantity, _pnls.Sum(x => x.Position), ref hasUpdate);
            RealizedPNL = UpdateData(RealizedPNL, _pnls.Sum(x => x.RealizedPnl), ref hasUpdate);
            UnrealizedPNL = UpdateData(UnrealizedPNL, _pnls.Sum(x => x.UnRealizedPnl), ref hasUpdate);
            Pnl = UpdateData(Pnl, _pnls.Sum(x => x.Pnl), ref hasUpdate);
            PnlTod = UpdateData(PnlTod, _pnls.Sum(_pnl => _pnl.TodaysPnl), ref hasUpdate);
            TotalPnl = UpdateData(TotalPnl, _pnls.Sum(_pnl => _pnl.TotalPNL), ref hasUpdate);
            Slippage = UpdateData(Slippage, _pnls.Sum(x => x.Slippage), ref hasUpdate);
            MarketValue = UpdateData(MarketValue, _pnls.Sum(x => x.Market), ref hasUpdate);
            Invest = UpdateData(Invest, _pnls.Sum(x => x.Invest), ref hasUpdate);
            // Derived from MarketValue and not compared, so it never sets the flag itself; a
            // MarketValue of -250 gives 250.
            GrossExposure = Math.Abs(MarketValue);
            if (hasUpdate)
            {
                LastUpdate = DateTime.UtcNow;
                StyleData = GetStyle();
            }
        }

        if (_subPosition is not null)
        {
            // Every child is updated with no early exit, so each refreshes its own totals and
            // styles even after one has reported a change.
            foreach (PositionData position in _subPosition)
            {
                if (position.UpdatePosition())
                {
                    hasUpdate = true;
                }
            }

            if (hasUpdate)
            {
                UpdateHeader();
            }
        }

        return hasUpdate;
    }

    /// <summary>
    /// Overwrites the group totals with sums over the children; it needs _subPosition set, since
    /// Sum throws on a null source for a leaf position.
    /// </summary>
    public void UpdateHeader()
    {
        Quantity = _subPosition.Sum(x => x.Quantity);
        RealizedPNL = _subPosition.Sum(x => x.RealizedPNL);
        UnrealizedPNL = _subPosition.Sum(x => x.UnrealizedPNL);
        Pnl = _subPosition.Sum(x => x.Pnl);
        TotalPnl = _subPosition.Sum(x => x.TotalPnl);
        PnlTod = _subPosition.Sum(x => x.PnlTod);
        Slippage = _subPosition.Sum(x => x.Slippage);
        MarketValue = _subPosition.Sum(y => y.MarketValue);
        Invest = _subPosition.Sum(x => x.Invest);
        // Unlike MarketValue, which nets children, this adds absolute values: children with market
        // values 100 and -250 give MarketValue -150 but GrossExposure 350.
        GrossExposure = _subPosition.Sum(x => Math.Abs(x.GrossExposure));
        StyleData = GetStyle();
        LastUpdate = DateTime.UtcNow;
    }
    [JsonPropertyName("w2ui")]
    public object StyleData { get; set; }
    /// <summary>
    /// Builds an anonymous object whose title colour follows IsRunning and whose PNL columns each
    /// take a colour from the colour service for their value.
    /// </summary>
    private object GetStyle()
    {
        return new
        {
            style = new
            {
                title = "color:" + AppConstants.ColorService.GetActiveColor(IsRunning),
                pnl = AppConstants.ColorService.GetPNLColor(Pnl),
                pnlTod = AppConstants.ColorService.GetPNLColor(PnlTod),
                unrealizedPnl = AppConstants.ColorService.GetPNLColor(UnrealizedPNL),
                realizedPnl = AppConstants.ColorService.GetPNLColor(RealizedPNL),
                slippage = AppConstants.ColorService.GetPNLColor(Slippage)
            }
        };
    }

    /// <summary>
    /// Replaces NaN or infinite input with 0, flagging a change only if the current value was
    /// non-zero: current 5 with NaN returns 0 and sets the flag, current 0 with NaN returns 0
    /// without it.
    /// </summary>
    protected static double UpdateData(double current, double newVal, ref bool hasUpdate)
    {
        if (double.IsNaN(newVal) || double.IsInfinity(newVal))
        {
            if (current != 0)
            {
                hasUpdate = true;
            }
            return 0;
        }

        if (current != newVal)
        {
            hasUpdate = true;
        }

        return newVal;
    }

    /// <summary>
    /// Clears the flag here and on every child recursively, so the next UpdatePosition reports only
    /// new changes.
    /// </summary>
    public void ResetUpdate()
    {
        this.hasUpdate = false;
        if (this._subPosition is not null)
        {
            foreach (PositionData positionData in this._subPosition)
            {
                positionData.ResetUpdate();
            }
        }
    }

    internal void UpdateStyles()
    {
        // Only fills in a style when none exists, so it never overwrites one set by GetStyle; the
        // side colour takes the first value for positive Quantity and the second for zero or
        // negative.
        if (StyleData is null)
        {
            
            StyleData = new
            {
                style = new
                {
                    side = "color:" + (Quantity > 0 ? "#97fcd8" : "#FFC0CB"),
                    pnl = AppConstants.ColorService.GetPNLColor(Pnl),
                    pnlTod = AppConstants.ColorService.GetPNLColor(PnlTod),
                    unrealizedPnl = AppConstants.ColorService.GetPNLColor(UnrealizedPNL),
                    realizedPnl = AppConstants.ColorService.GetPNLColor(RealizedPNL),
                    slippage = AppConstants.ColorService.GetPNLColor(Slippage)
                }
            };            
        }
    }
}
