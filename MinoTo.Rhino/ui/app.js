'use strict';
// MinoTo page: transport, layout, style and every widget kind. manage.js adds panel management.
const M = window.minoto = { snap: null, ui: {}, fold: {}, assets: {}, acks: {}, cache: new Map(), cardOf: {}, edit: false, draft: null, notice: null, pal: [] };
const wv = window.chrome && window.chrome.webview;
const STRICT = ['selectOutput', 'pickGeometry', 'clearGeometry', 'pickPath', 'setLayout', 'unpublish', 'applyStyle'];
const PAL = ['#3763F5', '#E4572E', '#17BEBB', '#F2B134', '#76B041', '#8E6C8A', '#5C6B73', '#D65DB1'];
const uuid = () => crypto.randomUUID ? crypto.randomUUID()
  : '10000000-1000-4000-8000-100000000000'.replace(/[018]/g, c => (c ^ crypto.getRandomValues(new Uint8Array(1))[0] & 15 >> c / 4).toString(16));
const esc = s => String(s ?? '').replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' })[c]);
const pk = p => (p || []).join(';');
const bn = p => '{' + pk(p) + '}';
const short = (s, n = 10) => (s = String(s ?? '')).length > n ? s.slice(0, n - 1) + '…' : s;

function h(tag, a, ...kids) {
  const e = document.createElement(tag);
  e.append(...kids.flat(9).filter(k => k != null && k !== false && k !== ''));
  for (const k in a || {}) {
    const v = a[k];
    if (v == null || v === false) continue;
    if (k.startsWith('on') || ['value', 'checked', 'disabled', 'selected', 'innerHTML'].includes(k)) e[k] = v;
    else e.setAttribute(k, v === true ? '' : v);
  }
  return e;
}
// Icons are missing art: a blank placeholder that keeps the icon's name.
const icon = name => name ? h('span', { class: 'ico', title: name, 'data-icon': name }) : null;

// ---- Transport ----
let queue = [], flight = null, down = false, later = false, aq = [], active = 0;
const owner = {}, reqs = {};
const post = o => wv && wv.postMessage(o);

// Strict commands (exact documentRevision) go one at a time: the next waits for the snapshot that
// follows the previous one's ack. setLayout sends the whole layout, so one queued copy is enough.
function send(type, componentId, payload, target) {
  const it = { type, componentId, payload, target: target || componentId };
  delete M.acks[it.target];
  if (!STRICT.includes(type)) return dispatch(it);
  if (type !== 'setLayout' || !queue.some(q => q.type === type)) queue.push(it);
  pump();
}
function dispatch(it) {
  const s = M.snap, id = uuid();
  const m = { protocolVersion: 1, messageId: id, type: it.type, sessionId: s.sessionId, generation: s.generation, documentRevision: s.documentRevision,
    componentId: it.componentId, payload: typeof it.payload === 'function' ? it.payload() : it.payload };
  // A Quick Preview names its dashboard only on gallery requests, where it equals the component.
  if (s.dashboardId && (!s.preview || it.type === 'requestGalleryAsset')) m.dashboardId = s.preview ? it.componentId : s.dashboardId;
  owner[id] = it; post(m); return id;
}
function pump() { if (!flight && queue.length && M.snap) { const it = queue.shift(); flight = { it, id: dispatch(it) }; } }
M.busy = t => queue.some(q => q.type === t) || !!(flight && flight.it.type === t);

function receive(d) {
  if (typeof d === 'string') d = JSON.parse(d);
  if (d.type === 'snapshot') onSnapshot(d);
  else if (d.type === 'ack') onAck(d);
  else if (d.type === 'galleryAsset') { const k = reqs[d.requestId]; if (k) { delete reqs[d.requestId]; assetDone(k, d.data); } }
}
function onSnapshot(s) {
  const p = M.snap;
  if (p && (p.sessionId !== s.sessionId || p.generation !== s.generation)) { queue = []; flight = null; aq = []; active = 0; M.acks = {}; M.assets = {}; }
  M.snap = s;
  if (flight && flight.done) flight = null;
  if (M.sync) M.sync();
  pump(); pumpAssets(); render();
}
function onAck(a) {
  // The panel's own ack carries a reason and no message id.
  if (!a.messageId) { M.notice = a.reason || a.error; return render(); }
  const it = owner[a.messageId];
  if (!it) return;
  delete owner[a.messageId];
  if (it.type === 'requestGalleryAsset') return assetDone(it.key, { status: 'error', message: a.error });
  if (a.status === 'rejected') M.acks[it.target] = a.error || 'Rejected.';
  else if (a.status === 'cancelled') M.acks[it.target] = 'Cancelled.';
  else if (a.status === 'accepted') delete M.acks[it.target];
  if (flight && flight.id === a.messageId) {
    if (a.status === 'accepted') flight.done = true;
    else { flight = null; if (M.failed) M.failed(it); pump(); }
  }
  render();
}
if (wv) wv.addEventListener('message', e => receive(e.data));

// ---- Deferred images: at most four requests in flight ----
function asset(w, i, ex) {
  const k = [w.id, w.galleryVersion, i, ex].join('|');
  if (!M.assets[k]) { M.assets[k] = { status: 'loading', message: 'Loading…' }; aq.push({ k, id: w.id, i, ex, v: w.galleryVersion }); pumpAssets(); }
  return k;
}
function pumpAssets() {
  while (active < 4 && aq.length && M.snap) {
    const q = aq.shift(), rid = uuid();
    active++; reqs[rid] = q.k;
    dispatch({ type: 'requestGalleryAsset', componentId: q.id, key: q.k, payload: { index: q.i, version: q.v, expanded: q.ex, requestId: rid } });
  }
}
function assetDone(k, a) {
  active = Math.max(0, active - 1); M.assets[k] = a;
  document.querySelectorAll('[data-asset]').forEach(e => e.dataset.asset === k && fill(e, a));
  pumpAssets();
}
function fill(e, a) {
  e.classList.toggle('bad', a.status === 'error');
  e.title = e.alt = a.status === 'ready' ? '' : a.message || a.status;
  if (a.status === 'ready') e.src = a.dataUrl;
}
function expand(w, i) {
  const k = asset(w, i, true), o = h('div', { class: 'ov', onclick: () => o.remove() }, h('img', { 'data-asset': k, alt: '' }), h('button', { title: 'Close' }, '×'));
  fill(o.firstChild, M.assets[k]); document.body.append(o);
}

