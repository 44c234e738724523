using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Analytics.IntegrationEngines
{
    public class DTWClustering
    {
        private readonly Random random;

        public List<List<double>> TimeSeriesData { get; set; }
        public int NumberOfClusters { get; set; }

        public DTWClustering(List<List<double>> timeSeriesData, int numberOfClusters, Random random = null)
        {
            if (timeSeriesData == null || !timeSeriesData.Any() || timeSeriesData.Any(ts => ts == null || !ts.Any()))
            {
                throw new ArgumentException("TimeSeriesData must contain non-empty series.");
            }
            TimeSeriesData = timeSeriesData;
            NumberOfClusters = numberOfClusters;
            this.random = random ?? new Random();
        }

        public Tuple<List<List<double>>, List<int>> RunDTWClustering(int maxIterations = 100, double tolerance = 0.0001)
        {
            // Step 1: Initialize centroids
            var centroids = InitializeCentroids();
            // Returned as null when maxIterations is 0 or less.
            List<int> assignments = null;

            // Step 2: Iterate until convergence or maximum iterations are reached
            for (int iter = 0; iter < maxIterations; iter++)
            {
                // Assign time series to the nearest cluster
                assignments = ClusterAssignments(centroids);

                // Update centroids by reassigning to the cluster members
                var newCentroids = UpdateCentroids(assignments);

                // Compute the distance between old and new centroids to check for convergence
                double centroidDistance = 0;

                if (centroids.Count != newCentroids.Count)
                {
                    throw new InvalidOperationException("The number of centroids and newCentroids do not match.");
                }

                // Uses the same warping distance as assignment, so the tolerance is in units of
                // summed absolute differences.
                for (int i = 0; i < centroids.Count; i++)
                {
                    centroidDistance += DTWDistance(centroids[i], newCentroids[i]);
                }

                // Check for convergence
                centroids = newCentroids;

                if (centroidDistance < tolerance)
                {
                    break;
                }
            }

            // Step 3: Return final centroids and assignments
            return Tuple.Create(centroids, assignments);
        }

        public List<List<double>> InitializeCentroids()
        {
            // Random initialization by selecting k random distinct series as centroids
            return Enumerable.Range(0, TimeSeriesData.Count)
                        .OrderBy(_ => random.Next())
                        .Take(NumberOfClusters)
                        .ToList()
                        .Select(i => TimeSeriesData[i])
                        .ToList();
        }

        /// <summary>
        /// Each series takes the first closest centroid; DTW lets series of different lengths be
        /// compared.
        /// </summary>
        public List<int> ClusterAssignments(List<List<double>> centroids)
        {
            var assignments = new List<int>();

            foreach (var ts in TimeSeriesData)
            {
                double minDistance = double.MaxValue;
                int bestCluster = -1;

                for (int i = 0; i < centroids.Count; i++)
                {
                    double distance = DTWDistance(ts, centroids[i]);
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        bestCluster = i;
                    }
                }

                assignments.Add(bestCluster);
            }

            return assignments;
        }

        public List<List<double>> UpdateCentroids(List<int> assignments)
        {
            List<List<double>> newCentroids = new List<List<double>>(NumberOfClusters);

            // Cluster indices outside 0 to NumberOfClusters-1 in assignments are ignored.
            for (int cluster = 0; cluster < NumberOfClusters; cluster++)
            {
                // Collect all time series points in the current cluster
                var clusterMembers = TimeSeriesData
                    .Where((ts, idx) => assignments[idx] == cluster)
                    .ToList();

                if (clusterMembers.Count > 0)
                {
                    // Compute the median of the assigned time series for this cluster
                    var median = MedianTimeSeries(clusterMembers);
                    newCentroids.Add(median);
                }
                else
                {
                    // Handle empty clusters by reinitializing with a random data point
                    newCentroids.Add(TimeSeriesData[random.Next(TimeSeriesData.Count)]);
                }
            }

            return newCentroids;
        }

        private List<double> MedianTimeSeries(List<List<double>> clusterMembers)
        {
            // Get the number of time steps (the longest member; shorter series count only where they have values)
            int numTimeSteps = clusterMembers.Max(ts => ts.Count);
            List<double> medianSeries = new List<double>(numTimeSteps);

            // Compute the median at each time step
            for (int t = 0; t < numTimeSteps; t++)
            {
                var sortedValues = clusterMembers
                    .Where(ts => t < ts.Count)
                    .Select(ts => ts[t])
                    .OrderBy(x => x)
                    .ToList();

                // For 4 sorted values, index 1 and index 2 are averaged; for 3 values, index 1 is
                // taken.
                int mid = sortedValues.Count / 2;
                double median = sortedValues.Count % 2 != 0
                    ? sortedValues[mid]
                    : (sortedValues[(sortedValues.Count - 1) / 2] + sortedValues[mid]) / 2;

                medianSeries.Add(median);
            }

            return medianSeries;
        }

        public double DTWDistance(List<double> series1, List<double> series2)
        {
            int n = series1.Count;
            int m = series2.Count;
            // Row and column 0 are padding so that every cell has three predecessors.
            var dtw = new double[n + 1, m + 1];

            // Infinite borders force every path to start at cell (0,0).
            for (int i = 1; i <= n; i++) dtw[i, 0] = double.PositiveInfinity;
            for (int j = 1; j <= m; j++) dtw[0, j] = double.PositiveInfinity;

            // If either series is empty the result is infinity.
            dtw[0, 0] = 0;

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    double cost = Math.Abs(series1[i - 1] - series2[j - 1]);

                    // Compute the minimum cost path
                    dtw[i, j] = cost + Math.Min(Math.Min(dtw[i - 1, j], dtw[i, j - 1]), dtw[i - 1, j - 1]);
                }
            }

            // An unnormalized sum, so longer series produce larger distances.
            return dtw[n, m];
        }
    }
}
