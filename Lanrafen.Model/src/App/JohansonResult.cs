/*
 * Plain result holder with an optional string key. Only the keyed constructor sets Identifier, so
 * callers must assign the name, eigenvector, statistics, critical values, p-value and data after
 * construction.
 */
using JetBrains.Annotations;

namespace Lanrafen.Model.App
{
	[UsedImplicitly]
	public class JohansonResult
	{
		public JohansonResult(string key)
		{
			Identifier = key;
		}

		public JohansonResult()
		{
		}

		public string Name { set; get; }
		public string Identifier { set; get; }

		public double[] EigenVector { set; get; }
		public double EigenValue { set; get; }
		public double HalfLife { set; get; }
		public double TestStat { set; get; }
		public double CriticalValue90 { set; get; }
		public double CriticalValue95 { set; get; }
		public double CriticalValue99 { set; get; }
		public double PValue { set; get; }
		public string PairResult { set; get; }
		public double[] DemeanData { set; get; }
	}
}
