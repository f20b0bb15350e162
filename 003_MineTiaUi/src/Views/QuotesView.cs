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
    private long _selAccount;

    /// <summary>Per-row account for watchlist mode — each row belongs to the account whose quote it
    /// shows, so one name on two accounts gives two rows. Off watchlist mode it’s just the
    /// effective account.</summary>
    private long AccountFor(QuoteState q) => WatchlistId == 0 ? EffectiveAccountId : AccountIds.FirstOrDefault(a => Mgr.Get(a)?.FindByName(q.Name) is { } info && ReferenceEquals(Md.Get(a, info.WireId), q));
    private void Select(QuoteState q) { _selSymbol = q.Name; _selAccount = AccountFor(q); }

    private Watchlist? Wl => WatchlistId == 0 ? null : Db.GetWatchlists().FirstOrDefault(w => w.Id == WatchlistId);
    private long EffectiveAccountId => WatchlistId == 0 ? AccountId : (Wl?.AccountId ?? 0);
    private FixSession? S => Mgr.Get(EffectiveAccountId);
    private IEnumerable<long> AccountIds => WatchlistId == 0 ? [AccountId] : (Wl?.Symbols.Select(s => s.AccountId).Distinct() ?? []);
    /// <summary>
    /// A watchlist counts as live when any one of its accounts is logged on.
    /// </summary>
    private bool Live => WatchlistId == 0 ? S?.State == FixSessionState.LoggedOn : AccountIds.Any(a => Mgr.Get(a)?.State == FixSessionState.LoggedOn);
    private string Title => WatchlistId == 0 ? (S?.Account.Name ?? "?") : (Wl?.Name ?? "watchlist");
    private string SessionLabel
    {
        get
        {
            if (WatchlistId == 0) return S is null ? "—" : S.Account.EffectiveSenderCompId + "→" + S.Account.TargetCompId;
            var names = AccountIds.Select(a => Mgr.Get(a)?.Account.Name).Where(n => n is not null).ToList();
            // With one account its name is shown, and with several only the count is shown.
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
                // Watchlist entries are dropped when their session is missing, does not know the
                // symbol, or has no quote yet.
                q = wl.Symbols
                    .Select(ws => { var info = Mgr.Get(ws.AccountId)?.FindByName(ws.Symbol); return info is null ? null : Md.Get(ws.AccountId, info.WireId); })
                    .Where(q => q is not null).Cast<QuoteState>();
            }
            else q = Md.For(EffectiveAccountId);
            // This is a case-insensitive substring match, and a filter of only whitespace counts
            // as no filter.
            if (!string.IsNullOrWhiteSpace(_filter)) q = q.Where(q => q.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase));
            // Sorting and the 200-row cap run on every access to Rows, so the header count and the
            // table each re-query the store.
            return q.OrderByDescending(q => q.TicksPerSec).ThenByDescending(q => q.Ticks).Take(200).ToList();
        }
    }

    /// <summary>
    /// A zero or negative price shows as a dash. Digits are clamped to 0..8, so 10 digits formats
    /// as F8.
    /// </summary>
    private static string F(double v, int digits) => v <= 0 ? "—" : v.ToString("F" + Math.Clamp(digits, 0, 8), CultureInfo.InvariantCulture);

    // Inline sparkline from the recent mid ring (an inline SVG polyline).
    private static MarkupString Spark(QuoteState q)
    {
        var mids = q.Mids().ToArray();
        if (mids.Length < 2) return default;
        // A flat ring has zero range, so it is forced to 1 to avoid dividing by zero. Every point
        // then lands on y=13.
        var min = mids.Min(); var max = mids.Max(); var range = max - min; if (range <= 0) range = 1;
        // Points spread across the 92-pixel width, with y running from 13 at the lowest mid to 1
        // at the highest. For example, three mids of 1.0, 1.5 and 2.0 give "0,13 46,7 92,1".
        var pts = string.Join(' ', mids.Select((m, i) => $"{i * 92d / (mids.Length - 1):0.#},{13 - (m - min) / range * 12:0.#}"));
        return new MarkupString("<svg width=\"92\" height=\"14\" viewBox=\"0 0 92 14\"><polyline fill=\"none\" stroke=\"var(--chart-read)\" stroke-width=\"1\" points=\"" + pts + "\"/></svg>");
    }

    protected override void OnInitialized() { Md.Changed += OnChanged; Mgr.Changed += OnChanged; }
    /// <summary>
    /// Store and manager events can fire off the renderer's context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unhooking here stops the long-lived store and manager from holding a disposed component and
    /// re-rendering it.
    /// </summary>
    public void Dispose() { Md.Changed -= OnChanged; Mgr.Changed -= OnChanged; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __b)
    {
        __b.OpenElement(0, "div"); __b.AddAttribute(1, "class", "content flush"); __b.AddAttribute(2, "style", "display:flex;flex-direction:row;min-height:0");
        __b.OpenElement(3, "div"); __b.AddAttribute(4, "class", "tk-view"); __b.AddAttribute(5, "style", "flex:1;min-width:0");
        __b.OpenElement(6, "div"); __b.AddAttribute(7, "class", "tk-head");
        __b.OpenElement(8, "span"); __b.AddAttribute(9, "class", "tk-name"); __b.AddContent(10, Title);
        __b.CloseElement(); __b.AddMarkupContent(11, "\n            ");
        __b.OpenElement(12, "span"); __b.AddAttribute(13, "class", "tk-sub"); __b.AddMarkupContent(14, "LIVE QUOTES · ");
        __b.AddContent(15, TotalCount.ToString("n0")); __b.AddContent(16, " SYMBOLS");
        // The "SHOWING n" suffix appears only when the filter or the 200-row cap hides rows from
        // the full streaming set.
        __b.AddContent(17, System.Linq.Enumerable.Count(Rows) >= TotalCount ? "" : $" · SHOWING {System.Linq.Enumerable.Count(Rows):n0}");
        __b.CloseElement(); __b.AddMarkupContent(18, "\n            ");
        __b.OpenElement(19, "span"); __b.AddAttribute(20, "class", "tk-search"); __b.AddAttribute(21, "style", "margin-left:auto");
        __b.AddContent(22, Icons.Search(11, null));
        __b.OpenElement(23, "input"); __b.AddAttribute(24, "placeholder", "Filter…"); __b.AddAttribute(25, "value", BindConverter.FormatValue(_filter));
        // This keeps the rendered input value tied to _filter, so re-renders from ticks do not
        // overwrite what the user is typing.
        __b.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, __v => _filter = __v, _filter)); __b.SetUpdatesAttributeName("value"); __b.CloseElement();
        __b.CloseElement(); __b.CloseElement(); __b.AddMarkupContent(27, "\n        ");
        __b.OpenElement(28, "div"); __b.AddAttribute(29, "class", "tk-meta");
        __b.OpenElement(30, "span"); __b.OpenElement(31, "span"); __b.AddAttribute(32, "class", "tk-fdot " + (Live ? "on" : null)); __b.CloseElement();
        __b.OpenElement(33, "span"); __b.AddAttribute(34, "class", "tk-fname"); __b.AddMarkupContent(35, "FIX.4.4 · "); __b.AddContent(36, SessionLabel); __b.CloseElement(); __b.CloseElement();
        if (Live) { __b.AddMarkupContent(37, "<span class=\"tk-live\">● LIVE · MD SNAPSHOT PUSH</span>"); }
        else { __b.AddMarkupContent(38, "<span style=\"color:var(--fg-faint)\">○ OFFLINE</span>"); }
        __b.OpenElement(39, "span"); __b.AddAttribute(40, "class", "tk-owner"); __b.AddContent(41, "db: "); __b.AddContent(42, Path.GetFileName(Db.DbPath)); __b.CloseElement();
        __b.CloseElement(); __b.AddMarkupContent(43, "\n        ");
        __b.OpenElement(44, "div"); __b.AddAttribute(45, "class", "tk-table");
        __b.AddMarkupContent(46, "<div class=\"tk-h\"><span class=\"c-sym\">SYMBOL</span><span class=\"c-time\">TIME</span><span class=\"c-bid\">BID</span><span class=\"c-ask\">ASK</span>\n                <span class=\"c-last\">LAST</span><span class=\"c-dir\">DIR</span><span class=\"c-tps\">TICK/S</span><span class=\"c-tk\">TICKS (100 MID)</span></div>");
        foreach (var q in Rows)
        {
            // Highlighting needs both the name and the resolved account to match, so a name shared
            // across accounts only lights the row tied to the selected account.
            __b.OpenElement(47, "div"); __b.AddAttribute(48, "class", "tk-r " + (_selSymbol == q.Name && _selAccount == AccountFor(q) ? "sel" : null));
            __b.AddAttribute(49, "style", "cursor:pointer"); __b.AddAttribute(50, "onclick", EventCallback.Factory.Create(this, () => Select(q)));
            __b.OpenElement(51, "span"); __b.AddAttribute(52, "class", "c-sym"); __b.AddContent(53, q.Name); __b.CloseElement();
            __b.AddMarkupContent(54, "\n                    ");
            // A default timestamp means the symbol has not ticked yet.
            __b.OpenElement(55, "span"); __b.AddAttribute(56, "class", "c-time"); __b.AddContent(57, q.LastUtc == default ? "—" : q.LastUtc.ToLocalTime().ToString("HH:mm:ss.fff")); __b.CloseElement();
            __b.AddMarkupContent(58, "\n                    ");
            __b.OpenElement(59, "span"); __b.AddAttribute(60, "class", "c-bid"); __b.AddContent(61, F(q.Bid, q.Digits)); __b.CloseElement();
            __b.AddMarkupContent(62, "\n                    ");
            __b.OpenElement(63, "span"); __b.AddAttribute(64, "class", "c-ask"); __b.AddContent(65, F(q.Ask, q.Digits)); __b.CloseElement();
            __b.AddMarkupContent(66, "\n                    ");
            __b.OpenElement(67, "span"); __b.AddAttribute(68, "class", "c-last"); __b.AddAttribute(69, "style", "color:" + (q.Dir > 0 ? "var(--tick-up)" : q.Dir < 0 ? "var(--tick-dn)" : "var(--tx2)")); __b.AddContent(70, F(q.Mid, q.Digits)); __b.CloseElement();
            __b.AddMarkupContent(71, "\n                    ");
            __b.OpenElement(72, "span"); __b.AddAttribute(73, "class", "c-dir"); __b.AddAttribute(74, "style", "color:" + (q.Dir > 0 ? "var(--tick-up)" : q.Dir < 0 ? "var(--tick-dn)" : "var(--fg-faint)")); __b.AddContent(75, q.Dir > 0 ? "▲" : q.Dir < 0 ? "▼" : "·"); __b.CloseElement();
            __b.AddMarkupContent(76, "\n                    ");
            __b.OpenElement(77, "span"); __b.AddAttribute(78, "class", "c-tps " + (q.TicksPerSec == 0 ? "zero" : null)); __b.AddContent(79, (object)q.TicksPerSec); __b.CloseElement();
            __b.AddMarkupContent(80, "\n                    ");
            __b.OpenElement(81, "span"); __b.AddAttribute(82, "class", "c-tk");
            // This threshold matches Spark's own guard, since a polyline needs at least two
            // points.
            if (q.MidCount >= 2) { __b.AddContent(83, Spark(q)); }
            else { __b.AddMarkupContent(84, "<span class=\"tk-warm\">warming up…</span>"); }
            __b.CloseElement(); __b.CloseElement();
        }
        if (!System.Linq.Enumerable.Any(Rows))
        {
            __b.OpenElement(85, "div"); __b.AddAttribute(86, "style", "padding:30px;text-align:center;color:var(--tx-faint2);font-size:11px");
            __b.AddContent(87, Live ? "no quotes yet — waiting for the stream…" : "session offline — connect the account to stream quotes"); __b.CloseElement();
        }
        __b.CloseElement(); __b.AddMarkupContent(88, "\n        ");
        __b.AddMarkupContent(89, "<div class=\"tk-note\">sorted by tick/s, most active first · sparkline = last 100 mid prices (in-memory ring, never persisted) · renders coalesced at 50 ms</div>");
        __b.CloseElement(); __b.AddMarkupContent(90, "\n    ");
        // The per-symbol market-depth ladder, embedded alongside the list for the selected symbol.
        __b.OpenElement(91, "div"); __b.AddAttribute(92, "class", "l2-rail");
        __b.AddMarkupContent(93, "<div class=\"l2-rail-h mono\">MARKET DEPTH · L2 ORDER BOOK</div>\n        ");
        __b.OpenComponent<DepthLadder>(94);
        // Before any row is clicked, _selAccount is 0, so the ladder falls back to the effective
        // account with a null symbol.
        __b.AddComponentParameter(95, "AccountId", _selAccount != 0 ? _selAccount : EffectiveAccountId);
        __b.AddComponentParameter(96, "Symbol", _selSymbol);
        __b.CloseComponent();
        __b.CloseElement();
        __b.CloseElement();
    }
}
