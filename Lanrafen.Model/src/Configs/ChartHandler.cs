/*
 * Describes one chart series with its display, scale and time settings, and thins a stream of
 * ChartContent points to one per BucketSize-second bucket. CleanData and Reset share lastContent,
 * and CleanData alone tracks nextUpdate, which Reset leaves untouched. SetNames and
 * GetChartEngines turn handlers into name:color:identifier strings and back.
 */
using Lanrafen.Model.App;

namespace Lanrafen.Model.Configs;

public class ChartHandler
{
    public string DisplayName { get; set; } = null!;
    public string? Identifier { get; set; }
    public string NodeName { get; set; } = null!;
    public int BucketSize { get; set; } = 0;

    public string ProviderName { get; set; } = null!;

    public string GroupName { get; set; } = null!;

    public ChartHandlerType ChartType { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public int Precision { get; set; } = 2;

    public string? Color { get; set; }

    public bool NoHistory { get; set; }
    public DateTime BuiltOn { get; set; }
    public bool ShowColor { get; set; }

    public string? Source { get; set; }
    public bool IsLeftScale { get; set; } = false;

    public string SimplifiedName
    {
        get
        {
            if (!string.IsNullOrEmpty(Source))
            {
                return DisplayName.Replace(Source, "");
            }

            return DisplayName;
        }
    }

    public bool IsDynamicScale { get; set; } = true;
    public ChartHandler[] Data { get; set; } = null!;
    public ChartContent? lastContent;
    private DateTime nextUpdate;

    public ChartContent? CleanData(ChartContent? curData)
    {
        if (curData == null)
        {
            return null;
        }

        // The first point after construction or Reset is copied and returned at once.
        if (lastContent == null)
        {
            lastContent = new ChartContent()
            {
                Id = curData.Id, Symbol = curData.Symbol, Marker = curData.Marker, Value = curData.Value,
                ZScore = curData.ZScore
            };

            return lastContent;
        }

        if (curData.Id > nextUpdate)
        {
            // Floors the time of day to the bucket start: with BucketSize 60, 10:05:37 gives rem
            // 37 and sec 36300, so the point is stamped 10:05:00 on the current UTC date and
            // nextUpdate becomes 10:06:00. A zero BucketSize makes the modulo throw.
            var rem = ((int)curData.Id.TimeOfDay.TotalSeconds % BucketSize);
            var sec = (int)curData.Id.TimeOfDay.TotalSeconds - rem;
            // The caller's object is kept, so later calls overwrite its Id and Value.
            lastContent = curData;
            // While nextUpdate is still MinValue, only the first bucket boundary is set and
            // nothing is returned.
            if (nextUpdate != DateTime.MinValue)
            {
                lastContent.Id = DateTime.UtcNow.Date.AddSeconds(sec);

                nextUpdate = DateTime.UtcNow.Date.AddSeconds(sec + BucketSize);
                return lastContent;
            }

            nextUpdate = DateTime.UtcNow.Date.AddSeconds(sec + BucketSize);
            return null;
        }

        // Inside the current bucket, only the held point's value is refreshed and nothing is
        // returned.
        lastContent.Value = curData.Value;

        return null;
    }

    public void Reset()
    {
        lastContent = null;
    }

    public static List<string> SetNames(IEnumerable<ChartHandler> handlers)
    {
        var res = new List<string>();
        foreach (var handler in handlers)
        {
            // A null Color or Identifier joins as empty, giving for example "Gold::".
            res.Add(string.Join(':', handler.DisplayName, handler.Color, handler.Identifier));
        }

        return res;
    }

    public static List<ChartHandler> GetChartEngines(int bucket, List<string> sub)
    {
        var chartHandlers = new List<ChartHandler>();

        for (var index = 0; index < sub.Count; index++)
        {
            var parts = sub[index].Split(':');
            // Entries without a colon are skipped, and parts past the third are ignored.
            if (parts.Length >= 2)
            {
                var chartHandler = new ChartHandler() { DisplayName = parts[0], BucketSize = bucket };
                if (parts.Length > 1)
                {
                    chartHandler.Color = parts[1];
                }

                if (parts.Length > 2)
                {
                    chartHandler.Identifier = parts[2];
                }

                chartHandlers.Add(chartHandler);
            }
        }

        return chartHandlers;
    }
}