// ---- Rendering ----
// Re-rendering waits while a pointer is down, so a drag or click is never cut by a snapshot.
addEventListener('pointerdown', () => down = true, true);
['pointerup', 'pointercancel'].forEach(t => addEventListener(t, () => { down = false; if (later) { later = false; setTimeout(render); } }, true));
addEventListener('input', e => e.target.dataset && e.target.dataset.k && (e.target.dataset.dirty = 1), true);
addEventListener('change', e => e.target.dataset && delete e.target.dataset.dirty, true);

function render() {
  const s = M.snap;
  if (!s) return;
  if (down) { later = true; return; }
  const a = document.activeElement, k = a && a.dataset && a.dataset.k;
  const keep = k && { v: a.value, s: a.selectionStart, e: a.selectionEnd, d: a.dataset.dirty };
  const L = M.edit && M.draft || s.layout;
  M.ro = !s.solverEnabled;
  // A one-colour palette (the default) leads the built-in colours, so series and slices stay apart.
  M.pal = L.colorPalette && L.colorPalette.length > 1 ? L.colorPalette : [(L.colorPalette || [])[0] || L.accentColor || PAL[0], ...PAL.slice(1)];
  document.body.className = `${L.theme} d-${L.density} c-${L.corners} t-${L.textSize}` + (s.preview ? ' preview' : '');
  document.body.style.setProperty('--acc', L.accentColor || PAL[0]);
  // Rebuilding drops the focused element, and Chromium's scroll anchoring then moves the page (to the top); focus() scrolls too.
  const y = scrollY;
  document.getElementById('app').replaceChildren(...page(s, L).filter(Boolean));
  const n = keep && [...document.querySelectorAll('[data-k]')].find(e => e.dataset.k === k);
  if (n) {
    if (keep.d) { n.value = keep.v; n.dataset.dirty = 1; }
    n.focus();
    try { n.setSelectionRange(keep.s, keep.e); } catch (_) { /* not a text field */ }
  }
  scrollTo(0, y);
}
M.render = render;

function page(s, L) {
  const out = [h('header', { class: 'top' }, L.logoDataUrl && h('img', { class: 'logo', src: L.logoDataUrl, alt: '' }),
    h('div', { class: 'tt' }, h('h1', null, s.dashboardName || 'MinoTo'), h('small', { class: 'mut' }, s.documentName)),
    !s.preview && M.tools && M.tools(s))];
  if (s.warning) out.push(h('div', { class: 'notice' }, s.warning));
  if (M.notice) out.push(h('div', { class: 'notice bad' }, M.notice, h('button', { class: 'link', onclick: () => { M.notice = null; render(); } }, '×')));
  if (!s.solverEnabled) out.push(h('div', { class: 'notice' }, 'The Grasshopper solver is disabled: controls are read-only.'));
  if (M.edit && M.editPanel) out.push(M.editPanel(s, L));
  if (!s.widgets.length) out.push(h('p', { class: 'empty' }, 'Nothing is published to this panel yet.'));
  else if (s.preview) out.push(h('div', { class: 'grid' }, s.widgets.map(w => widget(w, {}))));
  else out.push(...layout(s, L));
  return out;
}

const place = (L, w, i) => L.widgets[w.id] || { group: w.group, order: i, hidden: false, sectionId: '', span: 12, overrideGroup: false, tabId: '' };

// Tabs as a bar, sections as cards; a widget's section is its wired group (unless moved away with
// overrideGroup), else its placed section, else its unwired group, else the untitled default card.
function layout(s, L) {
  const tabs = Object.entries(L.tabs || {}).sort((a, b) => a[1].order - b[1].order || (a[0] < b[0] ? -1 : 1));
  const first = tabs.length ? tabs[0][0] : '', tabOf = t => L.tabs[t] ? t : first, S = L.sections || {};
  const cur = M.tabNow = tabs.some(t => t[0] === M.tab) ? M.tab : first;
  const cards = new Map(), card = (key, sec, title, order) => cards.get(key) || cards.set(key, { key, sec, title, order, items: [] }).get(key);
  for (const [k, x] of Object.entries(S)) if (k && tabOf(x.tabId) === cur) card(k, x, x.title, x.order);
  s.widgets.forEach((w, i) => {
    const p = place(L, w, i);
    if (tabOf(p.tabId) !== cur || (!M.edit && (p.hidden || !w.visible))) return;
    let key = p.sectionId && S[p.sectionId] ? p.sectionId : '';
    if (!p.overrideGroup && w.group && (w.groupWired || !key)) {
      const b = Object.entries(S).find(([k, x]) => k && x.groupBinding === w.group && tabOf(x.tabId) === cur);
      key = b ? b[0] : 'g:' + w.group;
    }
    const c = key === '' ? card('', S[''], S['']?.title || '', S['']?.order ?? -1e9)
      : key.startsWith('g:') ? card(key, null, w.group, 1e9 + i) : card(key, S[key], S[key].title, S[key].order);
    c.items.push([p.order, i, w, p]);
  });
  const cs = [...cards.values()].filter(c => c.sec || c.items.length).sort((a, b) => a.order - b.order).map(c => section(c, L));
  return [tabs.length > 0 && h('nav', { class: 'tabs' }, tabs.map(([id, t]) => h('button', { class: id === cur ? 'on' : '', 'data-tab': id, onclick: () => { M.tab = id; render(); } }, icon(t.icon), t.title))),
    h('div', { class: 'cards preset-' + L.preset }, L.preset === 'sidebar' && cs.length > 1 ? [h('div', { class: 'cards' }, cs.shift()), h('div', { class: 'cards' }, cs)] : cs)];
}

