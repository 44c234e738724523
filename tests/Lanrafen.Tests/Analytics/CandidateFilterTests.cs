/*
 * Runs the candidate filter end to end on a seven-instrument synthetic universe with default
 * settings. It checks the liquidity gate, that the two built pairs rank highest, and the final
 * progress stage.
 */
using Lanrafen.Analytics.CandidateEngine;

namespace Lanrafen.Tests.Analytics;

public class CandidateFilterTests
{
    [Fact]
    public async Task CandidateFilterEngine_GatesIlliquidInstrumentsAndPairsTheTiedOnes()
    {
        // Hourly closes over 25 days: A/B share one walk and C/D another; E, F walk alone; G trades too little.
        static InstrumentData Make(string id, double[] closes, double turnover = 1e6) => new()
        {
            Identifier = id, Symbol = id, ClosePrices = closes,
            Timestamps = closes.Select((_, i) => Series.Start.AddHours(i)).ToArray(),
            Turnovers = closes.Select(_ => turnover).ToArray(), Spreads = closes.Select(_ => 0.001).ToArray(),
        };
        var ab = Series.RandomWalk(31, 600);
        var cd = Series.RandomWalk(32, 600);
        var universe = new List<InstrumentData>
        {
            Make("A", Series.Cointegrated(ab, 33, 1, 0.2)), Make("B", Series.Cointegrated(ab, 34, 1, 0.2)),
            Make("C", Series.Cointegrated(cd, 35, 1, 0.2)), Make("D", Series.Cointegrated(cd, 36, 1, 0.2)),
            Make("E", Series.RandomWalk(37, 600)), Make("F", Series.RandomWalk(38, 600)), Make("G", Series.RandomWalk(39, 600), 10),
        };
        var engine = new CandidateFilterEngine();
        var stages = new List<string>();
        // Every progress report is collected, so the last stage reported can be checked after the
        // run.
        engine.ProgressChanged += p => stages.Add(p.Stage);

        var result = await engine.RunAsync(universe, new CandidateFilterConfig(), CancellationToken.None);

        Assert.Equal(7, result.UniverseCount);
        Assert.Equal(6, result.AfterLiquidityCount);
        Assert.Equal("Low turnover", result.LiquidityDiagnostics.Single(d => d.Identifier == "G").FailReasons);
        // Pair names are Left and Right concatenated, so each tied pair must come out with its
        // members in that order. Sorting the two names makes the check independent of which pair
        // ranks higher.
        var top = result.Pairs.OrderByDescending(p => p.RankingScore).Take(2).Select(p => p.Left + p.Right).Order();
        Assert.Equal(["AB", "CD"], top);
        Assert.Equal("Done", stages[^1]);
    }
}
