/*
 * Groups a stream of price ticks into fixed-length time buckets of open, high, low, close, volume,
 * a price-times-volume sum and a mean price. Update keeps running values for the bucket in
 * progress, and when a tick lands in a later interval it copies them into the public properties
 * before starting over. GetCurrentBucket and GetNextBucket wrap the finished and unfinished values
 * as Bucket objects. GetCSVLine and Decode write and read one bucket per comma-separated line, and
 * the static Compress and Merge helpers regroup buckets into coarser intervals.
 */
using Lanrafen.Model.App;

namespace Lanrafen.Analytics.PriceEngines;

public class BucketEngine (int sec)
{
    /// <summary>
    /// Bucket length in seconds, raised to at least 1 so the divisions in Update never divide by
    /// zero.
    /// </summary>
    private readonly int Duration = Math.Max(1, sec);

    protected const string TSFormat = "HH:mm:ss";

    private double _tempClose;

    private double _tempHigh;

    private double _tempLow;

    private double _tempOpen;

    private double _tempVol;

    private double _tempWt;

    private double _total;

    private DateTime _currentTime;

    private int _points = 1;

    public DateTime LastTime { get; private set; } = DateTime.MinValue;

    public double High { get; private set; }

    public double Low { get; private set; }

    public double Close { get; private set; }

    public double Volume { get; private set; }

    public double Open { get; private set; }

    public double Average { get; private set; }

    public double Weight { get; private set; }

    public double Period { get; private set; }

    public string? Identifier { get; set; }

    public double OpenInterest { get; private set; }

    /// <summary>
    /// Returns true only when the tick closes a bucket that came after an earlier one, so the
    /// public properties now hold a finished bucket.
    /// </summary>
    public bool Update(DateTime dateTime, double data, double vol = 0, double interest = 0)
    {
        if (data == 0) return false;
        OpenInterest = interest;
        // Rounds the tick up to the end of its interval. With Duration 60, 09:30:15 gives 571 * 60
        // = 34260 s, which is 09:31:00, and a tick exactly at 09:31:00 maps to 09:32:00.
        var unit = (int)(dateTime.TimeOfDay.TotalSeconds / Duration + 1)  * Duration;
        var newTime = dateTime.Date.AddSeconds(unit);

        var span = newTime - _currentTime;

        // A tick whose boundary is less than one Duration past the current one goes to the else
        // branch and is folded into the bucket in progress, even if it comes from an earlier
        // interval.
        if (span.TotalSeconds >= Duration)
        {
            var haveData = true;

            // On the first tick, or after a jump of over an hour into a new day, the public values
            // are still overwritten, but false tells the caller they are not a finished bucket.
            if (_currentTime == DateTime.MinValue ||
                // First update, or a gap of over an hour into a new day.
                ((span.TotalHours > 1 && newTime.Date != _currentTime.Date)))
            {
                haveData = false;
                _currentTime = newTime.AddSeconds(-Duration);
            }

            LastTime = _currentTime.AddSeconds(-Duration);
            Average = _total / _points;

            High = _tempHigh;
            Low = _tempLow;
            Volume = _tempVol;
            Weight = _tempWt;
            Open = _tempOpen;
            Close = _tempClose;

            _currentTime = newTime;
            // The new tick seeds every running value; open is set only here, so later ticks in the
            // interval leave it unchanged.
            _tempHigh = _tempLow = _tempOpen = _tempClose = _total = data;
            _points = 1;
            _tempWt = data * vol;
            _tempVol = vol;

            return haveData;
        }
        else
        {
            _tempClose = data;
            _tempVol += vol;
            _tempWt += data * vol;
            _points++;
            _total += data;
            _tempHigh = Math.Max(_tempHigh, data);
            _tempLow = Math.Min(_tempLow, data);
        }

        return false;
    }

    /// <summary>
    /// If dateTime is past the closing boundary of the bucket in progress, its running values are
    /// published as if it had finished, without starting a new bucket. Otherwise the last finished
    /// values are returned.
    /// </summary>
    public Bucket GetCurrentBucket(string identifier, string symbol, DateTime? dateTime = null)
    {
        if (dateTime.HasValue)
        {
            var span = dateTime.Value - _currentTime;

            if (span.TotalSeconds > 0)
            {
                LastTime = _currentTime.AddSeconds(-Duration);
                Average = _total / _points;

                High = _tempHigh;
                Low = _tempLow;
                Volume = _tempVol;
                Weight = _tempWt;
                Open = _tempOpen;
                Close = _tempClose;
            }
        }

        return new Bucket(LastTime, Open, Close, High, Low, Volume, identifier)
        {
            Symbol = symbol,
            Weight = Weight
        };
    }

    public Bucket GetNextBucket(string identifier, string symbol)
    {
        return new Bucket(_currentTime.AddSeconds(-Duration), _tempOpen, _tempClose,
            _tempHigh, _tempLow, _tempVol, identifier)
        {
            Symbol = symbol,
            Weight = _tempWt
        };
    }

    /// <summary>
    /// Column order is symbol, time, high, low, open, close, open interest, volume, and Decode
    /// reads the columns back by position.
    /// </summary>
    internal string GetCSVLine(string symbol)
    {
        var timeStr = LastTime.ToString(TSFormat);

        return $"{symbol}," +
               $"{timeStr}," +
               $"{EncodeDouble(High)}," +
               $"{EncodeDouble(Low)}," +
               $"{EncodeDouble(Open)}," +
               $"{EncodeDouble(Close)}," +
               $"{EncodeDouble(OpenInterest)}," +
               $"{EncodeDouble(Volume)}";
    }

