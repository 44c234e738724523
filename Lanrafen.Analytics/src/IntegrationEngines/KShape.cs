/*
 * Clusters time series by shape, comparing them by one minus their cosine similarity, which
 * ignores positive scaling. RunKShape starts from randomly picked distinct series as centroids. It
 * then repeatedly assigns each series to its nearest centroid and rebuilds each centroid by
 * rotating members into alignment, z-normalizing the result. It stops when the summed centroid
 * movement falls below the tolerance or the iteration limit is reached. NormalizeAllTimeSeries
 * rewrites the shared series list in place and RunKShape never calls it, so callers run it first
 * if they want normalized input.
 */
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Analytics.IntegrationEngines
{
    public class KShape
    {
        private readonly Random random;

        public List<List<double>> TimeSeriesData { get; set; }
        public int NumberOfClusters { get; set; }

        public KShape(List<List<double>> timeSeriesData, int numberOfClusters, Random random = null)
        {
            if (timeSeriesData == null || !timeSeriesData.Any() || timeSeriesData.Any(ts => ts == null || !ts.Any()))
            {
                throw new ArgumentException("TimeSeriesData must contain non-empty series.");
            }
            TimeSeriesData = timeSeriesData;
            NumberOfClusters = numberOfClusters;
            this.random = random ?? new Random();
        }

        /// <summary>
        /// Rotates cyclically, so element i lands at (i + steps) % Count. For example, [1,2,3]
        /// shifted by 1 becomes [3,1,2], and every slot is overwritten.
        /// </summary>
        private static List<double> ShiftRight(List<double> timeSeries, int steps)
        {
            List<double> shifted = new List<double>(new double[timeSeries.Count]); // Start with zeros

            int effectiveSteps = steps % timeSeries.Count;

            for (int i = 0; i < timeSeries.Count; i++)
            {
                shifted[(i + effectiveSteps) % timeSeries.Count] = timeSeries[i];
            }

            return shifted;
        }

        /// <summary>
        /// Chains members rather than averaging them. Each later member is rotated to the shift
        /// closest to the current centroid and then replaces it, so the result is the last member,
        /// aligned. A one-member cluster returns that member unchanged.
        /// </summary>
        private List<double> AlignCentroid(List<List<double>> clusterMembers)
        {
            var centroid = clusterMembers[0];

            for (int i = 1; i < clusterMembers.Count; i++)
            {
                // The shift with the smallest distance wins, and ties keep the earlier shift.
                double bestDistance = double.MaxValue;
                List<double> alignedSeries = null;

                // Test all possible shifts
                for (int shift = 0; shift < centroid.Count; shift++)
                {
                    var shifted = ShiftRight(clusterMembers[i], shift);
                    double distance = ShapeBasedDistance(centroid, shifted);

                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        alignedSeries = shifted;
                    }
                }

                // Use the best-aligned series as the new centroid
                centroid = alignedSeries;
            }

            return centroid;
        }

        /// <summary>
        /// assignments must be indexed like TimeSeriesData, with one entry per series. Empty
        /// clusters are reseeded with a random series, so NumberOfClusters centroids come back,
        /// each z-normalized.
        /// </summary>
        public List<List<double>> UpdateCentroids(List<int> assignments)
        {
            List<List<double>> newCentroids = new List<List<double>>(NumberOfClusters);

            for (int cluster = 0; cluster < NumberOfClusters; cluster++)
            {
                var clusterMembers = TimeSeriesData
                    .Where((ts, idx) => assignments[idx] == cluster)
                    .ToList();

                if (clusterMembers.Count > 0)
                {
                    newCentroids.Add(AlignCentroid(clusterMembers));
                }
                else
                {
                    newCentroids.Add(TimeSeriesData[random.Next(TimeSeriesData.Count)]);
                }
            }

            return newCentroids.Select(centroid => Normalize(centroid)).ToList();
        }

        /// <summary>
        /// Replaces entries of the list given to the constructor, so the caller's list sees the
        /// normalized series too.
        /// </summary>
        public void NormalizeAllTimeSeries()
        {
            for (int i = 0; i < TimeSeriesData.Count; i++)
            {
                TimeSeriesData[i] = Normalize(TimeSeriesData[i]);
            }
        }

        /// <summary>
        /// Z-normalizes with MathNet's mean and sample standard deviation; for example, [1,2,3] has
        /// mean 2 and deviation 1, giving [-1,0,1].
        /// </summary>
        private List<double> Normalize(List<double> timeSeries)
        {
            double mean = timeSeries.Mean();
            double stdDev = timeSeries.StandardDeviation();
            // Written as !(stdDev > 0) so that a NaN deviation, as for a single value, also
            // returns the input unchanged.
            if (!(stdDev > 0))
            {
                // Return the original time series if the standard deviation is not positive
                return timeSeries;
            }
            return timeSeries.Select(x => (x - mean) / stdDev).ToList();
        }

        /// <summary>
        /// Returns a value from 0 to 2: [1,2] and [2,4] give 1 - 10/10 = 0, and [1,0] and [0,1]
        /// give 1. Zip pairs values only up to the shorter series, while each sum of squares uses
        /// its full length.
        /// </summary>
        private double ShapeBasedDistance(List<double> ts1, List<double> ts2)
        {
            double numerator = ts1.Zip(ts2, (a, b) => a * b).Sum();
            double denominator1 = ts1.Sum(x => x * x);
            double denominator2 = ts2.Sum(x => x * x);

            // A series of all zeros scores 1, the same as an orthogonal pair.
            if (!(denominator1 * denominator2 > 0)) return 1.0; // Avoid division by zero

            return 1 - (numerator / Math.Sqrt(denominator1 * denominator2));
        }

        public List<List<double>> InitializeCentroids()
        {
            // Random initialization by selecting k random distinct series as centroids
            List<List<double>> centroids = new List<List<double>>();

            // Shuffles the indices and keeps the first NumberOfClusters, so the picks are distinct
            // and are the data lists themselves. If k exceeds the series count, fewer centroids
            // come back and the count check in RunKShape throws on the first pass.
            foreach (var randomIndex in Enumerable.Range(0, TimeSeriesData.Count).OrderBy(_ => random.Next()).Take(NumberOfClusters).ToList())
            {
                centroids.Add(TimeSeriesData[randomIndex]);
            }

            return centroids;
        }

        public List<int> ClusterAssignments(List<List<double>> centroids)
        {
            var assignments = new List<int>();

            foreach (var ts in TimeSeriesData)
            {
                double minDistance = double.MaxValue;
                int bestCluster = -1;

                // The strict comparison below sends ties to the lowest-numbered centroid, and a
                // series gets -1 when there are no centroids.
                for (int i = 0; i < centroids.Count; i++)
                {
                    double distance = ShapeBasedDistance(ts, centroids[i]);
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

        /// <summary>
        /// The returned assignments were computed against the centroids before the last update.
        /// With maxIterations 0, assignments is null and the centroids are the raw initial picks.
        /// </summary>
        public Tuple<List<List<double>>, List<int>> RunKShape(int maxIterations = 100, double tolerance = 0.0001)
        {
            // Step 1: Initialize centroids
            List<List<double>> centroids = InitializeCentroids();
            List<int> assignments = null;

            // Step 2: Iterate until convergence or maximum iterations are reached
            for (int iter = 0; iter < maxIterations; iter++)
            {
                // Assign points to the nearest cluster
                assignments = ClusterAssignments(centroids);

                // Update centroids
                var newCentroids = UpdateCentroids(assignments);

                // Compute the distance between old and new centroids to check for convergence
                double centroidDistance = 0;

                if (centroids.Count != newCentroids.Count)
                {
                    throw new InvalidOperationException("The number of centroids and newCentroids do not match.");
                }

                for (int i = 0; i < centroids.Count; i++)
                {
                    centroidDistance += ShapeBasedDistance(centroids[i], newCentroids[i]);
                }

                // Check for convergence
                centroids = newCentroids;

                // The tolerance bounds the total over all centroids, not each one separately.
                if (centroidDistance < tolerance)
                {
                    break;
                }
            }

            // Step 3: Return final centroids and assignments
            return Tuple.Create(centroids, assignments);
        }
    }
}
