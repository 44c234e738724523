// Part of the trading-server stand-in, see Program.cs.
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Mvc;

namespace NodeServer.Controllers;

/// <summary>
/// IInstrumentEngine: the source's instruments (instruments.json), the caller's stored instrument
/// configs and groups, the source's groups (one a market), derivatives and market info.
/// </summary>
public class InstrumentController(NodeState state) : NodeController(state)
{
    private static bool Matches(InstrumentConfig config, string text) =>
        string.IsNullOrWhiteSpace(text) || new[] { config.Symbol, config.Identifier, config.Name, config.BaseSymbol }
            .Any(x => x?.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>The caller's configs and the source's instruments.</summary>
    [HttpPost]
    public ActionResponse<InstrumentConfig[]> SearchInstrument([FromBody] string searchText) =>
        new(State.KnownConfigs(Caller).Where(x => Matches(x, searchText)).ToArray());

    /// <summary>The source's instruments only.</summary>
    [HttpPost]
    public ActionResponse<InstrumentConfig[]> SearchSourceInstrument([FromBody] string searchText) =>
        new(State.Instruments.Where(x => Matches(x, searchText)).Select(x => x.Clone()).ToArray());

    [HttpGet]
    public ActionResponse<InstrumentConfig[]> GetInstrumentConfigs() => new(State.KnownConfigs(Caller).ToArray());

    [HttpPost]
    public ActionResponse<InstrumentConfig[]> GetSelectedConfigs([FromBody] string[] identifiers) =>
        new(State.KnownConfigs(Caller).Where(x => identifiers.Contains(x.Identifier)).ToArray());

    /// <summary>Only a config the caller stored; none for one it has not.</summary>
    [HttpPost]
    public ActionResponse<InstrumentConfig> GetInstrumentConfig([FromBody] string identifier)
    {
        lock (Caller) return new(Caller.InstrumentConfigs.GetValueOrDefault(identifier ?? ""));
    }

    /// <summary>Stores the caller's config of one of the source's instruments.</summary>
    [HttpPost]
    public ActionResponse<bool> AddUpdateInstrumentConfig([FromBody] InstrumentConfig config)
    {
        if (State.Instrument(config.Identifier) == null) return new ActionResponse<bool>("Unknown instrument");
        config.Id ??= config.Identifier;
        lock (Caller) Caller.InstrumentConfigs[config.Identifier] = config;
        return new ActionResponse<bool>(true);
    }

    [HttpPost]
    public ActionResponse<bool> DeleteInstrumentConfig([FromBody] InstrumentConfig config)
    {
        lock (Caller) return new(Caller.InstrumentConfigs.Remove(config.Identifier ?? ""));
    }

    [HttpPost]
    public ActionResponse<bool> SubscribeInstrument([FromBody] InstrumentConfig config) => Subscribe(config, true);

    [HttpPost]
    public ActionResponse<bool> UnsubscribeInstrument([FromBody] InstrumentConfig config) => Subscribe(config, false);

    private ActionResponse<bool> Subscribe(InstrumentConfig config, bool active)
    {
        lock (Caller)
        {
            if (!Caller.InstrumentConfigs.TryGetValue(config.Identifier ?? "", out var stored)) return new ActionResponse<bool>(false);
            stored.IsActive = active;
            return new ActionResponse<bool>(true);
        }
    }

    [HttpPost]
    public ActionResponse<bool> SubscribeOrderbook([FromBody] string identifier) => new(State.Instrument(identifier) != null);

    [HttpGet]
    public ActionResponse<InstrumentGroup[]> GetInstrumentGroups()
    {
        lock (Caller) return new(Caller.InstrumentGroups.Values.ToArray());
    }

    [HttpPost]
    public ActionResponse<InstrumentGroup> AddUpdateInstrumentGroup([FromBody] InstrumentGroup group)
    {
        if (string.IsNullOrWhiteSpace(group.Name)) return new ActionResponse<InstrumentGroup>("A group needs a name");
        group.Id ??= Guid.NewGuid().ToString("N");
        lock (Caller) Caller.InstrumentGroups[group.Id] = group;
        return new ActionResponse<InstrumentGroup>(group);
    }

    [HttpPost]
    public ActionResponse<bool> DeleteInstrumentGroup([FromBody] InstrumentGroup group)
    {
        lock (Caller) return new(Caller.InstrumentGroups.Remove(group.Id ?? ""));
    }

    /// <summary>The source's groups: one a source and market, its symbols given by ExpandInstrumentGroup.</summary>
    [HttpGet]
    public ActionResponse<SourceInstrumentGroup[]> GetNordnetInstrumentGroup() =>
        new(State.Instruments.GroupBy(x => (x.SourceName, x.Market)).Select(x => new SourceInstrumentGroup
        {
            Id = $"{x.Key.SourceName}:{x.Key.Market}", Name = x.Key.Market, SourceId = x.Key.SourceName,
            Country = x.First().Currency, ContainerName = x.Key.SourceName,
        }).ToArray());

    [HttpPost]
    public ActionResponse<SourceInstrumentGroup> ExpandInstrumentGroup([FromBody] SourceInstrumentGroup group)
    {
        group.Symbols = string.Join(',', State.Instruments.Where(x => $"{x.SourceName}:{x.Market}" == group.Id).Select(x => x.Identifier));
        return new ActionResponse<SourceInstrumentGroup>(group);
    }

    [HttpPost]
    public ActionResponse<NewsData[]> GetNewsByInstrument([FromBody] string identifier)
    {
        var symbol = State.Instrument(identifier)?.Symbol;
        lock (State.News) return new(State.News.Where(x => x.Identifier.Contains(identifier) || x.Symbols.Contains(symbol)).ToArray());
    }

    /// <summary>
    /// Per coin (an instrument's base symbol, else its symbol), asked or all, the ticker of each of its
    /// instruments under that one's market name: its newest funding at or before now (dated as that
    /// record) where the data folder has funding, its quote where it has bars.
    /// </summary>
    [HttpPost]
    public ActionResponse<AllMarketInfo[]> GetAllMarketInfo([FromBody] string[] symbols)
    {
        var now = DateTime.UtcNow;
        return new(State.Instruments.GroupBy(x => x.BaseSymbol ?? x.Symbol).Where(x => symbols.Length == 0 || symbols.Contains(x.Key, StringComparer.OrdinalIgnoreCase)).Select(group =>
        {
            var info = new AllMarketInfo { Symbol = group.Key };
            foreach (var instrument in group)
            {
                var row = State.Row(instrument.Identifier, now);
                var ticker = State.LatestFunding(instrument.Identifier, now);
                if (row == null && ticker == null) continue;
                ticker ??= new TickerInfo { Identifier = instrument.Identifier, Symbol = instrument.Symbol, Exchange = instrument.Market, DateTime = row.LastPriceUpdate };
                if (row != null)
                {
                    ticker.LastPrice = row.LastPrice;
                    ticker.Price24pc = row.DailyChange;
                    ticker.AvgPrice = (row.BidPrice + row.AskPrice) / 2;
                }
                info.TickerInfo[instrument.Market ?? ""] = ticker;
            }
            return info;
        }).Where(x => x.TickerInfo.Count > 0).ToArray());
    }

    /// <summary>Instruments that others name as their underlying.</summary>
    [HttpGet]
    public ActionResponse<InstrumentConfig[]> GetNordnetUnderlyings() =>
        new(State.Instruments.Where(x => State.Instruments.Any(d => d.Underlying == x.Identifier || d.Underlying == x.Symbol)).ToArray());

    [HttpPost]
    public ActionResponse<InstrumentConfig[]> GetDeivatives([FromBody] string symbol) =>
        new(State.Instruments.Where(x => x.Underlying != null && x.Underlying == symbol).ToArray());

    /// <summary>The data folder holds no dividends.</summary>
    [HttpGet]
    public ActionResponse<DividentData[]> GetNordnetDividents() => new([]);
}
