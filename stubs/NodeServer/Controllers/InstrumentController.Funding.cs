using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Mvc;

namespace NodeServer.Controllers;

/// <summary>The instrument calls of the funding page (Pages/Histories/FundingPage).</summary>
public partial class InstrumentController : NodeController
{
    /// <summary>
    /// One entry per instrument with funding (all of them when no symbol is asked for), its latest
    /// funding under its venue (the instrument's market).
    /// </summary>
    [HttpPost]
    public ActionResponse<AllMarketInfo[]> GetAllMarketInfo([FromBody] string[] symbols) => new(State.Instruments
        .Where(x => symbols.Length == 0 || symbols.Contains(x.Symbol, StringComparer.OrdinalIgnoreCase))
        .Select(x => (x, ticker: State.LatestFunding(x.Identifier)))
        .Where(x => x.ticker != null)
        .Select(x => new AllMarketInfo { Symbol = x.x.Symbol, TickerInfo = { [x.x.Market ?? ""] = x.ticker } })
        .ToArray());

    /// <summary>The node's instruments with the given identifiers, in the order asked.</summary>
    [HttpPost]
    public ActionResponse<InstrumentConfig[]> GetSelectedConfigs([FromBody] string[] identifiers) =>
        new(identifiers.Select(id => State.Instruments.FirstOrDefault(x => string.Equals(x.Identifier, id, StringComparison.OrdinalIgnoreCase))).Where(x => x != null).ToArray());
}
