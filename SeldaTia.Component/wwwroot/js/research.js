// researchCharts: the chart panels of the research pages (Pages/Shared/ResearchChart,
// ResearchChartStack) on lightweight-charts v5, whose standalone build the host page loads as the
// global LightweightCharts. Times arrive in Unix seconds.
window.researchCharts = (function () {
    const panels = {};   // panelId -> { chart, series: { id -> { def, lines: [], markers } }, legend, tooltip }
    const stacks = {};   // stackId -> { panelIds, syncTime, syncCrosshair }
    let syncing = false;

    function stacksOf(panelId) {
        return Object.values(stacks).filter(s => s.panelIds.includes(panelId));
    }

    function others(panelId, flag) {
        const ids = new Set();
        stacksOf(panelId).filter(s => s[flag]).forEach(s => s.panelIds.forEach(id => id !== panelId && panels[id] && ids.add(id)));
        return [...ids].map(id => panels[id]);
    }

    function firstLine(panel) {
        const entry = Object.values(panel.series)[0];
        return entry ? entry.lines[0] : null;
    }

    function createChart(panelId, options) {
        const element = document.getElementById(panelId);
        if (!element) return;
        disposeChart(panelId);
        const chart = LightweightCharts.createChart(element, Object.assign({
            autoSize: true,
            layout: { background: { color: 'transparent' }, textColor: '#cbd5e1' },
            grid: { vertLines: { color: 'rgba(148,163,184,0.1)' }, horzLines: { color: 'rgba(148,163,184,0.1)' } },
            timeScale: { timeVisible: true, secondsVisible: false },
        }, options || {}));
        const panel = panels[panelId] = { chart, series: {}, legend: null, tooltip: null };

        // Panels of a stack follow each other's visible bars, shifted by the difference of their bar
        // indexes at this panel's last data time (their bar counts differ), and crosshair; a panel
        // whose first line holds no data yet is left alone.
        chart.timeScale().subscribeVisibleLogicalRangeChange(range => {
            const data = firstLine(panel) ? firstLine(panel).data() : [];
            if (syncing || !range || !data.length) return;
            const time = data[data.length - 1].time, index = chart.timeScale().timeToIndex(time, true);
            syncing = true;
            others(panelId, 'syncTime').filter(p => firstLine(p) && firstLine(p).data().length).forEach(p => {
                const shift = p.chart.timeScale().timeToIndex(time, true) - index;
                p.chart.timeScale().setVisibleLogicalRange({ from: range.from + shift, to: range.to + shift });
            });
            syncing = false;
        });
        chart.subscribeCrosshairMove(param => {
            showLegend(panel, param);
            showTooltip(panel, param);
            if (syncing) return;
            syncing = true;
            others(panelId, 'syncCrosshair').forEach(p => {
                const line = firstLine(p);
                if (!line) return;
                if (param.time === undefined) p.chart.clearCrosshairPosition();
                else p.chart.setCrosshairPosition(NaN, param.time, line);
            });
            syncing = false;
        });
    }

    function values(panel, param) {
        return Object.values(panel.series).map(entry => {
            const data = param.time === undefined ? null : entry.lines.map(l => param.seriesData.get(l)).filter(x => x);
            const text = data && data.length ? data.map(x => x.value.toFixed(4)).join(' / ') : '';
            return { name: entry.def.name || entry.def.seriesId, color: entry.def.color || '#cbd5e1', text };
        });
    }

    function showLegend(panel, param) {
        if (!panel.legend) return;
        panel.legend.innerHTML = values(panel, param)
            .map(v => `<span style="color:${v.color};margin-right:12px">${v.name} ${v.text}</span>`).join('');
    }

    function showTooltip(panel, param) {
        const tip = panel.tooltip;
        if (!tip) return;
        if (param.time === undefined || !param.point) { tip.style.display = 'none'; return; }
        const time = new Date(param.time * 1000).toISOString().replace('T', ' ').substring(0, 16);
        tip.innerHTML = `<div>${time}</div>` + values(panel, param).filter(v => v.text)
            .map(v => `<div style="color:${v.color}">${v.name}: ${v.text}</div>`).join('');
        tip.style.display = 'block';
        tip.style.left = (param.point.x + 16) + 'px';
        tip.style.top = (param.point.y + 16) + 'px';
    }

    function attachLegend(panelId, legendId) {
        if (panels[panelId]) panels[panelId].legend = document.getElementById(legendId);
    }

    function attachTooltip(panelId, tooltipId) {
        const panel = panels[panelId];
        if (!panel) return;
        panel.tooltip = document.getElementById(tooltipId);
        if (panel.tooltip) panel.tooltip.style.position = 'absolute';
    }

    function lineOptions(def) {
        const options = { title: '', lastValueVisible: true, priceLineVisible: false };
        if (def.color) options.color = def.color;
        if (def.lineWidth) options.lineWidth = def.lineWidth;
        if (def.visible !== null && def.visible !== undefined) options.visible = def.visible;
        if (def.priceScaleId !== null && def.priceScaleId !== undefined)
            options.priceScaleId = def.priceScaleId === 0 ? 'right' : def.priceScaleId === 1 ? 'left' : String(def.priceScaleId);
        return options;
    }

    // A "band" is two lines (upper, lower); "histogram" and "area" are their own series types; any
    // other type is a line.
    function addSeries(panel, def) {
        const options = lineOptions(def);
        const type = (def.type || 'line').toLowerCase();
        let lines;
        if (type === 'band') {
            lines = [panel.chart.addSeries(LightweightCharts.LineSeries, Object.assign({}, options, { lineStyle: 2 })),
                     panel.chart.addSeries(LightweightCharts.LineSeries, Object.assign({}, options, { lineStyle: 2 }))];
        } else if (type === 'histogram') {
            lines = [panel.chart.addSeries(LightweightCharts.HistogramSeries, options)];
        } else if (type === 'area') {
            lines = [panel.chart.addSeries(LightweightCharts.AreaSeries, Object.assign({ lineColor: def.color }, options))];
        } else {
            lines = [panel.chart.addSeries(LightweightCharts.LineSeries, options)];
        }
        panel.series[def.seriesId] = { def, lines, markers: null };
    }

    function setSeries(panelId, definitions) {
        const panel = panels[panelId];
        if (!panel) return;
        Object.values(panel.series).forEach(entry => entry.lines.forEach(l => panel.chart.removeSeries(l)));
        panel.series = {};
        (definitions || []).forEach(def => addSeries(panel, def));
    }

    function entryOf(panelId, seriesId, type) {
        const panel = panels[panelId];
        if (!panel) return null;
        if (!panel.series[seriesId]) addSeries(panel, { seriesId, type });
        return panel.series[seriesId];
    }

    // Lightweight-charts wants strictly rising times: points are sorted and a repeated time keeps
    // its last value.
    function ordered(points, map) {
        const byTime = new Map();
        (points || []).forEach(p => { if (p && Number.isFinite(p.timeUnixSec)) byTime.set(p.timeUnixSec, map(p)); });
        return [...byTime.entries()].sort((a, b) => a[0] - b[0]).map(x => x[1]);
    }

    function setLineData(panelId, seriesId, points) {
        const entry = entryOf(panelId, seriesId, 'line');
        if (!entry) return;
        entry.lines[0].setData(ordered(points, p => ({ time: p.timeUnixSec, value: p.value })));
    }

    function setBandData(panelId, seriesId, points) {
        const entry = entryOf(panelId, seriesId, 'band');
        if (!entry) return;
        entry.lines[0].setData(ordered(points, p => ({ time: p.timeUnixSec, value: p.upper })));
        if (entry.lines[1]) entry.lines[1].setData(ordered(points, p => ({ time: p.timeUnixSec, value: p.lower })));
    }

    // The channel is the id of the series the markers sit on.
    function setMarkers(panelId, channel, points) {
        const entry = entryOf(panelId, channel, 'line');
        if (!entry) return;
        const markers = ordered(points, p => ({
            time: p.timeUnixSec,
            position: p.position || 'aboveBar',
            shape: p.shape || 'circle',
            color: p.color || '#f59e0b',
            text: p.text || '',
        }));
        if (entry.markers) entry.markers.setMarkers(markers);
        else entry.markers = LightweightCharts.createSeriesMarkers(entry.lines[0], markers);
    }

    function disposeChart(panelId) {
        const panel = panels[panelId];
        if (!panel) return;
        panel.chart.remove();
        delete panels[panelId];
    }

    function registerStack(stackId, panelIds, syncTime, syncCrosshair) {
        stacks[stackId || ''] = { panelIds: panelIds || [], syncTime: !!syncTime, syncCrosshair: !!syncCrosshair };
    }

    function downloadTextFile(name, text, mime) {
        const url = URL.createObjectURL(new Blob([text], { type: mime || 'text/plain' }));
        const link = document.createElement('a');
        link.href = url;
        link.download = name;
        document.body.appendChild(link);
        link.click();
        link.remove();
        URL.revokeObjectURL(url);
    }

    return { createChart, attachLegend, attachTooltip, setSeries, setLineData, setBandData, setMarkers, disposeChart, registerStack, downloadTextFile };
})();
