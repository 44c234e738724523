/*
 * Wraps a two-dimensional coordinate, with an optional name, so the Dbscan library can read it
 * through IPointData. Points come either from a synthetic ring layout or from parallel lists of
 * keys and coordinate pairs.
 */
using Dbscan;
using System;
using System.Collections.Generic;

namespace Lanrafen.Analytics.IntegrationEngines
{
    class DBClusterPoint : IPointData
    {
        private readonly Point _point;

        public string Name { get; }

        public DBClusterPoint(double X, double Y)
        {
            _point = new Point(X, Y);
        }

        public DBClusterPoint(string name, double X, double Y)
        {
            _point = new Point(X, Y);
            Name = name;
        }

        public Point Point => _point;

        /// <summary>
        /// Lays out 6 columns by 5 rows of centres. Integer division makes the spacing 4, so cx
        /// runs from -11 to 9 and cy from -8 to 8, while the radius shrinks from 1.25 to 0.25 by
        /// row. Each centre gets c points around it, so column 0 holds bare centres and the set has
        /// 105 points.
        /// </summary>
        public static List<DBClusterPoint> BuildRingDataset()
        {
            var points = new List<DBClusterPoint>();

            int numClusters = 6;
            int numRings = 5;

            for (int c = 0; c < numClusters; c++)
            {
                for (int r = 0; r < numRings; r++)
                {
                    int n = c;
                    double radius = 1.25 - r * 0.25;

                    int cx = -15 + ((30 / (numClusters + 1)) * (c + 1));
                    int cy = -12 + ((24 / (numRings + 1)) * (r + 1));

                    points.Add(new DBClusterPoint(cx, cy));

                    for (int t = 0; t < n; t++)
                    {
                        double x = cx + radius * Math.Sin(2 * Math.PI * t / n);
                        double y = cy + radius * Math.Cos(2 * Math.PI * t / n);

                        points.Add(new DBClusterPoint(x, y));
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// keys needs at least as many entries as points, and each coordinate array needs two
        /// values; any further values are ignored.
        /// </summary>
        public static List<DBClusterPoint> Create(List<string> keys, IList<double[]> points)
        {
            var dbPoints = new List<DBClusterPoint>();

            for (int i = 0; i < points.Count; i++)
            {
                double[] point = points[i];
                dbPoints.Add(new DBClusterPoint(keys[i], point[0], point[1]));
            }
            return dbPoints;
        }
    }
}
