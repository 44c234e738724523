/*
 * Holds tunable settings with defaults for a candidate-filtering pass. Nothing here validates or
 * reads them, so any range checks fall to the code that consumes an instance.
 */
using Lanrafen.Analytics.Helpers;
using Lanrafen.Model.App;
using System.Text.Json;

namespace Lanrafen.Analytics.CandidateEngine
{
    public class CandidateFilterConfig
    {
        public int CorrelationTopN { get; set; } = 50;
        public int ElasticNetMaxNeighbors { get; set; } = 15;
        public double ElasticNetLambda { get; set; } = 0.015;
        public double ElasticNetAlpha { get; set; } = 0.5;
        public int ElasticNetMaxIterations { get; set; } = 80;
        public double ElasticNetTolerance { get; set; } = 0.0001;

        public bool ElasticNetScaleBySqrtN { get; set; } = true;
        /// <summary>
        /// The collection expression runs once per instance, so each new config gets its own array,
        /// and changing one instance's windows leaves the others untouched.
        /// </summary>
        public int[] LookbackWindowsDays { get; set; } = [5, 10, 20];
        public int StabilityMinWindows { get; set; } = 2;
        public int TripletNeighborLimit { get; set; } = 12;
        public int MaxTripletCandidates { get; set; } = 5000;
        public int MaxBasketSeeds { get; set; } = 400;
        public int ModelingReturnBars { get; set; } = 15;
        public int DataBucketMinutes { get; set; } = 60;

        public double MinMedianTurnover { get; set; } = 100_000;
        public double MaxSpreadThreshold { get; set; } = 0.05;
        public double MinDataCompleteness { get; set; } = 0.99;     // Allow 1% missing for high-frequency
    }
}
