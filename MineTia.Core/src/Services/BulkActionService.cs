/*
 * Sends batches of cancels and market closes over a scope, where account 0 means every account and
 * a null symbol means every symbol. RunSingleFlight lets only one batch run at a time, gives each
 * body a fresh BatchResult, and raises Changed when a batch starts and ends. Orders go out one
 * after another, each awaited. Each outcome is added as a Sent or Fail leg rather than thrown, so
 * one failure does not stop the rest. Flatten cancels working orders before it closes positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MineTia.Core.Services;

public sealed class BulkActionService
{
    private readonly FixSessionManager _mgr;
    private readonly OrderStore _orders;
    /// <summary>
    /// Holds 1 while a batch runs and 0 otherwise; it is changed only through Interlocked and
    /// Volatile.
    /// </summary>
    private int _inFlight;

    public event Action? Changed;

    public BulkActionService(FixSessionManager mgr, OrderStore orders)
    {
        _mgr = mgr;
        _orders = orders;
    }

    public bool Busy => Volatile.Read(ref _inFlight) != 0;

    private bool IsHedging(long accountId) =>
        _mgr.Get(accountId)?.Account.AccountMode == AccountMode.Hedging;

    private IEnumerable<OrderStore.PositionRow> ScopedPositions(long accountId, string? symbol) =>
        _orders.Positions(IsHedging).Where(p =>
            (accountId == 0 || p.AccountId == accountId) &&
            (symbol is null || string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// ToArray fixes the set of orders before any cancel is awaited.
    /// </summary>
    private IEnumerable<OrderRecord> ScopedWorking(long accountId, string? symbol) =>
        _orders.Working.Where(o =>
            (accountId == 0 || o.AccountId == accountId) &&
            (symbol is null || string.Equals(o.Symbol, symbol, StringComparison.OrdinalIgnoreCase))).ToArray();

    public Task<BatchResult> CancelAllAsync(long accountId = 0, string? symbol = null) =>
        RunSingleFlight(async result => await CancelScopeAsync(result, accountId, symbol).ConfigureAwait(false));

    public Task<BatchResult> FlattenAsync(long accountId = 0, string? symbol = null) =>
        RunSingleFlight(async result =>
        {
            await CancelScopeAsync(result, accountId, symbol).ConfigureAwait(false);
            await CloseScopeAsync(result, accountId, symbol).ConfigureAwait(false);
        });

    /// <summary>
    /// The same as flatten with no symbol filter.
    /// </summary>
    public Task<BatchResult> PanicAsync(long accountId = 0) => FlattenAsync(accountId);

    public Task<BatchResult> ReverseAsync(OrderStore.PositionRow p) =>
        RunSingleFlight(async result =>
        {
            var flipSide = p.NetQty > 0 ? "Sell" : "Buy";
            var qty = Math.Abs(p.NetQty);
            var posId = string.IsNullOrEmpty(p.PositionId) ? null : p.PositionId;
            // Closes the existing position, then sends the same side and size again with no
            // position id to open the opposite one. Example: NetQty 3 gives Sell 3 twice. The
            // second leg is sent only when the first went out.
            await CloseOneAsync(result, p.AccountId, p.Symbol, flipSide, qty, posId).ConfigureAwait(false);
            if (result.AnyFailure) return;
            await CloseOneAsync(result, p.AccountId, p.Symbol, flipSide, qty, null).ConfigureAwait(false);
        });

    private async Task<BatchResult> RunSingleFlight(Func<BatchResult, Task> body)
    {
        var result = new BatchResult();
        // An atomic swap from 0 to 1. A caller that loses gets a result holding one failed guard
        // leg instead of waiting.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
        {
            result.Add(BatchLeg.Fail("guard", "bulk action", "another bulk action is already in flight"));
            return result;
        }
        Raise();
        try
        {
            await body(result).ConfigureAwait(false);
        }
        finally
        {
            // Cleared in finally, so a body that throws still frees the guard; the exception then
            // surfaces from the returned task.
            Volatile.Write(ref _inFlight, 0);
            Raise();
        }
        return result;
    }

    private async Task CancelScopeAsync(BatchResult result, long accountId, string? symbol)
    {
        foreach (var order in ScopedWorking(accountId, symbol))
        {
            var label = order.Symbol + " · " + order.ClOrdId;
            // A missing session fails only this order, and the loop goes on.
            var session = _mgr.OrderLeg(order.AccountId);
            if (session is null)
            {
                result.Add(BatchLeg.Fail("cancel", label, "no session"));
                continue;
            }
            try
            {
                await session.CancelOrderAsync(order.ClOrdId, order.Ticket).ConfigureAwait(false);
                // Sent means the cancel request went out, not that the order is gone.
                result.Add(BatchLeg.Sent("cancel", label));
            }
            catch (Exception ex)
            {
                result.Add(BatchLeg.Fail("cancel", label, ex.Message));
            }
        }
    }

    private async Task CloseScopeAsync(BatchResult result, long accountId, string? symbol)
    {
        foreach (var p in ScopedPositions(accountId, symbol))
        {
            // A positive NetQty is a long and is closed with a Sell; any other value gets a Buy,
            // for the absolute size.
            var side = p.NetQty > 0 ? "Sell" : "Buy";
            var posId = string.IsNullOrEmpty(p.PositionId) ? null : p.PositionId;
            await CloseOneAsync(result, p.AccountId, p.Symbol, side, Math.Abs(p.NetQty), posId).ConfigureAwait(false);
        }
    }

    private async Task CloseOneAsync(BatchResult result, long accountId, string symbol, string side, double qty, string? positionId, string kind = "close")
    {
        // A qty of 1.5 prints as 1.5, 2 as 2 and 0.125 as 0.13.
        var label = $"{symbol} {side} {qty:0.##}";
        try
        {
            var order = await _mgr.PlaceOrderAsync(accountId, symbol, side, qty, "Market", 0, "GTC", positionId).ConfigureAwait(false);
            // A null order from placement counts as a failure, just like an exception.
            if (order is null)
            {
                result.Add(BatchLeg.Fail(kind, label, "order rejected at placement"));
                return;
            }
            result.Add(BatchLeg.Sent(kind, label));
        }
        catch (Exception ex)
        {
            result.Add(BatchLeg.Fail(kind, label, ex.Message));
        }
    }

    private void Raise()
    {
        try { Changed?.Invoke(); }
        catch { /* subscriber faults must not break bulk actions */ }
    }
}
