using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Mvc;

namespace NodeServer.Controllers;

/// <summary>
/// Handlers/InstrumentEngine.cs, what the research pages (/spread_lab) call: the node's instrument
/// configs, the caller's instrument groups, and the source's groups (one per market of the
/// instruments in the data folder) with their symbols.
/// </summary>
public partial class InstrumentController : NodeController
{
    [HttpGet]
    public ActionResponse<InstrumentConfig[]> GetInstrumentConfigs() => new(State.Instruments.ToArray());

    [HttpGet]
    public ActionResponse<InstrumentGroup[]> GetInstrumentGroups()
    {
        lock (Caller) return new(Caller.InstrumentGroups.ToArray());
    }

    /// <summary>Sent without symbols: the UI asks ExpandInstrumentGroup for them.</summary>
    [HttpGet]
    public ActionResponse<SourceInstrumentGroup[]> GetNordnetInstrumentGroup() =>
        new(State.Instruments.GroupBy(x => (x.SourceName, x.Market)).Select(x => new SourceInstrumentGroup
        {
            Id = $"{x.Key.SourceName}.{x.Key.Market}", SourceId = x.Key.Market, Name = x.Key.Market,
            Country = x.Key.SourceName, ContainerName = x.Key.SourceName,
        }).ToArray());

    [HttpPost]
    public ActionResponse<SourceInstrumentGroup> ExpandInstrumentGroup([FromBody] SourceInstrumentGroup group)
    {
        group.Symbols = string.Join(",", State.Instruments.Where(x => x.Market == group.SourceId).Select(x => x.Identifier));
        return new(group);
    }
}
