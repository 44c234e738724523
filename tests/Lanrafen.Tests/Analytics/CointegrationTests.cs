/*
 * Checks the cointegration toolkit on synthetic series: A is a random walk, B is built to be
 * cointegrated with A, and C is an independent walk. The tests cover the pairwise p-value ranking
 * and its detailed rerun, Johansen rank and regime estimation, density clustering, the ADF job run
 * through JobHandler, a VECM fit and an Ornstein-Uhlenbeck fit of an AR(1) spread.
 */
using System.Text.Json;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Analytics.SpreadLab;
using Lanrafen.Model.App;
using Lanrafen.Model.Node;
using MathNet.Numerics.LinearAlgebra;

namespace Lanrafen.Tests.Analytics;

public class CointegrationTests
{
    private static readonly double[] A = Series.RandomWalk(1, 1000);
    private static readonly double[] B = Series.Cointegrated(A, 101);
    private static readonly double[] C = Series.RandomWalk(201, 1000);

    private static List<Bucket> Buckets() =>
        [.. Series.Buckets("A", A), .. Series.Buckets("B", B), .. Series.Buckets("C", C)];

    [Fact]
    public void PValueTest_GivesCointegratedPairASmallPValueAndIndependentWalksALargeOne()
    {
        var results = PValueTest.Test(new MatrixTable(Buckets()), new[] { "A", "B", "C" }.Select(Series.Config));

        // Single requires exactly one result with x as SymbolA and y as SymbolB, so the pairs must
        // come back in that orientation.
        double P(string x, string y) => results.Single(r => r.SymbolA == x && r.SymbolB == y).PValue;
        Assert.True(P("A", "B") < 0.05, $"p(A,B) = {P("A", "B")}");
        Assert.True(P("A", "C") > 0.1, $"p(A,C) = {P("A", "C")}");
    }

    [Fact]
    public void JohansenHelper_FindsOneRelationOnlyForTheCointegratedPair()
    {
        var parameter = new JohansonParameter();
        // Each diagnostic sees a two-column table, so the rank can be 0, 1 or 2. A rank of 1 means
        // one stationary combination and 0 means none.
        var pair = JohansenHelper.GetDiagnostics(parameter, new MatrixTable([.. Series.Buckets("A", A), .. Series.Buckets("B", B)]));
        var walks = JohansenHelper.GetDiagnostics(parameter, new MatrixTable([.. Series.Buckets("A", A), .. Series.Buckets("C", C)]));

        Assert.Equal(1, pair.Rank);
        Assert.Equal(0, walks.Rank);
    }

    [Fact]
    public void DBClusterTest_GroupsCalmAndWildInstrumentsApart()
    {
        // Each group shares its shocks at slightly different sizes, so its members lie close together.
        var calm = Enumerable.Range(0, 3).Select(i => Series.Buckets($"calm{i}", Series.RandomWalk(10, 300, 1000, 0.5 + i * 0.01)));
        var wild = Enumerable.Range(0, 3).Select(i => Series.Buckets($"wild{i}", Series.RandomWalk(20, 300, 1000, 10 + i * 0.1)));
        var table = new MatrixTable(calm.Concat(wild).SelectMany(x => x).ToList());
        var configs = table.Columns.Keys.Select(Series.Config).ToArray();

        // With Epsilon 0.5 and MinPoints 2, the six walks must split into exactly two clusters,
        // each holding its three members in order.
        var clusters = DBClusterTest.RunDBTest(table, new CointegrationRequest { Epsilon = 0.5, MinPoints = 2 }, configs);

        Assert.Equal(2, clusters.Count);
        Assert.Contains(clusters.Values, c => c.SequenceEqual(["calm0", "calm1", "calm2"]));
        Assert.Contains(clusters.Values, c => c.SequenceEqual(["wild0", "wild1", "wild2"]));
    }

    [Fact]
    public async Task ADFJob_RunsThroughJobHandlerOnTheHandedInHistory()
    {
        var configs = new[] { "A", "B", "C" }.Select(Series.Config).ToArray();
        // Parameters is JSON holding the configs, a Bucket of 60 and a one-day window from
        // Series.Start. The run writes Status, Progress and Result back onto this same config
        // object, which is what the asserts read.
        var config = new JobConfig
        {
            Key = HandlerKey.ADF,
            Parameters = JsonSerializer.Serialize(new { Configs = configs, Bucket = 60, Start = Series.Start, End = Series.Start.AddDays(1) })
        };

        await JobHandler.Create(config, new BucketHistory(Buckets())).Run(CancellationToken.None);

        Assert.Equal(JobStatus.Complete, config.Status);
        Assert.Equal(100, config.Progress);
        using var result = JsonDocument.Parse(config.Result);
        // Three instruments give 3·2/2 = 3 pairs. The first result must be A|B, so the results are
        // expected to come out best first.
        Assert.Equal(3, result.RootElement.GetProperty("PairCount").GetInt32());
        var best = result.RootElement.GetProperty("Results")[0];
        Assert.Equal("A|B", best.GetProperty("SymbolA").GetString() + "|" + best.GetProperty("SymbolB").GetString());
    }

