/*
 * Supplies two fixed parameter sets for cross-sectional momentum and copies one onto a caller's
 * list of StrategyParameter objects. ApplyToParameters gets a newly built CSMOMPreset from
 * TryGetPreset, then passes each of its values, keyed by name, to one of four typed setters. Each
 * setter writes one typed field (StringData, IntData, DoubleData or BoolData) on the matching
 * parameter object in place. The list is never added to, removed from or reordered, and parameters
 * whose keys are not named here keep their values.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Model.Configs
{
    /// <summary>
    /// Immutable parameter set for one cross-sectional momentum preset; the list-valued settings
    /// are stored as comma-separated strings.
    /// </summary>
    public sealed class CSMOMPreset
    {
        /// <summary>
        /// Comma-separated list of periods, for example "20,60,120" for Crypto and "40,100,200" for
        /// Equity.
        /// </summary>
        public string LookbackPeriods { get; init; }

        /// <summary>
        /// Each entry is a fast/slow pair separated by "/", with pairs separated by commas.
        /// </summary>
        public string EwmacPeriods { get; init; }

        public string BreakoutPeriods { get; init; }

        /// <summary>
        /// Written to the "RebalanceFrequency" key, so the Hours suffix exists only in this
        /// property name.
        /// </summary>
        public int RebalanceFrequencyHours { get; init; }

        /// <summary>
        /// Written to the "VolatilityPeriod" key without the Days suffix.
        /// </summary>
        public int VolatilityPeriodDays { get; init; }

        /// <summary>
        /// Written to the "LongList" key; both presets use the same count for the long and short
        /// sides (5 and 5, 7 and 7).
        /// </summary>
        public int LongListCount { get; init; }

        public int ShortListCount { get; init; }

        /// <summary>
        /// Set to 0.9 for Crypto and 0.95 for Equity.
        /// </summary>
        public double SignalInertiaAlpha { get; init; }

        public double VolFloorFraction { get; init; }

        /// <summary>
        /// Zero in both presets, so any floor at present comes from VolFloorFraction alone.
        /// </summary>
        public double VolFloorAbsolute { get; init; }

        public int RankBuffer { get; init; }

        public int MinHoldBars { get; init; }

        /// <summary>
        /// Comma-separated edges in ascending order, symmetric about zero in both presets;
        /// "-2,-0.5,0.5,2" gives four edges.
        /// </summary>
        public string SignalBucketEdges { get; init; }

        public double MlGateThreshold { get; init; }

        public double MlScaleDivisor { get; init; }

        public double ForecastClip { get; init; }

        public double LookbackRankWeight { get; init; }

        /// <summary>
        /// Both presets pair this with RsiLower symmetrically about 50: 75/25 for Crypto and 70/30
        /// for Equity.
        /// </summary>
        public double RsiUpper { get; init; }

        public double RsiLower { get; init; }

        public double RsiPenalty { get; init; }

        /// <summary>
        /// False in both presets.
        /// </summary>
        public bool UseRsiEntryFilter { get; init; }

        public bool UseLookbackForRanking { get; init; }
    }

    /// <summary>
    /// Holds no state; both presets are built from literals on each call.
    /// </summary>
    public static class CSMOMPresets
    {
        /// <summary>
        /// Returns a fresh preset for Crypto or Equity; None and any other value give false with
        /// a null result.
        /// </summary>
        public static bool TryGetPreset(StrategyParameterPreset preset, out CSMOMPreset data)
        {
            // There is no default branch, so every value other than Crypto and Equity reaches the
            // shared failure path at the end.
            switch (preset)
            {
                case StrategyParameterPreset.Crypto:
                    // A new object is built on each call, so callers never share or change a
                    // common instance.
                    data = new CSMOMPreset
                    {
                        LookbackPeriods = "20,60,120",
                        EwmacPeriods = "8/32,16/64,32/128",
                        BreakoutPeriods = "30,60,120",
                        RebalanceFrequencyHours = 24,
                        VolatilityPeriodDays = 30,
                        LongListCount = 5,
                        ShortListCount = 5,
                        SignalInertiaAlpha = 0.9,
                        VolFloorFraction = 0.2,
                        VolFloorAbsolute = 0d,
                        RankBuffer = 2,
                        MinHoldBars = 6,
                        SignalBucketEdges = "-2,-0.5,0.5,2",
                        MlGateThreshold = 1.2,
                        MlScaleDivisor = 2.5,
                        ForecastClip = 20d,
                        LookbackRankWeight = 0.05,
                        RsiUpper = 75d,
                        RsiLower = 25d,
                        RsiPenalty = 15d,
                        UseRsiEntryFilter = false,
                        UseLookbackForRanking = true
                    };
                    return true;
                // Compared with Crypto, Equity uses longer lookback, breakout and volatility
                // windows, rebalances half as often, holds 12 bars instead of 6 and lists 7 names
                // per side instead of 5.
                case StrategyParameterPreset.Equity:
                    data = new CSMOMPreset
                    {
                        LookbackPeriods = "40,100,200",
                        EwmacPeriods = "16/64,32/128",
                        BreakoutPeriods = "60,120,240",
                        RebalanceFrequencyHours = 48,
                        VolatilityPeriodDays = 60,
                        LongListCount = 7,
                        ShortListCount = 7,
                        SignalInertiaAlpha = 0.95,
                        VolFloorFraction = 0.4,
                        VolFloorAbsolute = 0d,
                        RankBuffer = 3,
                        MinHoldBars = 12,
                        SignalBucketEdges = "-1.5,-0.4,0.4,1.5",
                        MlGateThreshold = 1d,
                        MlScaleDivisor = 2d,
                        ForecastClip = 15d,
                        LookbackRankWeight = 0.1,
                        RsiUpper = 70d,
                        RsiLower = 30d,
                        RsiPenalty = 20d,
                        UseRsiEntryFilter = false,
                        UseLookbackForRanking = true
                    };
                    return true;
                // Breaks out to the same null-and-false result as an unknown value.
                case StrategyParameterPreset.None:
                    break;
            }
            // The out parameter must be assigned on every path that returns, so failure paths set
            // it to null explicitly.
            data = null;
            return false;
        }

        /// <summary>
        /// Writes the preset onto existing parameters by key and returns false on an empty list or
        /// a preset without data.
        /// </summary>
        public static bool ApplyToParameters(List<StrategyParameter> parameters, StrategyParameterPreset preset)
        {
            // A null or empty list is rejected before the preset is looked up, so nothing is built
            // for it.
            if (parameters == null || parameters.Count == 0)
                return false;

            if (!TryGetPreset(preset, out CSMOMPreset data) || data == null)
                return false;

            // Keys must match the parameter keys exactly; note the "Data" suffixes, which differ
            // from the property names.
            SetString(parameters, "LookBackPeriodData", data.LookbackPeriods);
            SetString(parameters, "EwmacPeriods", data.EwmacPeriods);
            SetString(parameters, "BreakoutPeriods", data.BreakoutPeriods);
            // Four integer keys drop the unit or Count suffix of their property:
            // RebalanceFrequency, VolatilityPeriod, LongList and ShortList.
            SetInt(parameters, "RebalanceFrequency", data.RebalanceFrequencyHours);
            SetInt(parameters, "VolatilityPeriod", data.VolatilityPeriodDays);
            SetInt(parameters, "LongList", data.LongListCount);
            SetInt(parameters, "ShortList", data.ShortListCount);
            SetDouble(parameters, "SignalInertiaAlpha", data.SignalInertiaAlpha);
            SetDouble(parameters, "VolFloorFraction", data.VolFloorFraction);
            SetDouble(parameters, "VolFloorAbsolute", data.VolFloorAbsolute);
            SetInt(parameters, "RankBuffer", data.RankBuffer);
            SetInt(parameters, "MinHoldBars", data.MinHoldBars);
            SetString(parameters, "SignalBucketEdgesData", data.SignalBucketEdges);
            SetDouble(parameters, "MlGateThreshold", data.MlGateThreshold);
            SetDouble(parameters, "MlScaleDivisor", data.MlScaleDivisor);
            SetDouble(parameters, "ForecastClip", data.ForecastClip);
            SetDouble(parameters, "LookbackRankWeight", data.LookbackRankWeight);
            SetDouble(parameters, "RsiUpper", data.RsiUpper);
            SetDouble(parameters, "RsiLower", data.RsiLower);
            SetDouble(parameters, "RsiPenalty", data.RsiPenalty);
            SetBool(parameters, "UseRsiEntryFilter", data.UseRsiEntryFilter);
            SetBool(parameters, "UseLookbackForRanking", data.UseLookbackForRanking);
            // True means only that the list was non-empty and the preset had data; it does not
            // mean that any key matched or that any value was written.
            return true;
        }

        /// <summary>
        /// Unknown keys are skipped silently, and only the first parameter with a matching key is
        /// updated.
        /// </summary>
        private static void SetString(List<StrategyParameter> parameters, string key, string value)
        {
            // Keys are matched with exact, case-sensitive string equality, so "LookbackPeriodData"
            // would not match "LookBackPeriodData".
            var parameter = parameters.FirstOrDefault(x => x.Key == key);
            if (parameter == null)
                return;

            // A null value is stored as an empty string.
            parameter.StringData = value ?? string.Empty;
        }

        /// <summary>
        /// Writes IntData on whatever parameter has the key, without checking which data field that
        /// parameter actually uses.
        /// </summary>
        private static void SetInt(List<StrategyParameter> parameters, string key, int value)
        {
            var parameter = parameters.FirstOrDefault(x => x.Key == key);
            if (parameter == null)
                return;

            parameter.IntData = value;
        }

        /// <summary>
        /// Same first-match lookup as SetString; the double is written to DoubleData as is, with no
        /// range check.
        /// </summary>
        private static void SetDouble(List<StrategyParameter> parameters, string key, double value)
        {
            var parameter = parameters.FirstOrDefault(x => x.Key == key);
            if (parameter == null)
                return;

            parameter.DoubleData = value;
        }

        /// <summary>
        /// Same lookup; a missing key leaves the flag unchanged instead of setting it to false.
        /// </summary>
        private static void SetBool(List<StrategyParameter> parameters, string key, bool value)
        {
            var parameter = parameters.FirstOrDefault(x => x.Key == key);
            if (parameter == null)
                return;

            parameter.BoolData = value;
        }
    }
}
