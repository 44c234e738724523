/*
 * Holds one price band, from FromPrice to ToPrice, with its price tick, volume tick, minimum
 * weight and minimum volume.
 */
using Lanrafen.Model.App;

namespace Lanrafen.Model.Core
{
	public class TickSize
	{
		public string Id { get; set; }

		public double FromPrice { get; set; }

		public double ToPrice { get; set; }

		public double Tick { get; set; }

		public double VolumeTick { get; set; }

		public int TickId { get; set; }

		public double MinWeight { get; set; }

		public double MinVolume { get; set; }
	}
}