function section(c, L) {
  const x = c.sec || {}, folded = !M.edit && (M.fold[c.key] ?? !!x.collapsed);
  c.items.sort((a, b) => a[0] - b[0] || a[1] - b[1]);
  const ws = c.items.map(([, , w, p]) => {
    M.cardOf[w.id] = c.items;
    const e = widget(w, p);
    e.style.gridColumn = 'span ' + Math.max(p.span || 12, x.columns ? 12 / x.columns : 0);
    return e;
  });
  return h('section', { class: `card cs-${x.cardStyle || L.cardStyle}` + (folded ? ' folded' : ''), 'data-section': c.key },
    (c.title || M.edit) && h('header', null, M.edit && M.secTools ? M.secTools(c) : [icon(x.icon), h('h2', null, c.title),
      h('button', { class: 'fold', title: folded ? 'Expand' : 'Collapse', onclick: () => { M.fold[c.key] = !folded; render(); } }, folded ? '▸' : '▾')]),
    !folded && h('div', { class: 'grid' }, ws));
}

function widget(w, p) {
  const sig = JSON.stringify([w, M.ro, M.edit, M.acks[w.id], M.ui[w.id], M.pal]), c = M.cache.get(w.id);
  if (!M.edit && c && c.sig === sig) return c.el;
  const fam = w.children && w.children.length > 1;
  const e = h('div', { class: 'w' + (p.hidden || !w.visible ? ' hid' : ''), 'data-id': w.id, 'data-kind': w.kind, title: w.showTooltips ? w.tooltip : null },
    h('div', { class: 'wh' }, icon(w.icon), h('span', { class: 'lbl' }, w.label), w.showTooltips && h('span', { class: 'tip', title: w.tooltip }, '?')),
    fam ? w.children.map(ch => h('div', { class: 'child', 'data-child': ch.id }, h('div', { class: 'cl' }, ch.label),
      body(ch, { id: w.id, x: { childId: ch.id, structureVersion: w.structureVersion } }), ch.error && h('div', { class: 'err' }, ch.error)))
      : body(w, { id: w.id, x: {} }),
    w.error && h('div', { class: 'err' }, w.error), w.warning && h('div', { class: 'warn' }, w.warning),
    M.acks[w.id] && h('div', { class: 'err ack' }, M.acks[w.id]),
    M.edit && M.wTools && M.wTools(w, p));
  M.cache.set(w.id, { sig, el: e });
  return e;
}
const body = (w, r) => w.kind ? (K[w.kind] || (() => h('div', { class: 'mut' }, 'Unsupported kind ' + w.kind)))(w, r) : null;
const set = (r, value) => send('setInput', r.id, { value, ...r.x }, r.id);

// ---- Inputs ----
function number(w, r) {
  const v = +w.value || 0, a = { min: w.min, max: w.max, step: w.step, disabled: M.ro };
  const rg = h('input', { type: 'range', ...a, value: v, 'data-k': w.id + ':r' });
  const nb = h('input', { type: 'number', ...a, value: +v.toFixed(Math.min(w.decimals ?? 2, 12)), 'data-k': w.id + ':n' });
  rg.oninput = () => nb.value = rg.value;
  rg.onchange = nb.onchange = e => { const x = parseFloat(e.target.value); if (isFinite(x)) set(r, x); };
  return h('div', { class: 'row' }, rg, nb);
}
function text(w, r) {
  const m = w.textCommitMode, t = h(w.multiline ? 'textarea' : 'input', { value: w.value ?? '', maxlength: w.maxLength, rows: w.multiline ? 4 : null, disabled: M.ro, 'data-k': w.id + ':t' });
  const go = () => set(r, t.value);
  if (m === 'live') t.oninput = go;
  else if (m === 'legacy') t.onchange = go;
  else t.onkeydown = e => { if (e.key === 'Enter' && (!w.multiline || e.ctrlKey)) { e.preventDefault(); go(); } };
  return h('div', { class: 'col' }, t, m === 'submit' && h('button', { class: 'pri', disabled: M.ro, onclick: go }, w.submitButtonText || 'Submit'));
}
// Select, or previous/next in the sequence (stops at the ends) and cycle (wraps) modes.
function choose(w, i, go) {
  const o = w.options || [], cyc = w.optionMode === 'cycle';
  if (!o.length) return h('div', { class: 'mut' }, 'No options.');
  if (w.optionMode !== 'sequence' && !cyc) return h('div', { class: 'row' }, icon(o[i]?.icon),
    h('select', { disabled: M.ro, 'data-k': w.id + ':s', onchange: e => go(e.target.value) }, o.map((x, j) => h('option', { value: x.key, selected: j === i }, x.label))));
  const step = d => go(o[cyc ? (i + d + o.length) % o.length : Math.min(o.length - 1, Math.max(0, i + d))].key);
  return h('div', { class: 'row' }, h('button', { title: 'Previous', disabled: M.ro || (!cyc && i <= 0), onclick: () => step(-1) }, '‹'), icon(o[i]?.icon),
    h('span', { class: 'val' }, i < 0 ? '–' : `${o[i].label} (${i + 1}/${o.length})`), h('button', { title: 'Next', disabled: M.ro || (!cyc && i >= o.length - 1), onclick: () => step(1) }, '›'));
}
function checks(w, r) {
  const sel = new Set(w.selectedKeys || []), box = h('div', { class: 'checks' }, (w.options || []).map(o => h('label', null,
    h('input', { type: 'checkbox', value: o.key, checked: sel.has(o.key), disabled: M.ro, onchange: () => set(r, [...box.querySelectorAll('input:checked')].map(x => x.value)) }), icon(o.icon), o.label)));
  return box;
}
function sequence(w, r) {
  const o = w.options || [], i = w.index, b = (a, t, x) => h('button', { title: t, 'data-action': a, disabled: M.ro, onclick: () => send('sequenceAction', r.id, { action: a, ...r.x }, r.id) }, x);
  return h('div', { class: 'col' }, h('div', { class: 'row' }, b('reset', 'Reset', 'Reset'), b('previous', 'Previous', '‹'), w.playing ? b('pause', 'Pause', '❙❙') : b('play', 'Play', '▶'), b('next', 'Next', '›'),
    h('span', { class: 'val' }, o.length && i >= 0 ? `${o[i].label} · ${i + 1} / ${o.length}` : 'No values')), h('small', { class: 'mut' }, `Every ${w.interval} ms${w.wrap ? ', wraps' : ''}`));
}
function pathPick(w, r) {
  return h('div', { class: 'col' }, h('div', { class: 'path', title: w.value || '' }, w.value || (w.kind === 'folderPicker' ? 'No folder chosen' : 'No file chosen')),
    h('div', { class: 'row' }, h('button', { class: 'pri', disabled: M.ro, onclick: () => send('pickPath', r.id, {}) }, 'Browse…'),
      h('button', { disabled: M.ro || !w.value, onclick: () => send('clearPath', r.id, {}) }, 'Clear'),
      h('span', { class: 'badge st-' + w.pathStatus }, w.pathStatus), w.extensionFilter && h('small', { class: 'mut' }, w.extensionFilter)));
}

