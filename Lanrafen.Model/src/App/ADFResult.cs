/*
 * Holds one pair-test result between two symbols and groups such results into symbol baskets.
 * Every constructor passes its numeric inputs through SanitizeFinite or SanitizeRounded, so the
 * stored statistics are finite. NaN becomes a per-field fallback, and infinities become plus or
 * minus LargeFiniteValue. Pair then reads PValue, GFValue, SymbolA and SymbolB from a list of
 * these results to build one symbol array per anchor symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Model.App
{
    public class ADFResult
    {
        /// <summary>
        /// Get-only, so only the ten-argument constructor sets IdA and IdB; the other constructors
        /// leave them null.
        /// </summary>
        public string IdA { get; }
        public string IdB { get; }
        public string SymbolA { get; set; }
        public string SymbolB { get; set; }
        public double PValue { get; set; }
        public double GFValue { get; set; }
        public double EG { get; }
        public double CoRelationValue { get; set; }
        public double HurstComponent { get; set; }
        
        private const double LargeFiniteValue = 1e9;

        public ADFResult(string symA, string symB, double pVal, double gf)
        {
            SymbolA = symA;
            SymbolB = symB;
            // A NaN p-value falls back to 1.0 and a NaN fit value to 0.0, so an unusable test
            // fails Pair's filter unless its thresholds admit those values.
            PValue = SanitizeRounded(pVal, 3, 1.0);
            GFValue = SanitizeRounded(gf, 3, 0.0);
        }

        public double Score { get; set; }

        public double Hurst { get; set; }
        public double HalfLife { get; set; }

        public double Ssd { get; set; }

        public ADFResult(string symA, string symB, double pVal, double gf, double score)
        {
            SymbolA = symA;
            SymbolB = symB;
            PValue = SanitizeRounded(pVal, 3, 1.0);
            GFValue = SanitizeRounded(gf, 3, 0.0);
            Score = SanitizeRounded(score, 4, 0.0);
        }

        public ADFResult(string idA, string idB, string symA, string symB, double pVal, double gf, double score, double hurst, double halfLife, double ssd)
        {
            IdA = idA;
            IdB = idB;
            SymbolA = symA;
            SymbolB = symB;
            PValue = SanitizeRounded(pVal, 3, 1.0);
            GFValue = SanitizeRounded(gf, 3, 0.0);
            Score = SanitizeRounded(score, 4, 0.0);
            Hurst = SanitizeRounded(hurst, 4, 0.5);
            HalfLife = SanitizeRounded(halfLife, 2, LargeFiniteValue);
            Ssd = SanitizeFinite(ssd, LargeFiniteValue);
        }

        public ADFResult()
        {
        }

        private static double SanitizeRounded(double value, int digits, double fallback)
        {
            // Sanitizes before rounding, because Math.Round returns NaN and infinities unchanged.
            return Math.Round(SanitizeFinite(value, fallback), digits);
        }

        private static double SanitizeFinite(double value, double fallback)
        {
            if (double.IsNaN(value))
                return fallback;

            if (double.IsPositiveInfinity(value))
                return LargeFiniteValue;

            if (double.IsNegativeInfinity(value))
                return -LargeFiniteValue;

            return value;
        }

        public static Dictionary<string, string[]> Pair(List<ADFResult> results, double minGF, double minPValue)
        {
            Dictionary<string, string[]> result = new Dictionary<string, string[]>();

            var anchorGroups = results.Where(x => x.PValue <= minPValue && x.GFValue >= minGF)
                .GroupBy(x => x.SymbolA);

            foreach (var anchor in anchorGroups)
            {
                var queue = anchor.Select(x => x.SymbolB).ToList();
                // The anchor goes first, so each array starts with the SymbolA of its group.
                queue.Insert(0, anchor.Key);
                var isNew = true;
                foreach (var res in result)
                {
                    // Except yields the queue symbols missing from an existing array. If none are
                    // missing, the group is already covered: for example, queue [B, A] is skipped
                    // after [A, B, C] was added.
                    if (!queue.Except(res.Value).Any())
                    {
                        isNew = false;
                        break;
                    }
                }
                if (isNew)
                    result.Add($"{anchor.Key}, Count {queue.Count}", queue.ToArray());
            }
            return result;
        }
    }
}