    public void Reset()
    {
        LastTime = DateTime.MinValue;
    }

    /// <summary>
    /// Writes up to seven decimals with no trailing zeros and a dot separator, so 2.0 becomes "2".
    /// </summary>
    public static string EncodeDouble(double data)
    {
        return data.ToString("0.#######",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null if the second column is missing or is not a valid time of day. Volume is set to
    /// 0, and a blank identifier falls back to the first column, which holds the symbol.
    /// </summary>
    public static Bucket? Decode(DateTime dateTime, string? identifier, string line)
    {
        var rowData = line.Split(',');
        var timeOfDay = TimeSpan.Zero;

        if (rowData.Length > 1 && TimeSpan.TryParse(rowData[1], out timeOfDay))
        {
            var hp = DecodeDouble(rowData, 2);
            var lp = DecodeDouble(rowData, 3);
            var op = DecodeDouble(rowData, 4);
            var cp = DecodeDouble(rowData, 5);

            if(string.IsNullOrWhiteSpace(identifier)) identifier = Decodestring(rowData, 0);

            return new Bucket(dateTime.Add(timeOfDay), op, cp, hp, lp, 0, identifier);
        }

        return null;
    }

    /// <summary>
    /// Each group is stamped with its floored opening time and keeps only close, high and low from
    /// the buckets merged into it. With duration 300, buckets at 09:31, 09:33 and 09:36 give 09:30
    /// (the first two merged) and 09:35.
    /// </summary>
    public static List<Bucket> Compress(List<Bucket> buckets, int duration)
    {
        var collection = new List<Bucket>();
        if (buckets.Count == 0) return collection;
        var prev = buckets[0];
        var unit = (int)(prev.DateTime.TimeOfDay.TotalSeconds / duration) * duration;
        prev.DateTime = prev.DateTime.Date.AddSeconds(unit);

        foreach (var bucket in buckets)
        {
            if((bucket.DateTime - prev.DateTime).TotalSeconds >= duration) // new bucket
            {
                collection.Add(prev);

                prev = bucket;
                unit = (int)(prev.DateTime.TimeOfDay.TotalSeconds / duration) * duration;
                prev.DateTime = prev.DateTime.Date.AddSeconds(unit);
            }
            else  // merge
            {
                prev.Close = bucket.Close;
                prev.High = Math.Max(prev.High, bucket.High);
                prev.Low = Math.Min(prev.Low, bucket.Low);
            }
        }

        if (collection.Count == 0 || collection.Last().DateTime != prev.DateTime)
        {
            collection.Add(prev);
        }

        return collection;
    }

    /// <summary>
    /// A point at or past the next boundary ends the interval, and the entry added takes that
    /// point's Id and Value. The last interval is not added. With duration 60, an Id of 09:30:15
    /// sets the boundary to 09:31:00.
    /// </summary>
    public static List<ChartContent> Compress(IEnumerable<ChartContent> charts, int duration)
    {
        var collection = new List<ChartContent>();

        if (!charts.Any()) return collection;

        var prev = charts.First();
        var next = prev.Id.AddSeconds(duration - (prev.Id.TimeOfDay.TotalSeconds % duration));

        foreach ( var chart in charts )
        {
            if (chart.Id >= next )
            {
                prev.Id = chart.Id;
                prev.Value = chart.Value;
                collection.Add(prev);

                prev = chart;
                next = prev.Id.AddSeconds(duration - (prev.Id.TimeOfDay.TotalSeconds % duration)); 
            }
            else
            {
                prev.Value = chart.Value;
            }
        }

        return collection;
    }

    private static double DecodeDouble(string[] rowData, int pos)
    {
        if (pos < 0) return 0;

        if (pos < rowData.Length)
        {
            double.TryParse(rowData[pos], System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var result);
            return result;
        }

        return 0;
    }

    private static string Decodestring(string[] rowData, int pos)
    {
        if (pos < rowData.Length)
        {
            return rowData[pos];
        }

        return string.Empty;
    }

    /// <summary>
    /// Updates old in place. A bucket at least duration later replaces its prices and moves its
    /// time to the opening of its own interval, so 10:05:20 with duration 60 becomes 10:05:00. A
    /// bucket within the interval extends close, high and low, and one dated before old is ignored.
    /// </summary>
    public static void Merge(int duration, Bucket old, Bucket bucket)
    {
        if (old.DateTime.AddSeconds(duration) <= bucket.DateTime) // new bucket
        {
            var unit = (int) (bucket.DateTime.TimeOfDay.TotalSeconds / duration + 1) * duration;
            var newTime = bucket.DateTime.Date.AddSeconds(unit);
            // this is because it is open time - not close time.
            old.DateTime = newTime.AddSeconds(-duration);

            old.Open = bucket.Open;
            old.Close = bucket.Close;
            old.High = bucket.High;
            old.Low = bucket.Low;
        }
        else // merge
        {
            if (old.DateTime <= bucket.DateTime)
            {
                old.Close = bucket.Close;
                old.High = Math.Max(bucket.High, old.High);
                old.Low = Math.Min(bucket.Low, old.Low);
            }
        }
    }
}
