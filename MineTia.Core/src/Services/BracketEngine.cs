/*
 * Turns stop-loss and take-profit brackets into market close orders. Order-store changes move a
 * Pending bracket to Armed or Canceled once its entry order fills or ends. Quote changes trail the
 * stops of Armed brackets. When the bid or ask crosses a level, the bracket is marked Triggering
 * and an opposite-side market order is sent through the session manager without being awaited.
 * Every state change goes through BracketStore.Save.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

public sealed class BracketEngine : IDisposable
{
    private readonly BracketStore _store;
    private readonly OrderStore _orders;
    private readonly MarketDataStore _md;
    private readonly FixSessionManager _mgr;
    /// <summary>
    /// Serves as a concurrent set of bracket ids whose close is still outstanding; the byte value
    /// is unused. TryAdd is atomic, so two overlapping quote callbacks that both see the same Armed
    /// bracket send only one close.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _firing = new();

    public BracketEngine(BracketStore store, OrderStore orders, MarketDataStore md, FixSessionManager mgr)
    {
        _store = store;
        _orders = orders;
        _md = md;
        _mgr = mgr;
        _orders.Changed += OnOrdersChanged;
        _md.Changed += OnQuotes;
        // Runs both handlers once, so entries already filled and quotes already past a level
        // before subscribing are acted on.
        OnOrdersChanged();
        OnQuotes();
    }

    /// <summary>
    /// A pip is one unit in the second-to-last decimal place: 5 digits gives 0.0001, 3 digits gives
    /// 0.01, and 0 or 1 digits gives 1.0.
    /// </summary>
    public static double PipSize(int digits) => digits > 1 ? Math.Pow(10, -(digits - 1)) : 1.0;

    private int Digits(long accountId, string symbol) =>
        _mgr.Get(accountId)?.FindByName(symbol)?.Digits ?? 0;

    private void OnOrdersChanged()
    {
        // Pending brackets are not Active, so the whole store is walked to find them.
        foreach (var b in _store.All)
        {
            if (b.State != BracketState.Pending || b.EntryClOrdId.Length == 0) continue;
            var entry = _orders.All.FirstOrDefault(o => o.ClOrdId == b.EntryClOrdId);
            if (entry is null) continue;
            // Arms on the first fill seen, with the quantity filled at that moment, also when the
            // rest of the entry was cancelled. After that it is no longer Pending, so this branch
            // never revisits it.
            if (entry.Status is OrderStatus.Filled or OrderStatus.PartiallyFilled or OrderStatus.Canceled && entry.FilledQty > 0)
            {
                b.State = BracketState.Armed;
                b.Side = entry.Side;
                b.Qty = entry.FilledQty;
                if (entry.PositionId.Length > 0) b.PositionId = entry.PositionId;
                b.TrailAnchor = 0;
                _store.Save(b);
            }
            else if (entry.Status is OrderStatus.Rejected or OrderStatus.Canceled)
            {
                b.State = BracketState.Canceled;
                _store.Save(b);
            }
        }
    }

    private void OnQuotes()
    {
        foreach (var b in _store.Active)
        {
            if (b.State != BracketState.Armed) continue;
            var q = _md.GetByName(b.AccountId, b.Symbol);
            if (q is null || q.Bid <= 0 || q.Ask <= 0) continue;
            var pip = PipSize(Digits(b.AccountId, b.Symbol));
            // A long exits by selling at the bid and a short by buying at the ask, so that side is
            // the one tested against the levels.
            var trigger = b.IsLong ? q.Bid : q.Ask;

            if (b.Trailing && b.TrailDistancePips > 0)
            {
                var dist = b.TrailDistancePips * pip;
                // Long example with pip 0.0001 and 20 trail pips, so dist is 0.0020. A bid of
                // 1.1000 sets the anchor and t to 1.0980, which replaces a stop of 1.0950. A later
                // bid of 1.0990 leaves the anchor and the stop as they are. The stop is hit once
                // the bid reaches 1.0980.
                if (b.IsLong)
                {
                    if (b.TrailAnchor == 0 || trigger > b.TrailAnchor) b.TrailAnchor = trigger;
                    var t = b.TrailAnchor - dist;
                    if (t > b.StopPrice) { b.StopPrice = t; _store.Save(b); }
                }
                else
                {
                    // A short anchors on the lowest ask, and its stop only moves down. A StopPrice
                    // of 0 is treated as unset and replaced.
                    if (b.TrailAnchor == 0 || trigger < b.TrailAnchor) b.TrailAnchor = trigger;
                    var t = b.TrailAnchor + dist;
                    if (b.StopPrice == 0 || t < b.StopPrice) { b.StopPrice = t; _store.Save(b); }
                }
            }

            var stopHit = b.HasStop && (b.IsLong ? trigger <= b.StopPrice : trigger >= b.StopPrice);
            var tpHit = b.HasTp && (b.IsLong ? trigger >= b.TakeProfitPrice : trigger <= b.TakeProfitPrice);
            if (!stopHit && !tpHit) continue;
            // Another close for this bracket is still outstanding, so this tick leaves it alone.
            if (!_firing.TryAdd(b.Id, 1)) continue;
            b.State = BracketState.Triggering;
            // When both legs test as hit, the stop wins.
            b.FiredLeg = stopHit ? BracketLeg.Stop : BracketLeg.TakeProfit;
            _store.Save(b);
            _ = FireCloseAsync(b);
        }
    }

    private async Task FireCloseAsync(Bracket b)
    {
        try
        {
            var side = b.IsLong ? "Sell" : "Buy";
            var positionId = b.PositionId.Length == 0 ? null : b.PositionId;
            var order = await _mgr.PlaceOrderAsync(b.AccountId, b.Symbol, side, b.Qty, "Market",
                0, "GTC", positionId).ConfigureAwait(false);
            // Once sent, the bracket is finished and Closed. A null order marks it Failed, and it is
            // not retried.
            b.State = order is null ? BracketState.Failed : BracketState.Closed;
            if (order is null) b.FiredLeg = BracketLeg.None;
            _store.Save(b);
        }
        catch
        {
            // An exception puts the bracket back to Armed, so the next quote that still crosses a
            // level fires it again.
            b.State = BracketState.Armed;
            b.FiredLeg = BracketLeg.None;
            _store.Save(b);
        }
        finally
        {
            // Runs after the new state is saved, so the id is freed only once the bracket has left
            // Triggering.
            _firing.TryRemove(b.Id, out _);
        }
    }

    public Bracket Attach(long accountId, string symbol, string side, string entryClOrdId,
        double qty, double stopPrice, double tpPrice, bool trailing, double trailPips)
    {
        var pip = PipSize(Digits(accountId, symbol));
        var mid = _md.GetByName(accountId, symbol)?.Mid ?? 0;
        // StopPips and TpPips hold each level's distance from the mid at attach time. Example: mid
        // 1.1000, stop 1.0980 and pip 0.0001 give 20. Both are 0 when the level is unset or no
        // quote is present.
        var b = new Bracket
        {
            AccountId = accountId, Symbol = symbol, Side = side, EntryClOrdId = entryClOrdId,
            Qty = qty, StopPrice = stopPrice, TakeProfitPrice = tpPrice,
            Trailing = trailing, TrailDistancePips = trailPips,
            StopPips = stopPrice > 0 && mid > 0 ? Math.Abs(mid - stopPrice) / pip : 0,
            TpPips = tpPrice > 0 && mid > 0 ? Math.Abs(tpPrice - mid) / pip : 0,
            State = BracketState.Pending, CreatedUtc = DateTime.UtcNow
        };
        // It stays Pending until OnOrdersChanged sees the entry fill, which may already be in.
        _store.Save(b);
        OnOrdersChanged();
        return b;
    }

    public Bracket AttachExisting(long accountId, string symbol, string side, string positionId,
        double qty, double stopPrice, double tpPrice, bool trailing, double trailPips)
    {
        var pip = PipSize(Digits(accountId, symbol));
        var mid = _md.GetByName(accountId, symbol)?.Mid ?? 0;
        // There is no entry order to wait for, so the bracket starts Armed and the next quote can
        // fire it. A null position id is stored as empty, and the close then goes out with no
        // position id.
        var b = new Bracket
        {
            AccountId = accountId,
            Symbol = symbol,
            Side = side,
            PositionId = positionId ?? string.Empty,
            Qty = qty,
            StopPrice = stopPrice,
            TakeProfitPrice = tpPrice,
            Trailing = trailing,
            TrailDistancePips = trailPips,
            StopPips = stopPrice > 0 && mid > 0 ? Math.Abs(mid - stopPrice) / pip : 0,
            TpPips = tpPrice > 0 && mid > 0 ? Math.Abs(tpPrice - mid) / pip : 0,
            State = BracketState.Armed,
            CreatedUtc = DateTime.UtcNow
        };
        return _store.Save(b);
    }

    public void Cancel(long bracketId)
    {
        // Only marks the bracket Canceled. It stays in the store, and OnQuotes skips it because it
        // is not Armed.
        var b = _store.All.FirstOrDefault(x => x.Id == bracketId);
        if (b is null) return;
        b.State = BracketState.Canceled;
        _store.Save(b);
    }

    public void Dispose()
    {
        _orders.Changed -= OnOrdersChanged;
        _md.Changed -= OnQuotes;
    }
}
