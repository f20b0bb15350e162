/*
 * Shows a grid of shared instruments against venues from a snapshot that ConsolidatedBookService
 * computes on every render. Each priced cell is marked when it holds the best bid or best ask, and
 * each row is styled by its crossed or locked state. A text filter narrows the rows by name. Each
 * row's route button checks that both touch venues have FIX sessions logged on, then places market
 * orders through FixSessionManager: it buys at the best-ask venue and, for crossed rows, then
 * sells at the best-bid venue, keeping the outcome text for the footer. Change events from the
 * book service and the session manager both trigger a re-render; OnInitialized subscribes to them
 * and Dispose removes the subscriptions.
 */
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using static Microsoft.AspNetCore.Components.EventCallback;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace MineTia.Ui.Views;

// Cross-Venue BBO Radar. Per shared-instrument rows x venue columns, the inside
// best-bid (highest) / best-ask (lowest) and the edge: + = crossed (arb), 0 = locked, - = wider. The data layer
// is ConsolidatedBookService — this view renders its snapshot. Route wires the single
// order choke point (Mgr.PlaceOrderAsync) on the venue holding each touch: buy at the overall BEST ASK, sell at
// the overall BEST BID — the ticket size, or a 0.1 default for a quick test. Top-of-book only — no depth.
public class ConsolidatedView : ComponentBase, IDisposable
{
    /// <summary>
    /// The cap is applied after filtering, so Take keeps the first 150 matching rows in snapshot
    /// order, and rows the filter hides don't count against it.
    /// </summary>
    const int MaxRows = 150;
    /// <summary>
    /// Prices and pip figures are formatted with the invariant culture, so the decimal separator is
    /// always '.' whatever the server locale.
    /// </summary>
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    [Inject] AppState St { get; set; } = default!;
    [Inject] FixSessionManager Mgr { get; set; } = default!;
    [Inject] ConsolidatedBookService Cvr { get; set; } = default!;

    /// <summary>
    /// Null until the first route attempt; after that it holds the latest outcome text shown in the
    /// footer note, and each route overwrites it.
    /// </summary>
    string? _lastRoute;
    /// <summary>
    /// Bound to the search input and read by Rows; an empty or whitespace-only value means no
    /// filtering.
    /// </summary>
    string _filter = "";

