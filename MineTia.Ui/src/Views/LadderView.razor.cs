/*
 * Renders a click-to-trade price ladder for one account's session and turns clicks into orders.
 * Each row's price is an anchor plus a whole number of steps. The anchor is a pinned centre or
 * else the live mid, and the step comes from the symbol's digits. BestRows then marks the rows
 * nearest the live bid and ask. Market-data and session change events recompute the step and
 * re-render on the component's dispatcher. A click runs Fire, which places the order through the
 * session manager, prepends the outcome to a log of at most six entries and flashes the clicked
 * cell for half a second.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;
using MineTia.Ui;

namespace MineTia.Ui.Views;

/// <summary>The LADDER — a level DOM where a single mouse click sends a Buy / Sell, centred on
/// the live mid.
/// <para>
/// The venues stream top-of-book only (one bid, one ask, no real depth), so the ladder renders a
/// synthetic 15-level grid around the mid. The rows nearest the live best bid / best ask are the
/// <b>MARKET</b> rows: clicking there sends a Market order, clicking any other row sends a GTC Limit
/// order at that row's price, through <see cref="FixSessionManager.PlaceOrderAsync"/>.
/// </para>
/// </summary>
public class LadderView : ComponentBase, IDisposable
{
    /// <summary>
    /// S calls Mgr.Get with AccountId on every access, so changing it switches the ladder to
    /// another account's session, quotes and catalog.
    /// </summary>
    [Parameter] public long AccountId { get; set; }
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private OrderStore Orders { get; set; } = default!;
    [Inject] private MarketDataStore Md { get; set; } = default!;
    [Inject] private FixSessionManager Mgr { get; set; } = default!;

    /// <summary>
    /// N is the row count and HALF is the middle row's index, so row offsets run from +7 at the
    /// top, through 0 at row 7, to -7 at the bottom.
    /// </summary>
    const int N = 15, HALF = 7;
    /// <summary>
    /// Price distance between adjacent rows; the 0.0001 value holds only until RecomputeStep first
    /// runs in OnInitialized.
    /// </summary>
    double _step = 0.0001;
    /// <summary>
    /// When non-null this pins the anchor; when null the anchor follows the live mid, so the grid
    /// shifts with each quote that triggers a render.
    /// </summary>
    double? _center;
    /// <summary>
    /// Names the cell to highlight as "row:Side", such as "3:Buy", which BuildLadder compares per
    /// cell; null means no cell flashes.
    /// </summary>
    string? _flash;
    /// <summary>
    /// Sent-order log, newest first, trimmed to six entries by Fire.
    /// </summary>
    readonly List<LogEntry> _log = new();

    FixSession? S => Mgr.Get(AccountId);
    /// <summary>
    /// Looks the ladder symbol up by name on the account's session after trimming; a null symbol is
    /// searched as an empty name.
    /// </summary>
    SymbolInfo? SymInfo => S?.FindByName((St.LadderSymbol ?? "").Trim());
    /// <summary>
    /// The quote is keyed by account id and the symbol's wire id; it is null when there is no
    /// session or the symbol is unknown.
    /// </summary>
    QuoteState? Q { get { var s = S; var si = SymInfo; return s == null || si == null ? null : Md.Get(s.Account.Id, si.WireId); } }
    /// <summary>
    /// Trading needs a logged-on session and a resolved symbol; BuildSide tells the user which one
    /// is missing.
    /// </summary>
    bool CanTrade => S is { State: FixSessionState.LoggedOn } && SymInfo != null;
    /// <summary>
    /// Falls back to 5 digits while the symbol is unresolved, which yields the 0.0001 default step.
    /// </summary>
    int Digits => SymInfo?.Digits ?? 5;
    /// <summary>
    /// Anchor is 0 when nothing is pinned and there is no positive mid; BestRows treats that as no
    /// quote, so every row is then a Limit row.
    /// </summary>
    double Anchor => _center ?? (Q is { Mid: > 0 } q ? q.Mid : 0);

    // Row r sits HALF - r steps from the anchor (top row highest). The rows closest to the
    // live bid/ask are the tradeable "MKT" rows.
    double LevelPrice(int off) => Anchor + off * _step;

    /// <summary>
    /// Subscribes to both Changed events; Dispose must remove the same handlers, or the publishers
    /// keep calling into a removed component.
    /// </summary>
    protected override void OnInitialized() { Md.Changed += OnChanged; Mgr.Changed += OnChanged; RecomputeStep(); }
    /// <summary>
    /// A new AccountId can change the session, the symbol lookup and therefore the digits.
    /// </summary>
    protected override void OnParametersSet() => RecomputeStep();
    /// <summary>
    /// InvokeAsync marshals the render onto the component's dispatcher, because these events may be
    /// raised from other threads. The step is recomputed too, since the symbol's digits are only
    /// known once its session has logged on and loaded the catalog.
    /// </summary>
    void OnChanged() => InvokeAsync(() => { RecomputeStep(); StateHasChanged(); });
    public void Dispose() { Md.Changed -= OnChanged; Mgr.Changed -= OnChanged; }

    /// <summary>
    /// One step is ten units of the last quoted digit: Digits 5 gives 10^-4 = 0.0001, Digits 3
    /// gives 0.01, and Digits 0 or 1 both give 1 because the exponent is floored at 0.
    /// </summary>
    void RecomputeStep() => _step = Math.Pow(10, -Math.Max(0, Digits - 1));

    (int bid, int ask) BestRows()
    {
        // Picks the nearest row separately for the bid and for the ask, and strict < keeps the
        // upper row on a tie. Example: bid 1.1000, ask 1.1002, anchor 1.1001 and step 0.0001 make
        // row 6 (1.1002) the ask row and row 8 (1.1000) the bid row. A spread under one step can
        // put both on the same row.
        var q = Q;
        // (-1, -1) matches no row index, so nothing is marked best and every click becomes a Limit
        // order.
        if (q == null || q.Bid <= 0 || q.Ask <= 0 || Anchor <= 0) return (-1, -1);
        int bi = -1, ai = -1; double bd = double.MaxValue, ad = double.MaxValue;
        for (int r = 0; r < N; r++)
        {
            double px = LevelPrice(HALF - r);
            double db = Math.Abs(px - q.Bid), da = Math.Abs(px - q.Ask);
            if (db < bd) { bd = db; bi = r; }
            if (da < ad) { ad = da; ai = r; }
        }
        return (bi, ai);
    }

    string SpreadTxt
    {
        get
        {
            var q = Q;
            if (q == null || q.Bid <= 0 || q.Ask <= 0) return "spr —";
            // Spread measured in steps, i.e. pips: ask 1.10015 minus bid 1.10000, divided by
            // 0.0001, reads "spr 1.5 pip".
            double spr = (q.Ask - q.Bid) / (_step <= 0 ? 1 : _step);
            return "spr " + spr.ToString("0.0", CultureInfo.InvariantCulture) + " pip";
        }
    }

    /// <summary>
    /// Shows as many decimals as the symbol quotes, clamped to 0..8; invariant culture keeps '.' as
    /// the separator.
    /// </summary>
    string Fmt(double v) => v.ToString("F" + Math.Clamp(Digits, 0, 8), CultureInfo.InvariantCulture);

    /// <summary>
    /// Clears any pinned anchor so the next render centres on the live mid again.
    /// </summary>
    void Center() { _center = null; StateHasChanged(); }

    /// <summary>
    /// The step is recomputed at once for the new symbol's digits, before the app-state change is
    /// raised.
    /// </summary>
    void OnSymbolChange()
    {
        _center = null;                     // re-anchor whenever the symbol changes
        RecomputeStep();
        St.Raise();
    }

    void OnLotChange(ChangeEventArgs e)
    {
        // The decimal separator is always '.' whatever the browser locale, and a ',' is not taken
        // as a thousands mark. Unparsable, zero or negative input leaves the lot size unchanged.
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var l) && l > 0)
        { St.LadderLots = l; St.Raise(); }
    }

    async Task Fire(string side, double level, bool isBest, int rowIndex)
    {
        // Clicks made while trading is impossible do nothing: no order is sent and no log entry is
        // added.
        if (!CanTrade) return;
        // Set before the await, so Blazor's automatic render when the handler first yields shows
        // the flash while the order is in flight.
        _flash = $"{rowIndex}:{side}";

        // A non-positive lot setting falls back to 0.1 lots.
        double lots = St.LadderLots > 0 ? St.LadderLots : 0.1;
        string type = isBest ? "Market" : "Limit";
        // Market orders go out with price 0; Limit orders use the row price captured at the last
        // render, not a fresh one.
        double price = isBest ? 0 : level;
        // A null result is logged as a failure; both order types are sent with GTC time in force.
        var rec = await Mgr.PlaceOrderAsync(AccountId, (St.LadderSymbol ?? "").Trim(), side, lots, type, price, "GTC");

        // The newest entry goes first, and the loop below drops the oldest so that at most six
        // remain.
        _log.Insert(0, new LogEntry(
            DateTime.UtcNow.ToString("HH:mm:ss"),
            rec == null ? "✕ failed" : "✓ sent",
            side,
            lots.ToString("0.##", CultureInfo.InvariantCulture),
            isBest ? "mkt" : Fmt(level),
            isBest ? "MKT" : "LMT"));
        while (_log.Count > 6) _log.RemoveAt(_log.Count - 1);

        // Renders the log entry and the flash, then clears the flash after 500 ms with a second
        // render.
        StateHasChanged();
        await Task.Delay(500);
        _flash = null;
        StateHasChanged();
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders. The
    /// toolbar uses 4–39, the ladder 43–79 and the side panel 81–112. Reusing one number on each
    /// loop pass is expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dom-view");
        BuildToolbar(builder);
        builder.AddMarkupContent(40, " ");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "dom-wrap");
        BuildLadder(builder);
        builder.AddMarkupContent(80, " ");
        BuildSide(builder);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dom-toolbar");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "dom-symbol mono");
        builder.AddContent(8, St.LadderSymbol);
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");

        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "class", "dom-syminput mono");
        builder.AddAttribute(12, "list", "vft-ladder-symbols");
        builder.AddAttribute(13, "placeholder", "symbol");
        // FormatValue, CreateBinder and SetUpdatesAttributeName together form a manual two-way
        // binding, telling the renderer that onchange updates the input's value attribute.
        builder.AddAttribute(14, "value", BindConverter.FormatValue(St.LadderSymbol));
        // Each committed edit stores the raw text as the ladder symbol and re-anchors the grid;
        // trimming happens later at lookup.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this,
            (string? value) => { St.LadderSymbol = value; OnSymbolChange(); }, St.LadderSymbol));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");

        builder.OpenElement(17, "datalist");
        // Must match the input's list attribute so the browser offers these names as suggestions.
        builder.AddAttribute(18, "id", "vft-ladder-symbols");
        // At most 4000 catalog names are listed, and none when the account has no session.
        IEnumerable<SymbolInfo> symbols = S?.Catalog.Take(4000) ?? Enumerable.Empty<SymbolInfo>();
        foreach (var sym in symbols)
        {
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", sym.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(21, " ");
        builder.AddMarkupContent(22, "<span class=\"dom-lotlabel\">lots</span> ");

        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "class", "qt-lot mono");
        // Shows the lot size with up to two decimals in invariant culture, the same culture
        // OnLotChange parses with.
        builder.AddAttribute(25, "value", St.LadderLots.ToString("0.##", CultureInfo.InvariantCulture));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLotChange));
        builder.CloseElement();
        builder.AddMarkupContent(27, " ");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "btn dom-center");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Center));
        builder.AddAttribute(31, "title", "Re-anchor the ladder on the live mid");
        builder.AddMarkupContent(32, "◎ Center");
        builder.CloseElement();
        builder.AddMarkupContent(33, " ");

        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "dom-stats mono");
        builder.AddContent(36, N);
        builder.AddMarkupContent(37, " levels · step ");
        builder.AddContent(38, Fmt(_step));
        builder.AddMarkupContent(39, " · synthetic depth");
        builder.CloseElement();

        builder.CloseElement();
    }

    void BuildLadder(RenderTreeBuilder builder)
    {
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "dom-panel");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "ladcol");
        builder.AddMarkupContent(47, "<div class=\"lad-h\"><span class=\"h-sell\">◄ sell</span><span class=\"h-px\">price</span><span class=\"h-buy\">buy ►</span></div> ");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "lad-rows");

        // Computed once per render; a -1 from BestRows matches no row.
        var (bidRow, askRow) = BestRows();
        for (int r = 0; r < N; r++)
        {
            // Copied on every pass because a for-loop variable is shared across passes, so lambdas
            // capturing r would all see its final value N.
            int row = r;
            double price = LevelPrice(HALF - r);
            bool isBid = r == bidRow, isAsk = r == askRow;
            bool isBest = isBid || isAsk;
            // A row that is both best bid and best ask gets the bidrow class.
            string rowClass = isBid ? "bidrow" : isAsk ? "askrow" : "";

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "lad-row " + rowClass);

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "lad-cell sell " + (_flash == $"{row}:Sell" ? "flash" : ""));
            // The click passes this render's price and best flag to Fire; the flash class appears
            // when _flash names this row and side.
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fire("Sell", price, isBest, row)));
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "act");
            builder.AddContent(57, isBest ? "MKT" : "SELL");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, " ");

            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "lad-px");
            builder.AddContent(61, Fmt(price));
            builder.CloseElement();
            builder.AddMarkupContent(62, " ");

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "lad-cell buy " + (_flash == $"{row}:Buy" ? "flash" : ""));
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fire("Buy", price, isBest, row)));
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "act");
            builder.AddContent(68, isBest ? "MKT" : "BUY");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, " ");

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "dom-mid mono");
        builder.AddContent(72, "mid ");
        builder.OpenElement(73, "b");
        var q = Q;
        // Shows a dash when there is no quote or the mid is not positive.
        builder.AddContent(74, q is { Mid: > 0 } ? Fmt(q.Mid) : "—");
        builder.CloseElement();
        builder.AddMarkupContent(75, " · step ");
        builder.OpenElement(76, "b");
        builder.AddContent(77, Fmt(_step));
        builder.CloseElement();
        builder.AddMarkupContent(78, " · ");
        builder.AddContent(79, SpreadTxt);
        builder.CloseElement();

        builder.CloseElement();
    }

    void BuildSide(RenderTreeBuilder builder)
    {
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "dom-side");

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "dom-log");
        builder.AddMarkupContent(85, "<div class=\"lg-h\">Sent orders</div>");
        // A hint is shown until the first order is sent.
        if (_log.Count == 0)
        {
            builder.AddMarkupContent(86, "<div class=\"lg-empty mono\">Click a Buy or Sell cell in the ladder →</div>");
        }
        else
        {
            foreach (var entry in _log)
            {
                builder.OpenElement(87, "div");
                // Each entry is coloured buy or sell according to the side string that Fire
                // recorded.
                builder.AddAttribute(88, "class", "lg-line mono " + (entry.Side == "Buy" ? "buy" : "sell"));
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "class", "t");
                builder.AddContent(91, entry.Time);
                builder.CloseElement();
                builder.OpenElement(92, "span");
                builder.AddContent(93, entry.Mark);
                builder.CloseElement();
                builder.AddMarkupContent(94, " ");
                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "class", "s");
                builder.AddContent(97, entry.Side.ToUpperInvariant());
                builder.CloseElement();
                builder.OpenElement(98, "span");
                builder.AddContent(99, entry.Lots);
                builder.CloseElement();
                builder.AddMarkupContent(100, " ");
                builder.OpenElement(101, "span");
                builder.AddContent(102, "@ ");
                builder.AddContent(103, entry.Px);
                builder.CloseElement();
                builder.OpenElement(104, "span");
                builder.AddAttribute(105, "class", "t");
                builder.AddContent(106, entry.Type);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(107, " ");
        builder.AddMarkupContent(108, "<div class=\"dom-note mono\">\n                    ⚠ Synthetic depth. These FIX venues stream <b>top-of-book only</b> — one bid, one ask, no real\n                    market depth. Levels around the market are a <b>synthetic price grid</b> for fast click-trading,\n                    <b>not resting L2 liquidity</b>. Only the highlighted best-bid / best-ask rows reflect a live quote.\n                </div>");

        // Explains why clicks do nothing, checking in the same order as CanTrade: no session, then
        // an unknown symbol, then a session that has not logged on.
        if (!CanTrade)
        {
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "dom-note mono");
            builder.AddAttribute(111, "style", "color:var(--yellow)");
            builder.AddContent(112, S == null ? "account offline"
                : SymInfo == null ? "unknown symbol on this account"
                : "session not logged on — clicks are disarmed");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>One line of the sent-orders log.</summary>
    sealed record LogEntry(string Time, string Mark, string Side, string Lots, string Px, string Type);
}
