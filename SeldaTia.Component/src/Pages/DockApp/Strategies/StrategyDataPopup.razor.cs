/*
 * Shows one strategy's live state and history chart. On first render with a StrategyId, it loads
 * the strategy container and the first history handler, then fills the chart with data from before
 * the chart's start time. UpdateUI refreshes at most once every five seconds through
 * UpdateContainer. That method reloads the container, pushes the latest data point to the chart
 * and, when index is 0, reloads the PnL rows. The isLoading and IsBusy flags make later calls
 * return early while a load or refresh is still running.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Strategies
{
    public partial class StrategyDataPopup : CustomPage
    {
        [Inject] IHistoryEngine _history { get; set; }
        [Inject] IStrategyEngine _strategy { get; set; }
        [Inject] IDialogService _dialog { get; set; }
        /// <summary>
        /// The as-casts give null when the injected engine does not implement the stream interface.
        /// </summary>
        private IStreamHistoryEngine _streamHistory => _history as IStreamHistoryEngine;
        private IStreamStrategyEngine _streamStrategy => _strategy as IStreamStrategyEngine;

        private StrategyContainer Container = new();
        [Parameter] public string StrategyId { get; set; }

        ChartHandler handler;
        PNL[] StrategyPnls = Array.Empty<PNL>();
        TradingViewChart chart;

        int index;
        DateTime UpdateTime;
        bool isLoading, hasChart;

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            if (firstRender && StrategyId != null)
            {
                Container = await _streamStrategy.GetStrategyContainer(StrategyId);
                var response = await _history.GetStrategyHandlers(StrategyId);
                // Only the first handler returned is charted; with no handlers the chart stays
                // empty.
                if (response.Success && response.Data.Length > 0)
                {
                    handler = response.Data[0];
                    LoadMoreData(true);
                }

                await InvokeAsync(StateHasChanged);
            }
        }

        async void LoadMoreData(bool setData)
        {
            // isLoading keeps a second call from starting while a history fetch is running.
            if (isLoading || handler == null) return;
            isLoading = true;

            // The window runs from midnight of the day before the chart's start to one second
            // before it: a start of 14:30 gives 00:00 of the previous day through 14:29:59.
            var startTime = chart.StartTime.Date.AddDays(-1);
            var end = chart.StartTime.AddSeconds(-1);
            handler.Start = startTime;
            handler.End = end;
            var resp = await _history.GetHistoryDatas(handler);
            var entries = resp.Success ? resp.Data : Array.Empty<ChartContent>();
            // The first load creates the line; later loads add older history to the existing line
            // by its display name.
            if (setData)
                await chart.CreateLine(handler, entries);
            else
                await chart.HistoryData(handler.DisplayName, entries);
            // Moving StartTime back makes the next call fetch the day before this window.
            chart.StartTime = startTime;

            isLoading = false;
        }

        public override Task UpdateUI()
        {
            if (StrategyId != null)
            {
                var diff = DateTime.UtcNow - UpdateTime;
                // Calls arriving within five seconds of the last refresh are ignored.
                if (diff.TotalSeconds > 5)
                {
                    UpdateTime = DateTime.UtcNow;
                    UpdateContainer();
                }
            }

            return Task.CompletedTask;
        }
        async void UpdateContainer()
        {
            if (IsBusy) return;
            IsBusy = true;

            Container = await _streamStrategy.GetStrategyContainer(StrategyId);
            if (hasChart)
            {
                if (handler != null && !isLoading)
                {
                    var entry = await _streamHistory.GetCurrentData(handler);
                    // Null entries and entries with a value of zero are not sent to the chart.
                    if (entry != null && entry.Value != 0)
                        await chart.UpdateData(handler.DisplayName, entry);
                }

                if (index == 0)
                {
                    var pnls = await _streamStrategy.GetPnlDatas(StrategyId);
                    // OrderBy is a stable sort, so the second OrderBy makes Symbol the main key,
                    // with Source order kept within each Symbol.
                    if (pnls != null)
                        StrategyPnls = pnls.OrderBy(x => x.Source).OrderBy(x => x.Symbol).ToArray();
                }
            }

            // InvokeAsync runs the re-render on the component's dispatcher after the awaits.
            await InvokeAsync(StateHasChanged);
            IsBusy = false;
        }
    }
}
