using System.Linq;
using LightweightCharts.Blazor.Charts;
using LightweightCharts.Blazor.Customization;
using LightweightCharts.Blazor.Customization.Chart;
using LightweightCharts.Blazor.Customization.Enums;
using LightweightCharts.Blazor.Customization.Series;
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Models;
using LightweightCharts.Blazor.Series;
using LightweightCharts.Blazor.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MineTia.Core;
using MineTia.Core.Services;
using Color = System.Drawing.Color;

namespace MineTia.Ui.Views;

/// <summary>
/// Analysis chart view — read-only. Bid/ask ticks come from the
/// MarketDataStore memory store; scroll-back loads older ticks from the
/// DuckDB capture.
/// </summary>
public class AnalysisView : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private AppState St { get; set; } = null!;
    [Inject] private TickChartService Chart { get; set; } = null!;
    [Inject] private ConfigDb Db { get; set; } = null!;
    [Inject] private MarketDataStore Md { get; set; } = null!;
    [Inject] private FixSessionManager Mgr { get; set; } = null!;

    [Parameter] public long WatchlistId { get; set; }

    /// One drawn stream (one def): its series handles + the running point
    /// buffers the loader prepends to when scrolling back.
    private sealed class Src
    {
        public required AnalysisSeries Def;
        public ISeriesApi<long>? Bid;   // chart-type carrier for the bid
        public ISeriesApi<long>? Ask;   // dim ask overlay (non-mid only)
        public bool Exhausted;          // older begs returned nothing
        public readonly List<SingleValueData<long>> BidData = new();
        public readonly List<SingleValueData<long>> AskData = new();

        public SingleValueData<long> BidPoint(long ms, double v) => Def.ChartType == "area"
            ? new AreaData<long> { Time = ms, Value = v }
            : new LineData<long> { Time = ms, Value = v };

        /// <summary>
        /// Both properties return 0 for an empty buffer, and callers treat 0 as "no point".
        /// </summary>
        public long OldestMs => BidData.Count > 0 ? BidData[0].Time : 0;
        public long NewestMs => BidData.Count > 0 ? BidData[^1].Time : 0;
    }

    private const int SeriesPointCap = 50000;
    private const double LoadThresholdBars = 60d;
    /// <summary>
    /// The alpha is on a 0 to 255 scale, so the ask overlay is drawn at 110/255 of the bid colour.
    /// </summary>
    private const int AskDimAlpha = 110;

    private ChartComponent? _chart;
    private ITimeScaleApi<long>? _timeScale;
    private LogicalRange? _lastRange;
    private bool _loadingOlder;
    private bool _exhausted;
    private bool _pushing;
    private readonly Dictionary<string, Color> _palette = new();

    private readonly List<Src> _srcs = new();
    private AnalysisWatchlist? _wl;
    private long _loadedId = -1;
    private bool _ready;
    /// <summary>Held while a rebuild replaces the series.</summary>
    private readonly SemaphoreSlim _rebuildGate = new(1, 1);
    private bool _live = true;
    private int _pointCount;
    private int _windowMs = 12000;
    private static readonly int[] Windows = [12000, 30000, 60000, 300000];

    /// <summary>True for mid watchlists — one series of
    /// round((bid+ask)/2), no ask overlay.</summary>
    private bool Mid => _wl?.PriceMode == "mid";
    /// <summary>Mid precision, clamped to 0..8.</summary>
    private int MidDigits => Math.Clamp(_wl?.Digits ?? 5, 0, 8);

    // theme tokens, read once on first render
    private Color _cBorder, _cBorderSoft, _cFgDim, _cBg;
    /// <summary>
    /// The label reads "30 s" below one minute and "5 min" for 300000.
    /// </summary>
    private string WindowLabel => _windowMs < 60000 ? $"{_windowMs / 1000} s" : $"{_windowMs / 60000} min";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "aw-view");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "aw-legend");
        if (_wl is null)
        {
            builder.AddMarkupContent(6, "<span class=\"aw-missing\">analysis stream not found — it may have been deleted</span>");
        }
        else
        {
            // The loop reuses sequence numbers 7 to 18 for each item. They must stay constant
            // literals.
            foreach (var def in _wl.Series)
            {
                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class", "aw-li");
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "aw-sw");
                builder.AddAttribute(11, "style", "background:" + AnalysisPalette.Css(def.Color));
                builder.CloseElement();
                builder.AddMarkupContent(12, "\n            ");
                builder.OpenElement(13, "b");
                builder.AddContent(14, def.Symbol);
                builder.CloseElement();
                builder.AddMarkupContent(15, "\n            ");
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "acct");
                builder.AddContent(18, Mgr.Get(def.AccountId)?.Account.Name ?? $"#{def.AccountId}");
                builder.CloseElement();
                builder.CloseElement();
            }
            if (Mid)
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "aw-legend-note");
                builder.AddMarkupContent(21, "mid ── round((bid+ask)/2, ");
                builder.AddContent(22, _wl.Digits);
                builder.AddMarkupContent(23, ") · ts = client receive-time (UTC)");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(24, "<span class=\"aw-legend-note\">bid ── solid · ask ── dim · ts = client receive-time (UTC)</span>");
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n    ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "aw-chart lwc");
        builder.OpenComponent<ChartComponent>(28);
        builder.AddComponentReferenceCapture(29, c => _chart = (ChartComponent)c);
        builder.CloseComponent();
        if (_wl is not null && !Chart.Enabled)
            builder.AddMarkupContent(30, "<div class=\"ch-warm\">capture store disabled — live overlay only, no scroll-back (DuckDB unavailable)</div>");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n    ");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "aw-foot");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "aw-win");
        builder.AddAttribute(36, "title", "cycle the time window");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CycleWindow));
        builder.AddContent(38, "window ");
        builder.AddContent(39, WindowLabel);
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n      ");
        builder.AddMarkupContent(41, "<span>precision <b>1 ms</b></span>\n      ");
        builder.OpenElement(42, "span");
        builder.AddContent(43, _pointCount);
        builder.AddContent(44, " pts");
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n      ");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "style", "margin-left:auto");
        builder.AddContent(48, _wl?.Name ?? "?");
        builder.AddMarkupContent(49, " · ");
        builder.AddContent(50, _wl?.Digits ?? 5);
        builder.AddContent(51, " digits");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Md.Changed += OnMd;
        St.AnalysisStreamsChanged += OnStreamsChanged;
    }

    private void OnStreamsChanged() => InvokeAsync(async () =>
    {
        _wl = Db.GetAnalysisWatchlists().FirstOrDefault(w => w.Id == WatchlistId);
        await EnsureSubscribedAsync();
        if (_ready) await RebuildAsync();
        StateHasChanged();
    });

    protected override async Task OnParametersSetAsync()
    {
        // The id starts at -1, so the first parameter set loads unless WatchlistId is -1. Later
        // sets reload only when the id changes.
        if (WatchlistId == _loadedId) return;
        _loadedId = WatchlistId;
        _wl = Db.GetAnalysisWatchlists().FirstOrDefault(w => w.Id == WatchlistId);
        await EnsureSubscribedAsync();
        if (_ready) await RebuildAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _chart is null) return;
        // Theme colours must be read before ApplyOptions uses them. The chart must finish
        // initializing before options or the time scale are touched.
        await ReadThemeTokens();
        await _chart.InitializationCompleted;
        await _chart.ApplyOptions(new ChartOptions
        {
            TimeInMilliseconds = true,
            Localization = new LocalizationOptions
            {
                TimeFormatter = new JsDelegate("lightweightChartsBlazor.msUtcTimeFormatter"),
            },
            AutoSize = true, // sizes to the chart container, tracks resizes
            Layout = new LayoutOptions
            {
                Background = new SolidColor { Color = _cBg },
                TextColor = _cFgDim,
                FontSize = 10,
                FontFamily = "'IBM Plex Mono', monospace",
                AttributionLogo = false,
            },
            Grid = new GridOptions
            {
                VerticalLines = new GridLineOptions { Color = _cBorderSoft },
                HorizontalLines = new GridLineOptions { Color = _cBorderSoft },
            },
            RightPriceScale = new PriceScaleOptions { BorderColor = _cBorder },
            TimeScale = new TimeScaleOptions
            {
                TimeVisible = true,
                SecondsVisible = true,
                BorderColor = _cBorder,
                RightOffset = 4,
                MinBarSpacing = 0.05,
            },
        });
        _timeScale = await _chart.TimeScale();
        _timeScale.VisibleLogicalRangeChanged += OnVisibleLogicalRangeChanged;
        // _ready is set only after the range handler is attached. Earlier parameter sets, stream
        // changes and pushes skip drawing, and this call builds the first frame.
        _ready = true;
        await RebuildAsync();
    }

    /// <summary>Read the theme's hard colours (no var() support in chart
    /// options) — falls back to the canonical values until the theme
    /// stylesheet has loaded.</summary>
    private async Task ReadThemeTokens()
    {
        var keys = new List<string> { "--border", "--border-soft", "--fg-dim", "--bg" };
        foreach (var k in AnalysisPalette.Keys) keys.Add(AnalysisPalette.CssVar(k));
        Dictionary<string, string> v = new();
        try { v = await Js.InvokeAsync<Dictionary<string, string>>("obvetoTheme.read", new object[] { keys.ToArray() }); }
        catch { /* css not loaded yet — silence, the fallbacks hold the interim frame */ }
        static Color P(string k, string fallback, Dictionary<string, string> v)
        {
            try
            {
                var c = (v.GetValueOrDefault(k) ?? "").ParseColorCode();
                // An empty or unreadable value falls back to the fixed colour, so a theme missing
                // a token still paints.
                return c.IsEmpty ? fallback.ParseColorCode() : c;
            }
            catch { return fallback.ParseColorCode(); }
        }
        _cBorder = P("--border", "#242428", v);
        _cBorderSoft = P("--border-soft", "#161619", v);
        _cFgDim = P("--fg-dim", "#9a9aa0", v);
        _cBg = P("--bg", "#0c0c0e", v);
        _palette.Clear();
        _palette["bid"] = P("--acc-bid", "#74c7be", v);
        _palette["ask"] = P("--acc-ask", "#a68fd6", v);
        _palette["folder"] = P("--acc-gold", "#c8a45f", v);
        _palette["yellow"] = P("--yellow", "#d8c05a", v);
        _palette["green"] = P("--green", "#5fae7e", v);
        _palette["accent"] = P("--accent", "#c0c0c8", v);
    }

    /// <summary>The theme-derived color for a chip palette key (teal/violet/
    /// gold default; yellow/green/accent opt-in) — never a second ad-hoc
    /// series colour.</summary>
    private Color SeriesColor(string key) =>
        _palette.TryGetValue(key, out var c) ? c : _palette.GetValueOrDefault("accent");

    /// <summary>Ticks flow from the MarketDataStore memory store (every
    /// subscribed symbol), so each analysis symbol must be subscribed — on
    /// Manual sessions the manager follows the persisted flag.
    /// Idempotent: one that is already subscribed is left alone.</summary>
    private async Task EnsureSubscribedAsync()
    {
        if (_wl is null) return;
        foreach (var def in _wl.Series)
        {
            var s = Mgr.Get(def.AccountId);
            // Only sessions in Db subscribe mode are touched, and a missing session is skipped. A
            // symbol not yet found by name still gets a subscribe attempt.
            if (s is null || s.Account.SubscribeMode != SubscribeMode.Manual) continue;
            var sym = s.FindByName(def.Symbol);
            if (sym is not null && s.IsSubscribed(sym.WireId)) continue;
            try { await Mgr.SetSymbolSubscriptionAsync(def.AccountId, def.Symbol, true); }
            catch { /* its own session page diagnoses the outcome */ }
        }
    }

    private async Task RebuildAsync()
    {
        if (!_ready || _chart is null) return;
        // One rebuild at a time: a change that arrives while series are being created waits for
        // that rebuild to finish, so two never share the series list.
        await _rebuildGate.WaitAsync();
        try
        {
            // Old series are removed before the list is cleared, so every handle is released exactly
            // once. The view-level exhaustion and live-follow flags reset with them.
            foreach (var src in _srcs)
                try
                {
                    if (src.Bid is not null) await _chart.RemoveSeries(src.Bid);
                    if (src.Ask is not null) await _chart.RemoveSeries(src.Ask);
                }
                catch { /* chart re-init race — safe to ignore */ }
            _srcs.Clear();
            _exhausted = false;
            _live = true;
            _pointCount = 0;

            if (_wl is null || _wl.Series.Count == 0) { StateHasChanged(); return; }
            // The same clamp as MidDigits applies here. Five digits give a minimum move of 0.00001.
            var digits = Math.Clamp(_wl.Digits, 0, 8);
            var pf = new PriceFormatOptions
            {
                Type = PriceFormatType.Price,
                Precision = digits,
                MinimumMove = Math.Pow(10, -digits),
            };

            foreach (var def in _wl.Series)
            {
                var col = SeriesColor(def.Color);
                var src = new Src { Def = def };
                if (def.ChartType == "area")
                    src.Bid = await _chart.AddSeries(SeriesType.Area, new AreaStyleOptions
                    {
                        LineColor = col,
                        LineWidth = 1,
                        PriceFormat = pf,
                        TopColor = Color.FromArgb(70, col),
                        BottomColor = Color.FromArgb(0, col),
                        PriceLineVisible = false,
                        CrosshairMarkerVisible = false,
                        LastValueVisible = true,
                    });
                else
                    src.Bid = await _chart.AddSeries(SeriesType.Line, new LineStyleOptions
                    {
                        Color = col,
                        LineWidth = 1,
                        PriceFormat = pf,
                        LineType = def.ChartType == "line" ? LineType.Simple : LineType.WithSteps,
                        PriceLineVisible = false,
                        CrosshairMarkerVisible = false,
                        LastValueVisible = true,
                    });
                if (!Mid)
                    src.Ask = await _chart.AddSeries(SeriesType.Line, new LineStyleOptions
                    {
                        Color = Color.FromArgb(AskDimAlpha, col),
                        LineWidth = 1,
                        PriceFormat = pf,
                        LineType = def.ChartType == "line" ? LineType.Simple : LineType.WithSteps,
                        PriceLineVisible = false,
                        CrosshairMarkerVisible = false,
                        LastValueVisible = false,
                    });
                _srcs.Add(src);
            }
            await SeedAsync();
        }
        finally { _rebuildGate.Release(); }
    }

    /// <summary>Paint the back window from the memory store: every tick
    /// newer than the local clock minus 1.2 windows.</summary>
    private async Task SeedAsync()
    {
        // Seed from the client receive-time clock, backdated from the LOCAL
        // clock — deliberately not the store's newest stamp.
        var sinceTicks = DateTime.UtcNow.AddMilliseconds(-_windowMs * 1.2).Ticks;
        foreach (var src in _srcs)
        {
            src.BidData.Clear();
            src.AskData.Clear();
            // Ticks flow from the memory store only (the manager retains every
            // DB-subscribed symbol there too).
            var wireId = Mgr.Get(src.Def.AccountId)?.FindByName(src.Def.Symbol)?.WireId;
            if (wireId is not null)
                AppendTicks(src, Md.TickHistory(src.Def.AccountId, wireId, sinceTicks));
            if (src.Bid is not null) await src.Bid.SetData(src.BidData);
            if (src.Ask is not null) await src.Ask.SetData(src.AskData);
        }
        _pointCount = _srcs.Sum(s => s.BidData.Count);
        _live = true;
        if (_timeScale is not null) await _timeScale.ScrollToRealTime();
        StateHasChanged();
    }

    /// <summary>Merge bid/ask ticks into the stream's buffers at the
    /// MILLISECOND, newest value winning on equal stamps. Mid accounts
    /// carry ONE midpoint series and never fill the ask buffer.</summary>
    private void AppendTicks(Src src, List<AnalysisTick> ticks)
    {
        var mid = Mid;
        var md = MidDigits;
        foreach (var t in ticks)
        {
            // The mid is rounded to MidDigits, which is clamped so Math.Round never receives an
            // out-of-range digit count. For example, bid 1.10000 and ask 1.10004 with 5 digits
            // give 1.10002.
            var v = mid ? Math.Round((t.Bid + t.Ask) / 2.0, md) : t.Bid;
            // ToUnixTimeMilliseconds drops the sub-millisecond part of the tick stamp.
            long ms = new DateTimeOffset(t.UtcTicks, TimeSpan.Zero).ToUnixTimeMilliseconds();
            // Ticks older than the newest drawn point are dropped. Ticks in the same millisecond
            // replace the last point, so the later tick wins. For example, ticks at 1000.2 ms and
            // 1000.7 ms both map to 1000 and leave one point holding the 1000.7 values.
            if (src.BidData.Count > 0)
            {
                if (ms <= src.BidData[^1].Time)
                {
                    // same trailing ms (rare) — keep one value per timestamp
                    if (ms != src.BidData[^1].Time) continue;
                    src.BidData[^1] = src.BidPoint(ms, v);
                    if (!mid) src.AskData[^1] = new LineData<long> { Time = ms, Value = t.Ask };
                    continue;
                }
            }
            src.BidData.Add(src.BidPoint(ms, v));
            if (!mid)
                src.AskData.Add(new LineData<long> { Time = ms, Value = t.Ask });
        }
    }

    private void OnVisibleLogicalRangeChanged(object? sender, LogicalRange range)
    {
        if (range is null) return;
        _lastRange = range;
        var n = _srcs.Count == 0 ? 0 : _srcs.Max(s => s.BidData.Count);
        // Live-follow stops once the user scrolls back.
        if (_live && n > 0 && range.To < n - 3) { _live = false; InvokeAsync(StateHasChanged); }
        // Lazy-load the back window when the left edge nears the oldest point.
        if (Chart.Enabled && !_loadingOlder && !_exhausted && n > 0
            && range.From < LoadThresholdBars)
        {
            // The flag is set before queueing, so the burst of range events fired while scrolling
            // starts a single load. LoadOlderAsync clears it in its finally block.
            _loadingOlder = true;
            InvokeAsync(LoadOlderAsync);
        }
    }

    private async Task LoadOlderAsync()
    {
        try
        {
            if (_srcs.Count == 0) return;
            // An empty stream has OldestMs 0, so 0 means "no points". An empty stream asks for
            // ticks older than the oldest point of any other stream.
            var oldest = _srcs.Where(s => s.OldestMs > 0).Select(s => s.OldestMs).DefaultIfEmpty(0).Min();
            if (oldest <= 0) return;
            // times of the prepended points, for the viewport shift
            var newTimes = new HashSet<long>();
            var changed = new List<Src>();
            foreach (var src in _srcs)
            {
                if (src.Exhausted) continue;
                var asOf = src.OldestMs > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(src.OldestMs).UtcDateTime
                    : DateTimeOffset.FromUnixTimeMilliseconds(oldest).UtcDateTime;
                List<ChartTickRow> rows;
                // A failed read is not "nothing older": the stream stays open for the next scroll.
                try { rows = Chart.LoadOlderTicks(src.Def.AccountId, src.Def.Symbol, asOf, 2000); }
                catch { continue; }
                if (PrependTicks(src, rows, newTimes) > 0) changed.Add(src);
                else src.Exhausted = true; // truly nothing older
            }
            foreach (var src in changed)
            {
                if (src.Bid is not null) await src.Bid.SetData(src.BidData);
                if (src.Ask is not null) await src.Ask.SetData(src.AskData);
            }
            // The view stops lazy-loading only when no stream gained points, which includes the
            // case where every stream is already exhausted.
            if (changed.Count == 0) _exhausted = true;
            else if (_timeScale is not null && _lastRange is not null && newTimes.Count > 0)
            {
                // keep the viewport on the same bars it was showing — the
                // prepended points shifted every logical index by their count.
                var shift = newTimes.Count;
                await _timeScale.SetVisibleLogicalRange(new LogicalRange
                {
                    From = _lastRange.From + shift,
                    To = _lastRange.To + shift,
                });
            }

            _pointCount = _srcs.Sum(s => s.BidData.Count);
            StateHasChanged();
        }
        catch { /* a failed load never crashes the page */ }
        finally { _loadingOlder = false; }
    }

    /// <summary>Prepend rows (ascending, all older than the buffers' first
    /// point) into the bid buffer, and the matching ask points into the ask
    /// buffer for non-mid accounts, so the two stay index-aligned.
    /// Returns how many points were prepended.</summary>
    private int PrependTicks(Src src, List<ChartTickRow> rows, HashSet<long> newTimes)
    {
        if (rows.Count == 0) return 0;
        long firstMs = src.BidData.Count > 0 ? src.BidData[0].Time : long.MaxValue;
        var bid = new List<SingleValueData<long>>(rows.Count);
        var ask = new List<SingleValueData<long>>(rows.Count);
        var mid = Mid;
        var md = MidDigits;
        foreach (var t in rows)
        {
            long ms = ToMs(t.Ts);
            if (ms >= firstMs) continue;
            // Within one batch the first row of a millisecond is kept and later equal or older
            // stamps are skipped. This is the opposite of AppendTicks, where the newest row wins.
            // Rows at or after the buffer's first point are dropped, and an empty buffer
            // (long.MaxValue) accepts every row.
            if (bid.Count > 0 && ms <= bid[^1].Time) continue;
            bid.Add(src.BidPoint(ms, mid ? Math.Round((t.Bid + t.Ask) / 2.0, md) : t.Bid));
            if (!mid) ask.Add(new LineData<long> { Time = ms, Value = t.Ask });
        }
        if (bid.Count == 0) return 0;
        src.BidData.InsertRange(0, bid);
        if (!mid) src.AskData.InsertRange(0, ask);
        foreach (var d in bid) newTimes.Add(d.Time);
        return bid.Count;
    }

    private void OnMd() => InvokeAsync(PushLiveTail);

    private async Task PushLiveTail()
    {
        // This guards against overlapping pushes. A Changed event that arrives mid-push is
        // dropped, and the next push catches up because it looks back from the newest drawn point.
        if (!_ready || _pushing || _srcs.Count == 0) return;
        _pushing = true;
        try
        {
            foreach (var src in _srcs)
            {
                if (src.Bid is null) continue;
                // Look back from the newest drawn point, or from a backdated
                // local-clock window while the stream is still empty.
                var wireId = Mgr.Get(src.Def.AccountId)?.FindByName(src.Def.Symbol)?.WireId;
                if (wireId is null) continue;
                // Converting NewestMs back to .NET ticks drops the sub-millisecond part, so ticks
                // inside the newest millisecond come back again. AppendTicks overwrites that point
                // with the latest of them.
                long sinceTicks = src.NewestMs > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(src.NewestMs).UtcTicks
                    : DateTime.UtcNow.AddMilliseconds(-_windowMs * 1.2).Ticks;
                var ticks = Md.TickHistory(src.Def.AccountId, wireId, sinceTicks);
                if (ticks.Count == 0) continue;
                var before = src.BidData.Count;
                var prevNewest = src.NewestMs;
                AppendTicks(src, ticks);
                var lastBid = Mid ? Math.Round((ticks[^1].Bid + ticks[^1].Ask) / 2.0, MidDigits) : ticks[^1].Bid;
                // The look-back starts at the newest drawn millisecond, so it can return the tick
                // already drawn there. When no point was added, the stamp is unchanged and the bid
                // (or mid) and ask values match, nothing is pushed to the chart.
                var sameLast = src.BidData.Count == before && src.BidData.Count > 0
                    && src.NewestMs == prevNewest && src.BidData[^1].Value == lastBid
                    && (Mid || (src.AskData.Count > 0
                        && ticks[^1].Ask == src.AskData[^1].Value));
                if (sameLast) continue;

                // Over the cap, the 10,000 oldest points are dropped and the whole series is
                // re-sent. For example, 50,001 points become 40,001. The ask trim sits behind the
                // Ask null check because mid streams leave AskData empty, and RemoveRange on it
                // would throw.
                if (src.BidData.Count > SeriesPointCap)
                {
                    src.BidData.RemoveRange(0, 10_000);
                    await src.Bid.SetData(src.BidData);
                    if (src.Ask is not null)
                    {
                        src.AskData.RemoveRange(0, 10_000);
                        await src.Ask.SetData(src.AskData);
                    }
                }
                else
                {
                    // Re-push from the last point before the append (it may
                    // have been overwritten) through the new tail, clamped so
                    // the start index stays inside the buffer.
                    var from = Math.Max(0, Math.Min(before - 1, src.BidData.Count - 1));
                    for (var i = from; i < src.BidData.Count; i++)
                    {
                        await src.Bid.Update(src.BidData[i]);
                        if (src.Ask is not null) await src.Ask.Update(src.AskData[i]);
                    }
                }
            }
            _pointCount = _srcs.Sum(s => s.BidData.Count);
            StateHasChanged();
        }
        catch { /* chart already torn down — the next push rebuilds */ }
        finally { _pushing = false; }
    }

    private async Task CycleWindow()
    {
        // Footer window cycle — steps to the next span and frames the newest one.
        var i = Array.IndexOf(Windows, _windowMs);
        // An unknown current value gives IndexOf -1, which wraps to the first entry. The cycle
        // runs 12 s, 30 s, 1 min, 5 min and back to 12 s.
        _windowMs = Windows[(i + 1) % Windows.Length];
        if (_timeScale is not null && _srcs.Any(s => s.BidData.Count > 0))
        {
            // newest stamp across streams
            var nowMs = _srcs.Max(s => s.NewestMs);
            try
            {
                // The window is framed on the newest drawn stamp, not the local clock, so a quiet
                // feed still shows data.
                await _timeScale.SetVisibleRange(new TimeRange
                { From = nowMs - _windowMs, To = nowMs });
            }
            catch { }
            _live = true;
        }
        StateHasChanged();
    }

    /// <summary>Milliseconds-UTC epoch for a UTC wall-clock value — the
    /// chart plots raw epoch stamps (millisecond precision via
    /// TimeInMilliseconds); no timezone rule.</summary>
    private static long ToMs(DateTime ts) =>
        new DateTimeOffset(DateTime.SpecifyKind(ts, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    public async ValueTask DisposeAsync()
    {
        Md.Changed -= OnMd;
        St.AnalysisStreamsChanged -= OnStreamsChanged;
        // Events are unhooked first, and _ready is cleared so any queued push or rebuild returns
        // without drawing.
        _ready = false;
        try
        {
            if (_timeScale is not null)
            {
                _timeScale.VisibleLogicalRangeChanged -= OnVisibleLogicalRangeChanged;
                if (_timeScale is IAsyncDisposable d) await d.DisposeAsync();
            }
        }
        catch { }
    }
}
