/*
 * Keeps price buckets for several instruments aligned in time, one column per identifier and one
 * row per timestamp, each row holding a bucket for every column. Rows and Columns hold the same
 * bucket objects, so a change through one, as Multiply makes, shows in the other. Open fills the
 * table from stored buckets, while Push builds buckets from live prices in LastRows and, when the
 * bucket engine reports an update, snapshots them into a new row trimmed to the period length.
 * Clear empties the rows and resets every in-progress bucket so the table can be refilled.
 */
using System.Globalization;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;

namespace Lanrafen.Analytics.PriceEngines
{
    public class MatrixTable
    {
        /// <summary>
        /// Maximum number of rows, and of buckets per column, that Push keeps; Open does not trim,
        /// and tables built from a bucket list keep int.MaxValue.
        /// </summary>
        private readonly int _period = int.MaxValue;
        private BucketEngine _bucket;

        public List<Bucket[]> Rows { get; }
        public Dictionary<string, List<Bucket>> Columns { get; }
        /// <summary>
        /// Per column, the bucket being built by Push or the latest bucket seen by Open; null until
        /// that column has data.
        /// </summary>
        public Dictionary<string, Bucket?> LastRows { get; } = [];
        public DateTime LastTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Set to true by Push once every column has had a price, so rows are only added when every
        /// column can fill them.
        /// </summary>
        private bool lastRowComplete = false;

        public MatrixTable(int bucket, int period, string[]? columns = null)
        {
            Rows = [];
            Columns = [];

            _period = period;
            _bucket = new BucketEngine(bucket);
            if (columns != null)
            {
                foreach (var column in columns)
                {
                    Columns.Add(column, []);
                    LastRows.Add(column, null);
                }
            }
        }

        public MatrixTable(IList<Bucket> buckets)
        {
            Rows = [];
            Columns = [];
            // Later pushes go on in the size of the buckets given.
            _bucket = new BucketEngine(buckets.FirstOrDefault()?.Duration ?? 0);

            // Columns come from the distinct identifiers in the input, in order of first
            // appearance.
            if (buckets.Count > 0)
            {
                foreach (var group in buckets.GroupBy(x => x.Identifier))
                {
                    Columns.Add(group.Key, []);
                    LastRows.Add(group.Key, null);
                }
            }
            Open(buckets);
        }

        public void Open(IEnumerable<Bucket> buckets)
        {
            var lastRowAssigned = false;
            // Buckets are handled one timestamp at a time in ascending order; identifiers that are
            // not columns are ignored.
            foreach (var row in buckets.OrderBy(x => x.DateTime).GroupBy(x => x.DateTime))
            {
                foreach (var item in row)
                {
                    if (LastRows.ContainsKey(item.Identifier))
                    {
                        LastRows[item.Identifier] = item;
                    }
                }
                // Timestamps before every column has a bucket are skipped. Example: A first at
                // 10:00 and B first at 10:05 give the first row at 10:05, with A's latest bucket
                // carried into it.
                if (!lastRowAssigned && LastRows.Values.Any(x => x == null))
                {
                    continue;
                }
                lastRowAssigned = true;
                var list = new List<Bucket>();
                foreach (var col in LastRows)
                {
                    // Each row gets a clone stamped with the row's time, so a column without a
                    // bucket at this timestamp repeats its last values; the clone is shared by the
                    // row and the column list.
                    var lastRow = col.Value.Clone();
                    lastRow.DateTime = row.Key;
                    list.Add(lastRow);
                    Columns[col.Key].Add(lastRow);
                }
                Rows.Add([.. list]);
            }
        }

        public void Multiply(string identifier, double multiplier)
        {
            if (Columns.TryGetValue(identifier, out var buckets))
            {
                foreach (var bucket in buckets)
                {
                    // Only Close is scaled; Open, High and Low keep their values.
                    bucket.Close *= multiplier;
                }
            }
        }



