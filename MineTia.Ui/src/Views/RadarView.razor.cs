/*
 * Draws a cross-asset radar: each quote of the selected account becomes a dot placed by momentum
 * (horizontal) and volatility (vertical) and sized by spread, with a regime header, a risk-on/off
 * footer and a rail of the biggest movers. Points come from RadarService.Compute, fed with this
 * account's quotes from MarketDataStore and the window length held in AppState. Recompute runs on
 * initialization, on every parameter set, on a window change and whenever the service raises
 * Changed. Selection is kept as a wire id and looked up again in the latest points on each render.
 * It drives a tooltip whose sell and buy buttons place market orders through FixSessionManager.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>
/// Market Radar — a dense cross-asset snapshot rendered as
/// HTML, not a chart (one chart technology). Whole-instrument
/// scope only. Clicking a dot opens a ring-native quick-
/// trade strip — but VolColors stay informational; P&amp;L colour is
/// ring-only.
/// </summary>
public class RadarView : ComponentBase, IDisposable
{
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private RadarService Radar { get; set; } = default!;
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;

    /// <summary>The account whose feed is being read — bound from whatever
    /// the shell's single account selector holds (AppState.SelectedAccountId).
    /// Exactly like MarketView.AccountId: a locally owned selector is a
    /// visible, ownerless dropdown that can silently fall back to accounts.
    /// </summary>
    [Parameter] public long AccountId { get; set; }

    /// <summary>
    /// Window lengths offered as header pills; the chosen one is stored in AppState.RadarWindow,
    /// not here, and is passed to Compute as the window.
    /// </summary>
    private static readonly int[] Windows = { 20, 50, 100 };

    /// <summary>
    /// Replaced as a whole by each Recompute; starting empty means a render before any compute
    /// shows the empty-state message instead of dots.
    /// </summary>
    private IReadOnlyList<RadarPoint> _points = System.Array.Empty<RadarPoint>();
    /// <summary>
    /// Selection is held by wire id rather than by point, so it carries across recomputes; if that
    /// id drops out of the points, Selected becomes null but this stays set, which also stops
    /// Recompute from auto-selecting a leader.
    /// </summary>
    private string? _selWire;

    // density cap: animation cost is the DOT count, so
    // the view renders at most 200 dots; the cap keeps the most dynamic
    // (|momentum|+vol) points on screen, calm scans still show the count.
    private const int MaxDots = 200;

    /// <summary>
    /// Sorted and cut on every read; with 250 points the 200 with the largest |momentum| + vol are
    /// drawn, while the empty check and the footer counts still use all of _points.
    /// </summary>
    private IEnumerable<RadarPoint> RenderPoints =>
        _points.Count > MaxDots
            ? _points.OrderByDescending(p => Math.Abs(p.Momentum) + p.Vol).Take(MaxDots)
            : _points;

    /// <summary>Session live ⇒ in-band palette; else everything drops to
    /// neutral.</summary>
    private bool Live
    {
        get
        {
            // A missing session counts as offline, just like any state other than LoggedOn.
            var s = Mgr.Get(AccountId);
            return s != null && s.State == FixSessionState.LoggedOn;
        }
    }

    private IEnumerable<QuoteState> Quotes => Md.For(AccountId);

    /// <summary>Wire is single-account-scoped (MarketDataStore.OfAccount),
    /// but <see cref="RadarService.Compute"/> expects a per-quote account
    /// map — every quote here belongs to the one selected account.</summary>
    private long AccountForQuote(QuoteState q) => AccountId;

    #region Markup

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff frames; inside the
    /// loops each iteration reuses the same numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "rad-wrap");

        // main panel: header, plot, footer
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "rad-main");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "rad-hdr");
        builder.AddMarkupContent(8, "<span class=\"t\">MARKET RADAR</span>\n                ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "rsub");
        builder.AddMarkupContent(11, "momentum × volatility · ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "style", "color:" + RegimeColor);
        builder.AddContent(14, Regime);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n                ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "rad-modes");
        foreach (var w in Windows)
        {
            builder.OpenElement(18, "span");
            // An inactive pill gets a class string with a trailing space, since null concatenates
            // as empty.
            builder.AddAttribute(19, "class", "mpill " + (St.RadarWindow == w ? "active" : null));
            // The lambda captures the loop variable, which is fresh per iteration, so each pill
            // sets its own window.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetWindow(w)));
            builder.AddContent(21, w);
            builder.AddContent(22, " t");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n\n            ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "rad-plot");
        builder.AddMarkupContent(26, "<span class=\"rad-axl vol\">▲ volatile</span>\n                ");
        builder.AddMarkupContent(27, "<span class=\"rad-axl calm\">calm ▾</span>\n                ");
        builder.AddMarkupContent(28, "<span class=\"rad-axl bull\">bullish ▸</span>\n                ");
        builder.AddMarkupContent(29, "<span class=\"rad-axl bear\">◂ bearish</span>");
        // Tested against the full point list, so the message appears only when Compute returned
        // nothing; the wording depends on whether the session is logged on.
        if (_points.Count == 0)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "rad-empty");
            builder.AddContent(32, Live
                ? "warming up — folding ticks into the field…"
                : "session offline — connect to stream quotes");
            builder.CloseElement();
        }
        else
        {
            foreach (var p in RenderPoints)
            {
                // Example: momentum 0.5, vol 0.5, spread 4 gives x = 71%, y = 50% and a 14px dot.
                double x = X(p), y = Y(p), dia = Dia(p);
                // Only the sign of Dir matters; zero maps to the flat class.
                string dir = p.Dir > 0 ? "up" : p.Dir < 0 ? "dn" : "flat";
                bool isSel = p.WireId == _selWire;

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "rad-dot " + dir + " " + (isSel ? "sel" : null));
                builder.AddAttribute(35, "style",
                    "left:" + Pc(x) + ";top:" + Pc(y) + ";width:" + Px(dia) + ";height:" + Px(dia));
                builder.AddAttribute(36, "title", p.Sym);
                // Captures this point, so clicking stores its wire id and the callback re-renders
                // with it selected.
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(p)));
                builder.AddMarkupContent(38, "<i></i>");
                builder.CloseElement();
                builder.AddMarkupContent(39, "\n                        ");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "rad-dot-lbl " + (isSel ? "on" : null));
                // The label sits half a diameter plus 6px above the dot centre; for a 14px dot
                // that is 13px up.
                builder.AddAttribute(42, "style",
                    "left:" + Pc(x) + ";top:calc(" + Pc(y) + " - " + Px(dia / 2 + 6) + ")");
                builder.AddContent(43, p.Sym);
                builder.CloseElement();
            }

            // Selected is searched in all points, not only the drawn ones, so a selected point
            // beyond the 200-dot cap still gets its tooltip at its computed position.
            if (Selected is RadarPoint sp)
            {
                double tx = X(sp), ty = Y(sp);
                // Dots right of 62% get the tooltip 150px to their left, others 14px to their
                // right; momentum 0.3 gives x = 62.6, so it opens leftward.
                string left = tx > 62 ? "calc(" + Pc(tx) + " - 150px)" : "calc(" + Pc(tx) + " + 14px)";

                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "rad-tip");
                builder.AddAttribute(46, "style", "left:" + left + ";top:calc(" + Pc(ty) + " - 6px)");
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "s");
                builder.AddContent(49, sp.Sym);
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                            ");

                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "kv");
                builder.AddMarkupContent(53, "<span>mom</span>");
                builder.OpenElement(54, "b");
                // Zero momentum is coloured as up.
                builder.AddAttribute(55, "style", "color:" + (sp.Momentum >= 0 ? "var(--tick-up)" : "var(--tick-dn)"));
                builder.AddContent(56, Signed(sp.Momentum));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(57, "\n                            ");

                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "kv");
                builder.AddMarkupContent(60, "<span>vol</span>");
                builder.OpenElement(61, "b");
                // Vol is shown as a whole percent, so 0.347 displays as 35%.
                builder.AddContent(62, (sp.Vol * 100).ToString("0"));
                builder.AddContent(63, "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n                            ");

                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "kv");
                builder.AddMarkupContent(67, "<span>spr</span>");
                builder.OpenElement(68, "b");
                builder.AddContent(69, sp.Spread.ToString("0.0"));
                builder.AddContent(70, " pip");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(71, "\n                            ");

                // quick-trade strip
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "qt");
                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "class", "qt-btn qt-sell");
                // Sell shows and fires against the bid, Buy against the ask; both act on the point
                // captured when this frame was built.
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fire(sp, "Sell")));
                builder.AddMarkupContent(77, "<span class=\"side\">SELL</span>");
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "class", "px");
                builder.AddContent(80, F(sp.Bid, sp.Digits));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(81, "\n                                ");
                builder.OpenElement(82, "button");
                builder.AddAttribute(83, "class", "qt-btn qt-buy");
                builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fire(sp, "Buy")));
                builder.AddMarkupContent(85, "<span class=\"side\">BUY</span>");
                builder.OpenElement(86, "span");
                builder.AddAttribute(87, "class", "px");
                builder.AddContent(88, F(sp.Ask, sp.Digits));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n\n            ");

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "rad-foot");
        builder.OpenElement(92, "span");
        builder.AddAttribute(93, "class", "g");
        builder.AddMarkupContent(94, "▸ risk-on ");
        builder.OpenElement(95, "b");
        // Counts cover all points, not only the drawn ones.
        builder.AddContent(96, RiskOn);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n                ");
        builder.OpenElement(98, "span");
        builder.AddAttribute(99, "class", "p");
        builder.AddMarkupContent(100, "◂ risk-off ");
        builder.OpenElement(101, "b");
        builder.AddContent(102, RiskOff);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(103, "\n                ");
        builder.OpenElement(104, "span");
        builder.AddAttribute(105, "style", "margin-left:auto");
        builder.AddMarkupContent(106, "<span class=\"rad-newpill\">NEW</span>&nbsp; window ");
        builder.AddContent(107, St.RadarWindow);
        builder.AddMarkupContent(108, "t · derived from mid-ring · no new feed");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n\n        ");

        // movers rail
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "rad-rail");
        builder.AddMarkupContent(112, "<div class=\"rad-rail-h\"><span class=\"rad-newpill\">NEW</span>&nbsp; Momentum leaders</div>");
        // Leaders re-sorts the full list on every read; it is read here, in the empty check below
        // and in Recompute.
        foreach (var p in Leaders)
        {
            bool up = p.Momentum >= 0;
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "rad-lead " + (p.WireId == _selWire ? "sel" : null));
            builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(p)));
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "ldot");
            builder.AddAttribute(118, "style", "background:" + (up ? "var(--tick-up)" : "var(--tick-dn)"));
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n                    ");
            builder.OpenElement(120, "span");
            builder.AddAttribute(121, "class", "sy");
            builder.AddContent(122, p.Sym);
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                    ");
            builder.OpenElement(124, "span");
            builder.AddAttribute(125, "class", "mo " + (up ? "up" : "dn"));
            builder.AddContent(126, up ? "▲" : "▼");
            builder.AddContent(127, " ");
            builder.AddContent(128, (Math.Abs(p.Momentum) * 100).ToString("0"));
            builder.AddContent(129, "%");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!Leaders.Any())
            builder.AddMarkupContent(130, "<div style=\"padding:16px 12px;color:var(--fg-faint);font-size:10.5px\">no movers yet…</div>");
        builder.AddMarkupContent(131, "<div class=\"rad-rail-sub\">selected · click a dot to trade</div>\n            ");

        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "rad-foot");
        builder.AddAttribute(134, "style", "border-top:none");
        builder.OpenElement(135, "span");
        builder.AddAttribute(136, "style", "color:var(--fg2)");
        // Falls back to a dash when nothing is selected or the selected id is no longer among the
        // points.
        builder.AddContent(137, Selected?.Sym ?? "—");
        builder.CloseElement();
        if (Selected is RadarPoint sel)
        {
            builder.OpenElement(138, "span");
            builder.AddAttribute(139, "style",
                "margin-left:auto;color:" + (sel.Momentum >= 0 ? "var(--tick-up)" : "var(--tick-dn)"));
            builder.AddContent(140, sel.Momentum >= 0 ? "▲" : "▼");
            builder.AddContent(141, " ");
            builder.AddContent(142, (Math.Abs(sel.Momentum) * 100).ToString("0"));
            builder.AddMarkupContent(143, "% · vol ");
            builder.AddContent(144, (sel.Vol * 100).ToString("0"));
            builder.AddContent(145, "%");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion

    #region Selection + actions

    /// <summary>
    /// Casting to the nullable type makes FirstOrDefault return null on no match instead of a
    /// default point; the elements come from real points, so .Value is always present.
    /// </summary>
    private RadarPoint? Selected => _selWire == null ? null
        : _points.Cast<RadarPoint?>().FirstOrDefault(p => p!.Value.WireId == _selWire);

    /// <summary>Standing #IDEA-8 7.5: the movers rail, by |momentum|.</summary>
    private IEnumerable<RadarPoint> Leaders =>
        _points.OrderByDescending(p => Math.Abs(p.Momentum)).Take(8);

    /// <summary>
    /// Strict thresholds: points with momentum between −0.04 and 0.04 inclusive count in neither
    /// total.
    /// </summary>
    private int RiskOn => _points.Count(p => p.Momentum > 0.04);
    private int RiskOff => _points.Count(p => p.Momentum < -0.04);

    /// <summary>Footer verdict: cross-asset risk-on/off tilt.</summary>
    private string Regime =>
        RiskOn > RiskOff + 1 ? "risk-on tilt"
        : RiskOff > RiskOn + 1 ? "risk-off tilt"
        : "balanced";

    /// <summary>
    /// Repeats the Regime conditions, so both must change together or the colour and the text
    /// disagree.
    /// </summary>
    private string RegimeColor =>
        RiskOn > RiskOff + 1 ? "var(--tick-up)"
        : RiskOff > RiskOn + 1 ? "var(--tick-dn)" : "var(--fg-faint)";

    /// <summary>Momentum axis → x%: −1 full left, +1 full right (centre=flat).</summary>
    private static double X(RadarPoint p) => (0.5 + p.Momentum * 0.42) * 100;

    /// <summary>Volatility axis → y%: 0 near bottom, 1 near top.</summary>
    private static double Y(RadarPoint p) => (1 - (0.10 + p.Vol * 0.80)) * 100;

    /// <summary>Dot diameter: an honest encoding of spread —
    /// WIDER = more spread = more friction to enter. Price ⇆ P&amp;L is
    /// eliminated entirely: price never leaves the quote strip.</summary>
    private static double Dia(RadarPoint p) => 2 * (5 + Math.Min(9, p.Spread * 0.5));

    private void SetWindow(int w)
    {
        // The window is written before Recompute because Compute reads St.RadarWindow.
        St.RadarWindow = w;
        St.Raise();
        Recompute();
    }

    private void Select(RadarPoint p) => _selWire = p.WireId;

    private async Task Fire(RadarPoint p, string side)
    {
        // A lot size of zero or less falls back to 0.10.
        double lots = St.RadarLots > 0 ? St.RadarLots : 0.10;
        // Sent as a GTC market order with a zero price and the final argument null, for the
        // account stored on the point.
        await Mgr.PlaceOrderAsync(p.AccountId, p.Sym, side, lots, "Market", 0, "GTC", null);
    }

    #endregion

    #region Compute

    /// <summary>
    /// Reads the quotes and window afresh each time, so a changed AccountId or window takes effect
    /// here.
    /// </summary>
    private void Recompute()
    {
        _points = Radar.Compute(Quotes, St.RadarWindow, AccountForQuote);
        // Keep the selection set when there is one (the
        // bridge throttle stops selection storms now).
        if (_selWire == null && _points.Count > 0)
            _selWire = Leaders.First().WireId;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in the CSS values in any locale;
    /// 71.456 becomes "71.46%".
    /// </summary>
    private static string Pc(double v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "%";
    private static string Px(double v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "px";
    /// <summary>
    /// 0.123 gives "+12%"; negatives get their minus sign from the number format, so −0.05 gives
    /// "-5%".
    /// </summary>
    private static string Signed(double m) => (m >= 0 ? "+" : "") + (m * 100).ToString("0") + "%";
    /// <summary>
    /// Prices of zero or less show a dash; digits are clamped to 0–8 before building the
    /// fixed-point format.
    /// </summary>
    private static string F(double v, int digits) =>
        v > 0 ? v.ToString("F" + Math.Clamp(digits, 0, 8), CultureInfo.InvariantCulture) : "—";

    #endregion

    protected override void OnInitialized()
    {
        // The field lives in the always-warm RadarService,
        // so flipping back to the view starts with data, not a cold start.
        Radar.Changed += OnChanged;
        Recompute();
    }

    /// <summary>
    /// Runs after OnInitialized on first render too, so the first frame computes twice; later runs
    /// pick up a new AccountId.
    /// </summary>
    protected override void OnParametersSet() => Recompute();

    private void OnChanged()
    {
        // InvokeAsync moves the recompute and re-render onto the renderer's context, since Changed
        // can be raised from another thread; the returned task is discarded.
        _ = InvokeAsync(() =>
        {
            Recompute();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribing stops the service from calling into this component after it leaves the page.
    /// </summary>
    public void Dispose() => Radar.Changed -= OnChanged;
}
