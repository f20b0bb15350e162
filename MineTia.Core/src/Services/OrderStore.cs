using System.Collections.Concurrent;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>
/// In-memory order journal, kept current by execution reports (35=8) and persisted to the
/// config database.
///
/// Quantity: the cumulative quantity (14, else 32) arrives in native units. FilledQty is kept in
/// LOTS, and the conversion happens right here, once: lots = qty / ContractSizeForDigits(digits).
/// 14 is cumulative, so each report replaces the filled quantity.
/// </summary>
public sealed class OrderStore
{
    /// <summary>Resolves the lot digits for (account, symbol); when unset the digits are 0.</summary>
    public Func<long, string, int>? DigitsResolver;

    /// <summary>Post-update hook for raw execution data: (order, message, lot digits).</summary>
    public Action<OrderRecord, FixCodec.Message, int>? ExecCaptured;

    private readonly ConfigDb _db;
    private readonly ConcurrentDictionary<string, OrderRecord> _orders = new();

    public OrderStore(ConfigDb db)
    {
        _db = db;
        // Hydrate from the journal (limit 500)
        foreach (var o in db.LoadJournal(500))
            _orders[o.ClOrdId] = o;
    }

    public event Action? Changed;

    public IReadOnlyCollection<OrderRecord> All => _orders.Values.ToArray();
    public IEnumerable<OrderRecord> Working => _orders.Values.Where(o => o.Working);
    public IEnumerable<OrderRecord> Executions =>
        _orders.Values.OrderByDescending(o => o.UpdatedUtc);

    /// <summary>
    /// When the ClOrdId is already tracked, the incoming record inherits status, fills, price, ids
    /// and timestamp, so re-tracking never resets what earlier reports applied; ids are only copied
    /// when non-empty.
    /// </summary>
    public OrderRecord Track(OrderRecord o)
    {
        if (_orders.TryGetValue(o.ClOrdId, out var existing))
        {
            o.Status = existing.Status;
            o.FilledQty = existing.FilledQty;
            o.AvgPx = existing.AvgPx;
            if (!string.IsNullOrEmpty(existing.Ticket)) o.Ticket = existing.Ticket;
            if (!string.IsNullOrEmpty(existing.PositionId)) o.PositionId = existing.PositionId;
            if (!string.IsNullOrEmpty(existing.RejectText)) o.RejectText = existing.RejectText;
            o.UpdatedUtc = existing.UpdatedUtc;
        }
        // Replaces the stored instance, so references held to the previous record stop receiving
        // updates.
        _orders[o.ClOrdId] = o;
        _db.JournalOrder(o);
        // A report that came before the order was tracked journaled a stub row; the upsert keeps
        // its blank fields, so the order's own fields are written over it.
        if (existing is not null) _db.JournalOrderDetails(o);
        Raise();
        return o;
    }

