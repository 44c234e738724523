// Stand-in for the HdbscanSharp package (not served here): only the members Lanrafen.Analytics
// calls. HDBSCAN in its plainest working form: core distances from MinPoints, a minimum spanning
// tree of the mutual reachability distances, a condensed tree that keeps clusters of at least
// MinClusterSize, and the most stable clusters selected. Noise is labelled -1, clusters 1..k.
namespace HdbscanSharp.Distance
{
    public interface IDistanceCalculator<in T>
    {
        double ComputeDistance(T a, T b);
    }

    /// <summary>Cosine distance, 1 - cos(a, b). The two flags are accepted and not needed here.</summary>
    public sealed class CosineSimilarity(bool useCaching, bool usedWithMultipleThreads) : IDistanceCalculator<double[]>
    {
        public double ComputeDistance(double[] a, double[] b)
        {
            double dot = 0, na = 0, nb = 0;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                dot += a[i] * b[i];
                na += a[i] * a[i];
                nb += b[i] * b[i];
            }
            return na == 0 || nb == 0 ? 1 : 1 - dot / Math.Sqrt(na * nb);
        }
    }
}

namespace HdbscanSharp.Runner
{
    using HdbscanSharp.Distance;

    public sealed class HdbscanParameters<T>
    {
        public T[] DataSet { get; set; }
        public int MinPoints { get; set; }
        public int MinClusterSize { get; set; }
        /// <summary>
        /// CacheDistance and MaxDegreeOfParallelism are never read in this stub. Its Run always
        /// builds the full n-by-n distance matrix on a single thread, whereas HdbscanSharp uses
        /// them to decide whether distances are cached and how many threads compute them.
        /// </summary>
        public bool CacheDistance { get; set; }
        public int MaxDegreeOfParallelism { get; set; }
        public IDistanceCalculator<T> DistanceFunction { get; set; }
    }

    public sealed class HdbscanResult
    {
        public int[] Labels { get; init; }
    }

    public static class HdbscanRunner
    {
        public static HdbscanResult Run<T>(HdbscanParameters<T> parameters)
        {
            var data = parameters.DataSet;
            int n = data.Length;
            var labels = Enumerable.Repeat(-1, n).ToArray();
            if (n < 2) return new HdbscanResult { Labels = labels };

            var d = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    d[i, j] = d[j, i] = parameters.DistanceFunction.ComputeDistance(data[i], data[j]);

            // Core distance: distance to the MinPoints-th nearest other point.
            int k = Math.Clamp(parameters.MinPoints, 1, n - 1);
            var core = Enumerable.Range(0, n)
                .Select(i => Enumerable.Range(0, n).Where(j => j != i).Select(j => d[i, j]).OrderBy(x => x).ElementAt(k - 1))
                .ToArray();
            double Reach(int i, int j) => Math.Max(d[i, j], Math.Max(core[i], core[j]));

            // Prim's minimum spanning tree on mutual reachability.
            var edges = new List<(int a, int b, double w)>();
            var inTree = new bool[n];
            var best = Enumerable.Repeat(double.MaxValue, n).ToArray();
            var from = new int[n];
            inTree[0] = true;
            for (int j = 1; j < n; j++) { best[j] = Reach(0, j); from[j] = 0; }
            for (int step = 1; step < n; step++)
            {
                int next = -1;
                for (int j = 0; j < n; j++)
                    if (!inTree[j] && (next < 0 || best[j] < best[next])) next = j;
                inTree[next] = true;
                edges.Add((from[next], next, best[next]));
                for (int j = 0; j < n; j++)
                    if (!inTree[j] && Reach(next, j) < best[j]) { best[j] = Reach(next, j); from[j] = next; }
            }

            // Single-linkage hierarchy: leaves 0..n-1, merges n..2n-2.
            var left = new int[2 * n - 1];
            var right = new int[2 * n - 1];
            var height = new double[2 * n - 1];
            var size = new int[2 * n - 1];
            var root = Enumerable.Range(0, 2 * n - 1).ToArray();
            int Find(int x) { while (root[x] != x) x = root[x] = root[root[x]]; return x; }
            for (int i = 0; i < n; i++) size[i] = 1;
            int node = n;
            foreach (var (a, b, w) in edges.OrderBy(e => e.w))
            {
                int ra = Find(a), rb = Find(b);
                left[node] = ra; right[node] = rb; height[node] = w;
                size[node] = size[ra] + size[rb];
                root[ra] = root[rb] = node;
                node++;
            }

            // Condensed tree: a split into two parts of at least MinClusterSize makes two clusters,
            // smaller parts fall out of the cluster they were in.
            int minSize = Math.Max(2, parameters.MinClusterSize);
            var birth = new List<double> { 0 };
            var parent = new List<int> { -1 };
            var stability = new List<double> { 0 };
            var hasChildren = new List<bool> { false };
            var fellFrom = new int[n];

            IEnumerable<int> Leaves(int x) => x < n ? new[] { x } : Leaves(left[x]).Concat(Leaves(right[x]));
            void FallOut(int x, int cluster, double lambda)
            {
                foreach (var p in Leaves(x))
                {
                    fellFrom[p] = cluster;
                    stability[cluster] += lambda - birth[cluster];
                }
            }
            int NewCluster(int of, double lambda)
            {
                birth.Add(lambda); parent.Add(of); stability.Add(0); hasChildren.Add(false);
                hasChildren[of] = true;
                return birth.Count - 1;
            }

            var stack = new Stack<(int x, int cluster)>();
            stack.Push((2 * n - 2, 0));
            while (stack.Count > 0)
            {
                var (x, cluster) = stack.Pop();
                if (x < n) { FallOut(x, cluster, double.MaxValue); continue; }
                double lambda = height[x] > 0 ? 1 / height[x] : double.MaxValue;
                int l = left[x], r = right[x];
                bool bigL = size[l] >= minSize, bigR = size[r] >= minSize;
                if (bigL && bigR)
                {
                    stability[cluster] += (lambda - birth[cluster]) * size[x];
                    stack.Push((l, NewCluster(cluster, lambda)));
                    stack.Push((r, NewCluster(cluster, lambda)));
                }
                else
                {
                    if (!bigL) FallOut(l, cluster, lambda); else stack.Push((l, cluster));
                    if (!bigR) FallOut(r, cluster, lambda); else stack.Push((r, cluster));
                }
            }

            // Excess of mass: keep a cluster unless its children together are more stable. The root
            // is never kept, so one cluster of everything is not reported.
            int count = birth.Count;
            var selected = new bool[count];
            var total = stability.ToArray();
            for (int c = count - 1; c > 0; c--)
            {
                double childSum = Enumerable.Range(c + 1, count - c - 1).Where(x => parent[x] == c).Sum(x => total[x]);
                if (hasChildren[c] && childSum > total[c]) total[c] = childSum;
                else selected[c] = true;
            }
            for (int c = 1; c < count; c++)
                for (int up = parent[c]; up > 0; up = parent[up])
                    if (selected[up]) { selected[c] = false; break; }

            var ids = new Dictionary<int, int>();
            for (int p = 0; p < n; p++)
                for (int c = fellFrom[p]; c > 0; c = parent[c])
                    if (selected[c])
                    {
                        labels[p] = ids.TryGetValue(c, out var id) ? id : ids[c] = ids.Count + 1;
                        break;
                    }
            return new HdbscanResult { Labels = labels };
        }
    }
}