    [Fact]
    public void PValueTest_RunAdvancedScoresThePairAsTheRankingDid()
    {
        var table = new MatrixTable(Buckets());
        var ranked = PValueTest.Test(table, new[] { "A", "B", "C" }.Select(Series.Config)).Single(r => r.SymbolA == "A" && r.SymbolB == "B");

        // RunAdvanced reruns the A/B pair using the ranked result and returns the residual series
        // through an out value; the second out value is not checked.
        var detail = PValueTest.RunAdvanced("A", "B", table, ranked, out var residuals, out _);

        // Slope and Beta near 0.5 match A being about half of B, since B is built around 2A.
        Assert.InRange(detail["Slope"], 0.49, 0.51);
        Assert.InRange(detail["Beta"], 0.49, 0.51);
        // The Engle-Granger statistic grows as the log residual tightens.
        Assert.True(detail["Engle Granger CI"] > 5 * EngleGranger.TestCointegration(A, C));
        // There is one residual for every bar, so 1000 in all.
        Assert.Equal(A.Length, residuals.Length);
        // The ranked inputs are stored rounded, so the scores agree only closely.
        Assert.Equal(ranked.Score, detail["Score"], 0.005);
    }

    [Fact]
    public void JohansenHelper_EstimateRegimeGivesTheLogSpreadWeightsAndAShortHalfLife()
    {
        var table = new MatrixTable([.. Series.Buckets("A", A), .. Series.Buckets("B", B)]);

        var regime = JohansenHelper.EstimateRegime(new JohansonParameter(), table);
        // The regime's weights are wrapped in a JohansonResult named AB so that GetPrice can build
        // the weighted spread, one value per bar.
        var spread = JohansenHelper.GetPrice(table, new JohansonResult("AB") { EigenVector = regime.Weights }).Values.ToArray();

        Assert.True(regime.IsCointegrated);
        // A weight ratio near −1 means equal and opposite log weights, giving log B − log A. This
        // stays near log 2 while B ≈ 2A, which is why its standard deviation is expected to be so
        // small.
        Assert.InRange(regime.Weights[1] / regime.Weights[0], -1.05, -0.95);
        Assert.InRange(regime.HalfLife, 0, 3);
        Assert.Equal(A.Length, spread.Length);
        Assert.True(MathNet.Numerics.Statistics.Statistics.StandardDeviation(spread) < 0.05);
    }

    [Fact]
    public void VecmEstimation_LoadsTheErrorCorrectionOnTheLaggingSeries()
    {
        // B - 2A is the zero-mean stationary noise, so B pulls back to it each bar.
        var vecm = new VecmEstimation(Matrix<double>.Build.DenseOfColumnArrays(B, A), Matrix<double>.Build.DenseOfRowArrays([1.0, -2.0]), 1);

        // Lag 1: the two short-run rows are the lagged differences, the long-run row the error correction loading.
        Assert.Equal((1, 2), (vecm.LongRunCoefficients.RowCount, vecm.ShortRunCoefficients.RowCount));
        // A loading near −1 on B, the first column, means almost the whole deviation is undone
        // within one bar. This fits a deviation that is fresh noise on each bar. A's loading near
        // 0 shows that A does not adjust.
        Assert.InRange(vecm.LongRunCoefficients[0, 0], -1.3, -0.7);
        Assert.InRange(vecm.LongRunCoefficients[0, 1], -0.2, 0.2);
    }

    [Fact]
    public void SpreadOuModel_FitsMeanAndReversionSpeedOfAnAr1Spread()
    {
        var spread = Series.Noise(9, 5000, 1);
        spread[0] = 5;
        // The loop updates the array in place, so spread[i−1] is already final when it is read.
        // Each step computes x_i = 5 + 0.9(x_{i−1} − 5) + e_i, an AR(1) around 5 that starts at
        // its mean.
        for (int i = 1; i < spread.Length; i++) spread[i] += 5 + 0.9 * (spread[i - 1] - 5);

        var model = SpreadOuModel.Fit(spread, 1, new SpreadOuFitOptions(), Series.Start);

        Assert.True(model.IsMeanReverting);
        Assert.InRange(model.Mu, 4.5, 5.5);
        // With φ = 0.9 per bar, κ = −ln 0.9 ≈ 0.105 and the half-life is ln 2 / κ ≈ 6.6, inside
        // both asserted ranges.
        Assert.InRange(model.Kappa, 0.08, 0.13);
        Assert.InRange(model.HalfLife, 5.3, 8.7);
    }
}
