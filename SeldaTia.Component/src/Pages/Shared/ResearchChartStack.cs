/*
 * Renders a vertical stack of ResearchChart components from a ChartStackModel, or a "No chart data
 * available." message when there are no panels. Each panel becomes one chart keyed by its panel
 * id, with a size class picked from that id and its per-series dictionaries passed as read-only
 * views. After each render the component builds a text fingerprint from the stack id, the sync
 * flags and the ordered panel ids. It calls the JavaScript researchCharts.registerStack function
 * only when that fingerprint differs from the last one stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared
{
    public class ResearchChartStack : ComponentBase
    {
        [Inject]
        private IJSRuntime Js { get; set; } = default!;

        [Parameter]
        public ChartStackModel Model { get; set; } = new();

        /// <summary>
        /// Fingerprint of the last stack registered in JavaScript. A real fingerprint always
        /// contains '|', so the empty start value never matches and the first render with panels
        /// always registers.
        /// </summary>
        private string _stackFingerprint = string.Empty;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // A null model, a null panel list and an empty list all show the placeholder text
            // instead of an empty container.
            if (Model == null || Model.Panels == null || Model.Panels.Count == 0)
            {
                __builder.OpenComponent<MudText>(0);
                __builder.AddComponentParameter(1, "Typo", Typo.button);
                __builder.AddComponentParameter(2, "Color", Color.Tertiary);
                __builder.AddAttribute(3, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(4, "No chart data available.");
                }));
                __builder.CloseComponent();
                return;
            }

            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "research-chart-stack");
            foreach (var panel in Model.Panels)
            {
                // All panels share sequence 7; the key makes a new panel id open a new chart.
                __builder.OpenComponent<SeldaTia.Component.Pages.Shared.ResearchChart>(7);
                __builder.SetKey(panel.PanelId);
                __builder.AddComponentParameter(8, "PanelId", panel.PanelId);
                __builder.AddComponentParameter(9, "Title", panel.Title);
                __builder.AddComponentParameter(10, "PanelClass", GetPanelClass(panel.PanelId));
                __builder.AddComponentParameter(11, "Series", panel.Series);
                // ToReadOnly builds a new dictionary on every render, so each child receives a new
                // dictionary object even when the model is unchanged.
                __builder.AddComponentParameter(12, "LineData", ToReadOnly(panel.LineDataBySeriesId));
                __builder.AddComponentParameter(13, "BandData", ToReadOnly(panel.BandDataBySeriesId));
                __builder.AddComponentParameter(14, "Markers", ToReadOnly(panel.MarkerDataBySeriesId));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // With no panels there is nothing to register, and the stored fingerprint is left as
            // it was.
            if (Model == null || Model.Panels == null || Model.Panels.Count == 0)
            {
                return;
            }

            string fingerprint = BuildStackFingerprint(Model);
            if (fingerprint == _stackFingerprint)
            {
                return;
            }

            await RegisterStackAsync(Model);
            // This is set after the await, so if the interop call throws, the old fingerprint
            // stays and the next render tries again.
            _stackFingerprint = fingerprint;
        }

        /// <summary>
        /// Exposes each List as IReadOnlyList without copying, so the lists stay shared with the
        /// model. A null input gives an empty dictionary, not null.
        /// </summary>
        private static Dictionary<string, IReadOnlyList<ChartTimePoint>> ToReadOnly(Dictionary<string, List<ChartTimePoint>> input)
        {
            Dictionary<string, IReadOnlyList<ChartTimePoint>> output = new();
            if (input == null)
            {
                return output;
            }

            foreach (var kvp in input)
            {
                output[kvp.Key] = kvp.Value;
            }

            return output;
        }

        /// <summary>
        /// Same as the time-point overload, for band points.
        /// </summary>
        private static Dictionary<string, IReadOnlyList<ChartBandPoint>> ToReadOnly(Dictionary<string, List<ChartBandPoint>> input)
        {
            Dictionary<string, IReadOnlyList<ChartBandPoint>> output = new();
            if (input == null)
            {
                return output;
            }

            foreach (var kvp in input)
            {
                output[kvp.Key] = kvp.Value;
            }

            return output;
        }

        /// <summary>
        /// Same as the time-point overload, for marker points.
        /// </summary>
        private static Dictionary<string, IReadOnlyList<ChartMarkerPoint>> ToReadOnly(Dictionary<string, List<ChartMarkerPoint>> input)
        {
            Dictionary<string, IReadOnlyList<ChartMarkerPoint>> output = new();
            if (input == null)
            {
                return output;
            }

            foreach (var kvp in input)
            {
                output[kvp.Key] = kvp.Value;
            }

            return output;
        }

        private async Task RegisterStackAsync(ChartStackModel model)
        {
            // Panel ids are sent in model order, the same order in which the charts were rendered.
            string[] panelIds = model.Panels.Select(x => x.PanelId).ToArray();
            await Js.InvokeVoidAsync(
                "researchCharts.registerStack",
                model.StackId,
                panelIds,
                model.SyncTimeScale,
                model.SyncCrosshair);
        }

        /// <summary>
        /// For example, "Prices-Daily" contains "prices" (case ignored) and gets the tall class,
        /// "volume" gets the medium class, and a null or blank id gets no class.
        /// </summary>
        private static string GetPanelClass(string panelId)
        {
            if (string.IsNullOrWhiteSpace(panelId))
            {
                return string.Empty;
            }

            if (panelId.Contains("prices", StringComparison.InvariantCultureIgnoreCase))
            {
                return "research-chart-tall";
            }

            return "research-chart-medium";
        }

        /// <summary>
        /// Example: stack "s1" with time-scale sync on, crosshair sync off and panels "a" and "b"
        /// gives "s1|True|False|a;b;". Reordering panels changes the fingerprint and triggers
        /// re-registration, but changing series data or titles does not.
        /// </summary>
        private static string BuildStackFingerprint(ChartStackModel model)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(model.StackId)
              .Append('|')
              .Append(model.SyncTimeScale)
              .Append('|')
              .Append(model.SyncCrosshair)
              .Append('|');

            foreach (ChartPanelModel panel in model.Panels)
            {
                sb.Append(panel.PanelId)
                  .Append(';');
            }

            return sb.ToString();
        }
    }
}
