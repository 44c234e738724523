/*
 * Builds a PNL tree in which leaves load from a PNL with rounded and absolute values and parents
 * total their children through SumUpdate.
 */
namespace Lanrafen.Model.Configs;

public class TreePnl : PNL
{
    public bool IsUnit { get; set; }
    public double AbsMarket { get; set; }
    public double AbsPnl { get; set; }
    public Dictionary<string, TreePnl> SubPnls { get; set; } = [];
    public override void Load(PNL pnl)
    {
        base.Load(pnl);
        Identifier = pnl.Identifier;
        Symbol = pnl.Symbol;
        // Absolute values come from the figures rounded to 2 decimals, e.g. Pnl -3.456 gives Pnl
        // -3.46 and AbsPnl 3.46.
        AbsMarket = Math.Abs(Math.Round(pnl.Market, 2));
        AbsPnl = Math.Abs(Math.Round(pnl.Pnl, 2));
        Pnl = Math.Round(pnl.Pnl, 2);
        IsUnit = true;
    }

    public void SumUpdate()
    {
        // Sums direct children only, so child nodes must be updated first; a node with no children
        // gets zeros.
        Pnl = Math.Round(SubPnls.Values.Sum(x => x.Pnl), 2);
        AbsPnl = Math.Round(SubPnls.Values.Sum(x => x.AbsPnl), 2);
        AbsMarket = Math.Round(SubPnls.Values.Sum(x => x.AbsMarket), 2);
        Market = Math.Round(SubPnls.Values.Sum(x => x.Market), 2);
    }
}
