/*
 * Draws one line series on the embedded TradingView chart after the popup first renders, using the
 * chart name and data passed in by the parent component.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Components;
using SeldaTia.Component.Pages.Shared;
using MudBlazor;

namespace SeldaTia.Component.Pages.Histories
{
    public partial class ChartPopup
    {
        private TradingViewChart _tradeView;
        [Parameter] public ChartContent[] ChartContents { get; set; }
        [Parameter] public string ChartName { get; set; }

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender) LoadChartData();
        }

        private async void LoadChartData()
        {
            // Waits one second after the first render before drawing; the method is async void, so
            // nothing awaits it.
            await Task.Delay(1000);
            // Skips drawing when no data was passed or the chart reference is still unset.
            if (ChartContents == null || _tradeView == null) return;

            var handler = new ChartHandler
            {
                DisplayName = ChartName,
                Color = "#ff615c",
            };
            await _tradeView.CreateLine(handler, ChartContents);
        }
    }
}
