/*
 * String keys that tell funding payments from a source apart from strategy allocations.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

namespace Lanrafen.Model.Core
{
	public static class FundingPaymentTypes
	{
		public const string Source = "Source";
		public const string StrategyAllocation = "StrategyAllocation";
	}
}