// ---- Outputs: data projected with Projection.Map semantics ----
function proj(D, mode) {
  if (mode === 'Flatten') return [{ path: [], values: D.flatMap(b => b.values), src: D.flatMap(b => b.values.map((_, i) => [b.path, i])) }];
  const n = Math.max(0, ...D.map(b => b.values.length));
  return D.map(b => ({ path: b.path, src: b.values.map((_, i) => [b.path, i]), values: mode === 'Series' ? b.values.concat(Array(n - b.values.length).fill(null)) : b.values }));
}
const inTree = (T, src) => src && (T || []).find(b => pk(b.path) === pk(src[0]))?.values[src[1]];
const col = (w, i) => { const c = w.colors && w.colors.length ? w.colors : M.pal; return c[i % c.length]; };
function reduce(vals, r) {
  const n = vals.filter(v => v != null).map(Number), sum = () => n.reduce((a, b) => a + b, 0);
  if (r === 'Count') return n.length;
  if (!n.length) return null;
  if (r === 'None') { if (n.length > 1) throw Error('Choose a reduction for several values.'); return n[0]; }
  return r === 'Sum' ? sum() : r === 'Mean' ? sum() / n.length : r === 'Min' ? Math.min(...n) : Math.max(...n);
}
function fmt(v, f) {
  if (v == null) return '–';
  const d = +f.slice(1), g = x => x.toLocaleString('en-US', { minimumFractionDigits: d, maximumFractionDigits: d });
  return f[0] === 'F' ? v.toFixed(d) : f[0] === 'N' ? g(v) : f[0] === 'P' ? g(v * 100) + ' %' : String(+v.toPrecision(15));
}
function metric(w) {
  const B = proj(w.data, w.mode), L = w.metricLabels || [];
  return h('div', { class: 'metrics' }, B.map((b, i) => {
    let v;
    try { v = fmt(reduce(b.values, w.reduction), w.format); } catch (x) { v = x.message; }
    const lab = (L.length === 1 ? L[0] : L[i]) || w.seriesNames[i] || (B.length > 1 ? bn(b.path) : '');
    return h('div', { class: 'metric' }, h('b', { style: w.colors.length ? 'color:' + col(w, i) : null }, v, w.unit && h('small', null, ' ' + w.unit)), lab && h('span', { class: 'mut' }, lab));
  }));
}
function textOut(w) {
  const B = proj(w.data, w.mode), s = v => v == null ? '' : String(v);
  if (w.mode === 'Series') return h('pre', { class: 'text' }, Array.from({ length: B[0]?.values.length || 0 }, (_, i) => B.map(b => s(b.values[i])).join('\t')).join('\n'));
  return h('div', { class: 'col' }, B.map((b, i) => h('div', null, B.length > 1 && h('small', { class: 'mut' }, bn(b.path)),
    h('pre', { class: 'text', style: w.colors.length ? 'color:' + col(w, i) : null }, b.values.map(s).join('\n')))));
}

