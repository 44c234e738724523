/*
 * Shows an indicator chart for one instrument in a single div and drives it through JavaScript
 * calls. On load it reopens a chart from the saved expression and settings, or falls back to the
 * first instrument config. A matching state update reopens the chart for a new symbol and keeps
 * the current chart settings. UpdateUI sends fresh bucket data to the chart at most about once a
 * second. UpdateLayoutSettings writes the expression and settings back into the subscriptions. The
 * handler, created in OnInitialized, shares the configs list with this panel, so both see the same
 * contents.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.DockApp.Charts
{
    public class IndicatorChartPanel : CustomPage
    {
        [Inject]
        private IHistoryEngine _history { get; set; }

        [Inject]
        private IInstrumentEngine _instrument { get; set; }

        [Inject]
        private UserStateProvider _provider { get; set; }

        [Inject]
        private IJSRuntime _js { get; set; }

        [Parameter]
        public bool MobileView { get; set; }

        /// <summary>
        /// A new GUID for each instance gives every panel's div its own id, which each JavaScript
        /// call uses to find its chart.
        /// </summary>
        string chartId = Guid.NewGuid().ToString();

        string currentState;

        List<InstrumentConfig> configs = new List<InstrumentConfig>();

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "h-100");
            __builder.AddAttribute(2, "id", chartId);
            __builder.CloseElement();
        }

        public override async void OnLoaded()
        {
            base.OnLoaded();

            await Task.Delay(100);

            // Index 0 holds the expression and index 1 the chart settings, in the order
            // UpdateLayoutSettings writes them. A blank expression clears the list so that the
            // fallback below runs instead.
            if (WebContainer.Subscriptions.Count > 1)
            {
                var expression = WebContainer.Subscriptions[0];
                var chartSettings = WebContainer.Subscriptions[1];

                if (string.IsNullOrWhiteSpace(expression))
                    WebContainer.Subscriptions.Clear();
                else
                    await _js.InvokeVoidAsync("open_indicator", chartId, expression, chartSettings, MobileView, DotNetObjectReference.Create(handler));
            }
            // Runs when nothing was saved or the saved entries were just cleared. It opens the
            // first config's Identifier with no settings, and opens nothing if the lookup fails or
            // returns no configs.
            if (WebContainer.Subscriptions.Count == 0)
            {
                var cfgs = await _instrument.GetInstrumentConfigs();

                var config = cfgs.Success ? cfgs.Data.FirstOrDefault() : null;
                if (config is not null) 
                    await _js.InvokeVoidAsync("open_indicator", chartId, config.Identifier, null, MobileView, DotNetObjectReference.Create(handler));
            }
        }

        public override async void OnStateUpdate(string stateId, string data)
        {
            base.OnStateUpdate(stateId, data);

            // Only this panel's own state id is handled, and data equal to the last accepted value
            // is ignored, so resending the same symbol does not reopen the chart.
            if (WebContainer.componentState.state != stateId)
                return;

            if (currentState == data)
                return;

            currentState = data;

            var container = await _instrument.GetInstrumentConfig(data);

            if (!container.Success)
                return;

            // Clearing the shared list makes UpdateUI stop pushing data until the list is filled
            // again. Reading the chart settings first lets the new symbol open with the existing
            // layout.
            configs.Clear();
            handler.Reset();
            var chartSettings = await _js.InvokeAsync<string>("getChartSettings", chartId);
            await _js.InvokeVoidAsync("open_indicator", chartId, container.Data.Symbol, chartSettings, MobileView, DotNetObjectReference.Create(handler));
        }

        private DateTime LastTime = DateTime.MinValue;

        DateTime LastDateData = DateTime.UtcNow;

        public override async Task UpdateUI()
        {
            if (configs.Count == 0 || IsBusy)
                return;

            // Throttle example: if the last pass ran at 10:00:00.4, a call at 10:00:01.2 proceeds
            // and one at 10:00:00.9 returns.
            if ((DateTime.UtcNow - LastTime).TotalSeconds < 1)
                return;

            LastTime = DateTime.UtcNow;

            var currentBuckets = await _insStream.GetCurrentBucket(configs);

            if (currentBuckets == null || currentBuckets.Length == 0)
                return;

            var bucket = currentBuckets[0];

            // Weekend or data retreival error
            if (bucket.DateTime < DateTime.UtcNow.Date || bucket.Close == 0)
                return;

            // The handler merges the new buckets and returns the data that JavaScript receives
            // under the current expression.
            var buckets = handler.AddUpdateBucket(currentBuckets);

            await _js.InvokeVoidAsync("updateWidgetData", handler.CurrentExpression, buckets);
        }

        public override async Task UpdateLayoutSettings()
        {
            var chartSettings = await _js.InvokeAsync<string>("getChartSettings", chartId);

            // Exactly two entries replace the list, in the order that OnLoaded reads them back.
            WebContainer.Subscriptions.Clear();
            WebContainer.Subscriptions.Add(handler.CurrentExpression);
            WebContainer.Subscriptions.Add(chartSettings);
        }

        IndicatorChartHandler handler;
        protected override void OnInitialized()
        {
            base.OnInitialized();
            handler = new IndicatorChartHandler(_history, _instrument, configs);
        }

        private IInstrumentStreamEngine _insStream => _instrument as IInstrumentStreamEngine;
    }
}
