using System.Globalization;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>
/// P&amp;L for the selected account scope: Day P&amp;L = unrealized + realized today,
/// Equity = Balance + Day P&amp;L. Scope 0 means all accounts.
///
/// Unrealized uses the CLOSING price (long->Bid, short->Ask) and the contract size for the
/// symbol's lot digits (the quote's digits, else the digits resolver, else 0).
///
/// Realized TODAY is an average-cost reconstruction from the account's own filled orders.
/// </summary>
public sealed class PnlService : IDisposable
{
    private readonly OrderStore _orders;
    private readonly MarketDataStore _md;
    private readonly ConfigDb _db;
    private readonly Func<long, bool>? _isHedging;
    private readonly Func<long, string, int>? _digitsResolver;

    public double Balance { get; }

    public PnlService(OrderStore orders, MarketDataStore md, ConfigDb db,
        Func<long, bool>? isHedging = null,
        Func<long, string, int>? digitsResolver = null)
    {
        _orders = orders;
        _md = md;
        _db = db;
        _isHedging = isHedging;
        _digitsResolver = digitsResolver;
        // Missing or unparsable settings fall back to 25000; the value is read once and fixed for
        // the service's lifetime.
        Balance = double.TryParse(db.GetSetting("pnl.balance"),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var b) ? b : 25000;
        // Both subscriptions keep this service reachable from the stores until Dispose removes
        // them.
        _md.Changed += OnMdChanged;
        _orders.Changed += OnOrdersChanged;
    }

    public event Action? Changed;

    /// <summary>Mark priced against the CLOSING side: a long (NetQty>0) is marked at BID, a short
    /// (NetQty&lt;0) at ASK. If no priced quote is known yet the row's unrealized is 0 and it
    /// contributes NOTHING to Unrealized/DayPnl - never a phantom full loss. Positions are bucketed
    /// as in <see cref="OrderStore.Positions"/>; a non-zero scope excludes other accounts.</summary>
    public Snapshot Compute(long scopeAccountId)
    {
        var rows = new List<PositionPnl>();
        double unrealized = 0;
        foreach (var r in _orders.Positions(_isHedging))
        {
            if (scopeAccountId != 0 && r.AccountId != scopeAccountId) continue;
            // Digits: the quote's digits, else the resolver, else 0.
            var digits = DigitsFor(r.AccountId, r.Symbol);
            var q = _md.GetByName(r.AccountId, r.Symbol);
            var known = q is not null && q.Bid > 0 && q.Ask > 0;
            // Mark is still filled from a one-sided quote even though the row then counts as
            // unknown.
            var mark = q is null ? 0 : (r.NetQty > 0 ? q.Bid : q.Ask);
            // Long 1.5 lots at 1.1000 with bid 1.1020 and contract size 100000 gives 0.0020 * 1.5
            // * 100000 = 300. A zero AvgPx also yields 0.
            var u = known && r.AvgPx > 0
                ? (mark - r.AvgPx) * r.NetQty * FixCodec.ContractSizeForDigits(digits)
                : 0;
            if (known) unrealized += u;
            rows.Add(new PositionPnl(r, mark, known, u, digits));
        }

        // Day P&L: live unrealized + realized today.
        var (realizedToday, closedToday) = RealizedToday(scopeAccountId);
        var dayPnl = unrealized + realizedToday;
        return new Snapshot(rows, unrealized, realizedToday, dayPnl, Balance, Balance + dayPnl,
            closedToday);
    }

    /// <summary>Realized P&amp;L of today's closing fills. Each position bucket (see
    /// <see cref="GroupKey"/>) is walked in time order with average-cost accounting: a fill that
    /// shrinks the position realizes <c>closedQty*(ClosePx-OpenPx)*Sign(net)*ContractSize</c>;
    /// a fill that reverses across zero reopens at its own price. Returns the sum and the number of
    /// closing fills counted.</summary>
    public (double Realized, int ClosedFills) RealizedToday(long scopeAccountId)
    {
        // Local calendar day. The full history is walked so open prices from earlier days are in
        // place, but only fills stamped today add to the total.
        var today = DateTime.Now.Date;
        double realized = 0;
        int closed = 0;
        foreach (var g in _orders.All
                     .Where(o => o.Status is OrderStatus.Filled or OrderStatus.PartiallyFilled or OrderStatus.Canceled
                                 && o.FilledQty > 0)
                     .Where(o => scopeAccountId == 0 || o.AccountId == scopeAccountId)
                     .GroupBy(GroupKey))
        {
            double net = 0;       // position net qty (+long / -short)
            double openPx = 0;    // average open price of the position
            // The contract size comes from the digits known now, for every fill in the bucket.
            double contractSize = FixCodec.ContractSizeForDigits(DigitsFor(g.Key.AccountId, g.Key.Symbol));
            // Order is by time of the last report, not by the fill's own time.
            foreach (var o in g.OrderBy(x => x.UpdatedUtc))
            {
                double signed = o.Side == "Sell" ? -o.FilledQty : o.FilledQty;
                double closePx = o.AvgPx;
                // An unpriced fill is skipped entirely and changes neither net nor open price.
                if (closePx <= 0) continue;
                bool expands = net == 0 || Math.Sign(signed) == Math.Sign(net);
                if (!expands)
                {
                    // Only the part that offsets the position realizes; any excess reopens on the
                    // other side.
                    var closedQty = Math.Min(Math.Abs(signed), Math.Abs(net));
                    // Signed like the position being closed.
                    double gross = closedQty * (closePx - openPx) * Math.Sign(net) * contractSize;
                    if (o.UpdatedUtc.ToLocalTime().Date == today) { realized += gross; closed++; }
                    var prev = Math.Sign(net);
                    net += signed;
                    // Snapping tiny residue to zero lets the next fill open fresh instead of being
                    // treated as a reversal.
                    if (Math.Abs(net) < 1e-12) { net = 0; openPx = 0; }                // closed out
                    else if (Math.Sign(net) != prev) openPx = closePx;                 // reversed across zero
                }
                else
                {
                    // Quantity-weighted average open price.
                    double oldQty = Math.Abs(net), addQty = Math.Abs(signed);
                    // 1 lot @ 1.10 plus 3 lots @ 1.20 gives (1.10 + 3.60) / 4 = 1.175.
                    openPx = (oldQty + addQty) > 0 ? (oldQty * openPx + addQty * closePx) / (oldQty + addQty) : 0;
                    net += signed;
                }
            }
        }
        return (realized, closed);
    }

