/*
 * Base record for a strategy row: identity, type flags, position, side, activity flags and the
 * node it runs on. It also maps the running state to a text colour that StrategyContainer.GetStyle
 * uses for its running column.
 */
using MudBlazor;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Lanrafen.Model.Core;
using SeldaTia.Component.Helpers;


namespace SeldaTia.Component.Containers
{
    public class StrategyData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public double TotalProfit { get; set; }
        public double Profit { get; set; }
        public string Instruments { get; set; }

        public string StrategyType { get; set; }

        public bool SyntheticStrategy {get; set; }
        public bool BasketStrategy { get; set; }
        public bool VirtualStrategy { get; set; }
        public bool PortfolioStrategy { get; set; }

        public double Position { get; set; }

        public Side Side { get; set; }
        public bool BuyActive { get; set; }
        public bool SellActive { get; set; }
        public bool IsRunning {get;set;}
        public bool IsTimerQue { get; set; }
        public string Node { get; set; }

        /// <summary>
        /// The timer-queue flag matters only while running. A running, queued strategy is amber, a
        /// running one is green, and a stopped one is gray whatever IsTimerQue holds.
        /// </summary>
        public string GetRunningtColor()
        {
            if (IsRunning)
            {
                if (IsTimerQue)
                    return "#FFCC66";
                else
                    return "#3dde38";
            }

            return Colors.Gray.Lighten1;
        }
    }
}
