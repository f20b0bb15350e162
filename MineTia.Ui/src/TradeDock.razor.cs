using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MineTia.Ui;

/// <summary>
/// The bottom dock, as the code-behind: tabs for the order ticket, working orders, positions,
/// risk heatmap, executions, FIX log and SQL over one resizable height. The right pane is the
/// log's source selector on FIX LOG and the account-scope picker on every tab but SQL.
/// The ticket composes a NewOrderSingle with a live tag-annotated 35=D preview and bid/ask fire;
/// SQL runs read-only, capped queries against the DuckDB capture.
/// </summary>
public partial class TradeDock : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private AppState St { get; set; } = null!;
    [Inject] private DuckDbSink Duck { get; set; } = null!;
    [Inject] private BracketEngine Brk { get; set; } = null!;
    [Inject] private BracketStore Brks { get; set; } = null!;
    [Inject] private BulkActionService Bulk { get; set; } = null!;
    [Inject] private RiskHeatmapService RiskMap { get; set; } = null!;
    [Inject] private RiskService Risk { get; set; } = null!;
    [Inject] private PnlService PnlSvc { get; set; } = null!;
    [Inject] private OrderStore Orders { get; set; } = null!;
    [Inject] private MarketDataStore Md { get; set; } = null!;
    [Inject] private FixSessionManager Mgr { get; set; } = null!;

    private string? _lastTicketMsg;
    private RiskDecision? _pendingRisk;
    private string? _pendingSide;
    private DuckDbSink.QueryResult? _result;
    private string? _protKey;
    private double _pSl;
    private double _pTp;
    private double _pTrailPips;
    private string? _selectedPosKey;
    private ConfirmSpec? _confirm;
    private BatchResult? _lastBatch;

    /// <summary>A ticket preset chip and the fields it sets.</summary>
    private sealed record Preset(
        string Id, string Label, string Type, string Tif, double Display, double MinQty, string Exec, string Text);

    /// <summary>What a bulk/reverse confirm modal shows and the action it runs on confirm.</summary>
    private sealed record ConfirmSpec(
        string Title, string Body, string ConfirmLabel, bool Panic, (string, string)[] Rows, Func<Task<BatchResult>> Run);

    private static readonly Preset[] Presets =
    [
        new("sniper", "⚡ Sniper IOC", "Limit", "IOC", 0, 0.01, "", "sniper"),
        new("iceberg", "▦ Iceberg", "Limit", "GTC", 0.2, 0, "", "iceberg"),
        new("passive", "▷ Passive DAY", "Limit", "DAY", 0, 0, "6", ""),
        new("gtd", "★ GTD limit", "Limit", "GTD", 0, 0, "", ""),
    ];

    /// <summary>Starter query per capture table; picking a table chip loads it and runs it.</summary>
    private static readonly Dictionary<string, string> Tables = new()
    {
        ["ticks"] = """
            SELECT symbol, count(*) AS ticks,
                   round(avg(mid), 5) AS vwap_mid,
                   round(avg(ask - bid) * 1e4, 2) AS spr_pips
            FROM ticks
            WHERE ts >= now() - INTERVAL '1 minute'
            GROUP BY symbol ORDER BY ticks DESC
            """,
        ["orders"] = """
            SELECT account, side, count(*) AS orders,
                   round(sum(qty_units), 0) AS units
            FROM orders
            WHERE status = 'Filled'
            GROUP BY account, side ORDER BY orders DESC
            """,
        ["executions"] = """
            SELECT symbol, count(*) AS fills,
                   round(sum(last_qty_units), 0) AS qty,
                   round(avg(last_px), 5) AS avg_px
            FROM executions
            GROUP BY symbol ORDER BY fills DESC
            """,
    };

    private string _sqlTable = "ticks";
    private string _sql = "";
    private void SelectTable(string t) { _sqlTable = t; _sql = Tables[t]; RunQuery(); }
    private void RunQuery()
    {
        if (string.IsNullOrWhiteSpace(_sql)) _sql = Tables[_sqlTable];
        _result = Duck.Query(_sql);
        StateHasChanged();
    }

    // ── manual resize ─────────────────────────────────
    private ElementReference _resizeHandle;
    private bool _resizing;
    private double _startY;
    private int _startH;

    /// <summary>
    /// Pointer-capture drag on the resize handle; the height is taken from <c>St.DockHeight</c>
    /// when the drag starts.
    /// </summary>
    private async Task StartResize(PointerEventArgs e)
    {
        // The starting height is captured once so each move computes from the drag origin, not
        // from the last clamped value; JS failure to capture is ignored and the drag still works
        // while the pointer stays over the handle.
        _resizing = true; _startY = e.ClientY; _startH = St.DockHeight;
        try { await Js.InvokeVoidAsync("obveto.capturePointer", _resizeHandle, e.PointerId); } catch { }
    }

    private void OnResize(PointerEventArgs e)
    {
        if (!_resizing) return;
        // Dragging up makes ClientY smaller, so the delta is positive and the dock grows; e.g.
        // start at 300 px and move up 50 px gives 350.
        var next = (int)Math.Round(_startY - e.ClientY);
        // Height stays within 140..820 px whatever the pointer does; repaint only when the clamped
        // value actually changes, so moves past a bound cost nothing.
        var clamped = Math.Clamp(_startH + next, 140, 820);
        if (clamped != St.DockHeight) { St.DockHeight = clamped; StateHasChanged(); }
    }

    private async Task EndResize(PointerEventArgs e)
    {
        if (!_resizing) return;
        _resizing = false;
        try { await Js.InvokeVoidAsync("obveto.releasePointer", _resizeHandle, e.PointerId); } catch { }
        // Other listeners hear of the new height only once, at drag end, rather than on every
        // pointer move.
        St.Raise();
    }

    /// <summary>
    /// Falls back to the first session when the ticket account is unknown, so the ticket still has
    /// a session to preview against; null only when there are no sessions.
    /// </summary>
    private FixSession? TicketSession => Mgr.Get(St.TicketAccountId) ?? Mgr.Sessions.FirstOrDefault();
    private SymbolInfo? TicketSymbolInfo => TicketSession?.FindByName(St.TicketSymbol.Trim());
    private QuoteState? TicketQuote =>
        TicketSession is null || TicketSymbolInfo is null ? null
        : Md.Get(TicketSession.Account.Id, TicketSymbolInfo.WireId);

    /// <summary>
    /// Both fire buttons stay disabled until the session is logged on and the symbol resolves in
    /// its catalog.
    /// </summary>
    private bool CanTrade => TicketSession?.State == FixSessionState.LoggedOn
                            && TicketSymbolInfo is not null;

    private bool NeedsStop => St.TicketType is "Stop" or "StopLimit";
    private bool NeedsLimit => St.TicketType is "Limit" or "StopLimit";
    private bool AdvancedOn => TicketSession?.Account.SupportsAdvancedOrders == true;

    private void ApplyPreset(string id)
    {
        var p = Presets.FirstOrDefault(x => x.Id == id);
        if (p is null) return;
        St.TicketType = p.Type;
        St.TicketTif = p.Tif;
        St.TicketDisplayQty = p.Display;
        St.TicketMinQty = p.MinQty;
        St.TicketExecInst = p.Exec;
        St.TicketText = p.Text;
        // GTD needs an expire time; a blank field is seeded with now plus one day in local time,
        // and an existing value is left alone.
        if (p.Tif == "GTD" && string.IsNullOrWhiteSpace(St.TicketExpire))
            St.TicketExpire = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");
        St.TicketPreset = id;
        St.Raise();
        StateHasChanged();
    }

    /// <summary>Any manual edit after a preset un-picks it: a chip that lies about the
    /// field values it set is worse than no chips.</summary>
    private void ClearPreset() => St.TicketPreset = "";

    private DateTime? ExpireUtc()
    {
        if (string.IsNullOrWhiteSpace(St.TicketExpire)) return null;
        // The field is read as local time in invariant culture and sent as UTC; unparsable text
        // yields null, which the warning and preview both treat as missing.
        return DateTime.TryParse(St.TicketExpire,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var d)
            ? d.ToUniversalTime() : null;
    }

    /// <summary>
    /// Advanced fields (MinQty, DisplayQty, ExecInst) are zeroed or blanked when the account does
    /// not support them, so values left over from a preset never reach the wire; StopPx is sent
    /// only for stop types and ExpireTime only for GTD.
    /// </summary>
    private OrderRequest BuildRequest(string side) => new(
        Symbol: St.TicketSymbol.Trim(), Side: side, Qty: St.TicketQty, Type: St.TicketType,
        Price: St.TicketPrice, Tif: St.TicketTif, StopPx: NeedsStop ? St.TicketStopPx : 0,
        ExpireTimeUtc: St.TicketTif == "GTD" ? ExpireUtc() : null,
        MinQty: AdvancedOn ? St.TicketMinQty : 0, DisplayQty: AdvancedOn ? St.TicketDisplayQty : 0,
        ExecInst: AdvancedOn ? (St.TicketExecInst ?? "") : "",
        Text: St.TicketText ?? "");

    /// <summary>Inline warning shown above the wire preview.</summary>
    private string? WireWarning
    {
        get
        {
            var qty = St.TicketQty;
            // Each check applies only when the field is active, e.g. display 5 on qty 2 warns,
            // display 0 never does; the first failing rule wins.
            if (AdvancedOn && St.TicketDisplayQty > 0 && St.TicketDisplayQty > qty)
                return "display qty (111) exceeds order qty — venue will reject";
            if (AdvancedOn && St.TicketMinQty > 0 && St.TicketMinQty > qty)
                return "min qty (110) exceeds order qty";
            if (St.TicketTif == "GTD")
            {
                var exp = ExpireUtc();
                if (exp is null) return "GTD needs a valid expire time (126)";
                // The expire time is compared in UTC, matching what ExpireUtc returns.
                if (exp <= DateTime.UtcNow) return "GTD expire time is in the past";
            }
            if (NeedsStop && St.TicketStopPx <= 0) return "stop order needs a stop price (99)";
            return null;
        }
    }

    /// <summary>The on-screen 35=D: one span per tag, with the ticket-specific fields
    /// highlighted.</summary>
    private string WirePreview()
    {
        var sym = TicketSymbolInfo?.WireId ?? St.TicketSymbol.Trim();
        var soh = "<span class='wsoh'>|</span>";
        var lines = new List<string>
        {
            Tag(35, "D"),
            Tag(11, "vft-…"),
            Tag(55, sym),
            Tag(54, "1|2"),                       // side is chosen at fire time
            Tag(38, $"{St.TicketQty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} ➝ units"),
            Tag(40, St.TicketType switch { "Limit" => "2", "Stop" => "3", "StopLimit" => "4", _ => "1" }),
        };
        // With no stop price entered, the preview shows the limit price for 99 so the line is
        // never blank; the request itself sends the real StopPx.
        if (NeedsStop) lines.Add(Tag(99, (St.TicketStopPx > 0 ? St.TicketStopPx : St.TicketPrice)
            .ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture), isNew: true));
        if (NeedsLimit) lines.Add(Tag(44, St.TicketPrice.ToString("0.#####",
            System.Globalization.CultureInfo.InvariantCulture), isNew: true));
        lines.Add(Tag(59, St.TicketTif switch { "IOC" => "3", "FOK" => "4", "DAY" => "0", "GTD" => "6", _ => "1" }));
        if (St.TicketTif == "GTD" && ExpireUtc() is { } exp)
            lines.Add(Tag(126, exp.ToString("yyyyMMdd-HH:mm:ss") + " UTC", isNew: true));
        if (AdvancedOn && St.TicketMinQty > 0)
            lines.Add(Tag(110, $"{St.TicketMinQty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} ➝ units", isNew: true));
        if (AdvancedOn && St.TicketDisplayQty > 0)
            lines.Add(Tag(111, $"{St.TicketDisplayQty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} ➝ units", isNew: true));
        if (AdvancedOn && !string.IsNullOrEmpty(St.TicketExecInst))
            lines.Add(Tag(18, St.TicketExecInst, isNew: true));
        lines.Add(Tag(60, "sending-time"));
        if (!string.IsNullOrEmpty(St.TicketText))
            lines.Add(Tag(58, St.TicketText, isNew: true));
        // Each tag value passes through Esc because the result is rendered as raw markup; a
        // trailing separator closes the last field.
        return string.Join(soh, lines) + soh;

        static string Tag(int tag, string val, bool isNew = false) =>
            $"<span class='wt'>{tag}=</span><span class='{(isNew ? "wn" : "wv")}'>{Esc(val)}</span>";
    }

    /// <summary>
    /// Only &amp;, &lt; and &gt; are escaped; the output is placed in element text, never inside an
    /// attribute.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    private int WorkingCount => ScopedOrders.Count(o => o.Working);
    private int PositionCount => ScopedPositions.Count();

    private IEnumerable<OrderRecord> ScopedOrders =>
        St.DockScopeAccountId == 0 ? Orders.All
        : Orders.All.Where(o => o.AccountId == St.DockScopeAccountId);

    /// <summary>
    /// Hedging accounts keep separate position rows per position id; other accounts net per symbol.
    /// </summary>
    private bool IsHedging(long id) =>
        Mgr.Get(id) is { } s && s.Account.AccountMode == AccountMode.Hedging;

    private IEnumerable<OrderStore.PositionRow> ScopedPositions =>
        Orders.Positions(IsHedging).Where(p => St.DockScopeAccountId == 0 || p.AccountId == St.DockScopeAccountId);

    protected override void OnInitialized()
    {
        Orders.Changed += OnChanged;
        Mgr.Changed += OnChanged;
        Brks.Changed += OnChanged;
        Md.Changed += OnMd;
        Bulk.Changed += OnChanged;
        // Picks a default ticket account on first load so the account select and TicketSession
        // agree.
        if (St.TicketAccountId == 0 && Mgr.Sessions.Count > 0)
            St.TicketAccountId = Mgr.Sessions.First().Account.Id;
    }

    /// <summary>
    /// Store events arrive off the render thread, so the repaint is marshalled through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Quote ticks repaint only the tabs that draw from prices: the ticket, positions,
    /// the risk heatmap and SQL.
    /// </summary>
    private void OnMd()
    {
        // Other tabs skip quote ticks, which are far more frequent than order or session changes.
        if (St.DockTab is "TICKET" or "POSITIONS" or "RISK" or "SQL")
            InvokeAsync(StateHasChanged);
    }

    /// <summary>Heatmap cell colour by P&amp;L sign, depth scaled by the tile's |U-PnL|
    /// relative to the largest one.</summary>
    private static string Tint(double pnl, double mag)
    {
        // Opacity runs from 6% for a flat tile to a 42% cap; e.g. mag 0.5 gives 0.06 + 0.18 = 24%.
        var pct = Math.Min(0.42, 0.06 + mag * 0.36) * 100;
        var src = pnl >= 0 ? "--pnl-long" : "--pnl-short";
        return $"color-mix(in srgb, var({src}) {pct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%, transparent)";
    }

    private static string PnlArrow(double n) => n >= 0 ? "▲" : "▼";

    /// <summary>Click-to-prefill: load the tile's position into the ticket as a Market order
    /// and show it selected on the POSITIONS tab. The trader still confirms — nothing fires.</summary>
    private void SelectTile(RiskHeatmapService.RiskTile t)
    {
        var p = t.Row;
        _selectedPosKey = PosKey(p);
        St.TicketAccountId = p.AccountId;
        St.TicketSymbol = p.Symbol;
        St.TicketQty = Math.Abs(p.NetQty);
        St.TicketType = "Market";
        St.DockTab = "POSITIONS";
        St.Raise();
        StateHasChanged();
    }

    private static string Usd(double n) => (n < 0 ? "-$" : "$") + Math.Abs(n).ToString("#,##0.00",
        System.Globalization.CultureInfo.InvariantCulture);
    private static string PnlCls(double n) => n >= 0 ? "pnl-pos" : "pnl-neg";

    private void SetTab(string tab) { St.DockTab = tab; St.Raise(); }
    private void SetScope(long id) { St.DockScopeAccountId = id; St.Raise(); }
    private void SetLogScope(string scope) { St.DockLogScope = scope; St.Raise(); }

    /// <summary>Class for the active tab.</summary>
    private string Act(string tab) => St.DockTab == tab ? "active" : "";

    private string AccName(long id) => Mgr.Get(id)?.Account.Name ?? $"#{id}";

    private static string StatusClass(OrderStatus s) => s switch
    {
        OrderStatus.Filled => "stFill",
        OrderStatus.Rejected => "stRej",
        OrderStatus.PartiallyFilled => "stPart",
        OrderStatus.Canceled => "stCxl",
        _ => "stNew",
    };

    private static string StatusText(OrderRecord o) => o.Status switch
    {
        OrderStatus.Filled => "● FILLED",
        OrderStatus.Rejected => "✕ REJECTED",
        OrderStatus.PartiallyFilled => "◐ PARTIAL",
        OrderStatus.Canceled => "— CANCELED",
        _ => "● NEW",
    };

    private MarkupString BigPx(double? px)
    {
        // A zero price is shown as a dash, same as no quote.
        if (px is null || px == 0) return new MarkupString("—");
        var s = px.Value.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        if (s.Length <= 2) return new MarkupString(s);
        // The last two digits are drawn small; e.g. 1.08345 renders as 1.083 plus small 45.
        return new MarkupString(s[..^2] + "<small>" + s[^2..] + "</small>");
    }

    private string SpreadTxt
    {
        get
        {
            // Spread in pips: one digit short of the symbol's price precision.
            var q = TicketQuote;
            if (q is null || q.Bid <= 0 || q.Ask <= 0) return "";
            // E.g. Digits 5, bid 1.08340, ask 1.08352: 0.00012 × 10^4 = 1.2 pips; Digits 0 uses a
            // factor of 1.
            var sp = (q.Ask - q.Bid) * Math.Pow(10, Math.Max(0, q.Digits - 1));
            return sp.ToString("0.#");
        }
    }

    /// <summary>
    /// Risk pre-fire gate (Allow / Confirm / Block). <c>Block</c> aborts with the reason;
    /// <c>Confirm</c> opens the confirm modal and only fires on the operator's go-ahead;
    /// <c>Allow</c> places immediately.
    /// </summary>
    private async Task RequestFire(string side)
    {
        var d = Risk.Evaluate(St.TicketAccountId, St.TicketSymbol.Trim(), side, St.TicketQty);
        switch (d.Verdict)
        {
            case RiskVerdict.Block:
                // Reason text is escaped because the message is rendered as raw markup.
                _lastTicketMsg = "<span class='er'>blocked — " + Esc(d.Reason ?? "") + "</span>";
                StateHasChanged();
                break;
            case RiskVerdict.Confirm:
                _pendingRisk = d;
                _pendingSide = side;
                StateHasChanged();
                break;
            default:
                await Fire(side);
                break;
        }
    }

    private void CancelConfirm()
    {
        _pendingRisk = null;
        _pendingSide = null;
        _confirm = null;
        StateHasChanged();
    }

    private async Task ConfirmFire()
    {
        // The pending state is cleared before sending so the modal closes and a second click
        // cannot fire twice.
        var side = _pendingSide;
        _pendingRisk = null;
        _pendingSide = null;
        if (side is not null) await Fire(side);
    }

    private async Task Fire(string side)
    {
        var sym = St.TicketSymbol.Trim();
        var rec = await Mgr.PlaceOrderAsync(BuildRequest(side), St.TicketAccountId);
        if (rec is null)
        {
            // With a null record and no error text, the method falls through and shows "send
            // failed" below.
            var err = Mgr.LastPlaceError;
            if (err is not null)
            {
                _lastTicketMsg = "<span class='er'>blocked — " + Esc(err) + "</span>";
                StateHasChanged();
                return;
            }
        }

        // The bracket is armed from the *send* (not the fill) and watched in-app.
        if (rec is not null && St.TicketAttach && (St.TicketSlPrice > 0 || St.TicketTpPrice > 0))
        {
            Brk.Attach(St.TicketAccountId, sym, side, rec.ClOrdId, St.TicketQty,
                       St.TicketSlPrice, St.TicketTpPrice, St.TicketTrailing, St.TicketTrailPips);
            _lastTicketMsg = $"sent · {rec.ClOrdId} · bracket attached";
        }
        else _lastTicketMsg = rec is null ? "<span class='er'>send failed</span>" : $"sent · {rec.ClOrdId}";
        StateHasChanged();
        if (rec is not null)
        {
            // After 1.5 s the message is replaced with the record's status at that moment; a fill
            // arriving later is not reflected here.
            await Task.Delay(1500);
            _lastTicketMsg = rec.Status switch
            {
                OrderStatus.Filled => $"<span class='ok2'>FILLED @ {rec.AvgPx}</span>",
                OrderStatus.Rejected => "<span class='er'>REJECTED — " + Esc(rec.RejectText ?? "") + "</span>",
                _ => $"{rec.Status} · ticket {rec.Ticket}",
            };
            StateHasChanged();
        }
    }

    private async Task Cancel(OrderRecord o)
    {
        var s = Mgr.OrderLeg(o.AccountId);
        if (s is null) return;
        await s.CancelOrderAsync(o.ClOrdId, o.Ticket);
    }

    /// <summary>
    /// Close this position at market: a market order on the opposite side for the
    /// position's net size, aimed at the position id when there is one so the close lands
    /// on this leg; without one the fill nets the whole symbol.
    /// </summary>
    private async Task ClosePosition(OrderStore.PositionRow p)
    {
        // An empty position id is sent as null so the close nets the symbol instead of targeting a
        // blank id.
        var posId = string.IsNullOrEmpty(p.PositionId) ? null : p.PositionId;
        await Mgr.PlaceOrderAsync(p.AccountId, p.Symbol, p.NetQty > 0 ? "Sell" : "Buy",
            Math.Abs(p.NetQty), "Market", 0, "GTC", posId);
    }

    private double LastFor(long accountId, string symbol)
    {
        var info = Mgr.Get(accountId)?.FindByName(symbol);
        return info is not null ? (Md.Get(accountId, info.WireId)?.Mid ?? 0) : 0;
    }

    /// <summary>FIX LOG rows for the selected scope, newest first.
    /// <para>The account scope can pin one <b>leg</b> (MD / TD) — the two legs' sequence
    /// counters are independent, so folding them into one interleaved stream hides exactly
    /// the gap you're chasing.</para></summary>
    private IEnumerable<(string acct, FixLogEntry entry)> DockLog()
    {
        long acctId = 0; string leg = "";
        // Scope format is "a:<accountId>" or "a:<accountId>:<leg>"; anything else, including
        // empty, means all sessions.
        if ((St.DockLogScope ?? "").StartsWith("a:"))
        {
            var rest = St.DockLogScope![2..].Split(':');
            // An unparsable id leaves acctId at 0, which falls back to all sessions.
            long.TryParse(rest[0], out acctId);
            leg = rest.Length > 1 ? rest[1] : "";
        }
        var sessions = acctId == 0 ? Mgr.Sessions : Mgr.Sessions.Where(s => s.Account.Id == acctId);
        return sessions
            .SelectMany(Legs).Where(l => leg == "" || string.Equals(l.leg, leg, StringComparison.OrdinalIgnoreCase))
            .SelectMany(l => l.s.LogSnapshot().Select(e => (l.name, e)))
            .Where(x => !St.HideHeartbeats || !x.e.IsAdmin)
            .OrderByDescending(x => x.e.Utc)
            .Take(160);
    }

    /// <summary>The MD leg first, then the trade leg when the session has one.</summary>
    private static IEnumerable<(FixSession s, string name, string leg)> Legs(FixSession s)
    {
        var td = s.Companion;
        if (td is null) return new[] { (s, s.Account.Name, "md") };
        return new[] { (s, s.Account.Name + " · MD", "md"), (td, s.Account.Name + " · TD", "td") };
    }

    /// <summary>More than one position can share a symbol, so the editor has to be keyed
    /// by position, not by symbol.</summary>
    private static string PosKey(OrderStore.PositionRow p) => $"{p.AccountId}|{p.Symbol}|{p.PositionId}";

    private static string BktStateText(Bracket b) => b.State switch
    {
        BracketState.Pending => "◐ PENDING",
        BracketState.Armed => "● ARMED",
        BracketState.Triggering => "✕ TRIGGERING",
        BracketState.Closed => "● CLOSED",
        _ => "— CANCELED",
    };

    /// <summary>Estimated risk / reward of the ticket's SL and TP against the current mid,
    /// and their ratio.</summary>
    private (double risk, double reward, string ratio) TicketRr()
    {
        var q = TicketQuote;
        var digits = TicketSymbolInfo?.Digits ?? 5;
        // Price distance is scaled by 10^digits, e.g. SL 0.00200 away with 5 digits and qty 1
        // gives risk 200.
        var scale = Math.Pow(10, digits);
        var mid = q?.Mid ?? 0;
        // Without a mid both sides read zero and the ratio shows a dash.
        if (mid <= 0) return (0, 0, "—");
        var risk = St.TicketSlPrice > 0 ? Math.Abs(mid - St.TicketSlPrice) * St.TicketQty * scale : 0;
        var reward = St.TicketTpPrice > 0 ? Math.Abs(St.TicketTpPrice - mid) * St.TicketQty * scale : 0;
        // A ratio is shown only when both SL and TP are set; e.g. risk 200, reward 400 gives "1 :
        // 2.0".
        var ratio = risk > 0 && reward > 0 ? $"1 : {reward / risk:0.0}" : "—";
        return (risk, reward, ratio);
    }

    /// <summary>
    /// Confirms first, then reverses the position through the bulk service.
    /// </summary>
    private void AskReverse(OrderStore.PositionRow p)
    {
        var curSide = p.NetQty > 0 ? "LONG" : "SHORT";
        var newSide = p.NetQty > 0 ? "SHORT" : "LONG";
        var qty = Math.Abs(p.NetQty).ToString("0.##");
        _confirm = new ConfirmSpec($"Reverse {p.Symbol}",
            $"Reverse <b>{Esc(p.Symbol ?? "")}</b> — close {curSide} <b>{qty}</b> and re-open <b>{newSide}</b> at the same size?",
            "Confirm — reverse", false,
            new[] { ("Close", curSide + " " + qty), ("Re-open", newSide + " " + qty) },
            () => Bulk.ReverseAsync(p));
    }

    /// <summary>
    /// Opens the protection editor for this leg, seeded from its bracket when it has one.
    /// </summary>
    private void OpenProtect(OrderStore.PositionRow p, Bracket? existing)
    {
        _protKey = PosKey(p);
        _pSl = existing?.StopPrice ?? 0;
        _pTp = existing?.TakeProfitPrice ?? 0;
        _pTrailPips = existing?.TrailDistancePips ?? 0;
    }

    private void SaveProtect(OrderStore.PositionRow p)
    {
        // A netted position has no id; the empty string is the key used to find or create its
        // bracket.
        var pos = p.PositionId ?? "";
        // The bracket side follows the position: long is protected as a Buy, short as a Sell.
        var side = p.NetQty > 0 ? "Buy" : "Sell";
        var existing = Brks.ForPosition(p.AccountId, p.Symbol, pos);
        if (existing is not null)
        {
            existing.StopPrice = _pSl;
            existing.TakeProfitPrice = _pTp;
            existing.Trailing = _pTrailPips > 0;
            existing.TrailDistancePips = _pTrailPips;
            // Quantity is re-synced to the current net size on every save.
            existing.Qty = Math.Abs(p.NetQty);
            Brks.Save(existing);
        }
        else if (_pSl > 0 || _pTp > 0)
        {
            Brk.AttachExisting(p.AccountId, p.Symbol, side, pos, Math.Abs(p.NetQty),
                               _pSl, _pTp, _pTrailPips > 0, _pTrailPips);
        }
        _protKey = null;
    }

    public void Dispose()
    {
        // Each handler must be removed to match OnInitialized, or the singleton stores keep this
        // component alive and keep repainting it.
        Orders.Changed -= OnChanged;
        Mgr.Changed -= OnChanged;
        Brks.Changed -= OnChanged;
        Md.Changed -= OnMd;
        Bulk.Changed -= OnChanged;
    }

    // ── bulk safety ──────────────────────────────

    /// <summary>The scope label the modal names — exactly what the operation touches.</summary>
    private string BulkScopeLabel =>
        St.DockScopeAccountId == 0 ? "ALL ACCOUNTS" : AccName(St.DockScopeAccountId).ToUpperInvariant();

    /// <summary>Every bulk action confirms first.</summary>
    private void AskCancelAll()
    {
        // Counts are read when the modal opens; the run uses the scope, not these numbers, so they
        // may differ by then.
        var n = WorkingCount;
        _confirm = new ConfirmSpec(
            "Cancel all working orders — " + BulkScopeLabel,
            $"Cancel <b>{n}</b> working order{(n == 1 ? "" : "s")} on <b>{BulkScopeLabel}</b>?",
            "Confirm — cancel all", false,
            [("Working orders cancelled", n.ToString())],
            () => Bulk.CancelAllAsync(St.DockScopeAccountId));
    }

    /// <summary>Flatten = cancel the working orders <i>first</i>, then close,
    /// so no fresh fill can land mid-flatten.</summary>
    private void AskFlatten()
    {
        var pos = PositionCount;
        var work = WorkingCount;
        _confirm = new ConfirmSpec(
            "Flatten " + BulkScopeLabel,
            $"Flatten <b>{BulkScopeLabel}</b> — cancel <b>{work}</b> order{(work == 1 ? "" : "s")} &amp; close <b>{pos}</b> position{(pos == 1 ? "" : "s")}?",
            "Confirm — flatten", true,
            [("Working orders cancelled", work.ToString()),
             ("Positions closed at market", pos.ToString()),
             ("Order", "cancel-all → flatten-all")],
            () => Bulk.FlattenAsync(St.DockScopeAccountId));
    }

    private void AskPanic()
    {
        var pos = PositionCount;
        var work = WorkingCount;
        _confirm = new ConfirmSpec(
            "⚡ PANIC — flatten " + BulkScopeLabel,
            $"Flatten <b>{BulkScopeLabel}</b> — cancel <b>{work}</b> order{(work == 1 ? "" : "s")} &amp; close <b>{pos}</b> position{(pos == 1 ? "" : "s")}?",
            "Confirm — flatten", true,
            [("Working orders cancelled", work.ToString()),
             ("Positions closed at market", pos.ToString()),
             ("Order", "cancel-all → flatten-all")],
            () => Bulk.PanicAsync(St.DockScopeAccountId));
    }

    private async Task RunConfirm()
    {
        var spec = _confirm;
        // A second confirm while a bulk action runs is ignored.
        if (spec is null || Bulk.Busy) return;
        // The spec is cleared and the modal repainted before awaiting, so the dialog closes while
        // the action runs.
        _confirm = null;
        StateHasChanged();
        _lastBatch = await spec.Run();
        StateHasChanged();
    }
}
