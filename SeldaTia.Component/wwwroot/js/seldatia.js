// Glue between the Blazor UI and its front-end libraries: golden-layout (the dock), w2ui (the
// grids, BlazorUIGrid.*), SignalR (the live connection), and small page helpers.
(function () {
    'use strict';

    // ---- Dock (golden-layout 1.x) ----
    const layouts = {};

    function findItem(layout, id) {
        return layout.root.getItemsByFilter(x => x.config.componentState && x.config.componentState.id === id)[0];
    }

    // Each panel's header gets the link-colour chooser of the page's .chooseColor template.
    function addColorChooser(tab, container, state, dotnetRef) {
        const template = document.querySelector('template');
        const chooser = template && template.content.querySelector('.chooseColor');
        if (!chooser) return;
        const element = chooser.cloneNode(true);
        const selected = element.querySelector('.selectedColor');
        const list = element.querySelector('ul');
        selected.style.background = state.state || 'grey';
        list.style.display = 'none';
        selected.addEventListener('mousedown', e => { e.stopPropagation(); list.style.display = list.style.display === 'none' ? 'block' : 'none'; });
        list.querySelectorAll('li').forEach(li => li.addEventListener('mousedown', e => {
            e.stopPropagation();
            const colour = li.style.background || 'grey';
            selected.style.background = colour;
            list.style.display = 'none';
            container.extendState({ state: colour });
            dotnetRef.invokeMethodAsync('OnStateUpdated', state.id, colour);
        }));
        tab.element.prepend(element);
    }

    window.createGoldenLayout = function (name, rawJson, dotnetRef) {
        window.destroy(name);
        const host = document.getElementById(name);
        const config = rawJson ? JSON.parse(rawJson) : { content: [] };
        config.settings = Object.assign({}, config.settings, { showPopoutIcon: false });
        // A saved layout keeps each panel's title in its componentState.
        const titles = item => { if (item.componentState && item.componentState.title) item.title = item.componentState.title; (item.content || []).forEach(titles); };
        titles(config);
        const layout = new GoldenLayout(config, host);
        layout.registerComponent('idComponent', function (container, state) {
            // The panel's markup is rendered by Blazor into the dock's host element; it is adopted here.
            let tries = 0;
            const adopt = () => {
                const element = document.getElementById(state.id);
                if (element) container.getElement().append(element);
                else if (tries++ < 100) setTimeout(adopt, 50);
            };
            adopt();
            container.on('tab', tab => addColorChooser(tab, container, state, dotnetRef));
            container.on('destroy', () => {
                // Handed back to the host, so Blazor removes it from where it rendered it.
                const element = document.getElementById(state.id);
                if (element) { element.style.display = 'none'; host.appendChild(element); }
                dotnetRef.invokeMethodAsync('Destroy', state.id);
            });
        });
        layout.init();
        const observer = new ResizeObserver(() => layout.updateSize());
        observer.observe(host);
        layouts[name] = { layout, observer, saved: null };
    };

    window.addLayout = function (name, json) {
        const entry = layouts[name];
        if (!entry) return;
        const item = JSON.parse(json);
        item.title = item.componentState.title;
        const root = entry.layout.root;
        if (root.contentItems.length === 0) root.addChild({ type: 'row', content: [] });
        root.contentItems[0].addChild(item);
    };

    window.destroy = function (name) {
        const entry = layouts[name];
        if (!entry) return;
        entry.observer.disconnect();
        entry.layout.destroy();
        delete layouts[name];
    };

    // The configuration is handed over in chunks: saveLayout takes it, getConfig reads it from an offset.
    window.saveLayout = function (name) {
        const entry = layouts[name];
        if (!entry) return false;
        entry.saved = JSON.stringify(entry.layout.toConfig());
        return true;
    };

    window.getConfig = function (name, offset) {
        const entry = layouts[name];
        if (!entry || !entry.saved || offset >= entry.saved.length) return null;
        return entry.saved.substr(offset, 16000);
    };

    window.updateName = function (name, id, title) {
        const entry = layouts[name];
        const item = entry && findItem(entry.layout, id);
        if (!item) return;
        item.setTitle(title);
        item.container.extendState({ title: title });
    };

    // A dock popup is moved by dragging its header element "<id>header".
    window.dragElement = function (id) {
        const element = document.getElementById(id);
        const header = document.getElementById(id + 'header');
        if (!element || !header) return;
        let x = 0, y = 0;
        header.onmousedown = e => {
            e.preventDefault();
            x = e.clientX; y = e.clientY;
            document.onmouseup = () => { document.onmouseup = null; document.onmousemove = null; };
            document.onmousemove = m => {
                m.preventDefault();
                element.style.top = (element.offsetTop - (y - m.clientY)) + 'px';
                element.style.left = (element.offsetLeft - (x - m.clientX)) + 'px';
                x = m.clientX; y = m.clientY;
            };
        };
    };

    // ---- Grids (w2ui 2.x) ----
    // Blazor hands objects over with camel-case names (gridData.columns, .idField, .toolbar...).
    const handlers = {};

    function grid(id) { return w2ui[id]; }

    function records(json) {
        const data = typeof json === 'string' ? JSON.parse(json) : json;
        return Array.isArray(data) ? data : [data];
    }

    function plain(record) {
        if (!record) return null;
        const copy = Object.assign({}, record);
        delete copy.w2ui;
        return copy;
    }

    function upsert(g, list) {
        list.forEach(r => {
            // A row sent without w2ui keeps its own (a portfolio head its tree rows, w2ui.children).
            if (r.w2ui == null) delete r.w2ui;
            const old = g.get(r[g.recid]);
            // A head pushed with its legs (w2ui.children) has its shown tree rows replaced by them.
            const open = old != null && r.w2ui && r.w2ui.children && old.w2ui && old.w2ui.expanded === true;
            if (open) g.collapse(r[g.recid], true);
            if (old != null) g.set(r[g.recid], r, true);
            else g.add(r, false);
            if (open) g.expand(r[g.recid], true);
        });
        g.refresh();
    }

    window.BlazorUIGrid = {
        createGrid(id, actionRef, data, headerMenus) {
            if (w2ui[id]) w2ui[id].destroy();
            handlers[id] = actionRef;
            const columns = data.columns.map(c => {
                const column = { field: c.field, text: c.text, size: c.size || '100px', hidden: c.hidden, sortable: c.sortable, resizable: true };
                if (c.render) column.render = c.renderFunction ? new Function('record', 'extra', c.render) : c.render;
                if (c.attr) column.attr = c.attr;
                if (c.editable && c.editable.type) column.editable = c.editable;
                return column;
            });
            const headers = headerMenus || [];
            const g = new w2grid({
                name: id,
                box: document.getElementById(id),
                recid: data.idField,
                columns: columns,
                records: [],
                recordHeight: data.recordHeight,
                show: {
                    toolbar: data.toolbar.showToolbar || headers.length > 0,
                    toolbarReload: false, toolbarColumns: false, toolbarSearch: false, toolbarInput: false,
                    footer: data.toolbar.showFooter, header: data.toolbar.showHeader,
                    columnHeaders: data.toolbar.showColumnHeaders, lineNumbers: data.toolbar.showLineNumbers,
                    selectColumn: data.toolbar.showSelectColumn, expandColumn: data.toolbar.showExpandColumn
                },
                toolbar: { items: headers.map(h => ({ type: 'button', id: h.id, text: h.text })) },
                contextMenu: (data.menus || []).map(m => ({ id: m.id, text: m.text })),
                onToolbar(event) { if (event.target) actionRef.invokeMethodAsync('HandleHeaderActionClick', event.target); },
                onContextMenuClick(event) { actionRef.invokeMethodAsync('HandleMenuActionClick', event.detail.menuItem.id, String(event.detail.recid)); },
                onDblClick(event) {
                    const e = event.detail.originalEvent || {};
                    actionRef.invokeMethodAsync('HandleDblActionClick', String(event.detail.recid), e.clientX || 0, e.clientY || 0);
                },
                onChange(event) {
                    const value = parseFloat(event.detail.value.new);
                    if (isNaN(value)) return;
                    const fields = {};
                    fields[this.columns[event.detail.column].field] = value;
                    actionRef.invokeMethodAsync('OnEditRequested', { recId: String(event.detail.recid), fieldDatas: fields });
                },
                onExpand(event) {
                    const record = this.get(event.detail.recid);
                    const box = document.getElementById(event.detail.box_id);
                    if (box && record && data.expandedDetailsField) box.innerHTML = record[data.expandedDetailsField] || '';
                }
            });
            if (data.disableRowSelection) g.selectType = 'none';
            return g.name;
        },
        addData(id, json) { const g = grid(id); if (g) g.add(records(json)); },
        insertData(id, json) { const g = grid(id); if (g) g.add(records(json), true); },
        updateData(id, json, reset) {
            const g = grid(id);
            if (!g) return;
            if (reset) { g.clear(true); g.add(records(json)); } else upsert(g, records(json));
        },
        addUpdateData(id, json) { const g = grid(id); if (g) upsert(g, records(json)); },
        addUpdateDatas(id, json) { const g = grid(id); if (g) upsert(g, records(json)); },
        setData(id, json) { const g = grid(id); if (!g) return; g.clear(true); g.add(records(json)); },
        setSummary(id, json) { const g = grid(id); if (!g) return; g.summary = records(json).map(r => Object.assign(r, { w2ui: { summary: true } })); g.refresh(); },
        deleteDatas(id, json) { const g = grid(id); if (g) g.remove(...records(json)); },
        callApi(id, method, arg) {
            const g = grid(id);
            if (!g) return;
            if (method === 'remove') g.remove(arg);
            else if (method === 'expand') g.expand(arg);
            else if (method === 'selectNone') g.selectNone();
        },
        getData(id, recId) { const g = grid(id); return g ? plain(g.get(recId)) : null; },
        getRecordIds(id) { const g = grid(id); return g ? g.records.map(r => String(r[g.recid])) : []; },
        getState(id) { const g = grid(id); return g ? JSON.stringify(g.stateSave(true)) : null; },
        setState(id, state) { const g = grid(id); if (g && state) g.stateRestore(JSON.parse(state)); }
    };

    // Cell renderers that columns name in Render (w2ui looks a render string up in w2utils.formatters):
    // the value, a percent, as a bar or as a ring, with the value as text; a signed score (z-score)
    // as a bar from the middle, right when above zero and left when below, half the cell at 3.
    w2utils.formatters.progress_bar = value =>
        `<div style="position:relative;height:14px;background:#2c303b;border-radius:3px;overflow:hidden">` +
        `<div style="width:${value}%;height:100%;background:#1f7a3a"></div>` +
        `<span style="position:absolute;inset:0;font-size:11px;line-height:14px;text-align:center">${value}%</span></div>`;
    w2utils.formatters.progress_circle = value =>
        `<svg width="14" height="14" viewBox="0 0 36 36" style="vertical-align:middle">` +
        `<circle cx="18" cy="18" r="15.9" fill="none" stroke="#2c303b" stroke-width="5"/>` +
        `<circle cx="18" cy="18" r="15.9" fill="none" stroke="#3dde38" stroke-width="5" stroke-dasharray="${value} 100" transform="rotate(-90 18 18)"/>` +
        `</svg> ${value}%`;
    w2utils.formatters.progress_function = value => {
        const v = Number(value) || 0, w = Math.min(Math.abs(v) / 3, 1) * 50;
        return `<div style="position:relative;height:14px;background:#2c303b;border-radius:3px;overflow:hidden">` +
            `<div style="position:absolute;top:0;bottom:0;${v < 0 ? 'right' : 'left'}:50%;width:${w}%;background:${v < 0 ? '#a8322d' : '#1f7a3a'}"></div>` +
            `<span style="position:absolute;inset:0;font-size:11px;line-height:14px;text-align:center">${v.toFixed(2)}</span></div>`;
    };

    // Buttons and icons inside grid cells call this with the row's id, the grid's id and the action.
    window.handleClick = function (recid, gridId, action) {
        const handler = handlers[gridId];
        if (handler) handler.invokeMethodAsync('HandleButtonActionClick', action, String(recid));
    };

    // ---- Live connection (SignalR) ----
    const connections = {};

    window.openConnection = async function (nodeName, hubUrl, token) {
        try {
            const connection = new signalR.HubConnectionBuilder()
                .withUrl(hubUrl, { accessTokenFactory: () => token })
                .withAutomaticReconnect()
                .build();
            await connection.start();
            connections[nodeName] = connection;
            return connection.connectionId;
        } catch (e) {
            console.error(e);
            return null;
        }
    };

    window.liveConnectionCommand = function (nodeName, method, data) {
        const connection = connections[nodeName];
        return connection ? connection.invoke(method, data) : null;
    };

    window.reconnect = function () {
        Object.values(connections).forEach(c => { if (c.state === signalR.HubConnectionState.Disconnected) c.start(); });
    };

    // ---- Page helpers ----
    // Stand-in for Google reCAPTCHA, which ForgotPassword draws into elementId: a sign-in service,
    // not rebuilt here. It draws nothing and calls nothing back, so the page stays usable.
    window.googleRecaptcha = function (dotnetHelper, elementId, siteKey) { };

    window.downloadFileFromStream = async function (fileName, streamReference) {
        const buffer = await streamReference.arrayBuffer();
        const url = URL.createObjectURL(new Blob([buffer]));
        window.triggerFileDownload(url, fileName);
        URL.revokeObjectURL(url);
    };

    window.triggerFileDownload = function (url, fileName) {
        const anchor = document.createElement('a');
        anchor.href = url;
        anchor.download = fileName || '';
        anchor.click();
        anchor.remove();
    };

    window.focusElement = function (id) {
        const element = document.getElementById(id);
        if (element) element.focus();
    };

    // The rendered width of an element in px (the order book's table box).
    window.elementWidth = element => element.getBoundingClientRect().width;
})();
