/*
 * Groups numeric series by Euclidean distance with k-means. RunKMeans seeds the centroids with
 * randomly chosen input series, then repeats two steps: it assigns each series to its nearest
 * centroid and recomputes each centroid as the element-wise mean of its members. It stops when the
 * summed centroid movement drops below tolerance or when maxIterations is reached. Seeding and the
 * refilling of empty clusters share one Random, so passing a seeded instance makes runs
 * repeatable. NormalizeAllTimeSeries replaces the stored series in place and affects clustering
 * only if it is called before RunKMeans.
 */
using MathNet.Numerics.Statistics;

namespace Lanrafen.Analytics.IntegrationEngines
{
    public class KMeansClustering
    {
        public List<List<double>> TimeSeriesData { get; set; }
        public int NumberOfClusters { get; set; }
        private readonly Random random;

        public KMeansClustering(List<List<double>> timeSeriesData, int numberOfClusters, Random? random = null)
        {
            // Rejects a null or empty list and any null or empty series; NumberOfClusters is not
            // checked here.
            if (timeSeriesData == null || !timeSeriesData.Any() || timeSeriesData.Any(ts => ts == null || !ts.Any()))
                throw new ArgumentException("TimeSeriesData must contain non-empty series.");
            TimeSeriesData = timeSeriesData;
            NumberOfClusters = numberOfClusters;
            this.random = random ?? new Random();
        }

        public Tuple<List<List<double>>, List<int>> RunKMeans(int maxIterations = 100, double tolerance = 0.0001)
        {
            var centroids = InitializeCentroids();
            // Stays null if maxIterations is zero or less, because the loop then never runs.
            List<int> assignments = null;

            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                assignments = ClusterAssignments(centroids);
                var newCentroids = UpdateCentroids(assignments);
                // Total distance moved by all centroids. For example, moves of 0.00003 and 0.00005
                // sum to 0.00008, which is below the default 0.0001, so iteration stops. The
                // returned assignments were computed against the centroids from before this
                // update.
                double centroidDisplacement = centroids.Zip(newCentroids, (c, n) => EuclideanDistance(c, n)).Sum();
                centroids = newCentroids;

                if (centroidDisplacement < tolerance)
                    break;
            }
            return Tuple.Create(centroids, assignments);
        }

        private double EuclideanDistance(List<double> a, List<double> b)
        {
            // Zip stops at the shorter list, so series of different lengths are compared on their
            // common prefix only.
            return Math.Sqrt(a.Zip(b, (x, y) => Math.Pow(x - y, 2)).Sum());
        }

        /// <summary>
        /// Shuffling the indices by random keys and taking the first NumberOfClusters picks
        /// distinct series, up to the number available.
        /// </summary>
        private List<List<double>> InitializeCentroids()
        {
            // Randomly select initial centroids
            return Enumerable.Range(0, TimeSeriesData.Count)
                .OrderBy(_ => random.Next())
                .Take(NumberOfClusters)
                .Select(i => TimeSeriesData[i])
                .ToList();
        }

        /// <summary>
        /// OrderBy is stable, so a distance tie between centroids goes to the lower index.
        /// </summary>
        private List<int> ClusterAssignments(List<List<double>> centroids)
        {
            // Assign each time series to the closest centroid
            return TimeSeriesData.Select(ts => 
                Enumerable.Range(0, centroids.Count)
                .Select(idx => new { Index = idx, Distance = EuclideanDistance(ts, centroids[idx]) })
                .OrderBy(x => x.Distance)
                .First().Index
            ).ToList();
        }

        private List<List<double>> UpdateCentroids(List<int> assignments)
        {
            return Enumerable.Range(0, NumberOfClusters).Select(i =>
            {
                var cluster = TimeSeriesData.Where((ts, idx) => assignments[idx] == i).ToList();
                // An empty cluster takes a randomly chosen input series as its new centroid.
                if (!cluster.Any()) return TimeSeriesData[random.Next(TimeSeriesData.Count)];  // Randomly re-initialize an empty cluster
                // Sums the members element by element with Zip and divides by the member count; as
                // with the distance, the result keeps the length of the shortest member.
                return cluster.Aggregate((a, b) => a.Zip(b, (x, y) => x + y).ToList()).Select(x => x / cluster.Count).ToList();
            }).ToList();
        }

        public void NormalizeAllTimeSeries()
        {
            for (int index = 0; index < TimeSeriesData.Count; index++)
            {
                TimeSeriesData[index] = Normalize(TimeSeriesData[index]);
            }
        }

        private List<double> Normalize(List<double> timeSeries)
        {
            double mean = MathNet.Numerics.Statistics.Statistics.Mean(timeSeries);
            // A constant series has zero deviation and is returned unchanged rather than scaled.
            double stdDev = MathNet.Numerics.Statistics.Statistics.StandardDeviation(timeSeries);
            
            if (stdDev > 0)  // Avoid division by zero
                return timeSeries.Select(x => (x - mean) / stdDev).ToList();
            else
                return timeSeries;  // Return original if stdDev is zero
        }
    }
}
