/*
 * Holds symbol and casing string helpers and a reflection-based CSV writer that emits a header row
 * and then one line per item.
 */
using Lanrafen.Model.Core;
using System.Reflection;

namespace Lanrafen.Analytics.Helpers
{
    public static class SymbolHelper
    {
        public static string CleanSymbol(string symbol)
        {
            // Removes dashes and the PERP and FUTURE markers anywhere in the text,
            // case-sensitively, then appends USDT if missing: BTC-USDT-PERP becomes BTCUSDT.
            symbol = symbol.Replace("-", "")
                .Replace("PERP", "")
                .Replace("FUTURE", string.Empty);
            if (!symbol.EndsWith("USDT"))
            {
                symbol += "USDT";
            }
            return symbol;
        }

        public static string ToCsvDynamic<T>(this IEnumerable<T> items)
        {
            // Columns come from the static type T, not each item's runtime type, so properties
            // found only on derived classes are left out.
            var properties = typeof(T).GetProperties()
                .Where(p => p.CanRead).ToArray();

            var sb = new System.Text.StringBuilder();

            // Header
            sb.AppendLine(string.Join(",", properties.Select(p => Csv(p.Name))));

            foreach (var item in items)
            {
                var row = properties.Select(p =>
                {
                    object value = p.GetValue(item);
                    if (value is DateTime dt) return Csv(dt.ToString("yyyy-MM-dd HH:mm:ss"));
                    return Csv(value?.ToString() ?? "");
                });

                sb.AppendLine(string.Join(",", row));
            }

            return sb.ToString();
        }

        static string Csv(object value)
        {
            if (value == null) return "";

            string text = value is DateTime dt
                ? dt.ToString("yyyy-MM-dd HH:mm:ss")
                : value.ToString();

            // A field holding a comma, quote or newline is wrapped in quotes with inner quotes
            // doubled, so a"b becomes "a""b".
            if (text.Contains(',') || text.Contains('"') || text.Contains('\n'))
                text = "\"" + text.Replace("\"", "\"\"") + "\"";

            return text;
        }

        public static string ToLittleCase(string str)
        {
            // Uppercases only the first character. A single character is uppercased whole, and an
            // empty string comes back empty.
            if (str == null)
                return null;
            else if (str.Length > 1)
                return char.ToUpper(str[0]) + str.Substring(1);
            return str.ToUpper();
        }

    }
}
