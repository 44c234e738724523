/*
 * Code-behind for a panel of JohansonResult rows that filters them by name and marks a row
 * significant when its test statistic exceeds the critical value for the chosen significance
 * level.
 */
using Lanrafen.Model.App;
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.Tests.Cointegration
{
    public partial class JohansonStatsPanel : ComponentBase
    {
        [Parameter] public IEnumerable<JohansonResult> Items { get; set; } = [];
        [Parameter] public double SignificanceLevel { get; set; } = 0.95;

        /// <summary>
        /// 查看 Eigen Values（特征值）详情的回调。
        /// </summary>
        [Parameter] public EventCallback<JohansonResult> OnShowEigen { get; set; }

        /// <summary>
        /// 查看 Demean 图表的回调。
        /// </summary>
        [Parameter] public EventCallback<JohansonResult> OnShowDemean { get; set; }

        private string _filterText = string.Empty;

        private IEnumerable<JohansonResult> FilteredItems
        {
            get
            {
                // Empty or whitespace-only text disables filtering. Otherwise, items with a null
                // Name are dropped because the comparison yields null rather than true.
                if (!string.IsNullOrWhiteSpace(_filterText))
                    return Items.Where(x =>
                        x.Name?.Contains(_filterText, StringComparison.OrdinalIgnoreCase) == true);
                return Items;
            }
        }

        private bool IsSignificant(JohansonResult result)
        {
            if (result == null) return false;
            var critical = GetCriticalValue(result);
            // The comparison is strictly greater, so a statistic equal to the critical value
            // counts as not significant.
            return result.TestStat > critical;
        }

        private double GetCriticalValue(JohansonResult result)
        {
            // Thresholds are checked from the highest down. For example, 0.97 fails the 0.99 test
            // but passes 0.95, so CriticalValue95 is used; anything below 0.95 uses
            // CriticalValue90.
            if (SignificanceLevel >= 0.99) return result.CriticalValue99;
            if (SignificanceLevel >= 0.95) return result.CriticalValue95;
            return result.CriticalValue90;
        }

        private static string GetColor(double test, double critic)
        {
            string baseColor = test > critic
                ? "rgba(94,234,212,0.4)"
                : "rgba(248,113,113,0.35)";
            return $"color:{baseColor}";
        }
    }
}
