// Stand-in for the LightweightCharts.Blazor package's script: charts, series and markers kept by id,
// drawn by npm's lightweight-charts (its standalone build, fetched at build time). Times arrive in
// epoch milliseconds and go to lightweight-charts in seconds when the chart says TimeInMilliseconds.
let lib = null;
const charts = new Map(), series = new Map(), markers = new Map();
let nextId = 1;

function load() {
  if (lib) return lib;
  lib = new Promise((resolve, reject) => {
    if (window.LightweightCharts) return resolve(window.LightweightCharts);
    const s = document.createElement('script');
    s.src = './_content/LightweightCharts.Blazor/lightweight-charts.standalone.production.js';
    s.onload = () => resolve(window.LightweightCharts);
    s.onerror = reject;
    document.head.appendChild(s);
  });
  return lib;
}

// {"__jsDelegate": "a.b.c"} becomes the function at window.a.b.c.
function revive(v) {
  if (Array.isArray(v)) return v.map(revive);
  if (v && typeof v === 'object') {
    if (typeof v.__jsDelegate === 'string') return v.__jsDelegate.split('.').reduce((o, k) => o?.[k], window);
    for (const k of Object.keys(v)) v[k] = revive(v[k]);
  }
  return v;
}

const toLib = (c, t) => (c.ms ? Math.floor(t / 1000) : t);
const toItem = (c, d) => ({ ...d, time: toLib(c, d.time) });

export async function createChart(el) {
  const L = await load();
  const id = nextId++;
  charts.set(id, { chart: L.createChart(el, { autoSize: true }), ms: false, L });
  return id;
}

export function applyOptions(id, json) {
  const c = charts.get(id);
  const o = revive(JSON.parse(json));
  c.ms = !!o.timeInMilliseconds;
  delete o.timeInMilliseconds;
  c.chart.applyOptions(o);
}

export function addSeries(id, type, json, pane) {
  const c = charts.get(id);
  const kind = { Line: c.L.LineSeries, Area: c.L.AreaSeries, Candlestick: c.L.CandlestickSeries }[type];
  const sid = nextId++;
  series.set(sid, { c, s: c.chart.addSeries(kind, revive(JSON.parse(json)), pane || 0) });
  return sid;
}

export function removeSeries(id, sid) {
  const e = series.get(sid);
  if (!e) return;
  charts.get(id).chart.removeSeries(e.s);
  series.delete(sid);
}

export function setData(id, sid, json) {
  const e = series.get(sid);
  e.s.setData(JSON.parse(json).map(d => toItem(e.c, d)));
}

export function update(id, sid, json) {
  const e = series.get(sid);
  e.s.update(toItem(e.c, JSON.parse(json)));
}

export function createMarkers(id, sid, json) {
  const e = series.get(sid);
  const mid = nextId++;
  markers.set(mid, { c: e.c, m: e.c.L.createSeriesMarkers(e.s, JSON.parse(json).map(d => toItem(e.c, d))) });
  return mid;
}

export function setMarkers(mid, json) {
  const e = markers.get(mid);
  e.m.setMarkers(JSON.parse(json).map(d => toItem(e.c, d)));
}

export function detachMarkers(mid) {
  markers.get(mid)?.m.detach();
  markers.delete(mid);
}

export function scrollToRealTime(id) { charts.get(id).chart.timeScale().scrollToRealTime(); }
export function setVisibleLogicalRange(id, from, to) { charts.get(id).chart.timeScale().setVisibleLogicalRange({ from, to }); }
export function setVisibleRange(id, from, to) {
  const c = charts.get(id);
  c.chart.timeScale().setVisibleRange({ from: toLib(c, from), to: toLib(c, to) });
}
export function subscribeVisibleLogicalRange(id, dotnet) {
  charts.get(id).chart.timeScale().subscribeVisibleLogicalRangeChange(r => { if (r) dotnet.invokeMethodAsync('OnVisibleLogicalRangeChanged', r.from, r.to); });
}

export function removeChart(id) {
  const c = charts.get(id);
  if (!c) return;
  c.chart.remove();
  charts.delete(id);
}

// The time-axis formatter the chart views name: lightweight-charts' seconds as UTC HH:MM:SS.
window.lightweightChartsBlazor = {
  msUtcTimeFormatter: t => new Date(t * 1000).toISOString().substring(11, 19)
};
