/*
 * Turns filled or partially filled executions from the order store into per-order fill scores and
 * one summary scorecard, and passes the store's change notifications on to its own subscribers.
 * Compute walks executions in store order, keeps those in scope with a positive average price, and
 * derives slippage in pips and basis points plus latency for each. It stops at MaxRows and then
 * aggregates. Dispose unhooks the store subscription made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineTia.Core.Services;

/// <summary>
/// Derived slippage + latency scoring from <see cref="OrderRecord"/> execution terminals (no extra store rows).
/// Scoring is a pure projection of the recorded <c>ArrivalMark</c>, fill price and timestamps.
/// slip = (Mark − Fill) × dir where dir = +1 for Buy, −1 otherwise.
/// Latency = UpdatedUtc − CreatedUtc. Unknown mark / creation time ⇒ 0 metric, never NaN.
/// </summary>
public sealed class FillQualityService : IDisposable
{
    /// <summary>
    /// Compute stops collecting at this count, so executions after the first 200 that pass the
    /// filters are dropped rather than sampled.
    /// </summary>
    public const int MaxRows = 200;

    private readonly OrderStore _orders;
    /// <summary>
    /// Receives account id and symbol. When it is null, digits is 0 and the pip scale becomes
    /// 10^-1.
    /// </summary>
    private readonly Func<long, string, int>? _digitsResolver;

    public event Action? Changed;

    public FillQualityService(OrderStore orders, Func<long, string, int>? digitsResolver = null)
    {
        _orders = orders;
        _digitsResolver = digitsResolver;
        _orders.Changed += Raise;
    }

    public readonly record struct FillQualitySnapshot(IReadOnlyList<FillScore> Rows, FillScorecard Card)
    {
        public static readonly FillQualitySnapshot Empty = new(Array.Empty<FillScore>(), FillScorecard.Empty);
    }

    /// <summary>Recompute the FILLS rollup for the given scope (0 = portfolio-wide).</summary>
    public FillQualitySnapshot Compute(long scopeAccountId)
    {
        var rows = new List<FillScore>();
        foreach (var o in _orders.Executions)
        {
            if (scopeAccountId != 0L && o.AccountId != scopeAccountId) continue;
            if (o.Status is not (OrderStatus.Filled or OrderStatus.PartiallyFilled)) continue;
            if (o.AvgPx <= 0) continue;

            int digits = _digitsResolver?.Invoke(o.AccountId, o.Symbol) ?? 0;
            bool markKnown = o.ArrivalMark > 0;
            int dir = o.Side == "Buy" ? 1 : -1;
            double slipPips = 0, slipBps = 0;
            if (markKnown)
            {
                double raw = (o.ArrivalMark - o.AvgPx) * dir;
                // Digits 5, mark 1.10010, fill 1.10000, Buy: raw 0.0001 × 10^4 = 1 pip (better
                // than the mark). A Sell at the same prices gives −1.
                slipPips = raw * Math.Pow(10, digits - 1);
                // Basis points do not depend on digits: 0.0001 / 1.1001 × 10000 ≈ 0.91.
                slipBps  = raw / o.ArrivalMark * 10000;
            }
            double latencyMs = o.CreatedUtc != default
                ? (o.UpdatedUtc - o.CreatedUtc).TotalMilliseconds
                : 0;
            // Clamps latency to 0 when UpdatedUtc precedes CreatedUtc.
            if (latencyMs < 0) latencyMs = 0;
            rows.Add(new FillScore(o.Symbol, o.Side, o.ArrivalMark, o.AvgPx, digits,
                                   slipPips, slipBps, latencyMs, markKnown, o.UpdatedUtc));
            if (rows.Count >= MaxRows) break;
        }

        if (rows.Count == 0) return FillQualitySnapshot.Empty;

        var markKnownRows = rows.Where(r => r.MarkKnown).ToList();
        FillScorecard card;
        if (markKnownRows.Count == 0)
        {
            // Only positive latencies are averaged here, whereas the other branch averages every
            // mark-known row, zeros included.
            var latencyRows = rows.Where(r => r.LatencyMs > 0).ToList();
            double avgLatency = latencyRows.Count > 0 ? latencyRows.Average(r => r.LatencyMs) : 0;
            card = new FillScorecard(0, 0, 0, avgLatency, 0, "");
        }
        else
        {
            double avg = markKnownRows.Average(r => r.SlipPips);
            // Slippage down to −0.05 pips still counts as a non-adverse fill.
            int positiveOrZero = markKnownRows.Count(r => r.SlipPips >= -0.05);
            double avgLatency = markKnownRows.Average(r => r.LatencyMs);
            // Keeps the most negative slippage. On ties, the earliest row wins.
            var worst = markKnownRows.Aggregate((a, r) => r.SlipPips < a.SlipPips ? r : a);
            card = new FillScorecard(avg, positiveOrZero, markKnownRows.Count, avgLatency, worst.SlipPips, worst.Symbol);
        }
        return new FillQualitySnapshot(rows, card);
    }

    private void Raise()
    {
        try { Changed?.Invoke(); }
        catch { /* subscriber fault must not break the UI thread */ }
    }

    public void Dispose() => _orders.Changed -= Raise;
}
