/*
 * Draws one symbol's recorded top-of-book window as an SVG chart, with a movable playhead, book
 * and event panels, and transport controls. Selecting a symbol, from the parameters or the picker,
 * fills _frames and _events through Replay.Load. While live, a 2 s timer reloads the whole window,
 * and Replay.Changed appends the newest tail frame between reloads. A separate 90 ms timer moves
 * _cursorFrac forward during playback. Buttons and the range input set _live, _playing and
 * _cursorFrac directly, and each render derives the playhead time and its nearest frame from those
 * three fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Text;
using MineTia.Core;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>
/// Time machine over the DuckDB tape: loads a window of recorded top-of-book
/// ticks plus your own fills and cancels for one symbol, and plays or scrubs
/// through it. Read-only.
///
/// Playback is a 90 ms timer that advances a 0..1 cursor over the loaded
/// window — it's the cursor that moves, not a frame counter.
///
/// The view is self-contained: the picker yields a symbol NAME, and
/// everything is resolved from it.
/// </summary>
public class ReplayView : ComponentBase, IDisposable
{
    /// <summary>
    /// Caps the rows requested from Load and also the length of the live list, where each append
    /// past the cap drops the oldest frame.
    /// </summary>
    private const int MaxFrames = 4000;
    /// <summary>
    /// These multipliers are shown as speed buttons, and the chosen one scales the per-tick cursor
    /// step in PlayTick.
    /// </summary>
    private static readonly int[] Speeds = { 1, 2, 4, 8 };
    /// <summary>
    /// This span of history is requested on every load and is shown in the header as "10m" through
    /// WindowLabel.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Guards list replacement, appends and the count reads made from timer threads.
    /// </summary>
    private readonly object _gate = new();

    [Parameter] public long AccountId { get; set; }
    [Parameter] public string? Symbol { get; set; }
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private SessionReplayService Replay { get; set; } = default!;

    // Selected symbol.
    private string? _wireId, _name;
    /// <summary>
    /// Decimal places used until a quote or snapshot supplies its own; Fmt and SpreadPips both read
    /// it.
    /// </summary>
    private int _digits = 5;

    // Loaded window of recorded rows.
    private List<ReplayFrame> _frames = new();
    private List<ReplayEvent> _events = new();

    // Transport. Live pins the cursor to the last frame and tracks new ticks;
    // any manual move drops to replay mode at that point in time.
    private bool _live = true, _playing;
    private int _speed = 2;
    private double _cursorFrac = 1;              // 0..1 across the window
    /// <summary>
    /// _reload starts disarmed and is armed by Select. _play runs for the component's whole life,
    /// but PlayTick returns at once unless playback is on in replay mode.
    /// </summary>
    private Timer? _reload, _play;

    /// <summary>
    /// Ordered by name; this one list feeds both the picker and the default selection.
    /// </summary>
    private IEnumerable<QuoteState> Symbols => Md.For(AccountId).OrderBy(q => q.Name);

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "content flush");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "rv");

        // ---- header ----
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "rv-hdr");
        b.OpenComponent<SymbolPicker>(6);
        // Passing a delegate lets the picker pull the current symbol list whenever it calls it,
        // rather than a list fixed at this render.
        b.AddComponentParameter(7, "Source",
            (Func<IReadOnlyList<string>>)(() => Symbols.Select(q => q.Name).ToList()));
        b.AddComponentParameter(8, "Value", _name);
        // A pick goes through OnSymbolPicked, which resets the transport to live before loading.
        b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSymbolPicked));
        b.CloseComponent();
        b.AddMarkupContent(10, " ");
        b.OpenElement(11, "span");
        b.AddAttribute(12, "class", "rv-mode " + (_live ? "live" : "replay"));
        b.AddContent(13, _live ? "● LIVE" : "◀ REPLAY");
        b.CloseElement();
        b.AddMarkupContent(14, " ");
        b.OpenElement(15, "span");
        b.AddAttribute(16, "class", "rv-px");
        b.AddContent(17, Fmt(CursorFrame?.Mid));
        b.CloseElement();
        b.AddMarkupContent(18, " ");
        b.OpenElement(19, "span");
        b.AddAttribute(20, "class", "rv-cap");
        b.AddContent(21, _frames.Count);
        b.AddMarkupContent(22, " samples · ");
        b.AddContent(23, _events.Count);
        b.AddMarkupContent(24, " events · ");
        b.AddContent(25, WindowLabel);
        b.AddContent(26, " window");
        b.CloseElement();
        b.CloseElement();

        // Checks run in this order: store disabled, no symbol, then fewer than two frames. Two
        // frames are the minimum because the chart scale below is built from the span between the
        // first and last frame.
        if (!Replay.Enabled)
        {
            b.AddMarkupContent(27, "<div class=\"rv-warm\">capture store is disabled — the DVR replays the DuckDB tape, which isn't available</div>");
        }
        else if (_wireId == null)
        {
            b.AddMarkupContent(28, "<div class=\"rv-warm\">select a symbol to replay its recorded session</div>");
        }
        else if (_frames.Count < 2)
        {
            b.OpenElement(29, "div");
            b.AddAttribute(30, "class", "rv-warm");
            b.AddContent(31, "no recorded ticks yet for ");
            b.AddContent(32, _name);
            b.AddMarkupContent(33, " — the tape fills as quotes stream in");
            b.CloseElement();
        }
        else
        {
            // Chart scale: time across 0..1000, price down 0..200 with padding.
            long t0 = _frames[0].Ts.Ticks;
            long span = _frames[^1].Ts.Ticks - t0;
            // Frames that share one timestamp would give a zero span, and X divides by it.
            if (span <= 0) span = 1;
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var fr in _frames)
            {
                // A non-positive bid is treated as missing and does not pull the low bound to
                // zero. Asks only need to exceed the running high.
                if (fr.Bid > 0 && fr.Bid < lo) lo = fr.Bid;
                if (fr.Ask > hi) hi = fr.Ask;
            }
            // This case arises only when no frame has a positive bid. Both bounds then collapse to
            // the first mid, replacing any high already taken from the asks.
            if (lo == double.MaxValue) { lo = _frames[0].Mid; hi = _frames[0].Mid; }
            // Example: lo 1.1000 and hi 1.1010 give pad 0.00016, so the plotted range is
            // 1.09984..1.10116. For flat prices the fallback pad keeps the range non-zero, so the
            // line sits mid-chart.
            double pad = (hi - lo) * 0.16;
            if (pad <= 0) pad = Math.Abs(hi) * 0.0001 + 1e-6;
            lo -= pad;
            hi += pad;
            double rng = hi - lo;
            if (rng <= 0) rng = 1;

            // X maps the first frame to 0 and the last to 1000. Y inverts, so lo plots at 200 and
            // hi at 0, because SVG y grows downward.
            double X(long ticks) => (double)(ticks - t0) / span * 1000;
            double Y(double v) => 200 - (v - lo) / rng * 200;

            // While live, CursorTicks is the last frame's time, so the playhead sits at x = 1000.
            double head = X(CursorTicks);

            b.OpenElement(34, "div");
            b.AddAttribute(35, "class", "rv-stage");
            b.OpenElement(36, "div");
            b.AddAttribute(37, "class", "rv-chart");
            b.OpenElement(38, "svg");
            b.AddAttribute(39, "viewBox", "0 0 1000 200");
            b.AddAttribute(40, "preserveAspectRatio", "none");
            b.AddAttribute(41, "class", "rv-svg");
            // Draws three horizontal guides, at y = 50, 100 and 150.
            for (int g = 1; g < 4; g++)
            {
                double gy = 200.0 * g / 4;
                b.OpenElement(42, "line");
                b.AddAttribute(43, "x1", "0");
                b.AddAttribute(44, "y1", F(gy));
                b.AddAttribute(45, "x2", "1000");
                b.AddAttribute(46, "y2", F(gy));
                b.AddAttribute(47, "class", "rv-grid");
                b.CloseElement();
            }
            // The band is emitted before the mid line so the line is drawn over it.
            b.OpenElement(48, "polygon");
            b.AddAttribute(49, "points", SpreadBand(X, Y));
            b.AddAttribute(50, "class", "rv-band");
            b.CloseElement();
            b.AddMarkupContent(51, " ");
            b.OpenElement(52, "polyline");
            b.AddAttribute(53, "points", MidLine(X, Y));
            b.AddAttribute(54, "class", "rv-line");
            b.CloseElement();
            foreach (var ev in _events)
            {
                double ex = X(ev.Ts.Ticks);
                // Events can fall before the first frame or after the last one; they are skipped
                // rather than drawn off-chart.
                if (ex < 0 || ex > 1000) continue;
                // An event without a positive price is placed at the first frame's mid level, so
                // it still gets a marker.
                double ey = Y(ev.Px > 0 ? ev.Px : _frames[0].Mid);
                string cls = EventClass(ev);
                b.OpenElement(55, "circle");
                b.AddAttribute(56, "cx", F(ex));
                b.AddAttribute(57, "cy", F(ey));
                b.AddAttribute(58, "r", "3");
                b.AddAttribute(59, "class", "rv-ev " + cls);
                b.CloseElement();
                b.AddMarkupContent(60, " ");
                b.OpenElement(61, "line");
                b.AddAttribute(62, "x1", F(ex));
                b.AddAttribute(63, "y1", "0");
                b.AddAttribute(64, "x2", F(ex));
                b.AddAttribute(65, "y2", "200");
                b.AddAttribute(66, "class", "rv-evtick " + cls);
                b.CloseElement();
            }
            b.OpenElement(67, "line");
            b.AddAttribute(68, "x1", F(head));
            b.AddAttribute(69, "y1", "0");
            b.AddAttribute(70, "x2", F(head));
            b.AddAttribute(71, "y2", "200");
            b.AddAttribute(72, "class", "rv-head");
            b.CloseElement();
            b.CloseElement();   // svg
            b.CloseElement();   // rv-chart
            b.AddMarkupContent(73, " ");

            // ---- side panels ----
            b.OpenElement(74, "div");
            b.AddAttribute(75, "class", "rv-side");
            b.OpenElement(76, "div");
            b.AddAttribute(77, "class", "rv-panel");
            b.AddMarkupContent(78, "<div class=\"rv-pl\">Book @ playhead</div>\n            ");
            b.OpenElement(79, "div");
            b.AddAttribute(80, "class", "rv-brow");
            b.AddMarkupContent(81, "<span class=\"k\">Ask</span>");
            b.OpenElement(82, "span");
            b.AddAttribute(83, "class", "ask");
            b.AddContent(84, Fmt(CursorFrame?.Ask));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(85, " ");
            b.OpenElement(86, "div");
            b.AddAttribute(87, "class", "rv-brow");
            b.AddMarkupContent(88, "<span class=\"k\">Mid</span>");
            b.OpenElement(89, "span");
            b.AddAttribute(90, "class", "mid");
            b.AddContent(91, Fmt(CursorFrame?.Mid));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(92, " ");
            b.OpenElement(93, "div");
            b.AddAttribute(94, "class", "rv-brow");
            b.AddMarkupContent(95, "<span class=\"k\">Bid</span>");
            b.OpenElement(96, "span");
            b.AddAttribute(97, "class", "bid");
            b.AddContent(98, Fmt(CursorFrame?.Bid));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(99, " ");
            b.OpenElement(100, "div");
            b.AddAttribute(101, "class", "rv-brow");
            b.AddMarkupContent(102, "<span class=\"k\">Spread</span>");
            b.OpenElement(103, "span");
            b.AddAttribute(104, "class", "spr");
            b.AddContent(105, SpreadPips());
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();   // rv-panel
            b.AddMarkupContent(106, " ");
            b.OpenElement(107, "div");
            b.AddAttribute(108, "class", "rv-panel rv-grow");
            b.AddMarkupContent(109, "<div class=\"rv-pl\">Your events near here</div>");
            // Computed once per render from the same playhead as the chart.
            var near = EventsNearCursor();
            if (near.Count == 0)
            {
                b.AddMarkupContent(110, "<div class=\"rv-erow cxl\">— none near playhead —</div>");
            }
            else
            {
                foreach (var ev in near)
                {
                    bool cancel = ev.Kind == ReplayEventKind.Cancel;
                    // Only an exact "Buy" gets the up glyph; any other side value is shown as a
                    // sell.
                    string glyph = cancel ? "×" : ev.Side == "Buy" ? "▲" : "▼";
                    string label = cancel ? "cancel" : ev.Side + " fill";
                    b.OpenElement(111, "div");
                    b.AddAttribute(112, "class", "rv-erow " + EventClass(ev));
                    b.OpenElement(113, "span");
                    b.AddAttribute(114, "class", "g");
                    b.AddContent(115, glyph);
                    b.CloseElement();
                    b.OpenElement(116, "span");
                    b.AddAttribute(117, "class", "l");
                    b.AddContent(118, label);
                    b.CloseElement();
                    b.AddMarkupContent(119, " ");
                    b.OpenElement(120, "span");
                    b.AddAttribute(121, "class", "p");
                    b.AddContent(122, Fmt(ev.Px));
                    b.CloseElement();
                    b.OpenElement(123, "span");
                    b.AddAttribute(124, "class", "t");
                    b.AddContent(125, ev.Ts.ToLocalTime().ToString("HH:mm:ss"));
                    b.CloseElement();
                    b.CloseElement();
                }
            }
            b.CloseElement();   // rv-grow
            b.CloseElement();   // rv-side
            b.CloseElement();   // rv-stage

            // ---- scrubber ----
            b.OpenElement(126, "div");
            b.AddAttribute(127, "class", "rv-scrub");
            b.OpenElement(128, "input");
            b.AddAttribute(129, "type", "range");
            b.AddAttribute(130, "min", "0");
            b.AddAttribute(131, "max", "1000");
            b.AddAttribute(132, "step", "1");
            // ScrubValue stays at 1000 while live, so the slider rests on its right edge.
            b.AddAttribute(133, "value", ScrubValue);
            // oninput fires continuously while dragging, so the playhead follows the thumb rather
            // than waiting for release.
            b.AddAttribute(134, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnScrub));
            b.AddAttribute(135, "class", "rv-range");
            b.CloseElement();
            b.CloseElement();

            // ---- transport ----
            b.OpenElement(136, "div");
            b.AddAttribute(137, "class", "rv-transport");
            b.OpenElement(138, "button");
            b.AddAttribute(139, "class", "rv-tb");
            b.AddAttribute(140, "title", "To start");
            b.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToStart));
            b.AddMarkupContent(142, "⏮");
            b.CloseElement();
            b.AddMarkupContent(143, " ");
            b.OpenElement(144, "button");
            b.AddAttribute(145, "class", "rv-tb");
            b.AddAttribute(146, "title", "Step back");
            b.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StepBack));
            b.AddMarkupContent(148, "◀");
            b.CloseElement();
            b.AddMarkupContent(149, " ");
            b.OpenElement(150, "button");
            b.AddAttribute(151, "class", "rv-tb play");
            b.AddAttribute(152, "title", "Play / pause");
            b.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlay));
            b.AddContent(154, _playing ? "⏸" : "▶");
            b.CloseElement();
            b.AddMarkupContent(155, " ");
            b.OpenElement(156, "button");
            b.AddAttribute(157, "class", "rv-tb");
            b.AddAttribute(158, "title", "Step forward");
            b.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StepFwd));
            b.AddMarkupContent(160, "▶▮");
            b.CloseElement();
            b.AddMarkupContent(161, " ");
            b.OpenElement(162, "button");
            b.AddAttribute(163, "class", "rv-tb");
            b.AddAttribute(164, "title", "Jump to live");
            b.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToLive));
            b.AddMarkupContent(166, "⏭");
            b.CloseElement();
            b.AddMarkupContent(167, " ");
            b.OpenElement(168, "span");
            b.AddAttribute(169, "class", "rv-code");
            b.AddContent(170, CursorCode);
            b.OpenElement(171, "small");
            b.AddContent(172, _live ? "LIVE · edge" : "replay");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(173, " ");
            b.OpenElement(174, "span");
            b.AddAttribute(175, "class", "rv-speed");
            foreach (var s in Speeds)
            {
                var speed = s;
                b.OpenElement(176, "span");
                // A null suffix adds nothing, so only the selected speed carries "on".
                b.AddAttribute(177, "class", "rv-sp " + (_speed == speed ? "on" : null));
                // The event callback triggers a re-render, which moves the "on" class to the
                // clicked speed.
                b.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _speed = speed));
                b.AddContent(179, speed);
                b.AddMarkupContent(180, "×");
                b.CloseElement();
            }
            b.CloseElement();   // rv-speed
            b.CloseElement();   // rv-transport
            b.AddMarkupContent(181, "<div class=\"rv-legend\"><span><i class=\"sw mid\"></i>mid price</span>\n        <span><i class=\"sw buy\"></i>▲ buy fill</span>\n        <span><i class=\"sw sell\"></i>▼ sell fill</span>\n        <span><i class=\"sw cxl\"></i>× cancel</span>\n        <span class=\"r\">tape = DuckDB sink · read-only · top-of-book only</span></div>");
        }

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Chart markers, tick lines and side-panel rows share these class names, so each event kind
    /// has one colour everywhere.
    /// </summary>
    private static string EventClass(ReplayEvent ev) =>
        ev.Kind == ReplayEventKind.Cancel ? "cxl" : ev.Side == "Buy" ? "buy" : "sell";

    protected override void OnInitialized()
    {
        // Dispose removes this handler.
        Replay.Changed += OnLiveTick;
        // With infinite due time and period the timer stays idle until Select arms it.
        _reload = new Timer(_ => ReloadSafe(), null, Timeout.Infinite, Timeout.Infinite);
        // 90 ms cadence: each tick moves the cursor 0.6 frame at 1x —
        // smooth motion without needing per-frame DuckDB work.
        _play = new Timer(_ => PlayTick(), null, 90, 90);
    }

    protected override void OnParametersSet()
    {
        // Show the requested symbol, or the first one, while nothing is
        // selected yet.
        if (_wireId == null)
        {
            // An unknown Symbol name yields null and nothing is selected. Because _wireId stays
            // null, this lookup runs again on each later parameter update.
            var q = Symbol != null ? Md.GetByName(AccountId, Symbol) : Symbols.FirstOrDefault();
            if (q != null) Select(q);
        }
    }

    private void Select(QuoteState q)
    {
        // The quote's digits can be overridden in Reload by the snapshot's own value.
        _wireId = q.WireId; _name = q.Name; _digits = q.Digits;
        Reload();
        // From then on, while live, a full reload every 2 s replaces the frames, including any
        // appended by OnLiveTick, with the store's copy.
        _reload?.Change(2000, 2000);
    }

    private void OnSymbolPicked(string name)
    {
        // Empty or unknown names are ignored and the current selection is kept.
        var q = string.IsNullOrEmpty(name) ? null : Md.GetByName(AccountId, name);
        if (q == null) return;
        // The transport is reset before Select, so the first render of the new symbol shows the
        // live edge.
        _live = true; _playing = false; _cursorFrac = 1;
        Select(q);
    }

    private void ReloadSafe()
    {
        // An exception escaping a System.Threading.Timer callback would bring down the process, so
        // failed reloads are swallowed and retried on the next tick. In replay mode the window is
        // left as it is, so the cursor stays on the moment the user chose.
        // The reload runs on the component's dispatcher, so the lists are not swapped mid-render.
        if (!_live) return;
        // A render is requested only after the lists have been replaced.
        InvokeAsync(() => { try { Reload(); StateHasChanged(); } catch { /* ignore */ } });
    }

    /// <summary>Pull the full window from the store.</summary>
    private void Reload()
    {
        if (_name == null) return;
        // Load runs synchronously on the calling thread: the dispatcher when called from Select,
        // or inside InvokeAsync when called from the timer.
        var snap = Replay.Load(AccountId, _name, Window, MaxFrames);
        lock (_gate)
        {
            // Building new lists keeps later appends from OnLiveTick off the snapshot's own
            // collections.
            _frames = new List<ReplayFrame>(snap.Frames);
            _events = new List<ReplayEvent>(snap.Events);
            // A snapshot digit count of zero or less leaves the current value in place.
            if (snap.Digits > 0) _digits = snap.Digits;
        }
    }

    /// <summary>Between reloads, the newest quote just appends a frame so the
    /// live timeline moves without a query per tick.</summary>
    private void OnLiveTick()
    {
        if (!_live || _name == null) return;
        var f = Replay.LiveTail(AccountId, _name);
        // When no tail frame is available, a render is still requested.
        if (f is not ReplayFrame fr) { InvokeAsync(StateHasChanged); return; }
        // The frame is appended on the component's dispatcher, so a render never sees the list
        // change while it walks it.
        InvokeAsync(() =>
        {
            lock (_gate)
            {
                // Only strictly newer frames are appended, so a repeated or older tail adds
                // nothing. This keeps the list in time order, which X, CursorTicks and the chart
                // all rely on.
                if (_frames.Count == 0 || fr.Ts > _frames[^1].Ts)
                {
                    _frames.Add(fr);
                    // Removing from the front keeps the newest MaxFrames frames.
                    if (_frames.Count > MaxFrames) _frames.RemoveAt(0);
                }
            }
            StateHasChanged();
        });
    }

    private void PlayTick()
    {
        // In live mode the cursor is pinned to the last frame, so there is nothing to advance.
        if (!_playing || _live) return;
        int n;
        lock (_gate) n = _frames.Count;
        if (n < 2) return;
        // ~0.6 frame per tick at 1x, scaled by speed.
        _cursorFrac += 0.6 * _speed / (n - 1);
        // Reaching the end hands control back to live mode and stops playback.
        if (_cursorFrac >= 1) { _cursorFrac = 1; _live = true; _playing = false; }
        InvokeAsync(StateHasChanged);
    }

    // ---- transport --------------------------------------------------------

    private void ToStart() { _live = false; _playing = false; _cursorFrac = 0; }
    private void ToLive()
    {
        _live = true; _playing = false; _cursorFrac = 1;
    }
    private void TogglePlay()
    {
        // Pressing play while live restarts from the start of the window rather than from the
        // edge. Later presses only toggle pause.
        if (_live) { _live = false; _cursorFrac = 0; }   // play from the top
        _playing = !_playing;
    }
    /// <summary>
    /// Each click moves three frame-widths of the cursor fraction. For example, with 101 frames
    /// that is 3 × 0.01 = 0.03, clamped at 0.
    /// </summary>
    private void StepBack()  { _live = false; _cursorFrac = Math.Max(0, _cursorFrac - FrameStep() * 3); }
    private void StepFwd()
    {
        _live = false;
        _cursorFrac = Math.Min(1, _cursorFrac + FrameStep() * 3);
        // A step that lands within 0.1% of the end snaps to live instead of leaving an almost-end
        // replay position.
        if (_cursorFrac >= 0.999) ToLive();
    }

    private double FrameStep()
    {
        int n; lock (_gate) n = _frames.Count;
        // With zero or one frame there is no spacing to divide by, so a fixed 5% step is used.
        return n <= 1 ? 0.05 : 1.0 / (n - 1);
    }

    private void OnScrub(ChangeEventArgs e)
    {
        // Parsing uses the invariant culture so the range input's "123" form always reads the
        // same; values that do not parse are ignored.
        if (!double.TryParse(e.Value?.ToString(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var v)) return;
        double f = Math.Clamp(v / 1000.0, 0, 1);
        _playing = false;
        // A slider value of 994 or more counts as the edge, so dragging to the end resumes live
        // mode rather than stopping just short of it.
        if (f >= 0.994) { _live = true; _cursorFrac = 1; return; }
        _live = false; _cursorFrac = f;
    }

    // ---- cursor → frame ---------------------------------------------------

    /// <summary>Absolute time at the playhead.</summary>
    private long CursorTicks
    {
        get
        {
            // With no frames this returns 0; the chart is not drawn in that case.
            if (_frames.Count == 0) return 0;
            if (_live) return _frames[^1].Ts.Ticks;
            var t0 = _frames[0].Ts.Ticks;
            var t1 = _frames[^1].Ts.Ticks;
            // Interpolation runs in time, not frame index. For example, a first frame at 0 s, a
            // last at 600 s and a fraction of 0.25 give 150 s, so uneven tick spacing does not
            // make the cursor jump.
            return t0 + (long)(_cursorFrac * (t1 - t0));
        }
    }

    /// <summary>The frame nearest the playhead time — a linear scan over up to
    /// 4 k frames is plenty for UI cadence.</summary>
    private ReplayFrame? CursorFrame
    {
        get
        {
            if (_frames.Count == 0) return null;
            if (_live) return _frames[^1];
            var t = CursorTicks;
            ReplayFrame best = _frames[0];
            // Because the test is strict, ties go to the earlier frame.
            long bestD = long.MaxValue;
            foreach (var f in _frames)
            {
                long d = Math.Abs(f.Ts.Ticks - t);
                if (d < bestD) { bestD = d; best = f; }
            }
            return best;
        }
    }

    /// <summary>Scrubber position 0..1000 — while live it sits on the edge.</summary>
    private int ScrubValue => (int)Math.Round((_live ? 1.0 : _cursorFrac) * 1000);

    /// <summary>
    /// With no frame, dashes are shown instead of a time.
    /// </summary>
    private string CursorCode => CursorFrame is { } f
        ? f.Ts.ToLocalTime().ToString("HH:mm:ss") : "--:--:--";

    private string SpreadPips()
    {
        if (CursorFrame is not { } f || f.Ask <= 0 || f.Bid <= 0) return "—";
        // One pip is taken as 10^(digits−1) price units. For example, at 5 digits a 0.00012 spread
        // × 10000 gives 1.2 pip, and at 3 digits 0.012 × 100 also gives 1.2.
        double pm = Math.Pow(10, _digits - 1);
        return ((f.Ask - f.Bid) * pm).ToString("0.0", CultureInfo.InvariantCulture) + " pip";
    }

    private string WindowLabel => $"{(int)Window.TotalMinutes}m";

    /// <summary>Fills/cancels within ~4% of the window around the playhead,
    /// newest first, capped.</summary>
    private List<ReplayEvent> EventsNearCursor()
    {
        var near = new List<ReplayEvent>();
        if (_events.Count == 0 || _frames.Count == 0) return near;
        long t0 = _frames[0].Ts.Ticks, t1 = _frames[^1].Ts.Ticks;
        // The half-width is at least 20 s, or 4% of the loaded span when that is larger; a full
        // 10-minute span gives 24 s.
        long halfWin = Math.Max(TimeSpan.FromSeconds(20).Ticks, (long)((t1 - t0) * 0.04));
        long now = CursorTicks;
        foreach (var ev in _events)
            if (Math.Abs(ev.Ts.Ticks - now) <= halfWin) near.Add(ev);
        // After reversing, the list's later matches come first, and the cap keeps five of them.
        near.Reverse();
        return near.Count > 5 ? near.GetRange(0, 5) : near;
    }

    // ---- geometry ---------------------------------------------------------

    private string MidLine(Func<long, double> X, Func<double, double> Y)
    {
        var sb = new StringBuilder();
        foreach (var f in _frames)
            sb.Append(F(X(f.Ts.Ticks))).Append(',').Append(F(Y(f.Mid))).Append(' ');
        return sb.ToString();
    }

    private string SpreadBand(Func<long, double> X, Func<double, double> Y)
    {
        var sb = new StringBuilder();
        // The polygon traces the asks left to right, then the bids right to left, closing into a
        // band. A missing bid falls back to the mid so the lower edge does not drop to zero.
        foreach (var f in _frames) sb.Append(F(X(f.Ts.Ticks))).Append(',').Append(F(Y(f.Ask))).Append(' ');
        for (int i = _frames.Count - 1; i >= 0; i--)
        {
            var f = _frames[i];
            sb.Append(F(X(f.Ts.Ticks))).Append(',').Append(F(Y(f.Bid > 0 ? f.Bid : f.Mid))).Append(' ');
        }
        return sb.ToString();
    }

    private string Fmt(double? v) =>
        v is null or <= 0 ? "—" : v.Value.ToString("F" + Math.Clamp(_digits, 0, 8), CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses up to two decimals with invariant formatting, so SVG coordinates use '.' whatever the
    /// server culture is.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    public void Dispose()
    {
        // The handler is removed before the timers are disposed, so no further live ticks queue
        // renders for this component.
        Replay.Changed -= OnLiveTick;
        _reload?.Dispose();
        _play?.Dispose();
    }
}