// ---- Charts: inline SVG; items carry data-index and data-path (source index and branch path) ----
const W = 440, H = 250, ML = 52, MR = 14, MT = 12, MB = 44, PW = W - ML - MR, PH = H - MT - MB;
const svg = (w, hh, s) => `<svg viewBox="-4 -4 ${w + 8} ${hh + 8}" class="svg">${s}</svg>`;
const isSel = (w, i, p) => (w.selectedOutputs || []).some(s => s.index === i && pk(s.path) === pk(p));
const it = (w, pt) => `class="it${isSel(w, pt.i, pt.p) ? ' sel' : ''}" data-index="${pt.i}" data-path="${pk(pt.p)}"`;
const tip = (se, pt) => `<title>${esc((se.name ? se.name + ' · ' : '') + (pt.lab ?? pt.i))}: ${pt.v}</title>`;
const num = v => String(+(+v).toPrecision(6));
const catLabel = (S, i) => { const pt = S.map(s => s.pts[i]).find(Boolean); return pt && pt.lab != null ? String(pt.lab) : String(i); };
const thin = a => a.filter((_, i) => i % Math.ceil(a.length / 12) === 0);
// One view per branch in Separate mode; otherwise one view whose series are the projected branches.
function views(w) {
  const P = proj(w.data, w.mode);
  const ser = (b, k) => ({ name: w.seriesNames[k] ?? (P.length > 1 ? bn(b.path) : ''), c: col(w, k), pts: b.values.map((v, j) => v == null || typeof v !== 'number' ? null
    : { v, i: b.src[j] ? b.src[j][1] : j, p: b.src[j] ? b.src[j][0] : b.path, lab: inTree(w.labels, b.src[j]), x: inTree(w.x, b.src[j]) }) });
  return w.mode === 'Separate' ? P.map((b, k) => [ser(b, k)]) : [P.map(ser)];
}
// With a single series, several colours colour the items; otherwise each series has its colour.
const perItem = w => w.kind === 'donut' || ((w.mode === 'Flatten' || w.data.length < 2) && w.colors.length > 1);
const pc = (w, se, S, i) => perItem(w) ? col(w, i) : se.c;
function nice(lo, hi) {
  if (!(hi > lo)) { lo -= 1; hi += 1; }
  const r = (hi - lo) / 4, p = 10 ** Math.floor(Math.log10(r)), f = r / p, st = (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * p, t = [];
  for (let v = Math.floor(lo / st) * st; v <= Math.ceil(hi / st) * st + st / 2; v += st) t.push(+v.toPrecision(12));
  return t;
}
function axes(w, xt, yt) {
  let s = '';
  yt.forEach(([y, l, g]) => s += (g ? `<line class="gl" x1="${ML}" x2="${W - MR}" y1="${y}" y2="${y}"/>` : '') + `<text class="tk" x="${ML - 5}" y="${y + 3}" text-anchor="end">${esc(short(l, 8))}</text>`);
  xt.forEach(([x, l, g]) => s += (g ? `<line class="gl" x1="${x}" x2="${x}" y1="${MT}" y2="${MT + PH}"/>` : '') + `<text class="tk" x="${x}" y="${MT + PH + 14}" text-anchor="middle">${esc(short(l))}</text>`);
  if (w.xLabel) s += `<text class="al" x="${ML + PW / 2}" y="${H - 4}" text-anchor="middle">${esc(w.xLabel)}</text>`;
  if (w.yLabel) s += `<text class="al" transform="translate(8 ${MT + PH / 2}) rotate(-90)" text-anchor="middle">${esc(w.yLabel)}</text>`;
  return s;
}
function bar(w, S) {
  const hz = w.horizontal, st = w.barStyle === 'Stacked', n = Math.max(...S.map(s => s.pts.length)), k = S.length;
  let lo = 0, hi = 0, s = '';
  for (let i = 0; i < n; i++) {
    let p = 0, q = 0;
    for (const se of S) { const v = se.pts[i]?.v; if (v == null) continue; if (st) v > 0 ? p += v : q += v; else { p = Math.max(p, v); q = Math.min(q, v); } }
    hi = Math.max(hi, p); lo = Math.min(lo, q);
  }
  const T = nice(lo, hi), t0 = T[0], t1 = T[T.length - 1], vp = v => hz ? ML + (v - t0) / (t1 - t0) * PW : MT + PH - (v - t0) / (t1 - t0) * PH;
  const band = (hz ? PH : PW) / n, c0 = hz ? MT : ML, bw = band * .8 / (st ? 1 : k), cats = [];
  for (let i = 0; i < n; i++) {
    let p = 0, q = 0;
    S.forEach((se, j) => {
      const pt = se.pts[i];
      if (!pt) return;
      const base = st ? (pt.v > 0 ? p : q) : 0;
      if (st) pt.v > 0 ? p += pt.v : q += pt.v;
      const a = vp(base), b = vp(base + pt.v), c = c0 + i * band + band * .1 + (st ? 0 : j * bw), m = Math.min(a, b), len = Math.max(1, Math.abs(b - a));
      s += `<rect ${it(w, pt)} fill="${pc(w, se, S, i)}" ${hz ? `x="${m}" y="${c}" width="${len}" height="${bw}"` : `x="${c}" y="${m}" width="${bw}" height="${len}"`}>${tip(se, pt)}</rect>`;
    });
    cats.push([c0 + (i + .5) * band, catLabel(S, i)]);
  }
  const vt = T.map(v => [vp(v), num(v), 1]);
  return svg(W, H, axes(w, hz ? vt : thin(cats), hz ? thin(cats) : vt) + s);
}
function xy(w, S, line) {
  const P = S.flatMap(s => s.pts.filter(Boolean)), useX = P.every(p => typeof p.x === 'number'), n = Math.max(...S.map(s => s.pts.length));
  const X = useX && nice(Math.min(...P.map(p => p.x)), Math.max(...P.map(p => p.x))), Y = nice(Math.min(...P.map(p => p.v)), Math.max(...P.map(p => p.v)));
  const xs = v => ML + (v - X[0]) / (X[X.length - 1] - X[0]) * PW, yp = v => MT + PH - (v - Y[0]) / (Y[Y.length - 1] - Y[0]) * PH;
  const xp = (pt, j) => useX ? xs(pt.x) : ML + (n > 1 ? j / (n - 1) : .5) * PW;
  let s = '';
  S.forEach(se => {
    const q = se.pts.map((pt, j) => pt && [xp(pt, j), yp(pt.v), pt, j]).filter(Boolean);
    if (line) s += `<polyline class="ln" stroke="${se.c}" points="${q.map(a => a[0].toFixed(1) + ',' + a[1].toFixed(1)).join(' ')}"/>`;
    q.forEach(([x, y, pt, j]) => s += `<circle ${it(w, pt)} cx="${x.toFixed(1)}" cy="${y.toFixed(1)}" r="${line ? 4 : 5}" fill="${line ? se.c : pc(w, se, S, j)}">${tip(se, pt)}</circle>`);
  });
  const xt = useX ? X.map(v => [xs(v), num(v), 1]) : thin(Array.from({ length: n }, (_, j) => [xp(null, j), catLabel(S, j)]));
  return svg(W, H, axes(w, xt, Y.map(v => [yp(v), num(v), 1])) + s);
}
function arc(cx, cy, r0, r1, a, b) {
  if (b - a > 6.2831) b = a + 6.2831;
  const P = (r, t) => (cx + r * Math.cos(t)).toFixed(2) + ' ' + (cy + r * Math.sin(t)).toFixed(2), l = b - a > Math.PI ? 1 : 0;
  return `M${P(r1, a)}A${r1} ${r1} 0 ${l} 1 ${P(r1, b)}L${P(r0, b)}A${r0} ${r0} 0 ${l} 0 ${P(r0, a)}Z`;
}
// Series mode draws one ring per branch.
function donut(w, S) {
  const C = 110, rw = Math.min(42, 72 / S.length);
  let s = '';
  S.forEach((se, j) => {
    const r1 = 104 - j * rw, tot = se.pts.reduce((a, p) => a + (p && p.v > 0 ? p.v : 0), 0);
    let a = -Math.PI / 2;
    se.pts.forEach((pt, i) => {
      if (!pt || !(pt.v > 0)) return;
      const b = a + pt.v / tot * 2 * Math.PI;
      s += `<path ${it(w, pt)} fill="${pc(w, se, S, i)}" d="${arc(C, C, r1 - rw + 3, r1, a, b)}">${tip(se, pt)}</path>`;
      a = b;
    });
  });
  return svg(2 * C, 2 * C, s);
}
function radar(w, S) {
  const n = Math.max(...S.map(s => s.pts.length)), C = 130, R = 92, V = S.flatMap(s => s.pts.filter(Boolean).map(p => p.v));
  const lo = Math.min(0, ...V), hi = Math.max(...V) > lo ? Math.max(...V) : lo + 1, sc = v => (v - lo) / (hi - lo) * R;
  const P = (i, r) => [C + r * Math.sin(2 * Math.PI * i / n), C - r * Math.cos(2 * Math.PI * i / n)].map(v => +v.toFixed(1));
  let s = '';
  for (const f of [1 / 3, 2 / 3, 1]) s += `<polygon class="gl" points="${Array.from({ length: n }, (_, i) => P(i, R * f)).join(' ')}"/>`;
  for (let i = 0; i < n; i++) {
    const [x, y] = P(i, R), [lx, ly] = P(i, R + 16);
    s += `<line class="gl" x1="${C}" y1="${C}" x2="${x}" y2="${y}"/><text class="tk" x="${lx}" y="${ly + 3}" text-anchor="middle">${esc(short(catLabel(S, i)))}</text>`;
  }
  S.forEach(se => {
    const q = se.pts.map((pt, i) => pt && [...P(i, sc(pt.v)), pt]).filter(Boolean);
    s += `<polygon class="area" fill="${se.c}" stroke="${se.c}" points="${q.map(a => a[0] + ',' + a[1]).join(' ')}"/>`;
    q.forEach(([x, y, pt]) => s += `<circle ${it(w, pt)} cx="${x}" cy="${y}" r="4" fill="${se.c}">${tip(se, pt)}</circle>`);
  });
  return svg(2 * C, 2 * C, s);
}
// Nodes in columns by longest path from a source; links as bands whose width follows the weight.
function sankey(w) {
  const g = w.sankey;
  if (!g || !g.nodes.length) return '';
  const N = g.nodes, ix = Object.fromEntries(N.map((n, i) => [n.id, i])), d = N.map(() => 0), vi = N.map(() => 0), vo = N.map(() => 0);
  N.forEach(() => g.links.forEach(l => d[ix[l.target]] = Math.max(d[ix[l.target]], d[ix[l.source]] + 1)));
  g.links.forEach(l => { vo[ix[l.source]] += l.value; vi[ix[l.target]] += l.value; });
  const cols = Math.max(...d) + 1, SW = 440, SH = 260, nw = 12, pad = 10, val = N.map((_, i) => Math.max(vi[i], vo[i]));
  const cn = Array.from({ length: cols }, (_, c) => N.map((_, i) => i).filter(i => d[i] === c));
  const k = Math.min(...cn.map(c => (SH - pad * (c.length - 1)) / (c.reduce((a, i) => a + val[i], 0) || 1)));
  const x = i => cols > 1 ? d[i] * (SW - nw) / (cols - 1) : (SW - nw) / 2, y = [], hh = val.map(v => Math.max(2, v * k)), so = N.map(() => 0), to = N.map(() => 0);
  const nc = i => N[i].color || col(w, i);
  cn.forEach(c => c.reduce((t, i) => (y[i] = t, t + hh[i] + pad), 0));
  let s = '';
  g.links.forEach(l => {
    const a = ix[l.source], b = ix[l.target], wd = l.value * k, y0 = y[a] + so[a] + wd / 2, y1 = y[b] + to[b] + wd / 2, x0 = x(a) + nw, x1 = x(b), m = (x0 + x1) / 2;
    so[a] += wd; to[b] += wd;
    s += `<path class="lk" stroke="${nc(a)}" stroke-width="${Math.max(1, wd).toFixed(1)}" d="M${x0} ${y0}C${m} ${y0} ${m} ${y1} ${x1} ${y1}"><title>${esc(N[a].label + ' → ' + N[b].label)}: ${l.value}</title></path>`;
  });
  N.forEach((n, i) => {
    const end = cols > 1 && d[i] === cols - 1;
    s += `<rect ${it(w, { i, p: [] })} x="${x(i)}" y="${y[i]}" width="${nw}" height="${hh[i]}" fill="${nc(i)}"><title>${esc(n.label)}: ${val[i]}</title></rect>`
      + `<text class="tk" x="${end ? x(i) - 4 : x(i) + nw + 4}" y="${y[i] + hh[i] / 2 + 3}" text-anchor="${end ? 'end' : 'start'}">${esc(n.label)}</text>`;
  });
  return svg(SW, SH, s);
}
function pick(w, index, ps, e) {
  if (M.ro || !w.canSelect) return;
  const mode = w.kind === 'imageGallery' || index < 0 ? 'replace' : e.ctrlKey || e.metaKey ? 'toggle' : e.altKey ? 'remove' : 'replace';
  send('selectOutput', w.id, { index, path: ps ? ps.split(';').map(Number) : [], renderRevision: w.renderRevision, selectionMode: mode }, w.id);
}
const clearSel = w => w.canSelect && w.selectedOutputs && w.selectedOutputs.length > 0
  && h('button', { class: 'link', 'data-clear': '', disabled: M.ro, onclick: e => pick(w, -1, '', e) }, 'Clear selection');
function chart(w, draw) {
  const V = w.kind === 'sankey' ? null : views(w), html = V ? V.filter(S => S.some(s => s.pts.some(Boolean))).map(S => draw(w, S)).join('') : sankey(w);
  if (!html) return h('div', { class: 'mut' }, 'No data.');
  const lg = !w.legend || !V ? [] : perItem(w) ? V[0][0].pts.map((p, i) => p && [col(w, i), p.lab ?? i]).filter(Boolean)
    : V.flat().filter(s => s.name).map(s => [s.c, s.name]);
  const e = h('div', { class: 'chart' }, h('div', { class: 'views ' + w.kind, innerHTML: html }),
    lg.length > 0 && h('div', { class: 'lg' }, lg.map(([c, n]) => h('span', null, h('i', { style: 'background:' + c }), n))), clearSel(w));
  e.onclick = ev => { const t = ev.target.closest('[data-index]'); if (t) pick(w, +t.dataset.index, t.dataset.path, ev); };
  return e;
}

// ---- Table, JSON and images ----
function table(w) {
  const u = M.ui[w.id] || (M.ui[w.id] = { q: '', sc: -1, sd: 1 }), B = proj(w.data, w.mode), Hd = w.labels[0]?.values || [], q = u.q.toLowerCase();
  const tp = c => { const t = w.columnTypes[c] || 'auto'; return t !== 'auto' ? t : B[c].values.every(v => v == null || typeof v === 'number') ? 'number' : 'text'; };
  const show = (v, c) => tp(c) === 'boolean' ? (v === true || /^true$/i.test(v) ? '✓' : v == null ? '' : '✗') : String(v ?? '');
  const cmp = (a, b) => isFinite(a) && isFinite(b) && a !== '' && b !== '' && a != null && b != null ? a - b : String(a ?? '').localeCompare(String(b ?? ''));
  const groups = w.mode === 'Separate' ? B.map((_, c) => [c]) : [B.map((_, c) => c)];
  return h('div', { class: 'col' }, h('input', { type: 'search', placeholder: 'Search', value: u.q, 'data-k': w.id + ':q', oninput: e => { u.q = e.target.value; render(); } }),
    groups.map(cols => {
      let rows = Array.from({ length: Math.max(0, ...cols.map(c => B[c].values.length)) }, (_, r) => cols.map(c => B[c].values[r]));
      if (q) rows = rows.filter(r => r.some(v => String(v ?? '').toLowerCase().includes(q)));
      const si = cols.indexOf(u.sc);
      if (si >= 0) rows.sort((a, b) => cmp(a[si], b[si]) * u.sd);
      return h('div', { class: 'tw' }, h('table', null, h('thead', null, h('tr', null, cols.map(c => h('th', { class: tp(c), 'data-col': c, title: 'Sort',
        onclick: () => { u.sd = u.sc === c ? -u.sd : 1; u.sc = c; render(); } }, Hd[c] ?? w.seriesNames[c] ?? bn(B[c].path), u.sc === c ? (u.sd > 0 ? ' ▲' : ' ▼') : '')))),
        h('tbody', null, rows.slice(0, 500).map(r => h('tr', null, r.map((v, j) => h('td', { class: tp(cols[j]) }, show(v, cols[j]))))))),
        rows.length > 500 && h('small', { class: 'mut' }, `Showing 500 of ${rows.length} rows. Search to narrow them.`));
    }));
}
function json(w) {
  const u = M.ui[w.id] || (M.ui[w.id] = { q: '', open: {} }), q = u.q.toLowerCase();
  if (!w.jsonTree) return h('div', { class: 'mut' }, 'No JSON.');
  const hit = n => !q || (n.name + ' ' + (n.value ?? '')).toLowerCase().includes(q) || n.children.some(hit);
  const node = (n, path, dp) => {
    if (!hit(n)) return null;
    const box = n.kind === 'object' || n.kind === 'array';
    const head = [h('span', { class: 'key' }, n.name), ': ', box ? h('span', { class: 'mut' }, n.kind === 'array' ? `[${n.children.length}]` : `{${n.children.length}}`) : h('span', { class: 'j-' + n.kind }, n.value)];
    if (!box) return h('div', { class: 'leaf' }, head);
    const e = h('details', { open: q ? true : u.open[path] ?? dp < w.expandDepth, 'data-path': path }, h('summary', null, head), n.children.map(c => node(c, path + '/' + c.name, dp + 1)));
    e.ontoggle = () => { if (!q) u.open[path] = e.open; };
    return e;
  };
  const copy = ev => {
    const t = h('textarea', { value: w.jsonText || '' });
    document.body.append(t); t.select(); document.execCommand('copy'); t.remove();
    ev.target.textContent = 'Copied';
  };
  return h('div', { class: 'col' }, h('div', { class: 'row' }, h('input', { type: 'search', placeholder: 'Search', value: u.q, 'data-k': w.id + ':q', oninput: e => { u.q = e.target.value; render(); } }),
    h('button', { onclick: copy }, 'Copy')), h('div', { class: 'json' }, node(w.jsonTree, '', 0)));
}
// A deferred image asks the host for its thumbnail; the galleryAsset reply fills it.
function img(w, im, i, click) {
  if (!im || im.status === 'empty' || im.status === 'error') return h('div', { class: 'ph' + (im && im.status === 'error' ? ' bad' : '') }, im && im.message || 'No image');
  const k = im.status === 'ready' ? null : asset(w, i, false), e = h('img', { alt: '', 'data-asset': k, onclick: click });
  fill(e, k ? M.assets[k] : im);
  return e;
}
function preview(w) {
  const im = w.image;
  return h('figure', { class: 'imgp' + (w.allowExpandedView ? ' zoom' : '') }, img(w, im, 0, w.allowExpandedView && im && im.status === 'deferred' ? () => expand(w, 0) : null),
    (w.imageTitle || w.imageSubtitle) && h('figcaption', null, h('b', null, w.imageTitle), w.imageSubtitle && h('div', { class: 'mut' }, w.imageSubtitle)));
}
function gallery(w) {
  const G = w.gallery || [], u = M.ui[w.id] || (M.ui[w.id] = { c: 0 });
  if (!G.length) return h('div', { class: 'mut' }, 'No images.');
  const card = (g, i) => h('figure', { class: 'gi' + (isSel(w, i, []) ? ' sel' : ''), 'data-index': i, 'data-path': '', onclick: e => pick(w, i, '', e) }, img(w, g.image, i),
    h('figcaption', null, g.label, g.subtitle && h('div', { class: 'mut' }, g.subtitle)),
    w.allowExpandedView && g.image.status === 'deferred' && h('button', { class: 'exp', title: 'Expanded view', onclick: e => { e.stopPropagation(); expand(w, i); } }, '⤢'));
  if (w.galleryMode !== 'carousel') return h('div', { class: 'col' }, h('div', { class: 'gal ' + w.galleryMode }, G.map(card)), clearSel(w));
  const c = Math.min(u.c, G.length - 1), go = d => { u.c = (c + d + G.length) % G.length; render(); };
  return h('div', { class: 'gal carousel' }, card(G[c], c), h('div', { class: 'row' }, h('button', { title: 'Previous', onclick: () => go(-1) }, '‹'),
    h('span', null, `${c + 1} / ${G.length}`), h('button', { title: 'Next', onclick: () => go(1) }, '›'), clearSel(w)));
}

// ---- Native controls ----
function point(w, r) {
  const ax = w.axes || [], vals = ax.map(a => a.value);
  return h('div', { class: 'row' }, ax.map((a, i) => (i < 2 || w.point3D) && h('label', { class: 'ax' }, a.name + ' ', h('input', { type: 'number', step: 'any', value: a.value,
    min: Math.min(a.minimum, a.maximum), max: Math.max(a.minimum, a.maximum), disabled: M.ro, 'data-k': w.id + ':' + i,
    onchange: e => { const v = parseFloat(e.target.value); if (isFinite(v)) { vals[i] = v; set(r, vals); } } }))));
}
function color(w, r) {
  const v = String(w.value || '#000000FF').toUpperCase();
  return h('div', { class: 'row' }, h('input', { type: 'color', value: v.slice(0, 7).toLowerCase(), disabled: M.ro, onchange: e => set(r, e.target.value.toUpperCase() + (v.slice(7, 9) || 'FF')) }), h('code', null, v));
}

const K = {
  number, textInput: text, toggle: (w, r) => h('label', { class: 'sw' }, h('input', { type: 'checkbox', checked: w.value === true, disabled: M.ro, onchange: e => set(r, e.target.checked) }), h('span', null, w.value ? 'On' : 'Off')),
  dropdown: (w, r) => choose(w, w.index, k => set(r, k)), checklist: checks, sequence,
  button: (w, r) => h('div', { class: 'row' }, h('button', { class: 'pri' + (w.value === true ? ' on' : ''), disabled: M.ro, onclick: () => send('triggerButton', r.id, { ...r.x }, r.id) }, icon(w.icon), w.label),
    h('small', { class: 'mut' }, `${w.eventCount || 0} clicks`)),
  geometryPicker: (w, r) => h('div', { class: 'col' }, h('div', { class: 'row' }, h('button', { class: 'pri', disabled: M.ro, onclick: () => send('pickGeometry', r.id, {}) }, icon(w.icon), w.buttonText),
    h('button', { disabled: M.ro || !w.geometryCount, onclick: () => send('clearGeometry', r.id, {}) }, 'Clear')),
    h('small', { class: 'mut' }, `${w.geometryCount} object${w.geometryCount === 1 ? '' : 's'}` + (w.missingGeometryCount ? `, ${w.missingGeometryCount} missing` : ''))),
  filePicker: pathPick, folderPicker: pathPick, metric, textOutput: textOut, table, json, imagePreview: preview, imageGallery: gallery,
  bar: w => chart(w, bar), line: w => chart(w, (w, S) => xy(w, S, true)), scatter: w => chart(w, (w, S) => xy(w, S, false)),
  donut: w => chart(w, donut), radar: w => chart(w, radar), sankey: w => chart(w),
  nativeButton: (w, r) => h('button', { class: 'pri' + (w.value === true ? ' on' : ''), disabled: M.ro, onclick: () => send('triggerButton', r.id, {}, r.id) }, w.label),
  nativeList: (w, r) => w.multiple ? checks(w, r) : choose(w, (w.options || []).findIndex(o => (w.selectedKeys || []).includes(o.key)), k => set(r, [k])),
  nativePoint: point, nativeColor: color
};
Object.assign(M, { h, icon, uuid, send });

post({ protocolVersion: 1, messageId: uuid(), type: 'ready', payload: {} });
