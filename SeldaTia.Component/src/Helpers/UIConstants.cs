/*
 * Holds fixed UI label texts and the path of the default logo image.
 */
namespace SeldaTia.Component.Helpers {
	public class UIConstants {
		public const string ExportPrice = "Export Price";
		public const string ExportTrade = "Export Trade";
		public const string ExportPriceBucket = "Export Price Bucket";
		public const string ExportTradeBucket = "Export Trade Bucket";
		public const string ExportPriceMatrix = "Export Price Matrix";
		public const string ExportTradeMatrix = "Export Trade Matrix";


		/// <summary>
		/// GetFlag returns this path for blank source names.
		/// </summary>
		public const string MainLogo = "_content/SeldaTia.Component/logos/main.png";

	}
}
