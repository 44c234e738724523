// Stand-in for the Dbscan package (not served here): only the members Lanrafen.Analytics calls.
// Plain DBSCAN on 2-D points with Euclidean distance.
namespace Dbscan;

public readonly record struct Point(double X, double Y);

public interface IPointData
{
    Point Point { get; }
}

public sealed class Cluster<T>
{
    public IReadOnlyList<T> Objects { get; init; }
}

public sealed class ClusterSet<T>
{
    public IReadOnlyList<Cluster<T>> Clusters { get; init; }
    public IReadOnlyList<T> UnclusteredObjects { get; init; }
}

public static class Dbscan
{
    public static ClusterSet<T> CalculateClusters<T>(IEnumerable<T> data, double epsilon, int minimumPointsPerCluster)
        where T : IPointData
    {
        var items = data.ToList();
        var label = new int[items.Count]; // 0 unvisited, -1 noise, k > 0 cluster k
        var clusters = new List<List<T>>();

        List<int> Neighbours(int i) => Enumerable.Range(0, items.Count)
            .Where(j => Distance(items[i].Point, items[j].Point) <= epsilon).ToList();

        for (int i = 0; i < items.Count; i++)
        {
            if (label[i] != 0) continue;
            var seeds = Neighbours(i);
            if (seeds.Count < minimumPointsPerCluster)
            {
                label[i] = -1;
                continue;
            }

            var members = new List<T>();
            clusters.Add(members);
            var id = clusters.Count;
            var queue = new Queue<int>(seeds);
            while (queue.Count > 0)
            {
                var j = queue.Dequeue();
                if (label[j] > 0) continue;
                var wasUnvisited = label[j] == 0;
                label[j] = id;
                members.Add(items[j]);
                if (!wasUnvisited) continue; // a former noise point joins as a border point
                var more = Neighbours(j);
                if (more.Count >= minimumPointsPerCluster)
                    foreach (var k in more.Where(k => label[k] <= 0)) queue.Enqueue(k);
            }
        }

        return new ClusterSet<T>
        {
            Clusters = clusters.Select(c => new Cluster<T> { Objects = c }).ToList(),
            UnclusteredObjects = items.Where((_, i) => label[i] < 0).ToList(),
        };
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
