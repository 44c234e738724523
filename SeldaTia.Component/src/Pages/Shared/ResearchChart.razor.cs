/*
 * Wraps a JavaScript chart, driven through the researchCharts functions, in a collapsible panel
 * keyed by PanelId. After the first render it creates the chart, attaches the legend and tooltip
 * elements, and pushes the series and data. Each later parameter update resends the series only
 * when their fingerprint has changed. Every update resends all line, band and marker data.
 * Disposal tears the chart down only if it was created.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using System.Text;

namespace SeldaTia.Component.Pages.Shared
{
    /// <summary>
    /// Reusable collapsible panel wrapper for the shared JavaScript chart helper.
    /// </summary>
    public partial class ResearchChart : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private IJSRuntime Js { get; set; } = null!;

        [Parameter]
        public string PanelId { get; set; } = string.Empty;

        [Parameter]
        public string Title { get; set; } = string.Empty;

        [Parameter]
        public string PanelClass { get; set; } = string.Empty;

        [Parameter]
        public IReadOnlyList<ChartSeriesDefinition> Series { get; set; } = [];

        [Parameter]
        public Dictionary<string, IReadOnlyList<ChartTimePoint>> LineData { get; set; } = [];

        [Parameter]
        public Dictionary<string, IReadOnlyList<ChartBandPoint>> BandData { get; set; } = [];

        [Parameter]
        public Dictionary<string, IReadOnlyList<ChartMarkerPoint>> Markers { get; set; } = [];

        /// <summary>
        /// OnParametersSetAsync runs before the first OnAfterRenderAsync, so this flag keeps syncs
        /// from reaching the chart before createChart has run.
        /// </summary>
        private bool _isInitialized;
        private bool _collapsed;
        /// <summary>
        /// Holds the fingerprint of the series last sent. It starts empty, which matches a null or
        /// empty Series, so an empty series list is never sent.
        /// </summary>
        private string _seriesFingerprint = string.Empty;

        private void ToggleCollapsed()
        {
            _collapsed = !_collapsed;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Setup happens once, after the first render, when the panel markup exists for the
            // JavaScript side to attach to.
            if (!firstRender)
            {
                return;
            }

            await InitializeAsync();
        }

        protected override async Task OnParametersSetAsync()
        {
            if (!_isInitialized)
            {
                return;
            }

            await SyncAsync();
        }

        private async Task InitializeAsync()
        {
            // With no PanelId, no chart is created and _isInitialized stays false, so later syncs
            // and disposal are skipped.
            if (string.IsNullOrWhiteSpace(PanelId))
            {
                return;
            }

            await Js.InvokeVoidAsync("researchCharts.createChart", PanelId, null);
            // The element ids are derived from PanelId, so "eq" gives "eq-legend" and
            // "eq-tooltip".
            await Js.InvokeVoidAsync("researchCharts.attachLegend", PanelId, PanelId + "-legend");
            await Js.InvokeVoidAsync("researchCharts.attachTooltip", PanelId, PanelId + "-tooltip");
            _isInitialized = true;
            await SyncAsync();
        }

        private async Task SyncAsync()
        {
            // Series definitions go first, so the data calls that follow name series as they were
            // most recently defined.
            await SyncSeriesAsync();
            await SyncDataAsync();
        }

        private async Task SyncSeriesAsync()
        {
            // One series with SeriesId "px", Name "Price", LineWidth 2, Visible true and the other
            // fields set yields "px|<Type>|Price|<Color>|2|True|<PriceScaleId>;". A new list with
            // equal values therefore skips the call.
            string fingerprint = BuildSeriesFingerprint(Series);
            if (fingerprint == _seriesFingerprint)
            {
                return;
            }

            await Js.InvokeVoidAsync("researchCharts.setSeries", PanelId, Series);
            _seriesFingerprint = fingerprint;
        }

        private async Task SyncDataAsync()
        {
            // Data gets no change check: each sync resends every entry. A dictionary parameter set
            // to null is skipped.
            if (LineData is not null)
            {
                foreach ((string seriesId, IReadOnlyList<ChartTimePoint>? points) in LineData)
                {
                    await Js.InvokeVoidAsync("researchCharts.setLineData", PanelId, seriesId, points);
                }
            }

            if (BandData is not null)
            {
                foreach ((string seriesId, IReadOnlyList<ChartBandPoint>? points) in BandData)
                {
                    await Js.InvokeVoidAsync("researchCharts.setBandData", PanelId, seriesId, points);
                }
            }

            if (Markers is not null)
            {
                foreach ((string channel, IReadOnlyList<ChartMarkerPoint>? points) in Markers)
                {
                    await Js.InvokeVoidAsync("researchCharts.setMarkers", PanelId, channel, points);
                }
            }
        }

        private static string BuildSeriesFingerprint(IReadOnlyList<ChartSeriesDefinition>? series)
        {
            // Null and empty series both give the empty string, the field's starting value.
            if (series is null || series.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (ChartSeriesDefinition definition in series)
            {
                // '|' separates the fields and ';' ends each definition. Every field is appended
                // in its default string form.
                builder.Append(definition.SeriesId).Append('|')
                    .Append(definition.Type).Append('|')
                    .Append(definition.Name).Append('|')
                    .Append(definition.Color).Append('|')
                    .Append(definition.LineWidth).Append('|')
                    .Append(definition.Visible).Append('|')
                    .Append(definition.PriceScaleId).Append(';');
            }
            return builder.ToString();
        }

        public async ValueTask DisposeAsync()
        {
            // A chart that was never created has nothing to tear down. Clearing the flag
            // afterwards stops a second dispose call.
            if (!_isInitialized || string.IsNullOrWhiteSpace(PanelId))
            {
                return;
            }

            await Js.InvokeVoidAsync("researchCharts.disposeChart", PanelId);
            _isInitialized = false;
        }
    }
}