    /// <summary>
    /// Starts as the empty snapshot and is replaced at the top of every BuildRenderTree call.
    /// </summary>
    ConsolidatedBookService.ConsolidatedSnapshot _snap = ConsolidatedBookService.ConsolidatedSnapshot.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The snapshot is taken once per render so the header, KPI cards and rows all read the
        // same figures. It stays empty until the first render, so Snap and Rows must only be read
        // from inside this method.
        _snap = Cvr.Compute(); // computed once per render — the template reads this

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cvr-view");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "tk-head");
        builder.AddMarkupContent(6, "<span class=\"tk-name\">Consolidated · Cross-Venue BBO Radar</span>\n            ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "tk-sub");
        builder.AddContent(9, "BEST-OF-BOOK ACROSS ");
        builder.AddContent(10, Snap.VenuesTotal);
        builder.AddMarkupContent(11, " VENUES · ");
        builder.AddContent(12, Snap.Rows.Count);
        builder.AddContent(13, " SYMBOLS");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n            ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "tk-search");
        builder.AddAttribute(17, "style", "margin-left:auto");
        builder.AddContent(18, Icons.Search(11));
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "placeholder", "Filter…");
        builder.AddAttribute(21, "value", BindConverter.FormatValue(_filter));
        // The binder assigns each typed value to _filter, and SetUpdatesAttributeName tells the
        // renderer that this event updates "value", so the re-render doesn't overwrite what the
        // user is typing.
        builder.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, value => _filter = value, _filter));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n\n        ");
        // KPI strip — Best-price venue / Avg edge captured / Crossed / Venues.
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "cvr-wrap");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "cvr-strip");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "cvr-card");
        builder.AddMarkupContent(30, "<span class=\"cl\">Best-price venue</span>\n                    ");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "cv");
        builder.AddContent(33, Snap.BestVenue);
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n                    ");
        builder.AddMarkupContent(35, "<span class=\"cs\">most touches now</span>");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n                ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "cvr-card");
        builder.AddMarkupContent(39, "<span class=\"cl\">Avg edge captured</span>\n                    ");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "cv good");
        builder.AddContent(42, "+");
        builder.AddContent(43, Snap.AvgEdgePips.ToString("F1", Ci));
        builder.AddContent(44, "p");
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                    ");
        builder.AddMarkupContent(46, "<span class=\"cs\">vs tightest single venue</span>");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n                ");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "cvr-card");
        builder.AddMarkupContent(50, "<span class=\"cl\">Crossed / locked</span>\n                    ");
        builder.OpenElement(51, "span");
        // The card gets the "good" class only when at least one row is crossed; locked rows alone
        // don't colour it.
        builder.AddAttribute(52, "class", "cv " + (Snap.Crossed > 0 ? "good" : null));
        builder.AddContent(53, Snap.Crossed);
        builder.AddContent(54, " / ");
        builder.AddContent(55, Snap.Locked);
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n                    ");
        builder.AddMarkupContent(57, "<span class=\"cs\">rows right now</span>");
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n                ");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "cvr-card");
        builder.AddMarkupContent(61, "<span class=\"cl\">Venues live</span>\n                    ");
        builder.OpenElement(62, "span");
        builder.AddAttribute(63, "class", "cv");
        builder.AddContent(64, Snap.VenuesLive);
        builder.AddContent(65, " / ");
        builder.AddContent(66, Snap.VenuesTotal);
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n                    ");
        builder.AddMarkupContent(68, "<span class=\"cs\">quote legs up</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n\n            ");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "cvr");
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "cvr-h");
        builder.AddMarkupContent(74, "<span class=\"sym\">Symbol</span>");
        // Row cells are later placed under these headers purely by position; the view never
        // matches a cell's venue to a header by name.
        foreach (var v in Snap.Venues)
        {
            builder.OpenElement(75, "span");
            builder.AddAttribute(76, "class", "venhead");
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "vdot " + (v.Live ? null : "off"));
            builder.CloseElement();
            builder.AddContent(79, v.Name);
            builder.CloseElement();
        }
        builder.AddMarkupContent(80, "<span class=\"edge\">Inside · Route</span>");
        builder.CloseElement();
        // Rows re-runs the filter and cap against the snapshot taken at the top of this render.
        foreach (var r in Rows)
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "cvr-r " + (r.State == ConsolidatedBookService.ConsolidatedState.Crossed ? "crossrow" : r.State == ConsolidatedBookService.ConsolidatedState.Locked ? "lockedrow" : null));
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "sym");
            builder.AddContent(85, r.Name);
            builder.CloseElement();
            foreach (var h in r.Venues)
            {
                // A venue with no quote still emits a cell with a dash, so the columns to its
                // right stay aligned.
                if (!h.HasQuote)
                {
                    builder.AddMarkupContent(86, "<span class=\"ven\"><span class=\"vdash\">—</span></span>");
                }
                else
                {
                    builder.OpenElement(87, "span");
                    builder.AddAttribute(88, "class", "ven");
                    builder.OpenElement(89, "span");
                    // "win" and "stale" are independent tokens, so a stale leg can still be shown
                    // as holding the best bid.
                    builder.AddAttribute(90, "class", "vb " + (h.IsBestBid ? "win" : null) + " " + (h.Stale ? "stale" : null));
                    builder.AddContent(91, F(h.Bid, r.Digits));
                    builder.CloseElement();
                    builder.AddMarkupContent(92, "\n                                    ");
                    builder.OpenElement(93, "span");
                    builder.AddAttribute(94, "class", "va " + (h.IsBestAsk ? "win" : null) + " " + (h.Stale ? "stale" : null));
                    builder.AddContent(95, F(h.Ask, r.Digits));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "edge");
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "ev " + (r.State == ConsolidatedBookService.ConsolidatedState.Crossed ? "cross" : r.State == ConsolidatedBookService.ConsolidatedState.Locked ? "locked" : null));
            // InsideText picks the label from the row state, not from the sign of InsidePips.
            builder.AddContent(100, InsideText(r));
            builder.CloseElement();
            builder.AddMarkupContent(101, "\n                            ");
            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "class", "route " + (r.State == ConsolidatedBookService.ConsolidatedState.Crossed ? "hot" : null));
            // Disabled when either touch venue has no account or a session that isn't logged on;
            // Route checks again on click because sessions can change after this render.
            builder.AddAttribute(104, "disabled", !CanRoute(r));
            builder.AddAttribute(105, "title", RouteTitle(r));
            // The lambda captures this render's row, so a click routes with that row's accounts
            // and state even if a newer snapshot has since changed them.
            builder.AddAttribute(106, "onclick", Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Route(r)));
            builder.AddContent(107, r.State == ConsolidatedBookService.ConsolidatedState.Crossed ? "ARB ▷" : "Route ▷");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // Re-enumerates the same filtered query, so it agrees with the loop above; the message is
        // chosen only by VenuesTotal, so a filter that matches nothing also shows the "no quotes
        // yet" text.
        if (!Rows.Any())
        {
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "cvr-empty");
            builder.AddContent(110, Snap.VenuesTotal == 0 ? "no sessions — connect an account to stream quotes" : "no quotes yet — waiting for the streams…");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n            ");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "cvr-note");
        builder.AddMarkupContent(114, "\n                Best bid = highest across venues · best ask = lowest across venues. Inside &le; 0 ⇒ crossed (arb) — pulses.\n                Route sends to the venue holding the touch (buy → lowest ask, sell → highest bid) through the single order choke point.\n                Top-of-book only · size-blind · a stale leg can flag a false cross · symbols paired by display name.\n");
        // The route outcome is appended to the note only once a route has been attempted.
        if (_lastRoute != null)
        {
            builder.OpenElement(115, "span");
            builder.AddAttribute(116, "style", "color:var(--fg2)");
            builder.AddMarkupContent(117, " · ");
            builder.AddContent(118, _lastRoute);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    ConsolidatedBookService.ConsolidatedSnapshot Snap => _snap;

    IEnumerable<ConsolidatedBookService.ConsolidatedRow> Rows
    {
        get
        {
            IEnumerable<ConsolidatedBookService.ConsolidatedRow> q = Snap.Rows;
            // Matching is a case-insensitive substring test, e.g. a filter of "eur" keeps
            // "EURUSD".
            if (!string.IsNullOrWhiteSpace(_filter)) q = q.Where(r => r.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase));
            return q.Take(MaxRows);
        }
    }

    /// <summary>
    /// Locked rows show "LOCKED" whatever their pips; crossed rows get a leading "+", e.g. 1.2
    /// becomes "+1.2p", and other rows show the value with its own sign, e.g. -0.8 becomes "-0.8p".
    /// </summary>
    string InsideText(ConsolidatedBookService.ConsolidatedRow r) => r.State switch
    {
        ConsolidatedBookService.ConsolidatedState.Locked => "LOCKED",
        ConsolidatedBookService.ConsolidatedState.Crossed => "+" + r.InsidePips.ToString("F1", Ci) + "p",
        _ => r.InsidePips.ToString("F1", Ci) + "p"
    };

    /// <summary>
    /// An account id of 0 means no venue holds that side, and a missing session makes the state
    /// comparison false. Both sides must pass even though a non-crossed route only sends the buy.
    /// </summary>
    bool CanRoute(ConsolidatedBookService.ConsolidatedRow r) =>
        r.BestBidAcct != 0 && r.BestAskAcct != 0 &&
        Mgr.Get(r.BestBidAcct)?.State == FixSessionState.LoggedOn &&
        Mgr.Get(r.BestAskAcct)?.State == FixSessionState.LoggedOn;

    /// <summary>
    /// The tooltip formats St.TicketQty as it stands, not the 0.1 fallback that Route applies, and
    /// it names the sell venue only for crossed rows.
    /// </summary>
    string RouteTitle(ConsolidatedBookService.ConsolidatedRow r) =>
        r.State == ConsolidatedBookService.ConsolidatedState.Crossed
            ? $"Buy {St.TicketQty:0.##} on {r.BestAskAcctName} (lowest ask) · Sell on {r.BestBidAcctName} (highest bid)"
            : $"Buy {St.TicketQty:0.##} on {r.BestAskAcctName} (lowest ask)";

    async Task Route(ConsolidatedBookService.ConsolidatedRow r)
    {
        // Repeats the button check, because the session states read at render time may no longer
        // hold when the click arrives.
        if (!CanRoute(r)) return;
        // Any quantity of zero or below falls back, e.g. -1 sends 0.1.
        var qty = St.TicketQty > 0 ? St.TicketQty : 0.1; // 0.1 default — a quick test needs no ticket discipline
        if (r.State == ConsolidatedBookService.ConsolidatedState.Crossed)
        {
            // The legs are awaited in turn, and the sell leg is sent only when the buy leg went
            // out, so a rejected buy leaves no lone short.
            var b = await Mgr.PlaceOrderAsync(r.BestAskAcct, r.Name, "Buy", qty, "Market", 0, "GTC");
            var s = b != null ? await Mgr.PlaceOrderAsync(r.BestBidAcct, r.Name, "Sell", qty, "Market", 0, "GTC") : null;
            // A null buy leg reports the route as rejected, and a null sell leg says the buy went
            // out alone. When the manager has no error text, "pre-flight" is shown.
            _lastRoute = b != null && s != null
                ? $"arb {r.Name}: bought {r.BestAskAcctName} · sold {r.BestBidAcctName}"
                : b != null
                ? $"route {r.Name}: bought {r.BestAskAcctName} only, sell leg rejected: " + (Mgr.LastPlaceError ?? "pre-flight")
                : "route " + r.Name + " rejected: " + (Mgr.LastPlaceError ?? "pre-flight");
        }
        else
        {
            // Only a buy is sent at the best-ask venue, as a GTC market order with a price of 0.
            var o = await Mgr.PlaceOrderAsync(r.BestAskAcct, r.Name, "Buy", qty, "Market", 0, "GTC");
            _lastRoute = o != null ? $"bought {qty:0.##} {r.Name} on {r.BestAskAcctName} (best ask)"
                : "route " + r.Name + " rejected: " + (Mgr.LastPlaceError ?? "pre-flight");
        }
        // Re-renders through the component's dispatcher after the awaits, so the footer picks up
        // the new _lastRoute.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A price of zero or below renders as a dash. Digits are clamped to 0–8, e.g. 5 digits turn
    /// 1.234567 into "1.23457", and 12 digits are treated as 8.
    /// </summary>
    static string F(double v, int digits) => v > 0 ? v.ToString("F" + Math.Clamp(digits, 0, 8), Ci) : "—";

    /// <summary>
    /// The same handler serves both services, so a change in either book data or session state
    /// redraws the whole grid, recomputing the snapshot.
    /// </summary>
    protected override void OnInitialized() { Cvr.Changed += OnChanged; Mgr.Changed += OnChanged; }
    /// <summary>
    /// InvokeAsync marshals StateHasChanged onto the component's dispatcher, so either service can
    /// raise Changed from any thread; the returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Removing both handlers stops the services from holding a reference to this component and
    /// from triggering renders after it is disposed.
    /// </summary>
    public void Dispose() { Cvr.Changed -= OnChanged; Mgr.Changed -= OnChanged; }
}
