'use strict';
// Panel management: switching and opening panels, layout editing, style, applying style and
// unpublishing. Every layout change saves the whole layout with setLayout.
(() => {
  const M = window.minoto, h = M.h;
  const ICONS = ['building-2', 'ruler', 'layers', 'grid-3x3', 'square-stack', 'house', 'map', 'map-pin', 'compass', 'box', 'cog', 'wrench', 'hammer',
    'hard-hat', 'leaf', 'sun', 'droplets', 'zap', 'chart-column', 'circle-help', 'activity', 'axis-3d', 'blocks', 'brick-wall', 'cuboid', 'drafting-compass',
    'folder-open', 'image', 'layout-grid', 'move-3d', 'panel-left', 'scan-line', 'shapes', 'sliders-horizontal', 'table-2', 'workflow'];
  const clone = o => JSON.parse(JSON.stringify(o));
  const ap = { t: new Set(), logo: false };

  // The draft is the layout being edited, with a placement for every widget; it follows the
  // snapshot whenever no setLayout is waiting.
  const fresh = () => {
    const L = clone(M.snap.layout);
    M.snap.widgets.forEach((w, i) => L.widgets[w.id] = L.widgets[w.id] || { group: w.group, order: i, hidden: false, sectionId: '', span: 12, overrideGroup: false, tabId: '' });
    return L;
  };
  M.sync = () => {
    const s = M.snap;
    if (s.preview || !s.dashboardId || !s.solverEnabled) M.edit = false;
    M.draft = !M.edit ? null : M.draft && M.busy('setLayout') ? M.draft : fresh();
  };
  M.failed = it => { if (it.type === 'setLayout' && M.edit) M.draft = fresh(); };
  const out = L => { const x = clone(L); if (!x.colorPalette.length) x.colorPalette = [x.accentColor]; return x; };
  // The payload is read when the command is sent, so a queued setLayout carries every later edit.
  const save = () => { const D = M.draft; M.send('setLayout', M.snap.dashboardId, () => out(D), 'layout'); M.render(); };
  const ed = f => (...a) => { f(M.draft, ...a); save(); };
  const sel = (v, opts, on, title) => h('select', { title, onchange: e => on(e.target.value) },
    opts.map(o => (o = Array.isArray(o) ? o : [o, o], h('option', { value: o[0], selected: String(o[0]) === String(v) }, o[1]))));
  // The in-panel icon picker lists WidgetIcons.Names.
  const iconSel = (v, on) => h('span', { class: 'row' }, M.icon(v), sel(v || '', [['', 'No icon'], ...ICONS], x => on(x || null), 'Icon'));
  const tabsOf = L => Object.entries(L.tabs).sort((a, b) => a[1].order - b[1].order || (a[0] < b[0] ? -1 : 1));
  const next = o => Math.max(-1, ...Object.values(o).map(x => x.order)) + 1;
  const newSec = (L, title, groupBinding) => { const id = M.uuid(); L.sections[id] = { title, order: next(L.sections), collapsed: false, groupBinding, columns: null, cardStyle: null, tabId: M.tabNow || '', icon: null }; return id; };

  M.tools = s => {
    const d = s.dashboards || [], out = [];
    if (d.length) {
      const pick = h('select', { title: 'Panels and windows', onchange: e => s.canSwitchPanel && e.target.value !== s.dashboardId && M.send('selectDashboard', e.target.value, {}, 'panels') },
        d.map(x => h('option', { value: x.id, selected: x.id === s.dashboardId }, (x.id === s.dashboardId ? '● ' : '') + x.name + (x.dockable ? '' : ' (window)'))));
      out.push(pick, h('button', { title: 'Open the chosen panel or window', onclick: () => { M.send('openDashboard', pick.value, {}, 'panels'); M.render(); } }, 'Open'), M.acks.panels && h('span', { class: 'err' }, M.acks.panels));
    }
    if (s.dashboardId) out.push(h('button', { class: M.edit ? 'on' : '', disabled: M.ro, 'data-edit': '', onclick: () => { M.edit = !M.edit; M.draft = null; M.sync(); M.render(); } }, M.edit ? 'Done' : 'Edit layout'));
    return h('div', { class: 'tools' }, out);
  };

  M.editPanel = (s, L) => {
    const tabs = tabsOf(L), P = L.colorPalette.length ? L.colorPalette : [L.accentColor], others = (s.dashboards || []).filter(x => x.id !== s.dashboardId);
    const setPal = ed((D, i, v) => { const p = P.slice(); v == null ? p.splice(i, 1) : p[i] = v; D.colorPalette = p; });
    const logo = e => {
      const f = e.target.files[0], rd = new FileReader();
      if (!f) return;
      rd.onload = () => {
        const u = rd.result, im = new Image();
        const bad = () => { M.acks.layout = 'The logo must be a PNG of at most 512 × 128 pixels.'; M.render(); };
        im.onload = () => u.startsWith('data:image/png;base64,') && u.length <= 350000 && im.naturalWidth <= 512 && im.naturalHeight <= 128 ? ed(D => D.logoDataUrl = u)() : bad();
        im.onerror = bad; im.src = u;
      };
      rd.readAsDataURL(f);
    };
    const style = () => ({ theme: L.theme, accentColor: L.accentColor, density: L.density, corners: L.corners, textSize: L.textSize, cardStyle: L.cardStyle, logoDataUrl: L.logoDataUrl ?? null, colorPalette: P.slice() });
    return h('div', { class: 'editp' },
      h('fieldset', null, h('legend', null, 'Layout'), h('label', null, 'Preset ', sel(L.preset, [['stack', 'Stack'], ['rows', 'Rows'], ['sidebar', 'Sidebar + main']], ed((D, v) => D.preset = v))),
        h('button', { 'data-add': 'section', onclick: ed(D => newSec(D, 'Section ' + (Object.keys(D.sections).length + 1), null)) }, '+ Section'),
        M.acks.layout && h('div', { class: 'err' }, M.acks.layout)),
      h('fieldset', null, h('legend', null, 'Tabs'), s.tabsWired ? [h('small', { class: 'mut' }, 'Tabs are wired from Grasshopper and are edited there: '), tabs.map(([, t]) => h('span', { class: 'badge' }, t.title))]
        : [tabs.map(([id, t]) => h('div', { class: 'row', 'data-tab-edit': id }, h('input', { value: t.title, title: 'Tab title', onchange: e => e.target.value.trim() && ed(D => D.tabs[id].title = e.target.value.trim())() }),
          iconSel(t.icon, ed((D, v) => D.tabs[id].icon = v)),
          h('button', { class: 'danger', onclick: ed(D => {
            delete D.tabs[id];
            Object.values(D.sections).forEach(x => x.tabId === id && (x.tabId = ''));
            Object.values(D.widgets).forEach(x => x.tabId === id && (x.tabId = ''));
          }) }, 'Remove'))),
        h('button', { 'data-add': 'tab', onclick: ed(D => { const id = M.uuid(); D.tabs[id] = { title: 'Tab ' + (Object.keys(D.tabs).length + 1), order: next(D.tabs), binding: null, icon: null }; }) }, '+ Tab')]),
      h('fieldset', { class: 'style' }, h('legend', null, 'Style'),
        h('label', null, 'Theme ', sel(L.theme, [['light', 'Light'], ['dark', 'Dark']], ed((D, v) => D.theme = v))),
        h('label', null, 'Accent ', h('input', { type: 'color', value: L.accentColor.toLowerCase(), onchange: ed((D, e) => D.accentColor = e.target.value.toUpperCase()) })),
        h('span', { class: 'row' }, 'Palette ', P.map((c, i) => h('span', { class: 'sw8' }, h('input', { type: 'color', value: c.toLowerCase(), onchange: e => setPal(i, e.target.value.toUpperCase()) }),
          P.length > 1 && h('button', { class: 'link', title: 'Remove colour', onclick: () => setPal(i, null) }, '×'))),
          P.length < 12 && h('button', { title: 'Add colour', onclick: () => setPal(P.length, '#888888') }, '+')),
        h('label', null, 'Density ', sel(L.density, ['compact', 'comfortable', 'spacious'], ed((D, v) => D.density = v))),
        h('label', null, 'Corners ', sel(L.corners, ['sharp', 'subtle', 'rounded'], ed((D, v) => D.corners = v))),
        h('label', null, 'Text ', sel(L.textSize, ['small', 'medium', 'large'], ed((D, v) => D.textSize = v))),
        h('label', null, 'Cards ', sel(L.cardStyle, ['outline', 'soft'], ed((D, v) => D.cardStyle = v))),
        h('label', null, 'Logo ', h('input', { type: 'file', accept: 'image/png', onchange: logo })),
        L.logoDataUrl && h('button', { onclick: ed(D => D.logoDataUrl = null) }, 'No logo')),
      others.length > 0 && h('fieldset', null, h('legend', null, 'Apply style to…'),
        others.map(x => h('label', null, h('input', { type: 'checkbox', value: x.id, checked: ap.t.has(x.id), onchange: e => e.target.checked ? ap.t.add(x.id) : ap.t.delete(x.id) }), x.name + (x.dockable ? '' : ' (window)'))),
        h('label', null, h('input', { type: 'checkbox', checked: ap.logo, onchange: e => ap.logo = e.target.checked }), 'Include logo'),
        h('button', { class: 'pri', 'data-apply': '', onclick: () => { const t = others.map(x => x.id).filter(id => ap.t.has(id)); if (t.length) M.send('applyStyle', s.dashboardId, { style: style(), targets: t, includeLogo: ap.logo }, 'style'); } }, 'Apply'),
        M.acks.style && h('div', { class: 'err' }, M.acks.style)));
  };

  // A card edited for the first time becomes a real section: the default card gets the "" key,
  // a group card a section bound to its group.
  const real = (D, c) => c.key.startsWith('g:') ? newSec(D, c.title, c.key.slice(2))
    : (D.sections[c.key] || (D.sections[c.key] = { title: 'General', order: -1, collapsed: false, groupBinding: null, columns: null, cardStyle: null, tabId: '', icon: null }), c.key);
  M.secTools = c => {
    const x = c.sec || {}, on = f => ed((D, v) => f(D.sections[real(D, c)], v));
    return [h('input', { class: 'title', value: c.title || 'General', title: 'Section title', onchange: e => e.target.value.trim() && on(s => s.title = e.target.value.trim())() }),
      sel(x.columns ?? '', [['', 'Auto'], ['1', '1 col'], ['2', '2 cols'], ['3', '3 cols']], on((s, v) => s.columns = v ? +v : null), 'Columns'),
      sel(x.cardStyle ?? '', [['', 'Panel style'], 'transparent', 'outline', 'soft'], on((s, v) => s.cardStyle = v || null), 'Card style'),
      iconSel(x.icon, on((s, v) => s.icon = v)),
      h('label', null, h('input', { type: 'checkbox', checked: !!x.collapsed, onchange: on((s, e) => s.collapsed = e.target.checked) }), 'Collapsed'),
      c.sec && h('button', { class: 'danger', onclick: ed(D => { delete D.sections[c.key]; Object.values(D.widgets).forEach(p => p.sectionId === c.key && (p.sectionId = '')); }) }, 'Remove')];
  };

  M.wTools = (w, p) => {
    const D = M.draft, tabs = tabsOf(D), tt = id => (D.tabs[id] || D.tabs[tabs[0][0]]).title;
    const secs = [['', 'No section'], ...(w.group ? [['g:', 'Group: ' + w.group]] : []),
      ...Object.entries(D.sections).filter(([k]) => k).sort((a, b) => a[1].order - b[1].order).map(([k, x]) => [k, (tabs.length ? tt(x.tabId) + ' › ' : '') + x.title])];
    const cur = !p.overrideGroup && w.group && (w.groupWired || !D.sections[p.sectionId]) ? 'g:' : D.sections[p.sectionId] ? p.sectionId : '';
    const move = (D, v) => {
      const q = D.widgets[w.id], x = D.sections[v];
      q.sectionId = v === 'g:' ? '' : v;
      if (x && v) q.tabId = x.tabId;
      q.overrideGroup = !!w.group && v !== 'g:' && !(x && x.groupBinding === w.group);
    };
    const order = d => {
      const ids = M.cardOf[w.id].map(a => a[2].id), i = ids.indexOf(w.id), j = i + d;
      if (j < 0 || j >= ids.length) return;
      [ids[i], ids[j]] = [ids[j], ids[i]];
      ids.forEach((id, k) => M.draft.widgets[id].order = k);
      save();
    };
    return h('div', { class: 'wt' }, sel(cur, secs, ed(move), 'Section'),
      tabs.length > 0 && sel(D.tabs[p.tabId] ? p.tabId : tabs[0][0], tabs.map(([id, t]) => [id, t.title]), ed((D, v) => {
        const q = D.widgets[w.id];
        q.tabId = v;
        if (q.sectionId && (D.sections[q.sectionId] || {}).tabId !== v) q.sectionId = '';
      }), 'Tab'),
      h('button', { title: 'Move up', onclick: () => order(-1) }, '↑'), h('button', { title: 'Move down', onclick: () => order(1) }, '↓'),
      sel(p.span, [[4, 'Third'], [6, 'Half'], [12, 'Full']], ed((D, v) => D.widgets[w.id].span = +v), 'Width'),
      h('label', null, h('input', { type: 'checkbox', checked: p.hidden, onchange: ed((D, e) => D.widgets[w.id].hidden = e.target.checked) }), 'Hidden'),
      !w.visible && h('small', { class: 'mut' }, 'Visible is off in Grasshopper'),
      h('button', { class: 'danger', 'data-unpublish': '', onclick: () => M.send('unpublish', w.id, {}) }, 'Unpublish'));
  };
})();