    /// <summary>Position bucket for an order: on a hedging account the PositionID separates
    /// positions of the same symbol; otherwise the symbol alone keys the bucket.</summary>
    private (long AccountId, string Symbol, string PositionId) GroupKey(OrderRecord o)
    {
        var posId = (_isHedging?.Invoke(o.AccountId) ?? false) && !string.IsNullOrEmpty(o.PositionId)
            ? o.PositionId
            : "";
        return (o.AccountId, o.Symbol, posId);
    }

    /// <summary>Lot digits for one (account, symbol): the quote's digits when known, else the
    /// digits resolver, else 0.</summary>
    private int DigitsFor(long accountId, string symbol) =>
        _md.GetByName(accountId, symbol) is { Digits: > 0 } snap ? snap.Digits
        : _digitsResolver?.Invoke(accountId, symbol) ?? 0;

    /// <summary>
    /// Every quote change raises Changed, so subscribers recompute on each tick.
    /// </summary>
    private void OnMdChanged()
    {
        // Raise on every price move.
        Raise();
    }

    private void OnOrdersChanged()
    {
        // Persist today's realized figure across all accounts.
        try
        {
            // Always all accounts, whatever scope the view shows, keyed by local date.
            double realized = RealizedToday(scopeAccountId: 0).Realized;
            _db.SetSetting($"pnl.realized.{DateTime.Now:yyyy-MM-dd}",
                realized.ToString(CultureInfo.InvariantCulture));
        }
        catch { /* never fail the order path */ }
        // Raised even when persisting failed.
        Raise();
    }

    private void Raise()
    {
        try { Changed?.Invoke(); }
        catch { }
    }

    public void Dispose()
    {
        _md.Changed -= OnMdChanged;
        _orders.Changed -= OnOrdersChanged;
    }

    /// <summary>One position row of the P&amp;L view.</summary>
    /// <param name="Row">The aggregated position (account, symbol, net qty, avg open price).</param>
    /// <param name="Mark">The price used for marking: the side that CLOSES the position (BID for a
    /// long, ASK for a short) from the quote book, or 0 when no quote exists.</param>
    /// <param name="MarkKnown">False when no priced quote exists yet for the symbol, in which case
    /// <see cref="Unrealized"/> is 0 and the row contributes nothing (never a phantom full loss).</param>
    /// <param name="Unrealized">Mark-to-market P&amp;L of the still-open position, already signed
    /// (+ for a position moving in its favour).</param>
    /// <param name="Digits">Lot digits used for the contract size.</param>
    public readonly record struct PositionPnl(OrderStore.PositionRow Row, double Mark,
        bool MarkKnown, double Unrealized, int Digits);

    /// <summary>The whole P&amp;L view at scope: equity = Balance + DayPnl, where DayPnl = live
    /// unrealized + realized today.</summary>
    /// <param name="Positions">Per-position rows (see <see cref="PositionPnl"/>).</param>
    /// <param name="Unrealized">Sum of the known rows' <see cref="PositionPnl.Unrealized"/>.</param>
    /// <param name="RealizedToday">Today's realized P&amp;L from the average-cost reconstruction.</param>
    /// <param name="DayPnl">Day P&amp;L = <see cref="Unrealized"/> + <see cref="RealizedToday"/>.</param>
    /// <param name="Balance">Account balance (configurable, default 25000).</param>
    /// <param name="Equity">Balance + <see cref="DayPnl"/>.</param>
    /// <param name="ClosedFillsToday">How many of today's closing fills fed that reconstruction.</param>
    public readonly record struct Snapshot(IReadOnlyList<PositionPnl> Positions,
        double Unrealized, double RealizedToday, double DayPnl,
        double Balance, double Equity, int ClosedFillsToday);
}
