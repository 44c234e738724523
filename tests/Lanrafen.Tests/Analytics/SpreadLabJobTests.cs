/*
 * Runs each SpreadLab job through JobHandler with its parameters serialized to JSON, against a
 * BucketHistory of three 1000-bar series. After the run the config must be marked complete. Its
 * Result JSON is then parsed and checked per job key against what the seeded data implies: A and B
 * cointegrated and A and C not, a hedge ratio near 2, and a tight spread.
 */
using System.Text.Json;
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.SpreadLab;
using Lanrafen.Model.App;

namespace Lanrafen.Tests.Analytics;

public class SpreadLabJobTests
{
    private static readonly double[] A = Series.RandomWalk(1, 1000);
    private static readonly double[] B = Series.Cointegrated(A, 101);
    private static readonly double[] C = Series.RandomWalk(201, 1000);
    private static readonly BucketHistory History = new([.. Series.Buckets("A", A), .. Series.Buckets("B", B), .. Series.Buckets("C", C)]);
    /// <summary>
    /// One day of 1-minute buckets covers all 1000 bars, about 16.7 hours.
    /// </summary>
    private static readonly DateTime Start = Series.Start, End = Series.Start.AddDays(1);

    /// <summary>
    /// Each arm builds the anonymous object whose JSON becomes that job's Parameters; the default
    /// arm serves HandlerKey.KalmanSingle, the only key in the theory left over. The enums are cast
    /// to int, so the JSON carries numbers.
    /// </summary>
    private static object Parameters(string key) => key switch
    {
        HandlerKey.Johansen => new { Configs = Configs("A", "B"), Start, End, BucketSize = 60, OffSet = 1.0, JohansonParameter = new JohansonParameter(), VECMLag = 1 },
        HandlerKey.JohansenSearch => new { Configs = Configs("A", "B", "C"), BucketSize = 60, OffsetMultiplier = 1.0, PairLength = 2, OffSampleDataDays = 0, JohansonParameter = new JohansonParameter(), Start, End },
        HandlerKey.JohansenSpreadSeries => new { Configs = Configs("A", "B"), Start, End, BucketSize = 60, JohansonParameter = new JohansonParameter() },
        HandlerKey.AdfSpreadSeries => new { ConfigA = Series.Config("A"), ConfigB = Series.Config("B"), Start, End, Bucket = 60 },
        HandlerKey.Correlation => new { Configs = Configs("A", "B", "C"), Bucket = 60, Start, End, InputMode = (int)CoRelationInputMode.Returns, Method = (int)CoRelationMethod.Pearson },
        HandlerKey.Kalman => new { Target = Series.Config("B"), Hedge = Series.Config("A"), Start, End, Bucket = 60, Config = new KalmanHedgeConfig { UseLogs = false, WarmupPeriod = 200 } },
        _ => new { Target = Series.Config("A"), Start, End, Bucket = 60, Config = new KalmanSingleConfig() },
    };

    private static Lanrafen.Model.Configs.InstrumentConfig[] Configs(params string[] ids) => ids.Select(Series.Config).ToArray();

    [Theory]
    [InlineData(HandlerKey.Johansen)]
    [InlineData(HandlerKey.JohansenSearch)]
    [InlineData(HandlerKey.JohansenSpreadSeries)]
    [InlineData(HandlerKey.AdfSpreadSeries)]
    [InlineData(HandlerKey.Correlation)]
    [InlineData(HandlerKey.Kalman)]
    [InlineData(HandlerKey.KalmanSingle)]
    public async Task Job_RunsThroughJobHandlerAndWritesItsResult(string key)
    {
        var config = new JobConfig { Key = key, Parameters = JsonSerializer.Serialize(Parameters(key)) };

        await JobHandler.Create(config, History).Run(CancellationToken.None);

        // config.Error is the assert message, so a failed job shows its own error text.
        Assert.True(config.Status == JobStatus.Complete, config.Error);
        using var json = JsonDocument.Parse(config.Result);
        var r = json.RootElement;
        double D(JsonElement e, string name) => e.GetProperty(name).GetDouble();
        switch (key)
        {
            case HandlerKey.Johansen:
                Assert.True(r.GetProperty("IsCointegrated").GetBoolean());
                Assert.Equal(1, r.GetProperty("Rank").GetInt32());
                // BucketHistory ignores the bucket length, so all 1000 one-minute bars arrive and
                // the spread has 1000 points despite BucketSize 60.
                Assert.Equal(A.Length, r.GetProperty("SpreadSeries").GetArrayLength());
                break;
            case HandlerKey.JohansenSearch:
                var rows = r.GetProperty("Rows");
                // The first row is expected to be the A–B pair.
                Assert.Equal("A, B", rows[0].GetProperty("Name").GetString());
                // The spread's level stands far off zero against its variance, so its SNR is positive.
                Assert.True(D(rows[0], "Snr") > 0);
                Assert.True(D(rows[0], "TestStat") > D(rows[0], "Crit99"));
                // A and C are independent walks, so their pair must not appear among the rows at
                // all.
                Assert.DoesNotContain(rows.EnumerateArray(), x => x.GetProperty("Name").GetString() == "A, C");
                break;
            case HandlerKey.JohansenSpreadSeries:
                Assert.InRange(D(r, "HalfLife"), 0, 3);
                Assert.Equal(A.Length, r.GetProperty("Points").GetArrayLength());
                break;
            case HandlerKey.AdfSpreadSeries:
                // The spread is A less its fitted share of B: stationary noise of scale 0.25.
                Assert.InRange(D(r, "StdDev"), 0.15, 0.35);
                Assert.Equal(A.Length, r.GetProperty("Points").GetArrayLength());
                break;
            case HandlerKey.Correlation:
                var rowAB = r.GetProperty("Average").EnumerateArray().Single(x => x.GetProperty("SymbolB").GetString() == "B");
                // Pearson on returns over the average row; A–B must reach at least 0.8.
                Assert.InRange(D(rowAB, "CoRelationValue"), 0.8, 1);
                break;
            case HandlerKey.Kalman:
                // Index 999 is the last bar of the trace.
                Assert.InRange(D(r.GetProperty("Trace")[A.Length - 1], "Beta"), 1.9, 2.1);
                // Innovations of a well-fitted hedge are white; its residual reverts within a bar.
                var diagnostics = r.GetProperty("Diagnostics");
                Assert.Equal(A.Length, diagnostics.GetProperty("SampleCount").GetInt32());
                Assert.InRange(D(diagnostics, "LjungBoxPValue"), 0.05, 1);
                Assert.InRange(D(diagnostics, "HalfLife"), 0, 1);
                break;
            default:
                Assert.Equal(A.Length, r.GetProperty("Trace").GetArrayLength());
                // The single-series level on A must sit inside A's own range at the last bar.
                Assert.InRange(D(r.GetProperty("Trace")[A.Length - 1], "Level"), A.Min(), A.Max());
                break;
        }
    }
}
