/*
 * Renders a toolbar button and, when opened, a flyout whose controls write audio settings into
 * AppState and forward them to functions on the browser-side obvetoSonar object. OnInitialized
 * subscribes OnCue to SonarService.Cue, and each cue is marshalled onto the renderer and turned
 * into a JS call, but only after ToggleMaster has called arm. ToggleMaster is the single place
 * that arms the engine, and right after arming it pushes the full channel list from Channels and
 * AppState via PushConfig. Later gain and mute edits update AppState at once and are sent to JS
 * only when armed. OnAfterRenderAsync attaches or detaches the scope canvas as the flyout opens
 * and closes, and DisposeAsync unsubscribes and detaches it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MineTia.Core.Services;

namespace MineTia.Ui;

/// <summary>
/// Owns the Web Audio cockpit: turns <see cref="SonarService"/> domain cues into JS play/tick
/// calls, mirrors <see cref="AppState"/> mixer config into the browser once audio is armed,
/// and hosts the SONAR flyout (master switch, per-symbol mixer, event matrix, eyes-off and
/// tick scope).
/// </summary>
public class Sonar : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Filled by dependency injection before OnInitialized runs, so every method here can use them
    /// without null checks.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;
    [Inject] private SonarService SonarSvc { get; set; } = default!;

    private bool _open;              // flyout visibility (`.sn-flyout` + `.sb-sonar.open`)
    /// <summary>
    /// Set only in ToggleMaster and never cleared, so turning the master off leaves the engine
    /// armed and a later enable skips straight past the no-flip rule.
    /// </summary>
    private bool _armed;             // arm() has been called
    private ElementReference _canvas; // scope canvas inside the flyout
    private bool _scopeAttached;     // attachScope() succeeded for the current flyout

    /// <summary>Channel tint palette, cycled by channel index.</summary>
    private static readonly string[] Palette = ["var(--tick-up)", "var(--tick-dn)", "var(--yellow)", "var(--acc-teal)", "var(--pnl-long)", "var(--green)"];

    /// <summary>
    /// Wraps the index with modulo so any channel count gets a colour, for example index 7 gives 7
    /// % 6 = 1, the tick-dn colour.
    /// </summary>
    private static string ChColor(int i) => Palette[i % Palette.Length];

    /// <summary>The 5 event kinds exposed in the event matrix.</summary>
    private static readonly EvRow[] EventRows =
    [
        new(SonarEvents.Ticks,   "Up / down tick",     "▲", "var(--tick-up)",  "sine · 8ms"),
        new(SonarEvents.Fills,   "Fill",               "◆", "var(--green)",    "triad · 140ms"),
        new(SonarEvents.Rejects, "Reject",             "✕", "var(--red)",      "saw · 220ms"),
        new(SonarEvents.Drops,   "Session drop",       "⚠", "var(--yellow)",   "two-tone · 400ms"),
        new(SonarEvents.Spread,  "Spread widen",       "≈", "var(--acc-teal)", "filtered · sustained"),
    ];

    /// <summary>
    /// Static data for one event-matrix row: the mask bit it toggles plus display strings only; the
    /// Sound text is a label and plays nothing.
    /// </summary>
    private readonly record struct EvRow(SonarEvents Flag, string Label, string Glyph, string Color, string Sound);

    // ── markup ────────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position, not per element, so the loops below
        // reuse the same numbers on every iteration and the renderer can diff the tree.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sn-wrap-ui");

        builder.OpenElement(2, "button");
        // A null inside the interpolation renders as empty, so the class is for example "sb-sonar
        // on " when enabled and closed.
        builder.AddAttribute(3, "class", $"sb-sonar {(St.SonarEnabled ? "on" : null)} {(_open ? "open" : null)}");
        builder.AddAttribute(4, "title", "Sonar — audio cockpit");
        // Callbacks created with this component as receiver re-render it after the handler
        // finishes.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddMarkupContent(6, "<span class=\"sn-ic\">◧</span> SONAR\n    ");
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "sn-flyout");
            // Stops clicks inside the flyout from bubbling to its ancestors, so a click in the
            // flyout does not fire handlers on outer elements.
            builder.AddEventStopPropagationAttribute(9, "onclick", true);

            // header: title + master switch
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sn-fly-h");
            builder.AddMarkupContent(12, "<span class=\"tt\">Sonar mixer</span>\n                ");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "sn-master");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "mlbl");
            builder.AddContent(17, St.SonarEnabled ? "on" : "off");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n                    ");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "sw-tog " + (St.SonarEnabled ? "on" : null));
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMaster));
            builder.AddMarkupContent(22, "<i></i>");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n                    ");
            builder.AddMarkupContent(24, "<span>enable</span>");
            builder.CloseElement();
            builder.CloseElement();

            // Shows when AppState says enabled but this instance has not armed, such as when the
            // component is created with SonarEnabled already true.
            if (St.SonarEnabled && !_armed)
            {
                builder.AddMarkupContent(25, "<div class=\"sn-armnote\">◧ click <b>ENABLE</b> once to arm the sound engine (browser gesture required).</div>");
            }

            // scope
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "sn-scope");
            builder.AddMarkupContent(28, "<div class=\"sn-scope-h\"><span class=\"g\">● live</span><span>tick-scope · pitch = price direction</span></div>\n                ");
            builder.OpenElement(29, "canvas");
            builder.AddAttribute(30, "class", "sn-canvas");
            builder.AddAttribute(31, "width", "360");
            builder.AddAttribute(32, "height", "150");
            // The reference is filled after the canvas is rendered; until then its Id is null,
            // which OnAfterRenderAsync checks before attaching.
            builder.AddElementReferenceCapture(33, el => _canvas = el);
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n                ");
            builder.AddMarkupContent(35,
                "<div class=\"sn-legend\"><span class=\"lg\"><i class=\"sw\" style=\"background:var(--tick-up)\"></i> up · higher</span>\n" +
                "                    <span class=\"lg\"><i class=\"sw\" style=\"background:var(--tick-dn)\"></i> down · lower</span>\n" +
                "                    <span class=\"lg\"><i class=\"sw\" style=\"background:var(--green)\"></i> fill</span>\n" +
                "                    <span class=\"lg\"><i class=\"sw\" style=\"background:var(--red)\"></i> reject</span></div>");
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n\n            \n            ");

            // per-symbol mixer
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "sn-chans");
            // Empty when no session has named quotes and AppState holds no channel overrides.
            if (Channels().Count == 0)
            {
                builder.AddMarkupContent(39, "<div class=\"sn-empty\">No streaming symbols yet — subscribe a watchlist to hear it.</div>");
            }
            else
            {
                // Pairs each symbol with its position so the colour dot follows the sorted order
                // from Channels.
                foreach (var (sym, idx) in Channels().Select((s, i) => (s, i)))
                {
                    var chan = St.SonarChannel(sym);
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "class", "sn-ch " + (chan.Muted ? "muted" : null));
                    builder.OpenElement(42, "span");
                    builder.AddAttribute(43, "class", "cdot");
                    builder.AddAttribute(44, "style", "background:" + ChColor(idx));
                    builder.CloseElement();
                    builder.AddMarkupContent(45, "\n                            ");
                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "cnm");
                    builder.AddContent(48, sym);
                    builder.CloseElement();
                    builder.AddMarkupContent(49, "\n                            ");
                    builder.OpenElement(50, "input");
                    builder.AddAttribute(51, "class", "sn-fader");
                    builder.AddAttribute(52, "type", "range");
                    builder.AddAttribute(53, "min", "0");
                    builder.AddAttribute(54, "max", "100");
                    builder.AddAttribute(55, "step", "1");
                    // Gain is kept as 0..1 and shown as a 0..100 fader, for example 0.37 becomes
                    // 37.
                    builder.AddAttribute(56, "value", (int)Math.Round(chan.Gain * 100));
                    // The raw string value goes to SetGain, which parses and clamps it.
                    builder.AddAttribute(57, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetGain(sym, e.Value?.ToString())));
                    builder.CloseElement();
                    builder.AddMarkupContent(58, "\n                            ");
                    builder.OpenElement(59, "span");
                    builder.AddAttribute(60, "class", "cmute");
                    builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMute(sym)));
                    builder.AddContent(62, chan.Muted ? "MUT" : "ON");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n\n            \n            ");

            // event matrix
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "sn-events");
            foreach (var ev in EventRows)
            {
                // The mask is treated as flags; a row is on when its bit is set, for example a
                // mask of Ticks|Fills lights only the first two rows.
                var on = (St.SonarEventMask & ev.Flag) != 0;
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "sn-ev " + (on ? null : "off"));
                // The foreach variable is fresh per iteration, so each row's lambda toggles its
                // own flag.
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleEvent(ev.Flag)));
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "ico");
                builder.AddAttribute(71, "style", "color:" + ev.Color);
                builder.AddContent(72, ev.Glyph);
                builder.CloseElement();
                builder.AddMarkupContent(73, "\n                        ");
                builder.OpenElement(74, "b");
                builder.AddContent(75, ev.Label);
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n                        ");
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "snd");
                builder.AddContent(79, ev.Sound);
                builder.CloseElement();
                builder.AddMarkupContent(80, "\n                        ");
                builder.OpenElement(81, "span");
                builder.AddAttribute(82, "class", "sw-tog small " + (on ? "on" : null));
                builder.AddMarkupContent(83, "<i></i>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n\n            \n            ");

            // eyes-off
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "sn-eyes");
            builder.AddMarkupContent(87, "<span class=\"k\">◐ EYES-OFF</span>\n                ");
            builder.AddMarkupContent(88, "<span class=\"ex\">dims the app; sound carries the session</span>\n                ");
            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "sw-tog " + (St.SonarEyesOff ? "on" : null));
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEyes));
            builder.AddMarkupContent(92, "<i></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // ── lifecycle ─────────────────────────────────────────────────────────────

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in DisposeAsync so the service does not keep calling a
        // disposed component.
        SonarSvc.Cue += OnCue;
    }

    /// <summary>
    /// Every symbol with data on any session PLUS any channel already overridden in
    /// <see cref="AppState.SonarChannels"/>. Ordered case-insensitively so cycling
    /// <see cref="ChColor"/> stays stable across renders.
    /// </summary>
    private List<string> Channels()
    {
        // The case-insensitive comparer also merges names that differ only in case: "abc" and
        // "ABC" give one entry, the first one added.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in Mgr.Sessions)
        foreach (var q in Md.For(s.Account.Id))
            if (!string.IsNullOrEmpty(q.Name)) set.Add(q.Name);
        // Overridden symbols stay listed even after their quotes are gone, so their saved gain and
        // mute remain editable.
        foreach (var k in St.SonarChannels.Keys) set.Add(k);
        // Example: quotes "MSFT" and "aapl" plus override "Ibm" give [aapl, Ibm, MSFT], with
        // colours 0, 1 and 2.
        return [.. set];
    }

    // ── actions ───────────────────────────────────────────────────────────────

    private void Toggle() { _open = !_open; StateHasChanged(); }

    /// <summary>
    /// Traces: enabled and armed flips off and sends setMaster false; disabled flips on, arms,
    /// configures and sends setMaster true; enabled but unarmed stays enabled and only arms,
    /// configures and sets master.
    /// </summary>
    private async Task ToggleMaster()
    {
        if (!St.SonarEnabled || _armed) St.SonarEnabled = !St.SonarEnabled;   // no flip while enabled but not yet armed
        // Notifies AppState listeners before the awaits below, so other views see the new flag
        // even if a JS call fails.
        St.Raise();

        if (St.SonarEnabled)
        {
            // arm() is invoked first, before any other call, from this click handler.
            await Js.InvokeVoidAsync("obvetoSonar.arm");
            _armed = true;

            // Mirror persisted channel config into the (now-armed) mixer.
            await PushConfig();
            // Sent after configure, so the mixer already has per-symbol gains when the master
            // opens.
            await Js.InvokeVoidAsync("obvetoSonar.setMaster", true);
        }
        else
        {
            // Only the master is muted; arm state and channel config in the browser are left as
            // they are.
            await Js.InvokeVoidAsync("obvetoSonar.setMaster", false);
        }

        StateHasChanged();
    }

    /// <summary>
    /// Mirrors <see cref="AppState.SonarChannels"/> (gain and mute per symbol) into the armed mixer.
    /// </summary>
    private async Task PushConfig()
    {
        // Sends every listed symbol, including ones without overrides, using whatever gain and
        // mute AppState reports for them.
        var chans = Channels().Select(sym =>
        {
            var c = St.SonarChannel(sym);
            return new { Sym = sym, G = c.Gain, M = c.Muted };
        }).ToArray();
        await Js.InvokeVoidAsync("obvetoSonar.configure", chans);
    }

    private async Task SetGain(string sym, string? raw)
    {
        // Input that does not parse as an integer is ignored and nothing is stored.
        if (!int.TryParse(raw, out var pct)) return;
        // Input outside the range is clamped: "150" gives 1.5, stored as 1, and "-5" gives 0.
        var g = Math.Clamp(pct / 100.0, 0, 1);
        var chan = St.SonarChannel(sym);
        // Writing into the dictionary adds an override if none existed, which keeps the symbol in
        // Channels from then on.
        St.SonarChannels[sym] = chan with { Gain = g };
        St.Raise();
        // Before arming, the value is only stored; PushConfig sends it once ToggleMaster arms.
        if (_armed) await Js.InvokeVoidAsync("obvetoSonar.setChannel", sym, g, chan.Muted);
    }

    private async Task ToggleMute(string sym)
    {
        var chan = St.SonarChannel(sym);
        // The with-expression builds a new value that keeps the gain and flips only mute, and that
        // value is written back to the dictionary.
        var next = chan with { Muted = !chan.Muted };
        St.SonarChannels[sym] = next;
        St.Raise();
        if (_armed) await Js.InvokeVoidAsync("obvetoSonar.setChannel", sym, next.Gain, next.Muted);
        StateHasChanged();
    }

    private void ToggleEvent(SonarEvents flag)
    {
        // XOR flips a single bit: a mask of Ticks|Fills toggled with Fills leaves just Ticks.
        St.SonarEventMask ^= flag;
        St.Raise();
        StateHasChanged();
    }

    private async Task ToggleEyes()
    {
        St.SonarEyesOff = !St.SonarEyesOff;
        St.Raise();
        // Always called (not gated on _armed) so the dimming applies even before arming.
        await Js.InvokeVoidAsync("obvetoSonar.eyesOff", St.SonarEyesOff);
        StateHasChanged();
    }

    // ── cue dispatch ──────────────────────────────────────────────────────────

    private void OnCue(SonarCue cue)
    {
        // Cues can arrive off the Blazor dispatcher thread — always marshal before
        // touching component/JS state.
        _ = InvokeAsync(async () =>
        {
            // Cues that arrive before arming are dropped, not queued.
            if (!_armed) return;

            try
            {
                // Only these five kinds reach the browser; any other kind ends the switch with no
                // JS call.
                switch (cue.Kind)
                {
                    case SonarCueKind.Tick:
                        // Symbol, direction and magnitude are passed through unchanged; mute and
                        // gain are applied browser-side from the configured channels.
                        await Js.InvokeVoidAsync("obvetoSonar.tick", cue.Symbol, cue.Dir, cue.Mag);
                        break;
                    case SonarCueKind.Fill:
                        await Js.InvokeVoidAsync("obvetoSonar.fill", cue.Side);
                        break;
                    case SonarCueKind.Reject:
                        await Js.InvokeVoidAsync("obvetoSonar.reject");
                        break;
                    case SonarCueKind.Drop:
                        await Js.InvokeVoidAsync("obvetoSonar.drop");
                        break;
                    case SonarCueKind.Recover:
                        await Js.InvokeVoidAsync("obvetoSonar.recover");
                        break;
                }
            }
            catch
            {
                // Circuit detaching / page navigating mid-cue — safe to skip.
            }
        });
    }

    /// <summary>
    /// Runs after every render, so the scope branches below act on whatever the latest toggle left
    /// open or closed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Re-apply eyes-off on the first render when it is already enabled.
        if (firstRender && St.SonarEyesOff)
        {
            // Failures are swallowed, so a failed call does not break the first render.
            try { await Js.InvokeVoidAsync("obvetoSonar.eyesOff", true); } catch { }
        }
        // Scope canvas: attach once while the flyout is open, detach on close.
        if (_open && !_scopeAttached && _armed)
        {
            // The flag is set only if the call returns, so a failed attach is retried on the next
            // render while the flyout stays open.
            try { await Js.InvokeVoidAsync("obvetoSonar.attachScope", _canvas); _scopeAttached = true; } catch { }
        }
        else if (_open && !_scopeAttached && _canvas.Id != null)
        {
            // Flyout open but not armed yet — attach as soon as the canvas has been rendered.
            try { await Js.InvokeVoidAsync("obvetoSonar.attachScope", _canvas); _scopeAttached = true; } catch { }
        }
        else if (!_open && _scopeAttached)
        {
            // The flag is cleared even if detach throws, so reopening the flyout attaches again to
            // the newly rendered canvas.
            try { await Js.InvokeVoidAsync("obvetoSonar.detachScope"); } catch { }
            _scopeAttached = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops new cues from being queued while teardown runs.
        SonarSvc.Cue -= OnCue;
        try
        {
            // Detach is called even if the scope was never attached, because _scopeAttached is not
            // checked here.
            await Js.InvokeVoidAsync("obvetoSonar.detachScope");
        }
        catch
        {
            // Circuit already detaching.
        }
    }
}
