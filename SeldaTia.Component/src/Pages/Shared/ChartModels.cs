/*
 * Plain data shapes for a chart panel. A panel lists its series definitions and keeps their points
 * in three dictionaries keyed by series id strings: one for single values, one for upper/lower
 * bands and one for markers. None of the types checks or converts anything, so timestamps stay raw
 * longs and optional styling fields stay null when unset.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.Shared
{
    public sealed class ChartTimePoint
    {
        public long          TimeUnixSec { get; set; } // Unix seconds, NOT ms
        public double        Value      { get; set; }
    }

    public sealed class ChartBandPoint
    {
        public long   TimeUnixSec { get; set; } // Unix seconds, NOT ms
        public double Upper       { get; set; }
        public double Lower       { get; set; }
    }

    public sealed class ChartMarkerPoint
    {
        public long    TimeUnixSec { get; set; }
        public string? Shape       { get; set; }
        public string? Color       { get; set; }
        public string? Position    { get; set; }
        public string? Text        { get; set; }
    }

    public sealed class ChartSeriesDefinition
    {
        public string  SeriesId      { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "line" when a series is built without setting a type, and no other value is
        /// checked here.
        /// </summary>
        public string  Type          { get; set; } = "line";

        public string? Name { get; set; }
        public string? Color { get; set; }
        public double? LineWidth   { get; set; }
        public bool?   Visible     { get; set; }
        public int?    PriceScaleId { get; set; }
    }

    public sealed class ChartPanelModel
    {
        public string                          PanelId             { get; set; } = string.Empty;
        public string                          Title               { get; set; } = string.Empty;
        public List<ChartSeriesDefinition>      Series              { get; set; } = [];

        public Dictionary<string, List<ChartTimePoint>> LineDataBySeriesId   { get; set; } = [];
        public Dictionary<string, List<ChartBandPoint>> BandDataBySeriesId   { get; set; } = [];
        public Dictionary<string, List<ChartMarkerPoint>> MarkerDataBySeriesId { get; set; } = [];

        /// <summary>
        /// Untyped, so any object can pass through as panel options without this model knowing its
        /// shape.
        /// </summary>
        public object? Options { get; set; }
    }
}
