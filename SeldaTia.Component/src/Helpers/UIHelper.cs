/*
 * Collects static helpers for the UI. They cover logo paths, walking container trees,
 * decimal-scale rounding to a tick size, colours for signed values, time-based ids, JSON helpers
 * with no exceptions, positional parsing with defaults, and reducing trading symbols to a base
 * symbol.
 */
using Lanrafen.Model.App;
using MudBlazor;
using System.Text.Json;

namespace SeldaTia.Component.Helpers {
	public static class UIHelper {
		private static readonly string[] PerpSuffixes = { "PERP", "FUTURE", "SWAP" };
		private static readonly string[] QuoteSuffixes = { "USDT", "USDC", "USD" };

		public static string GetFlag(string sourceName) {

			if (String.IsNullOrWhiteSpace(sourceName)) return UIConstants.MainLogo;

			// Environment words are removed before the file name is built. For example,
			// "AlphaLive" maps to "_content/SeldaTia.Component/logos/Alpha.png".
			sourceName = sourceName.Replace("Test", string.Empty).Replace("Live", string.Empty).Trim();

			return $"_content/SeldaTia.Component/logos/{sourceName}.png";
		}

		/// <summary>
		/// This adds all direct children first and then recurses into each child, so refs ends up
		/// holding every descendant but not the root.
		/// </summary>
		public static void GetWebContainers(WebContainer container, List<WebContainer> refs) {

			refs.AddRange(container.content);

			foreach (var item in container.content) {

				GetWebContainers(item, refs);
			}
		}

		/// <summary>
		/// Byte 2 of the decimal's flags word is its scale. For example, 0.01m gives 2. Because
		/// decimal keeps trailing zeros, 0.010m gives 3.
		/// </summary>
		public static int GetBits(decimal data) => BitConverter.GetBytes(decimal.GetBits(data)[3])[2];

		public static Color GetColor(double data) {
			if (data == 0) return Color.Default;

			if (data > 0) return Color.Success;

			return Color.Error;
		}

		public static string GetStyleColor(double data) {
			if (data == 0) return "color:" + Colors.Shades.White;

			if (data > 0) return "color:" + Colors.Green.Default;

			return "color:" + Colors.Red.Default;
		}

		public static string Format(double data, int length = 2) => data.ToString($"N{length}");


		/// <summary>
		/// The value is truncated toward zero to a multiple of the tick and then rounded to the
		/// tick's scale. For example, 12.347 with a tick of 0.05 gives 246.94, which truncates to
		/// 246 and becomes 12.30. A tick of zero throws here.
		/// </summary>
		public static decimal Round(decimal data, decimal tickSize) {
			var bit = GetBits(tickSize);

			return Math.Round(Math.Truncate(data / tickSize) * tickSize, bit);
		}

		public static double Round(double data, double tickSize) {

			var bit = GetBits(tickSize);

			return Math.Round(Math.Truncate(data / tickSize) * tickSize, bit);
		}

		public static int GetBits(double data) => BitConverter.GetBytes(decimal.GetBits((decimal)data)[3])[2];

		/// <summary>
		/// The id is the count of ticks since 2016-01-01 in hexadecimal, so later ids compare
		/// higher when they have the same length.
		/// </summary>
		public static string CreateId() {
			long ticks = new DateTime(2016, 1, 1).Ticks;
			long ans = DateTime.UtcNow.Ticks - ticks;

			return ans.ToString("X");
		}

		/// <summary>
		/// Any parse failure, including null input, returns default instead of throwing.
		/// </summary>
		public static T? Deserialize<T>(string data) {
			try {
				return JsonSerializer.Deserialize<T>(data);
			}
			catch {
				return default;
			}
		}

		public static string Serialize<T>(T data) {
			return JsonSerializer.Serialize(data);
		}

		#region Decode

		/// <summary>
		/// A missing position or unparsable text returns def. For example, position 3 in a list of
		/// 3 items gives def.
		/// </summary>
		public static bool Parse(List<string> datas, int position, bool def = false) {
			if (datas.Count > position) {

				if (bool.TryParse(datas[position], out bool val)) return val;
			}

			return def;
		}
		public static double Parse(List<string> datas, int position, double def = 0) {
			if (datas.Count > position) {

				if (double.TryParse(datas[position], out double val)) return val;
			}

			return def;
		}
		public static int Parse(List<string> datas, int position, int def = 0) {
			if (datas.Count > position) {
				if (int.TryParse(datas[position], out int val)) return val;
			}
			return def;
		}


		/// <summary>
		/// The raw item is returned without parsing, and def is used only when the position is out
		/// of range.
		/// </summary>
		public static string? Parse(List<string> datas, int position, string def = null) {
			if (datas.Count > position) {
				return datas[position];
			}
			return def;
		}

		public static string GetBaseSymbol(string symbol, string baseSymbol = null)
		{
			// An explicit base symbol wins and is only trimmed and upper-cased.
			if (!String.IsNullOrEmpty(baseSymbol)) return baseSymbol.Trim().ToUpperInvariant();

			return NormalizeRootSymbol(symbol);
		}

		private static string NormalizeRootSymbol(string symbol)
		{
			if (string.IsNullOrWhiteSpace(symbol)) return string.Empty;

			string sym = symbol.Trim().ToUpperInvariant();
			var parts = sym.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

			// In dashed symbols, a known last part keeps only the first part. For example,
			// "btc-usdt" gives "BTC". "ETH-USDT-PERP" gives "ETH" because "PERP" is last.
			if (parts.Length >= 2)
			{
				string last = parts[^1];
				if (PerpSuffixes.Contains(last) || QuoteSuffixes.Contains(last))
				{
					return parts[0];
				}
			}

			// Pair symbols with a slash are returned whole, after upper-casing.
			if (sym.Contains('/'))
			{
				return sym;
			}

			// Separators are removed, then one perpetual suffix and one quote suffix are stripped.
			// For example, "ETH_USDT_PERP" becomes "ETHUSDTPERP", then "ETHUSDT", then "ETH".
			string root = sym.Replace("-", string.Empty).Replace("_", string.Empty);
			root = StripSuffix(root, PerpSuffixes);
			root = StripSuffix(root, QuoteSuffixes);

			return root;
		}

		private static string StripSuffix(string value, string[] suffixes)
		{
			foreach (var suffix in suffixes)
			{
				// Only the first matching suffix in array order is removed, so "USDT" is checked
				// before "USD". A value equal to the suffix, such as "USD", is kept.
				if (value.EndsWith(suffix, StringComparison.Ordinal) && value.Length > suffix.Length)
				{
					return value[..^suffix.Length];
				}
			}

			return value;
		}

		#endregion
	}
}
