/*
 * Checks that the shape clusterers (k-Shape, DTW and k-means) and RunHDBTest split synthetic
 * instruments into the groups they were built from. ShapeTable builds two groups of four around a
 * shared walk each, and the RunHDBTest case uses calm and wild walks that differ in shock size.
 */
using Lanrafen.Analytics.IntegrationEngines;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.Node;

namespace Lanrafen.Tests.Analytics;

public class ClusteringTests
{
    // Two groups of four: each member is its group's common walk plus a little noise of its own.
    private static MatrixTable ShapeTable()
    {
        var buckets = new List<Lanrafen.Model.App.Bucket>();
        foreach (var (group, seed) in new[] { ("x", 30), ("y", 40) })
        {
            var common = Series.RandomWalk(seed, 400);
            for (int i = 0; i < 4; i++)
            {
                // Noise seeds seed+i+1 (31 to 34 and 41 to 44) give each member its own noise,
                // apart from the common walk's seed. Every series is 400 points long.
                var own = Series.Noise(seed + i + 1, 400, 0.2);
                buckets.AddRange(Series.Buckets($"{group}{i}", common.Select((c, t) => c + own[t]).ToArray()));
            }
        }
        return new MatrixTable(buckets);
    }

    private static readonly string[][] Groups = [["x0", "x1", "x2", "x3"], ["y0", "y1", "y2", "y3"]];

    [Theory]
    [InlineData("KShape")]
    [InlineData("DTW")]
    [InlineData("KMeans")]
    public void ShapeClusterers_SplitTheTwoGroupsByTheirCommonMoves(string method)
    {
        var table = ShapeTable();
        var configs = table.Columns.Keys.Select(Series.Config).ToArray();
        var request = new CointegrationRequest { NumberOfClusters = 2 };

        // Each method gets its own Random seeded with 1, so each run clusters from the same random
        // start.
        var clusters = method switch
        {
            "KShape" => DBClusterTest.RunKShapeTest(table, request, configs, new Random(1)),
            "DTW" => DBClusterTest.RunDTWTest(table, request, configs, new Random(1)),
            _ => DBClusterTest.RunKMeansTest(table, request, configs, new Random(1)),
        };

        // Ordering clusters by their first member and comparing them to Groups requires each
        // cluster to hold exactly its group's four members, in x0 to x3 order. A stray member or
        // another order fails the test.
        Assert.Equal(Groups, clusters.Values.OrderBy(c => c[0]));
    }

    [Fact]
    public void RunHDBTest_GroupsCalmAndWildInstrumentsApart()
    {
        // Calm members share seed 10 and wild members share seed 20, so each group moves together.
        // The last argument rises by 0.01 or 0.1 within a group but is about twenty times larger
        // for the wild group.
        var calm = Enumerable.Range(0, 4).Select(i => Series.Buckets($"calm{i}", Series.RandomWalk(10, 300, 1000, 0.5 + i * 0.01)));
        var wild = Enumerable.Range(0, 4).Select(i => Series.Buckets($"wild{i}", Series.RandomWalk(20, 300, 1000, 10 + i * 0.1)));
        var table = new MatrixTable(calm.Concat(wild).SelectMany(x => x).ToList());

        // With MinPoints 2 and MinClusterSize 3, each group of four can form a cluster. Exactly
        // two clusters holding all four members each are expected, so no member may be left out.
        var clusters = DBClusterTest.RunHDBTest(table, new CointegrationRequest { MinPoints = 2, MinClusterSize = 3 }, table.Columns.Keys.Select(Series.Config).ToArray());

        Assert.Equal(2, clusters.Count);
        Assert.Contains(clusters.Values, c => c.SequenceEqual(["calm0", "calm1", "calm2", "calm3"]));
        Assert.Contains(clusters.Values, c => c.SequenceEqual(["wild0", "wild1", "wild2", "wild3"]));
    }
}
