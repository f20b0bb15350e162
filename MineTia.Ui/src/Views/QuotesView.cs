/*
 * A Blazor component that builds a live quotes table with a market-depth ladder beside it, writing
 * its render tree by hand instead of from Razor markup. Rows come from MarketDataStore, either for
 * one account or for each entry of a watchlist, resolved by name through the FixSessionManager
 * sessions. They are then filtered, sorted and capped before rendering. Change events from both
 * services trigger a re-render, and clicking a row stores a name and account pair that is passed
 * to the embedded DepthLadder.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui.Views;

/// <summary>
/// Quotes — a scrollable live table sorted by tick/s desc then total ticks (most actively
/// switching first), with a filter, a header and a market-depth ladder for the selected symbol
/// beside it. No embedded order entry.
/// </summary>
public class QuotesView : ComponentBase, IDisposable
{
    /// <summary>
    /// Read only when WatchlistId is 0; in watchlist mode the account comes from the watchlist
    /// record instead.
    /// </summary>
    [Parameter] public long AccountId { get; set; }
    [Parameter] public long WatchlistId { get; set; }        // !=0 = show the flattened union of the watchlist's accounts

    [Inject] private ConfigDb Db { get; set; } = null!;
    [Inject] private MarketDataStore Md { get; set; } = null!;
    [Inject] private FixSessionManager Mgr { get; set; } = null!;

    private string _filter = "";
    // The selected symbol is TRACKED BY NAME, not by row index: the table re-sorts live (tick/s desc
    // then total ticks) on every marketdata update, so an index-based highlight would drift onto
    // whatever symbol happens to move into that position next. Name-keyed selection stays pinned to
    // the same instrument.
    private string? _selSymbol;
    /// <summary>
    /// Paired with the selected name because in watchlist mode one name can appear under two
    /// accounts; 0 means nothing is selected yet.
    /// </summary>
    private long _selAccount;

    /// <summary>Per-row account for watchlist mode — each row belongs to the account whose quote it
    /// shows, so one name on two accounts gives two rows. Off watchlist mode it’s just the
    /// effective account.</summary>
    private long AccountFor(QuoteState q) => WatchlistId == 0 ? EffectiveAccountId : AccountIds.FirstOrDefault(a => Mgr.Get(a)?.FindByName(q.Name) is { } info && ReferenceEquals(Md.Get(a, info.WireId), q));
    private void Select(QuoteState q) { _selSymbol = q.Name; _selAccount = AccountFor(q); }

    /// <summary>
    /// Re-read from the database on every access; an unknown id gives null, which the properties
    /// below turn into 0, empty or fallback text.
    /// </summary>
    private Watchlist? Wl => WatchlistId == 0 ? null : Db.GetWatchlists().FirstOrDefault(w => w.Id == WatchlistId);
    /// <summary>
    /// In watchlist mode this is the watchlist's own account, used for the session, the title and
    /// the ladder's default account.
    /// </summary>
    private long EffectiveAccountId => WatchlistId == 0 ? AccountId : (Wl?.AccountId ?? 0);
    private FixSession? S => Mgr.Get(EffectiveAccountId);
    /// <summary>
    /// The distinct owners of the watchlist's symbols, which can include accounts other than the
    /// watchlist's own AccountId.
    /// </summary>
    private IEnumerable<long> AccountIds => WatchlistId == 0 ? [AccountId] : (Wl?.Symbols.Select(s => s.AccountId).Distinct() ?? []);
    /// <summary>
    /// In watchlist mode one logged-on account among the symbol owners is enough to show LIVE.
    /// </summary>
    private bool Live => WatchlistId == 0 ? S?.State == FixSessionState.LoggedOn : AccountIds.Any(a => Mgr.Get(a)?.State == FixSessionState.LoggedOn);
    private string Title => WatchlistId == 0 ? (S?.Account.Name ?? "?") : (Wl?.Name ?? "watchlist");
    private string SessionLabel
    {
        get
        {
            // Single-account mode shows the sender and target comp ids joined by an arrow, or a
            // dash without a session.
            if (WatchlistId == 0) return S is null ? "—" : S.Account.EffectiveSenderCompId + "→" + S.Account.TargetCompId;
            var names = AccountIds.Select(a => Mgr.Get(a)?.Account.Name).Where(n => n is not null).ToList();
            // Accounts without a session are dropped first, so two owners with one session show
            // that account's name, and three with sessions show "3 accounts".
            return names.Count switch { 0 => "—", 1 => names[0]!, _ => $"{names.Count} accounts" };
        }
    }
    /// <summary>Total streaming count, unfiltered — the header's "N symbols" is the whole
    /// streaming set, not the currently displayed (filtered/capped) row count which would
    /// lie once the user types in the filter box.</summary>
    private int TotalCount => WatchlistId == 0 ? Md.StreamingCount(EffectiveAccountId) : (Wl?.Symbols.Count ?? 0);

    private IEnumerable<QuoteState> Rows
    {
        get
        {
            IEnumerable<QuoteState> q;
            if (WatchlistId != 0)
            {
                var wl = Wl;
                if (wl is null) return [];
                // An entry is dropped when its account has no session, the session does not know
                // the name, or the store holds no quote for that wire id.
                q = wl.Symbols
                    .Select(ws => { var info = Mgr.Get(ws.AccountId)?.FindByName(ws.Symbol); return info is null ? null : Md.Get(ws.AccountId, info.WireId); })
                    .Where(q => q is not null).Cast<QuoteState>();
            }
            else q = Md.For(EffectiveAccountId);
            // Case-insensitive substring match; a whitespace-only filter counts as no filter.
            if (!string.IsNullOrWhiteSpace(_filter)) q = q.Where(q => q.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase));
            // For example, a symbol at 5 tick/s with 100 ticks ranks above one at 3 tick/s with
            // 900 ticks, and ties on tick/s fall back to total ticks; only the first 200 are kept.
            // The property recomputes on every access.
            return q.OrderByDescending(q => q.TicksPerSec).ThenByDescending(q => q.Ticks).Take(200).ToList();
        }
    }

    /// <summary>
    /// Zero or negative prices show as a dash; digits are clamped to 0..8, so digits 5 formats
    /// 1.234567 as 1.23457.
    /// </summary>
    private static string F(double v, int digits) => v <= 0 ? "—" : v.ToString("F" + Math.Clamp(digits, 0, 8), CultureInfo.InvariantCulture);

    // Inline sparkline from the recent mid ring (an inline SVG polyline).
    private static MarkupString Spark(QuoteState q)
    {
        // Points spread evenly across 92 px, and y maps the minimum to 13 and the maximum to 1
        // because SVG y grows downward. For example, mids 1.0, 1.5 and 2.0 give "0,13 46,7 92,1".
        // A flat series gets range 1, so every point sits at y 13 instead of dividing by zero.
        var mids = q.Mids().ToArray();
        if (mids.Length < 2) return default;
        var min = mids.Min(); var max = mids.Max(); var range = max - min; if (range <= 0) range = 1;
        var pts = string.Join(' ', mids.Select((m, i) => $"{i * 92d / (mids.Length - 1):0.#},{13 - (m - min) / range * 12:0.#}"));
        return new MarkupString("<svg width=\"92\" height=\"14\" viewBox=\"0 0 92 14\"><polyline fill=\"none\" stroke=\"var(--chart-read)\" stroke-width=\"1\" points=\"" + pts + "\"/></svg>");
    }

    /// <summary>
    /// Both services are watched so that price ticks and session state changes each redraw;
    /// InvokeAsync sends StateHasChanged through the component's dispatcher, whatever thread raises
    /// the event.
    /// </summary>
    protected override void OnInitialized() { Md.Changed += OnChanged; Mgr.Changed += OnChanged; }
    private void OnChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Removes the same handlers; without this the services keep a reference to the component and
    /// keep calling it after it leaves the page.
    /// </summary>
    public void Dispose() { Md.Changed -= OnChanged; Mgr.Changed -= OnChanged; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position for Blazor's diffing, so the row loop
        // reuses 47 to 84 for every row.
        builder.OpenElement(0, "div"); builder.AddAttribute(1, "class", "content flush"); builder.AddAttribute(2, "style", "display:flex;flex-direction:row;min-height:0");
        builder.OpenElement(3, "div"); builder.AddAttribute(4, "class", "tk-view"); builder.AddAttribute(5, "style", "flex:1;min-width:0");
        builder.OpenElement(6, "div"); builder.AddAttribute(7, "class", "tk-head");
        builder.OpenElement(8, "span"); builder.AddAttribute(9, "class", "tk-name"); builder.AddContent(10, Title);
        builder.CloseElement(); builder.AddMarkupContent(11, "\n            ");
        builder.OpenElement(12, "span"); builder.AddAttribute(13, "class", "tk-sub"); builder.AddMarkupContent(14, "LIVE QUOTES · ");
        builder.AddContent(15, TotalCount.ToString("n0")); builder.AddContent(16, " SYMBOLS");
        // The suffix appears only when fewer rows are shown than exist, e.g. a filter leaving 12
        // of 340 gives "340 SYMBOLS · SHOWING 12"; the 200 cap also triggers it. Each Count call
        // rebuilds Rows.
        builder.AddContent(17, System.Linq.Enumerable.Count(Rows) >= TotalCount ? "" : $" · SHOWING {System.Linq.Enumerable.Count(Rows):n0}");
        builder.CloseElement(); builder.AddMarkupContent(18, "\n            ");
        builder.OpenElement(19, "span"); builder.AddAttribute(20, "class", "tk-search"); builder.AddAttribute(21, "style", "margin-left:auto");
        builder.AddContent(22, Icons.Search(11, null));
        builder.OpenElement(23, "input"); builder.AddAttribute(24, "placeholder", "Filter…"); builder.AddAttribute(25, "value", BindConverter.FormatValue(_filter));
        // Each keystroke writes _filter, and the re-render that follows the event re-filters Rows.
        builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, value => _filter = value, _filter)); builder.SetUpdatesAttributeName("value"); builder.CloseElement();
        builder.CloseElement(); builder.CloseElement(); builder.AddMarkupContent(27, "\n        ");
        builder.OpenElement(28, "div"); builder.AddAttribute(29, "class", "tk-meta");
        // The dot gets the extra "on" class only while Live holds.
        builder.OpenElement(30, "span"); builder.OpenElement(31, "span"); builder.AddAttribute(32, "class", "tk-fdot " + (Live ? "on" : null)); builder.CloseElement();
        builder.OpenElement(33, "span"); builder.AddAttribute(34, "class", "tk-fname"); builder.AddMarkupContent(35, "FIX.4.4 · "); builder.AddContent(36, SessionLabel); builder.CloseElement(); builder.CloseElement();
        if (Live) { builder.AddMarkupContent(37, "<span class=\"tk-live\">● LIVE · MD SNAPSHOT PUSH</span>"); }
        else { builder.AddMarkupContent(38, "<span style=\"color:var(--fg-faint)\">○ OFFLINE</span>"); }
        builder.OpenElement(39, "span"); builder.AddAttribute(40, "class", "tk-owner"); builder.AddContent(41, "db: "); builder.AddContent(42, Path.GetFileName(Db.DbPath)); builder.CloseElement();
        builder.CloseElement(); builder.AddMarkupContent(43, "\n        ");
        builder.OpenElement(44, "div"); builder.AddAttribute(45, "class", "tk-table");
        builder.AddMarkupContent(46, "<div class=\"tk-h\"><span class=\"c-sym\">SYMBOL</span><span class=\"c-time\">TIME</span><span class=\"c-bid\">BID</span><span class=\"c-ask\">ASK</span>\n                <span class=\"c-last\">LAST</span><span class=\"c-dir\">DIR</span><span class=\"c-tps\">TICK/S</span><span class=\"c-tk\">TICKS (100 MID)</span></div>");
        foreach (var q in Rows)
        {
            // Both name and account must match, so the same symbol under another watchlist account
            // stays unhighlighted.
            builder.OpenElement(47, "div"); builder.AddAttribute(48, "class", "tk-r " + (_selSymbol == q.Name && _selAccount == AccountFor(q) ? "sel" : null));
            builder.AddAttribute(49, "style", "cursor:pointer"); builder.AddAttribute(50, "onclick", EventCallback.Factory.Create(this, () => Select(q)));
            builder.OpenElement(51, "span"); builder.AddAttribute(52, "class", "c-sym"); builder.AddContent(53, q.Name); builder.CloseElement();
            builder.AddMarkupContent(54, "\n                    ");
            // A default timestamp means no update has arrived for this symbol.
            builder.OpenElement(55, "span"); builder.AddAttribute(56, "class", "c-time"); builder.AddContent(57, q.LastUtc == default ? "—" : q.LastUtc.ToLocalTime().ToString("HH:mm:ss.fff")); builder.CloseElement();
            builder.AddMarkupContent(58, "\n                    ");
            builder.OpenElement(59, "span"); builder.AddAttribute(60, "class", "c-bid"); builder.AddContent(61, F(q.Bid, q.Digits)); builder.CloseElement();
            builder.AddMarkupContent(62, "\n                    ");
            builder.OpenElement(63, "span"); builder.AddAttribute(64, "class", "c-ask"); builder.AddContent(65, F(q.Ask, q.Digits)); builder.CloseElement();
            builder.AddMarkupContent(66, "\n                    ");
            // The LAST column shows the mid price, coloured by the last move's direction.
            builder.OpenElement(67, "span"); builder.AddAttribute(68, "class", "c-last"); builder.AddAttribute(69, "style", "color:" + (q.Dir > 0 ? "var(--tick-up)" : q.Dir < 0 ? "var(--tick-dn)" : "var(--tx2)")); builder.AddContent(70, F(q.Mid, q.Digits)); builder.CloseElement();
            builder.AddMarkupContent(71, "\n                    ");
            builder.OpenElement(72, "span"); builder.AddAttribute(73, "class", "c-dir"); builder.AddAttribute(74, "style", "color:" + (q.Dir > 0 ? "var(--tick-up)" : q.Dir < 0 ? "var(--tick-dn)" : "var(--fg-faint)")); builder.AddContent(75, q.Dir > 0 ? "▲" : q.Dir < 0 ? "▼" : "·"); builder.CloseElement();
            builder.AddMarkupContent(76, "\n                    ");
            // The "zero" class marks symbols with no ticks in the current rate window.
            builder.OpenElement(77, "span"); builder.AddAttribute(78, "class", "c-tps " + (q.TicksPerSec == 0 ? "zero" : null)); builder.AddContent(79, q.TicksPerSec); builder.CloseElement();
            builder.AddMarkupContent(80, "\n                    ");
            builder.OpenElement(81, "span"); builder.AddAttribute(82, "class", "c-tk");
            // This guard matches Spark's own check for fewer than two mids, which would otherwise
            // render nothing.
            if (q.MidCount >= 2) { builder.AddContent(83, Spark(q)); }
            else { builder.AddMarkupContent(84, "<span class=\"tk-warm\">warming up…</span>"); }
            builder.CloseElement(); builder.CloseElement();
        }
        // The message depends only on Live, so a filter that matches nothing while live also reads
        // "no quotes yet".
        if (!System.Linq.Enumerable.Any(Rows))
        {
            builder.OpenElement(85, "div"); builder.AddAttribute(86, "style", "padding:30px;text-align:center;color:var(--tx-faint2);font-size:11px");
            builder.AddContent(87, Live ? "no quotes yet — waiting for the stream…" : "session offline — connect the account to stream quotes"); builder.CloseElement();
        }
        builder.CloseElement(); builder.AddMarkupContent(88, "\n        ");
        builder.AddMarkupContent(89, "<div class=\"tk-note\">sorted by tick/s, most active first · sparkline = last 100 mid prices (in-memory ring, never persisted) · renders coalesced at 50 ms</div>");
        builder.CloseElement(); builder.AddMarkupContent(90, "\n    ");
        // The per-symbol market-depth ladder, embedded alongside the list for the selected symbol.
        builder.OpenElement(91, "div"); builder.AddAttribute(92, "class", "l2-rail");
        builder.AddMarkupContent(93, "<div class=\"l2-rail-h mono\">MARKET DEPTH · L2 ORDER BOOK</div>\n        ");
        builder.OpenComponent<DepthLadder>(94);
        // Uses the clicked row's account, or the effective account when nothing is selected or
        // AccountFor found no owner; Symbol is null until the first click.
        builder.AddComponentParameter(95, "AccountId", _selAccount != 0 ? _selAccount : EffectiveAccountId);
        builder.AddComponentParameter(96, "Symbol", _selSymbol);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