        public bool Push(PriceData priceData)
        {
            var update = false;
            update = _bucket.Update(priceData.CreatedOn, 1.0, 0.0, 0.0);
            if (update)
            {
                if (!lastRowComplete)
                {
                    var ok = true;
                    foreach (var col in Columns)
                    {
                        if (!LastRows.ContainsKey(col.Key) || LastRows[col.Key] is null)
                        {
                            ok = false;
                            break;
                        }
                    }

                    lastRowComplete = ok;
                }

                // The in-progress buckets are snapshotted before the incoming price is applied
                // below, so the price that triggers the update counts toward the next row.
                if (lastRowComplete)
                {
                    var list = new List<Bucket>();
                    foreach (var col in Columns)
                    {
                        var lastRow = LastRows[col.Key];
                        if (lastRow == null)
                        {
                            break;
                        }
                        var newRow = lastRow.Clone();
                        newRow.DateTime = _bucket.LastTime;
                        // After the snapshot the live bucket is reset flat at its last close, so
                        // the next bucket opens where this one closed: close 101.5 leaves open,
                        // high, low and close all at 101.5.
                        lastRow.High = lastRow.Low = lastRow.Close = lastRow.Open = lastRow.Close;
                        list.Add(newRow);
                        col.Value.Add(newRow);
                        // Trimming keeps each column and Rows at most _period long; with period 3,
                        // a fourth row drops the oldest.
                        while (col.Value.Count > _period)
                            col.Value.RemoveAt(0);
                    }
                    Rows.Add([.. list]);
                    while (Rows.Count > _period)
                        Rows.RemoveAt(0);
                }
            }
            // Prices for identifiers that are not columns are ignored.
            if (LastRows.TryGetValue(priceData.Identifier, out var lastRow1))
            {
                if (lastRow1 == null)
                {
                    // A new bucket opens at the first price, which is also its first low.
                    lastRow1 = new Bucket() { Identifier = priceData.Identifier, Symbol = priceData.Symbol, Open = priceData.AvgPrice, Low = priceData.AvgPrice };
                    LastRows[priceData.Identifier] = lastRow1;
                }

                // High, Low and Close then follow every price within the bucket.
                lastRow1.High = Math.Max(lastRow1.High, priceData.AvgPrice);
                lastRow1.Low = Math.Min(lastRow1.Low, priceData.AvgPrice);
                lastRow1.Close = priceData.AvgPrice;
            }

            return update;
        }

        public MatrixTable(MatrixTable matrixTable)
        {
            Columns = [];
            Rows = [];
            // Keyed by reference so a bucket shared between Columns and Rows is cloned once and
            // stays shared in the copy, as Multiply on the copy needs. Only Columns and Rows are
            // copied; LastRows starts empty and _period keeps its initializer.
            var clones = new Dictionary<Bucket, Bucket>(ReferenceEqualityComparer.Instance);
            foreach (var matrixColumn in matrixTable.Columns)
            {
                var value = matrixColumn.Value.Select(x => clones.TryGetValue(x, out var c) ? c : clones[x] = x.Clone()).ToList();
                Columns.Add(matrixColumn.Key, value);
            }
            foreach (var row in matrixTable.Rows)
            {
                Rows.Add(row.Select(x => clones.TryGetValue(x, out var c) ? c : clones[x] = x.Clone()).ToArray());
            }
        }

        public IEnumerable<string> CreateCloseCSV(IEnumerable<InstrumentConfig> configs)
        {
            var columns = new List<string>() { "DateTime" };
            // Columns without a config use their identifier in the header so values stay aligned.
            foreach (var col in Columns.Keys)
            {
                var instrument = configs.FirstOrDefault(x => x.Identifier == col);
                columns.Add(instrument != null ? instrument.Symbol : col);
            }
            // Lines are produced lazily as the caller enumerates, so they reflect the table at
            // that moment.
            yield return string.Join(',', columns);
            foreach (var buckets in Rows)
            {
                // Date and time use the current culture, while closes use the invariant culture
                // with at most five decimals, so the comma separator stays unambiguous: 1.234567
                // becomes 1.23457.
                var prefix = $"{buckets[0].DateTime.ToShortDateString()} {buckets[0].DateTime.ToLongTimeString()}";
                yield return $"{prefix},{string.Join(',', buckets.Select(x => x.Close.ToString("0.#####", CultureInfo.InvariantCulture)))}";
            }
        }

        public IEnumerable<string> CreateCompleteCSV()
        {
            var columns = new List<string>() { "Time", "Symbol", "Open", "High", "Low", "Close" };
            yield return string.Join(',', columns);
            foreach (var buckets in Rows)
            {
                var prefix = $"{buckets[0].DateTime.ToShortDateString()} {buckets[0].DateTime.ToLongTimeString()}";
                foreach (var bck in buckets)
                {
                    // One line per bucket, so every column of a row repeats that row's time
                    // prefix.
                    yield return string.Join(',', [prefix, bck.Symbol, bck.Open.ToString(CultureInfo.InvariantCulture), bck.High.ToString(CultureInfo.InvariantCulture), bck.Low.ToString(CultureInfo.InvariantCulture), bck.Close.ToString(CultureInfo.InvariantCulture)]);
                }
            }
        }

        public void Clear()
        {
            Rows.Clear();

            foreach (var item in Columns)
            {
                item.Value.Clear();
                // With LastRows back to null, Open again skips timestamps until every column has a
                // bucket.
                LastRows[item.Key] = null;
            }
        }
    }
}
