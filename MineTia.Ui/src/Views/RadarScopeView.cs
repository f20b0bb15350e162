/*
 * Renders one account's market data as a radar-style SVG field of blips, plus a rail of movers and
 * a buy/sell ticket for the selected blip. Blips come from `RadarScopeService.Compute` over that
 * account's quotes in `MarketDataStore`. They are recomputed on init, on every parameter set and
 * whenever the service raises `Changed`. A timer turns only the sweep group by advancing
 * `SweepDeg` and asking for a re-render. Clicks select a blip by `WireId`, and the ticket buttons
 * place a market order through `FixSessionManager` at the lot size kept in `AppState`. `Dispose`
 * unhooks `Changed` and stops the timer.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>Market radar scope: live field + movers rail + one-tap quick trade. Phosphor-green,
///  sphere-style panel.</summary>
public class RadarScopeView : ComponentBase, IDisposable
{
    /// <summary>
    /// Picks the session, quote set and order target. A new value recomputes blips, but `_selWire`
    /// is kept, so a carried-over id that matches no blip makes `Selected` null and the ticket
    /// shows its prompt.
    /// </summary>
    [Parameter] public long AccountId { get; set; }

    /// <summary>
    /// Holds `RadarLots`, the lot size that the pills highlight, `SetLots` writes and `Fire` reads.
    /// </summary>
    [Inject] AppState St { get; set; } = default!;
    [Inject] RadarScopeService Scope { get; set; } = default!;
    /// <summary>
    /// Supplies both the quote set passed to `Compute` (`For`) and the single quote behind the
    /// ticket prices (`Get`).
    /// </summary>
    [Inject] MarketDataStore Md { get; set; } = default!;
    /// <summary>
    /// Used for the live/offline state and for placing quick-trade orders.
    /// </summary>
    [Inject] FixSessionManager Mgr { get; set; } = default!;

    /// <summary>
    /// Starts empty rather than null, so every count and `Take` below works before the first
    /// `Compute`.
    /// </summary>
    IReadOnlyList<RadarBlip> _blips = Array.Empty<RadarBlip>();
    string? _selWire;

    /// <summary>
    /// True only when a session exists for the account and its state is `LoggedOn`. A missing
    /// session fails the property pattern and gives false.
    /// </summary>
    bool Live => Mgr.Get(AccountId) is { State: FixSessionState.LoggedOn };
    IEnumerable<QuoteState> Quotes => Md.For(AccountId);

    /// <summary>
    /// Rings are drawn at 28, 56 and 84 around the centre (100, 100). Blip positions and the sweep
    /// wedge are scaled from this value as well.
    /// </summary>
    const double RMax = 84;   // sweep radius (geometry below is in the 200-unit viewBox)

    /// <summary>
    /// Sequence numbers are fixed per call site, so loop iterations reuse the same numbers.
    /// Blazor's diffing depends on this, so keep them constant and increasing when editing the
    /// markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "rsc-wrap");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "rsc-stage");

        // Header: title + lot-size pills
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "rsc-hdr");
        builder.AddMarkupContent(8, "<span class=\"t\">MOMENTUM RADAR · SCOPE</span> ");
        builder.AddMarkupContent(9, "<span class=\"rsub\">angle = direction · radius = activity</span> ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "rsc-modes");
        // A pill is active only on exact `double` equality with `St.RadarLots`, which holds when
        // the value came from this same array.
        foreach (var l in Lots)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "mpill " + (St.RadarLots == l ? "active" : null));
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLots(l)));
            // Formatted with the current culture, since this is text content and not an SVG
            // attribute.
            builder.AddContent(15, l.ToString("0.##"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");

        // Scope field
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "rsc-scope");
        builder.OpenElement(19, "svg");
        builder.AddAttribute(20, "viewBox", "0 0 200 200");
        builder.AddAttribute(21, "preserveAspectRatio", "xMidYMid meet");
        builder.AddAttribute(22, "class", "rsc-svg");
        builder.AddMarkupContent(23, "<defs><radialGradient id=\"rsc-sweep\" cx=\"50%\" cy=\"50%\" r=\"50%\"><stop offset=\"0%\" stop-color=\"var(--acc-bid, var(--bid))\" stop-opacity=\"0.30\"></stop>\n                            <stop offset=\"100%\" stop-color=\"var(--acc-bid, var(--bid))\" stop-opacity=\"0\"></stop></radialGradient></defs>");
        // `RMax * ring / 3.0` gives radii 28, 56 and 84.
        for (var ring = 1; ring <= 3; ring++)
        {
            builder.OpenElement(24, "circle");
            builder.AddAttribute(25, "cx", "100");
            builder.AddAttribute(26, "cy", "100");
            builder.AddAttribute(27, "r", RMax * ring / 3.0);
            builder.AddAttribute(28, "class", "rsc-ring");
            builder.CloseElement();
        }
        // The horizontal crosshair spans x = 16 to 184, matching the outer ring.
        builder.OpenElement(29, "line");
        builder.AddAttribute(30, "x1", 100 - RMax);
        builder.AddAttribute(31, "y1", "100");
        builder.AddAttribute(32, "x2", 100 + RMax);
        builder.AddAttribute(33, "y2", "100");
        builder.AddAttribute(34, "class", "rsc-cross");
        builder.CloseElement();
        builder.AddMarkupContent(35, " ");
        builder.OpenElement(36, "line");
        builder.AddAttribute(37, "x1", "100");
        builder.AddAttribute(38, "y1", 100 - RMax);
        builder.AddAttribute(39, "x2", "100");
        builder.AddAttribute(40, "y2", 100 + RMax);
        builder.AddAttribute(41, "class", "rsc-cross");
        builder.CloseElement();
        builder.AddMarkupContent(42, " ");

        builder.OpenElement(43, "g");
        // The wedge and the line inside this group are drawn pointing east. Only this rotation
        // about (100, 100) changes per timer tick, so their geometry never needs recomputing.
        builder.AddAttribute(44, "transform", "rotate(" + SweepDeg.ToString(Inv) + " 100 100)");
        builder.OpenElement(45, "path");
        builder.AddAttribute(46, "d", SweepWedge);
        builder.AddAttribute(47, "fill", "url(#rsc-sweep)");
        builder.CloseElement();
        builder.AddMarkupContent(48, " ");
        builder.OpenElement(49, "line");
        builder.AddAttribute(50, "x1", "100");
        builder.AddAttribute(51, "y1", "100");
        builder.AddAttribute(52, "x2", 100 + RMax);
        builder.AddAttribute(53, "y2", "100");
        builder.AddAttribute(54, "class", "rsc-sweepline");
        builder.CloseElement();
        builder.CloseElement();

        // When there are more than 200 blips, `RenderBlips` builds a new list of the first 200 on
        // each access.
        if (RenderBlips.Count > 0)
        {
            foreach (var blip in RenderBlips)
            {
                // Momentum drives x and activity drives y, so rising names sit right and more
                // active ones sit higher, toward the "Volatile" label.
                var (x, y) = Pos(blip);
                var r = Radius(blip);
                var sel = blip.WireId == _selWire;
                builder.OpenElement(55, "circle");
                builder.AddAttribute(56, "cx", x.ToString(Inv));
                builder.AddAttribute(57, "cy", y.ToString(Inv));
                builder.AddAttribute(58, "r", r.ToString(Inv));
                builder.AddAttribute(59, "class", "rsc-blip " + Dir(blip) + " " + (sel ? "sel" : null));
                // `Select` only sets `_selWire`. A callback created with `this` as receiver
                // re-renders this component after the handler runs.
                builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(blip)));
                builder.OpenElement(61, "title");
                builder.AddContent(62, blip.Name);
                builder.AddMarkupContent(63, " · mom ");
                // Scaled by 100 and rounded, so a momentum of 0.237 shows as "24".
                builder.AddContent(64, (blip.Momentum * 100).ToString("0"));
                builder.AddMarkupContent(65, " · act ");
                builder.AddContent(66, (blip.Activity * 100).ToString("0"));
                builder.AddContent(67, "%");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        if (RenderBlips.Count == 0)
        {
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "rsc-empty");
            builder.AddContent(70, Live ? "warming up — folding ticks into the field…" : "session offline — connect to stream quotes");
            builder.CloseElement();
        }
        builder.AddMarkupContent(71, "<span class=\"rsc-axl top\">Volatile</span> ");
        builder.AddMarkupContent(72, "<span class=\"rsc-axl bot\">Calm</span> ");
        builder.AddMarkupContent(73, "<span class=\"rsc-axl left\">◂ Falling</span> ");
        builder.AddMarkupContent(74, "<span class=\"rsc-axl right\">Rising ▸</span>");
        builder.CloseElement();
        builder.AddMarkupContent(75, " ");

        // Footer counters
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "rsc-foot");
        builder.OpenElement(78, "span");
        builder.AddAttribute(79, "class", "k up");
        builder.AddContent(80, "rising ");
        // `Rising` and `Falling` count all blips, not just the rendered ones.
        builder.AddContent(81, Rising);
        builder.CloseElement();
        builder.AddMarkupContent(82, " ");
        builder.OpenElement(83, "span");
        builder.AddAttribute(84, "class", "k dn");
        builder.AddContent(85, "falling ");
        builder.AddContent(86, Falling);
        builder.CloseElement();
        builder.AddMarkupContent(87, " ");
        builder.OpenElement(88, "span");
        builder.AddAttribute(89, "style", "margin-left:auto");
        builder.AddMarkupContent(90, "<span class=\"rsc-newpill\">NEW</span>&nbsp; ");
        // Shows rendered against total blips, such as "200 / 250" once the cap applies.
        builder.AddContent(91, RenderBlips.Count);
        builder.AddContent(92, " / ");
        builder.AddContent(93, _blips.Count);
        builder.AddMarkupContent(94, " blips · sweep 6 s · no new feed");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, " ");

        // Movers rail
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "rsc-rail");
        builder.AddMarkupContent(98, "<div class=\"rsc-rail-h\"><span>MOVERS</span><span class=\"rh\">by |momentum|</span></div> ");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "rsc-list");
        foreach (var blip in Movers)
        {
            var up = blip.Momentum >= 0;
            // Uses the same ±0.04 band as `Dir`, but gives no class when flat. The arrow uses `>=
            // 0`, so a momentum of 0.02 shows ▲ uncoloured.
            var dir = blip.Momentum > 0.04 ? "up" : blip.Momentum < -0.04 ? "dn" : "";
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "rsc-lr " + (blip.WireId == _selWire ? "sel" : null));
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(blip)));
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "rsc-dot " + dir);
            builder.CloseElement();
            builder.AddMarkupContent(106, " ");
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "sy");
            builder.AddContent(109, blip.Name);
            builder.CloseElement();
            builder.AddMarkupContent(110, " ");
            builder.OpenElement(111, "span");
            builder.AddAttribute(112, "class", "mo " + dir);
            builder.AddContent(113, up ? "▲" : "▼");
            builder.AddContent(114, " ");
            builder.AddContent(115, (Math.Abs(blip.Momentum) * 100).ToString("0"));
            builder.CloseElement();
            builder.AddMarkupContent(116, " ");
            builder.OpenElement(117, "span");
            builder.AddAttribute(118, "class", "rsc-bars");
            // Thresholds are `need * 0.9`, which is 0.3, 0.6 and 0.9, and the bar heights are 6,
            // 11 and 16 px. An activity of 0.65 lights two bars.
            for (var bar = 0; bar < 3; bar++)
            {
                var need = (bar + 1) / 3.0;
                builder.OpenElement(119, "i");
                builder.AddAttribute(120, "class", blip.Activity >= need * 0.9 ? "on " + dir : null);
                builder.AddAttribute(121, "style", "height:" + (6 + bar * 5).ToString(Inv) + "px");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        if (Movers.Count == 0)
        {
            builder.AddMarkupContent(122, "<div class=\"rsc-none\">no movers yet…</div>");
        }
        builder.CloseElement();

        // Quick-trade ticket
        if (Selected is RadarBlip s)
        {
            // With no quote for the blip, `Book` returns (0, 0, 5), and `F` prints a dash for both
            // prices.
            var (bid, ask, digits) = Book(s);
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "rsc-tick");
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "s");
            builder.AddContent(127, s.Name);
            builder.AddContent(128, " ");
            builder.OpenElement(129, "span");
            builder.AddAttribute(130, "class", "mo " + (s.Momentum >= 0 ? "up" : "dn"));
            builder.AddContent(131, s.Momentum >= 0 ? "▲" : "▼");
            builder.AddContent(132, " ");
            builder.AddContent(133, (Math.Abs(s.Momentum) * 100).ToString("0"));
            builder.AddMarkupContent(134, " · act ");
            builder.AddContent(135, (s.Activity * 100).ToString("0"));
            builder.AddContent(136, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(137, " ");
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "qt");
            builder.OpenElement(140, "button");
            builder.AddAttribute(141, "class", "qt-btn qt-sell");
            // The handler returns `Fire`'s task, which the event callback awaits. The side goes
            // out as the literal "Sell" or "Buy".
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fire(s, "Sell")));
            builder.AddMarkupContent(143, "<span class=\"side\">SELL</span>");
            builder.OpenElement(144, "span");
            builder.AddAttribute(145, "class", "px");
            // SELL shows the bid and BUY shows the ask.
            builder.AddContent(146, F(bid, digits));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(147, " ");
            builder.OpenElement(148, "button");
            builder.AddAttribute(149, "class", "qt-btn qt-buy");
            builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fire(s, "Buy")));
            builder.AddMarkupContent(151, "<span class=\"side\">BUY</span>");
            builder.OpenElement(152, "span");
            builder.AddAttribute(153, "class", "px");
            builder.AddContent(154, F(ask, digits));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(155, "<div class=\"rsc-tick\"><div class=\"s\" style=\"color:var(--fg-faint)\">select a blip to trade</div></div>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Subscribing before the first `Recompute` ensures that changes raised from here on
        // trigger a recompute.
        Scope.Changed += OnChanged;
        Recompute();
        // Visual-only sweep timer: animates the rotation transform of the sweep group.
        _sweep = new System.Timers.Timer(66); // ~15fps
        // `Elapsed` fires on a thread-pool thread, so the render request goes through
        // `InvokeAsync`. At 3.96° per 66 ms tick, one turn takes about 90.9 ticks, roughly 6 s.
        _sweep.Elapsed += (_, _) =>
        {
            SweepDeg = (SweepDeg + 3.96) % 360; // 360° per 6 s: clockwise sweep
            InvokeAsync(StateHasChanged);
        };
        _sweep.AutoReset = true;
        _sweep.Start();
    }
    /// <summary>
    /// Blazor calls this after `OnInitialized` too, so `Recompute` runs twice before the first
    /// render.
    /// </summary>
    protected override void OnParametersSet() => Recompute();
    /// <summary>
    /// `Changed` may be raised off the renderer's context, so the recompute and the render are both
    /// marshalled through `InvokeAsync`.
    /// </summary>
    void OnChanged() => InvokeAsync(() => { Recompute(); StateHasChanged(); });

    void Recompute()
    {
        // Passes a selector that maps every item to this component's `AccountId`.
        _blips = Scope.Compute(Quotes, _ => AccountId);
        // Auto-selects the first blip only while nothing is selected. Later recomputes keep the
        // existing selection even if that blip is gone.
        if (_selWire is null && _blips.Count > 0) _selWire = _blips[0].WireId;
    }

    // ---- Momentum-vs-activity field coords & quick trade ----
    const int MaxBlips = 200; // bound markup

    IReadOnlyList<RadarBlip> RenderBlips =>
        _blips.Count > MaxBlips ? _blips.Take(MaxBlips).ToList() : _blips;

    // Rail stays a top-N ticker.
    const int MaxMovers = 12;

    /// <summary>
    /// The first 12 blips in the order `Compute` returns them.
    /// </summary>
    IReadOnlyList<RadarBlip> Movers =>
        _blips.Count > MaxMovers ? _blips.Take(MaxMovers).ToList() : _blips;

    /// <summary>
    /// The cast to nullable makes `FirstOrDefault` return null on no match, instead of a default
    /// `RadarBlip`.
    /// </summary>
    RadarBlip? Selected => _selWire is null ? null : _blips.Cast<RadarBlip?>().FirstOrDefault(b => b!.Value.WireId == _selWire);

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Blips within ±0.04 of zero count as neither rising nor falling.
    /// </summary>
    int Rising => _blips.Count(b => b.Momentum > 0.04);
    int Falling => _blips.Count(b => b.Momentum < -0.04);

    // Sweep WEDGE: trails the east-pointing sweep line and is group-rotated by `SweepDeg`.
    // Endpoints use invariant formatting so the culture decimal separator never leaks into an
    // SVG attribute.
    string SweepWedge
    {
        get
        {
            // The wedge opens at about 0.31 rad on the ring: x0 = 100 + cos(0.31) × 84 ≈ 180.0 and
            // y0 = 100 − sin(0.31) × 84 ≈ 74.4. The arc
            // (sweep flag 1) closes on the sweep line end at (184, 100), so the wedge sits just
            // counter-clockwise of the line and trails it as the group rotates clockwise.
            var x0 = 100 + Math.Cos(0.31) * RMax;
            var y0 = 100 - Math.Sin(0.31) * RMax;
            var x1 = 100 + RMax;                                   // end of the sweep line
            var y1 = 100.0;
            // `RMax` is interpolated directly and, being a whole number, prints without a decimal
            // separator. Endpoints keep one decimal, and the large-arc flag is 0.
            return $"M100 100 L{x0.ToString("0.#", Inv)} {y0.ToString("0.#", Inv)} " +
                   $"A{RMax} {RMax} 0 0 1 {x1.ToString("0.#", Inv)} {y1.ToString("0.#", Inv)} Z";
        }
    }

    /// <summary>
    /// The active pill follows `St.RadarLots` on the next render. The new value is then used by
    /// `Fire`.
    /// </summary>
    void SetLots(double l) { St.RadarLots = l; St.Raise(); }

    (double X, double Y) Pos(RadarBlip b)
    {
        // Clamping plus the 0.9 factor keeps centres within 75.6 of the middle. A momentum of 0.5
        // and activity of 0.25 map to (137.8, 81.1).
        var mom = Math.Clamp(b.Momentum, -1, 1);
        var act = Math.Clamp(b.Activity, 0, 1);
        return (X: 100 + (mom * RMax * 0.9), Y: 100 - (act * RMax * 0.9));
    }

    /// <summary>
    /// Momentum and activity are not clamped here. Both at 0.5 give 2.6 + 1.3 + 1.2 = 5.1, and both
    /// at their maximum magnitude give 7.6.
    /// </summary>
    double Radius(RadarBlip b) => 2.6 + Math.Abs(b.Momentum) * 2.6 + b.Activity * 2.4;

    /// <summary>
    /// Feeds the blip CSS class, with the same ±0.04 band as the counters.
    /// </summary>
    string Dir(RadarBlip b) => b.Momentum > 0.04 ? "up" : b.Momentum < -0.04 ? "dn" : "flat";

    (double Bid, double Ask, int Digits) Book(RadarBlip b)
    {
        // Reads the live quote by `WireId` at render time, so the ticket prices track the store
        // and not the blip snapshot.
        var q = Md.Get(AccountId, b.WireId);
        return q is null ? (0, 0, 5) : (q.Bid, q.Ask, q.Digits);
    }

    void Select(RadarBlip b) => _selWire = b.WireId;

    /// <summary>
    /// The symbol sent is `b.Name`, not `WireId`. Nothing here catches a failure from
    /// `PlaceOrderAsync`.
    /// </summary>
    async Task Fire(RadarBlip b, string side)
    {
        // Quick trade: market order at the Lots selected in the mode bar (default 0.1).
        var vol = St.RadarLots > 0 ? St.RadarLots : 0.1;
        await Mgr.PlaceOrderAsync(AccountId, b.Name, side, vol, "Market");
    }

    /// <summary>
    /// Non-positive prices show an em dash. Digits are clamped to 0–8, so 1.234567 with 5 digits
    /// prints "1.23457".
    /// </summary>
    static string F(double v, int digits) => v <= 0 ? "—" : v.ToString("F" + Math.Clamp(digits, 0, 8), Inv);

    System.Timers.Timer? _sweep;
    /// <summary>
    /// Written on the timer thread and read during render, always kept in [0, 360).
    /// </summary>
    double SweepDeg;
    /// <summary>
    /// The pill choices, in the order they are rendered.
    /// </summary>
    static readonly double[] Lots = { 0.01, 0.1, 1 };

    public void Dispose()
    {
        // Unhooking stops the service from calling `InvokeAsync` on a disposed component. The
        // timer is stopped before it is disposed.
        Scope.Changed -= OnChanged;
        _sweep?.Stop();
        _sweep?.Dispose();
    }
}
