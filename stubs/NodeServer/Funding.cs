// Part of the trading-server stand-in, see Program.cs.
using System.Globalization;
using Lanrafen.Model.Core;

namespace NodeServer;

/// <summary>
/// Funding of the perpetual instruments, read from funding.csv in the data folder with the header
/// Time,Identifier,FundingRate,QuoteVolume,OpenInterest (UTC times, the rate as annual percent, one
/// funding period a line, oldest first). The venue of a rate is its instrument's market.
/// </summary>
public partial class NodeState
{
    private readonly List<TickerInfo> _funding = [];

    private void LoadFunding(string folder)
    {
        var file = Path.Combine(folder, "funding.csv");
        if (!File.Exists(file)) return;
        foreach (var line in File.ReadLines(file).Skip(1).Where(x => x.Length > 0))
        {
            var f = line.Split(',');
            double D(int i) => double.Parse(f[i], CultureInfo.InvariantCulture);
            var instrument = Instruments.FirstOrDefault(x => x.Identifier == f[1]);
            if (instrument == null) continue;
            _funding.Add(new TickerInfo
            {
                DateTime = DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) + DataShift,
                Identifier = instrument.Identifier, Symbol = instrument.Symbol, Exchange = instrument.Market, Contract = "Perpetual",
                FundingRate = D(2), QuoteVolume = D(3), OpenInterest = D(4),
            });
        }
    }

    /// <summary>The funding records of the given instruments between start and end, oldest first.</summary>
    public IEnumerable<TickerInfo> Funding(IEnumerable<string> identifiers, DateTime start, DateTime end)
    {
        var ids = identifiers.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _funding.Where(x => ids.Contains(x.Identifier) && x.DateTime >= start && x.DateTime <= end);
    }

    /// <summary>The newest funding record of an instrument at or before now, with its quote's last price; null without funding.</summary>
    public TickerInfo LatestFunding(string identifier, DateTime now)
    {
        var last = _funding.LastOrDefault(x => x.Identifier == identifier && x.DateTime <= now);
        if (last == null) return null;
        return new TickerInfo
        {
            DateTime = last.DateTime, Identifier = last.Identifier, Symbol = last.Symbol, Exchange = last.Exchange, Contract = last.Contract,
            FundingRate = last.FundingRate, QuoteVolume = last.QuoteVolume, OpenInterest = last.OpenInterest,
            LastPrice = Row(identifier, now)?.LastPrice,
        };
    }
}
