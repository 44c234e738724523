// Part of the trading-server stand-in, see Program.cs.
using System.Globalization;
using System.Text.Json;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

namespace NodeServer;

/// <summary>
/// The instruments and their price bars, read from the data folder: instruments.json (instrument
/// configs) and bars/&lt;Identifier&gt;.csv with the header Time,Open,High,Low,Close,Volume (UTC
/// times, one bar a line, oldest first). Longer buckets are built from these bars.
/// </summary>
public partial class NodeState
{
    public readonly List<InstrumentConfig> Instruments = [];
    private readonly Dictionary<string, List<Bucket>> _bars = [];

    private void LoadMarketData(string folder)
    {
        var instruments = Path.Combine(folder, "instruments.json");
        if (!File.Exists(instruments)) return;
        Instruments.AddRange(JsonSerializer.Deserialize<List<InstrumentConfig>>(File.ReadAllText(instruments), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        foreach (var instrument in Instruments)
        {
            var file = Path.Combine(folder, "bars", instrument.Identifier + ".csv");
            if (!File.Exists(file)) continue;
            _bars[instrument.Identifier] = File.ReadLines(file).Skip(1).Where(x => x.Length > 0).Select(line =>
            {
                var f = line.Split(',');
                double D(int i) => double.Parse(f[i], CultureInfo.InvariantCulture);
                var time = DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return new Bucket(time, D(1), D(4), D(2), D(3), D(5), instrument.Identifier) { Symbol = instrument.Symbol };
            }).ToList();
        }

        var last = _bars.Values.Where(x => x.Count > 0).Select(x => x[^1].DateTime).DefaultIfEmpty(DateTime.UtcNow).Max();
        if (Settings.ReplayToday && last.Date < DateTime.UtcNow.Date)
        {
            DataShift = DateTime.UtcNow.Date - last.Date;
            foreach (var bar in _bars.Values.SelectMany(x => x)) bar.DateTime += DataShift;
        }
    }

    /// <summary>How far the data folder's times were moved forward (ReplayToday).</summary>
    public TimeSpan DataShift { get; private set; }

    /// <summary>The bars of one instrument, oldest first; none for an unknown one.</summary>
    public IReadOnlyList<Bucket> Bars(string identifier) => _bars.GetValueOrDefault(identifier) ?? [];

    /// <summary>
    /// Bars between start and end merged into buckets of the given length in seconds, each stamped
    /// with its start time.
    /// </summary>
    public List<Bucket> Buckets(IEnumerable<string> identifiers, DateTime start, DateTime? end, int seconds)
    {
        var length = TimeSpan.FromSeconds(Math.Max(1, seconds)).Ticks;
        var result = new List<Bucket>();
        foreach (var id in identifiers.Distinct())
        {
            var bars = Bars(id).Where(x => x.DateTime >= start && (end == null || x.DateTime <= end));
            foreach (var group in bars.GroupBy(x => x.DateTime.Ticks / length))
            {
                var first = group.First();
                result.Add(new Bucket(new DateTime(group.Key * length, DateTimeKind.Utc), first.Open, group.Last().Close,
                    group.Max(x => x.High), group.Min(x => x.Low), group.Sum(x => x.Volume), id) { Symbol = first.Symbol, Duration = seconds });
            }
        }
        return result;
    }
}