    /// <summary>Applies an execution report or an order cancel reject to the tracked order.</summary>
    public void OnExecReport(long accountId, FixCodec.Message m)
    {
        var clOrdId = m.First(FixTags.ClOrdID);
        var origClOrdId = m.First(FixTags.OrigClOrdID);
        // Prefer 11 when tracked, else OrigClOrdID (41), so a replace or cancel report updates the
        // original order's record; otherwise 11 keys a new stub.
        var key = clOrdId != null && _orders.ContainsKey(clOrdId) ? clOrdId
                : origClOrdId != null && _orders.ContainsKey(origClOrdId) ? origClOrdId
                : clOrdId;
        // Without tag 11 the report is dropped, even when 41 is present but untracked.
        if (key == null) return;

        if (!_orders.TryGetValue(key, out var o))
        {
            // Report for an untracked order: create a stub so nothing is lost.
            o = new OrderRecord { ClOrdId = key, AccountId = accountId, CreatedUtc = DateTime.UtcNow };
            _orders[key] = o;
        }

        // Status: prefer OrdStatus (39), the order's own state, and fall back to ExecType (150).
        var status = m.First(39) ?? m.First(150) ?? "0";
        // Any unmapped code, including "0", becomes New.
        o.Status = status switch
        {
            "2" or "F" => OrderStatus.Filled,
            "8" => OrderStatus.Rejected,
            "4" => OrderStatus.Canceled,
            "1" => OrderStatus.PartiallyFilled,
            _ => OrderStatus.New,
        };
        if (m.MsgType == FixCodec.OrderCancelReject)
            o.RejectText = m.First(FixTags.Text) ?? "cancel rejected";

        // 37/721: "0" means no id, treat as absent.
        var ticket = m.First(FixTags.OrderID);
        if (!string.IsNullOrEmpty(ticket) && ticket != "0") o.Ticket = ticket;
        var posId = m.First(FixTags.PosMaintRptID);
        if (!string.IsNullOrEmpty(posId) && posId != "0") o.PositionId = posId;

        // Quantity: cumulative native quantity (14, else 32), converted to lots with the
        // contract size for the symbol's digits (55, else the order's wire id).
        var digits = DigitsResolver?.Invoke(accountId, m.First(FixTags.Symbol) ?? o.WireId) ?? 0;
        // 14 wins and 32 is only the fallback. A zero or missing quantity leaves FilledQty as it
        // was, e.g. 150000 native at a contract size of 100000 stores 1.5 lots.
        var cum = m.Double(FixTags.CumQty, m.Double(FixTags.LastQty, 0));
        if (cum > 0) o.FilledQty = cum / FixCodec.ContractSizeForDigits(digits);
        // Price: average price (6), else last price (31).
        var px = m.Double(FixTags.AvgPx, m.Double(FixTags.LastPx, 0));
        // A missing or zero price keeps the previous average.
        if (px > 0) o.AvgPx = px;
        var text = m.First(FixTags.Text);
        // Only real rejects. Plain 35=8 exec reports may carry informational notes in 58,
        // those must not overwrite the RejectText field.
        if (!string.IsNullOrEmpty(text) && o.Status == OrderStatus.Rejected)
            o.RejectText = text;

        // Stamped at receipt, not from the report; realized P&L orders fills by this time.
        o.UpdatedUtc = DateTime.UtcNow;
        _db.JournalOrder(o);

        // Hand the raw report to any consumer.
        try { ExecCaptured?.Invoke(o, m, digits); } catch { /* best-effort hook */ }

        Raise();
    }

    /// <summary>
    /// Net positions implied by filled and partially filled orders, and by cancelled orders that
    /// filled in part: Net = bought - sold.
    ///
    /// Bucketing: when <paramref name="isHedging"/> reports the account as hedging, orders are
    /// grouped by (account, symbol, PositionID), so two fills in different positions of the same
    /// symbol stay DIFFERENT positions even when their net sums to zero. Other accounts group by
    /// (account, symbol).
    /// </summary>
    public IEnumerable<PositionRow> Positions(Func<long, bool>? isHedging = null)
    {
        // Averages come from net notional, e.g. buy 2 @ 1.10 then sell 1 @ 1.20 gives net 1 at
        // |2.2 - 1.2| / 1 = 1.00. On hedging accounts, orders without a PositionId share the ""
        // bucket.
        return _orders.Values
            .Where(o => o.Status is OrderStatus.Filled or OrderStatus.PartiallyFilled or OrderStatus.Canceled
                        && o.FilledQty > 0)
            .GroupBy(o => (o.AccountId, o.Symbol,
                           PositionId: (isHedging?.Invoke(o.AccountId) ?? false)
                                       && !string.IsNullOrEmpty(o.PositionId)
                               ? o.PositionId
                               : ""))
            .Select(g =>
            {
                double net = 0, notional = 0;
                foreach (var o in g)
                {
                    // Any side other than "Sell" counts as a buy.
                    var signed = o.Side == "Sell" ? -o.FilledQty : o.FilledQty;
                    net += signed;
                    notional += signed * o.AvgPx;
                }
                return new PositionRow(g.Key.AccountId, g.Key.Symbol, g.Key.PositionId,
                    net, net != 0 ? Math.Abs(notional / net) : 0);
            })
            .Where(p => Math.Abs(p.NetQty) > 1e-9);
    }

    private void Raise()
    {
        // Handlers run synchronously on the reporting thread; their exceptions must not abort the
        // order path.
        try { Changed?.Invoke(); }
        catch { /* swallow */ }
    }

    public readonly record struct PositionRow(long AccountId, string Symbol, string PositionId,
        double NetQty, double AvgPx);
}
