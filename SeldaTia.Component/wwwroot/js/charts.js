// Charts of the dock app on lightweight-charts v5 (the host page loads its standalone build as the
// global LightweightCharts) and the portfolio treemap on plotly (global Plotly):
// - TradingViewChart's series functions (makeChart, createSeries, setData, ...), times in Unix seconds;
// - the indicator chart (open_indicator, getChartSettings, updateWidgetData) in place of a
//   proprietary charting library, fed by IndicatorChartHandler's datafeed callbacks (ResolveSymbol,
//   SearchSymbol, GetData, Subscribe, Unsubscribe); an expression of instruments such as "AAA/BBB"
//   is drawn as candles of the expression evaluated on each instrument's open, high, low and close;
// - plotTreemap, the portfolio's treemap.
(function () {
    'use strict';

    const charts = {};      // TradingViewChart id -> { chart, series: { name -> { api, data, markers, plugin } }, dotnetRef, loadHistory, loading }
    const indicators = {};  // open_indicator chart id -> state

    function options() {
        return {
            autoSize: true,
            layout: { background: { color: 'transparent' }, textColor: '#cbd5e1' },
            grid: { vertLines: { color: 'rgba(148,163,184,0.1)' }, horzLines: { color: 'rgba(148,163,184,0.1)' } },
            timeScale: { timeVisible: true, secondsVisible: false },
            leftPriceScale: { visible: false },
        };
    }

    const point = x => ({ time: x.time, value: x.value });

    // Points in time order with one point a time (the later one wins), as the chart needs them.
    function ordered(points) {
        const byTime = new Map();
        points.forEach(p => byTime.set(p.time, p));
        return [...byTime.values()].sort((a, b) => a.time - b.time);
    }

    // ---- TradingViewChart ----

    window.makeChart = function (id, loadHistory, dotnetRef) {
        const element = document.getElementById(id);
        if (!element) return;
        if (charts[id]) charts[id].chart.remove();
        const chart = LightweightCharts.createChart(element, options());
        const entry = charts[id] = { chart, series: {}, dotnetRef, loadHistory, loading: false };

        // Scrolled to the left end: the page loads the history before the first point (LoadData).
        chart.timeScale().subscribeVisibleLogicalRangeChange(range => {
            if (!range || !entry.loadHistory || entry.loading || range.from > 5) return;
            const times = Object.values(entry.series).flatMap(s => s.data.map(p => p.time));
            if (times.length === 0) return;
            entry.loading = true;
            dotnetRef.invokeMethodAsync('LoadData', Math.min(...times), Math.max(...times)).finally(() => entry.loading = false);
        });

        // The tooltip rows (id_name) show each line's value under the crosshair.
        chart.subscribeCrosshairMove(param => {
            const tip = document.getElementById(id + '_tooltip');
            if (!tip) return;
            if (param.time === undefined || !param.point) { tip.style.display = 'none'; return; }
            tip.firstElementChild.textContent = new Date(param.time * 1000).toISOString().replace('T', ' ').substring(0, 16);
            Object.entries(entry.series).forEach(([name, s]) => {
                const row = document.getElementById(id + '_' + name);
                const data = param.seriesData.get(s.api);
                if (row && row.lastElementChild) row.lastElementChild.textContent = data ? data.value : '';
            });
            tip.style.display = 'block';
            tip.style.left = (param.point.x + 16) + 'px';
            tip.style.top = (param.point.y + 16) + 'px';
        });
    };

    // The visible time span in seconds.
    window.getRange = function (id) {
        const range = charts[id] && charts[id].chart.timeScale().getVisibleRange();
        return range ? Math.round(range.to - range.from) : 0;
    };

    // createSeries(id, handler) with a ChartHandler, or createSeries(id, name, color, points).
    window.createSeries = function (id, line, color, data) {
        const entry = charts[id];
        if (!entry) return;
        const def = typeof line === 'string' ? { displayName: line, color } : line;
        window.deleteSeries(id, def.displayName);
        const precision = def.precision === undefined ? 2 : def.precision;
        if (def.isLeftScale) entry.chart.applyOptions({ leftPriceScale: { visible: true } });
        const api = entry.chart.addSeries(LightweightCharts.LineSeries, {
            color: def.color || '#58b4ff', lineWidth: 2, priceScaleId: def.isLeftScale ? 'left' : 'right',
            priceFormat: { type: 'price', precision, minMove: Math.pow(10, -precision) },
        });
        entry.series[def.displayName] = { api, data: [], markers: [], plugin: null };
        if (data && data.length) window.setData(id, def.displayName, data);
    };

    window.setData = function (id, name, data) {
        const s = charts[id] && charts[id].series[name];
        if (!s) return;
        s.data = ordered((data || []).map(point));
        s.api.setData(s.data);
    };

    // Older points from LoadData, merged before the loaded ones.
    window.historyData = function (id, name, data) {
        const s = charts[id] && charts[id].series[name];
        if (!s) return;
        s.data = ordered((data || []).map(point).concat(s.data));
        s.api.setData(s.data);
    };

    // The newest point: a new time is added, the last time is replaced, older ones are left out.
    window.updateSeries = function (id, name, content) {
        const s = charts[id] && charts[id].series[name];
        if (!s || !content) return;
        const p = point(content);
        const last = s.data[s.data.length - 1];
        if (last && p.time < last.time) return;
        if (last && p.time === last.time) s.data[s.data.length - 1] = p; else s.data.push(p);
        s.api.update(p);
    };

    window.setSeriesOption = function (id, name, color) {
        const s = charts[id] && charts[id].series[name];
        if (s) s.api.applyOptions({ color });
    };

    function showMarkers(s) {
        const markers = s.markers.slice().sort((a, b) => a.time - b.time);
        if (s.plugin) s.plugin.setMarkers(markers);
        else s.plugin = LightweightCharts.createSeriesMarkers(s.api, markers);
    }

    const marker = m => ({ time: m.time, position: m.position || 'aboveBar', color: m.color || '#f59e0b', shape: m.shape || 'circle', text: m.text || '' });

    window.setMarkers = function (id, name, markers) {
        const s = charts[id] && charts[id].series[name];
        if (!s) return;
        s.markers = (markers || []).map(marker);
        showMarkers(s);
    };

    // A marker of the same time is replaced, else added.
    window.updateMarker = function (id, name, m) {
        const s = charts[id] && charts[id].series[name];
        if (!s || !m) return;
        s.markers = s.markers.filter(x => x.time !== m.time).concat([marker(m)]);
        showMarkers(s);
    };

    window.deleteSeries = function (id, name) {
        const entry = charts[id];
        if (!entry || !entry.series[name]) return;
        entry.chart.removeSeries(entry.series[name].api);
        delete entry.series[name];
    };

    // ---- Indicator chart ----

    const resolutions = ['1', '5', '15', '60', '240', '1D'];
    const seconds = r => r.endsWith('D') ? 86400 * (parseInt(r) || 1) : 60 * (parseInt(r) || 1);
    const operators = /[+*/^()]/;

    // The instruments of an expression written in identifiers, as the handler splits it.
    const symbolsOf = name => [...new Set(name.split(operators).map(x => x.trim()).filter(x => x && isNaN(Number(x))))];

    // The expression's value with each identifier replaced by its value (longest identifiers first).
    function evaluate(name, values) {
        let text = name;
        Object.keys(values).sort((a, b) => b.length - a.length).forEach(k => text = text.split(k).join('(' + values[k] + ')'));
        try { return Function('"use strict";return (' + text.replace(/\^/g, '**') + ');')(); } catch { return NaN; }
    }

    // A candle of the expression from one bucket a symbol (bucket times are in milliseconds).
    function candle(state, buckets) {
        const field = f => evaluate(state.info.name, Object.fromEntries(state.symbols.map(s => [s, buckets[s][f]])));
        const values = ['open', 'high', 'low', 'close'].map(field);
        if (values.some(x => !isFinite(x))) return null;
        return { time: Math.floor(buckets[state.symbols[0]].time / 1000), open: values[0], high: Math.max(...values), low: Math.min(...values), close: values[3] };
    }

    function toolbar(state, host) {
        const bar = document.createElement('div');
        bar.style.cssText = 'display:flex;gap:6px;padding:4px;position:absolute;top:0;left:0;right:0;z-index:3';
        const input = document.createElement('input');
        const list = document.createElement('datalist');
        list.id = state.chartId + '_symbols';
        input.setAttribute('list', list.id);
        input.style.cssText = 'flex:1;min-width:80px;background:transparent;color:#cbd5e1;border:1px solid #475569;padding:2px 6px';
        input.addEventListener('input', async () => {
            const found = await state.handler.invokeMethodAsync('SearchSymbol', input.value);
            list.innerHTML = (found || []).map(x => `<option value="${x.ticker}">${x.description || x.exchange || ''}</option>`).join('');
        });
        input.addEventListener('change', () => load(state, input.value));
        const select = document.createElement('select');
        select.style.cssText = 'background:#0f141b;color:#cbd5e1;border:1px solid #475569';
        select.innerHTML = resolutions.map(r => `<option ${r === state.resolution ? 'selected' : ''}>${r}</option>`).join('');
        select.addEventListener('change', () => { state.resolution = select.value; load(state, state.expression); });
        const title = document.createElement('span');
        title.style.cssText = 'color:#cbd5e1;align-self:center';
        bar.append(input, list, select, title);
        host.append(bar);
        state.input = input;
        state.title = title;
    }

    async function load(state, expression) {
        if (!expression) return;
        const info = await state.handler.invokeMethodAsync('ResolveSymbol', expression);
        if (!info) { state.title.textContent = 'No instrument ' + expression; return; }
        state.info = info;
        state.expression = expression;
        state.symbols = symbolsOf(info.name);
        state.last = {};
        state.input.value = info.ticker;
        state.title.textContent = info.description + ' · ' + info.exchange;
        const to = Math.floor(Date.now() / 1000);
        const from = to - seconds(state.resolution) * 500;
        const data = await state.handler.invokeMethodAsync('GetData', state.symbols, from, to, state.resolution) || {};
        const columns = state.symbols.map(s => data[s] || []);
        const length = Math.min(...columns.map(c => c.length));
        const candles = [];
        for (let i = 0; i < length; i++) {
            const row = Object.fromEntries(state.symbols.map((s, j) => [s, columns[j][i]]));
            const c = candle(state, row);
            if (c) candles.push(c);
            state.last = row;
        }
        // The price axis shows four significant digits (at least two decimals): an expression such
        // as AAA/BBB near 0.49 needs four decimals to tell its labels apart.
        const size = Math.max(0, ...candles.map(c => Math.abs(c.high)));
        const precision = size > 0 ? Math.max(2, 3 - Math.floor(Math.log10(size))) : 2;
        state.series.applyOptions({ priceFormat: { type: 'price', precision, minMove: Math.pow(10, -precision) } });
        state.series.setData(ordered(candles));
        state.chart.timeScale().fitContent();
        state.handler.invokeMethodAsync('Subscribe', state.symbols);
    }

    window.open_indicator = async function (chartId, expression, settings, mobileView, handler) {
        const host = document.getElementById(chartId);
        if (!host) return;
        const old = indicators[chartId];
        if (old) {
            old.chart.remove();
            (old.symbols || []).forEach(s => old.handler.invokeMethodAsync('Unsubscribe', s));
        }
        let saved = {};
        try { saved = settings ? JSON.parse(settings) : {}; } catch { saved = {}; }
        host.innerHTML = '';
        host.style.position = 'relative';
        const state = indicators[chartId] = { chartId, handler, resolution: saved.resolution || '5', expression, last: {} };
        if (!mobileView) toolbar(state, host);
        else state.input = state.title = document.createElement('span');
        const element = document.createElement('div');
        element.style.cssText = 'position:absolute;inset:' + (mobileView ? 0 : 32) + 'px 0 0 0';
        host.append(element);
        state.chart = LightweightCharts.createChart(element, options());
        state.series = state.chart.addSeries(LightweightCharts.CandlestickSeries, {
            upColor: '#3dde38', downColor: '#ff615c', borderVisible: false, wickUpColor: '#3dde38', wickDownColor: '#ff615c',
        });
        await load(state, expression);
    };

    window.getChartSettings = function (chartId) {
        const state = indicators[chartId];
        return state ? JSON.stringify({ resolution: state.resolution, expression: state.expression }) : null;
    };

    // The current buckets of the expression's instruments: the last candle is updated or a new one begins.
    window.updateWidgetData = function (expression, buckets) {
        Object.values(indicators).filter(s => s.expression === expression && s.info).forEach(state => {
            (buckets || []).forEach(b => state.last[b.identifier] = b);
            if (state.symbols.some(s => !state.last[s])) return;
            const c = candle(state, state.last);
            if (c) state.series.update(c);
        });
    };

    // ---- Portfolio treemap ----

    // Tiles are sized by the absolute values and coloured by the signed ones; a parent's size is
    // the sum of its children.
    window.plotTreemap = function (divId, labels, parents, values, absValues) {
        const element = document.getElementById(divId);
        if (!element) return;
        const sizes = labels.map((l, i) => parents.includes(l) ? 0 : absValues[i]);
        Plotly.react(element, [{
            type: 'treemap', labels, parents, values: sizes, branchvalues: 'remainder',
            text: values.map(v => v.toFixed(2)), textinfo: 'label+text',
            marker: { colors: values.map(v => v >= 0 ? '#1f7a3a' : '#9b2c2c') },
        }], {
            margin: { t: 0, l: 0, r: 0, b: 0 }, paper_bgcolor: 'rgba(0,0,0,0)', font: { color: '#e2e8f0' },
        }, { displayModeBar: false, responsive: true });
    };
})();
