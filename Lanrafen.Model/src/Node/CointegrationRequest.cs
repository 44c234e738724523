/*
 * Parameters for a cointegration run on a node: the symbols, an optional start and end, and
 * clustering and test settings. Defaults include a bucket size of 60, lag 5, offset 1.25 and
 * epsilon 0.1.
 */
using System;
using System.Text.Json;

namespace Lanrafen.Model.Node;

public class CointegrationRequest
{
    public string NodeName { get; set; }
    public string[] Symbols { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    public string DistanceFunction { get; set; }
    public int NumberOfClusters { get; set; }
    public int BucketSize { get; set; } = 60;
    public int JohansonLag { get; set; } = 5;
    public double OffSet { get; set; } = 1.25;
    public int MinPoints { get; set; } = 15;
    public int MinClusterSize { get; set; } = 5;
    public double Epsilon { get; set; } = 0.1;
}
