/*
 * Mutable settings bag whose defaults are three lags, a RestrictedConstant deterministic term,
 * 0.95 significance, log prices, and a half-life window of 1 to 10000, with the remaining flags
 * and numbers left false or zero.
 */
using JetBrains.Annotations;

namespace Lanrafen.Model.App
{
	[UsedImplicitly]
	public class JohansonParameter
	{
		public int NLags { set; get; } = 3;
		public JohansenDeterministicTerm DeterministicTerm { set; get; } = JohansenDeterministicTerm.RestrictedConstant;
		public double SignificanceLevel { set; get; } = 0.95;
		public int HalfLifeMin { set; get; } = 1;
		public int HalfLifeMax { set; get; } = 10000;
		public bool UseLogPrices { set; get; } = true;

		public bool KeepData { set; get; }

		public bool UseFastFraction { set; get; }
		public double FastFractionalDifferencing { set; get; }
		public double FastFractionalTolerence { set; get; }
		public bool UseKF { get; set; }
	}
}
