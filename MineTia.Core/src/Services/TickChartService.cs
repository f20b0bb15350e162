using System;
using System.Collections.Generic;

namespace MineTia.Core.Services;

/// <summary>
/// Tick chart: paged bid/ask tick history + MTF OHLC reads off the
/// DuckDB seam (<see cref="DuckDbSink.ReadTicks"/>/<see cref="DuckDbSink.ReadBars"/>),
/// plus a live in-memory tail off <see cref="MarketDataStore"/>.
///
/// Nothing in this service produces journal data or feeds execution.
/// Coverage epochs come off <see cref="DuckDbSink.ReadSessionsForSymbol"/>. Every page read is
/// bounded by a row cap.
/// </summary>
public sealed class TickChartService : IDisposable
{
    /// <summary>Per-page tick hydration cap.</summary>
    public const int PageRowCap = 2000;

    private readonly DuckDbSink _sink;
    private readonly MarketDataStore _md;

    public event Action? Changed;

    public TickChartService(DuckDbSink sink, MarketDataStore md)
    {
        _sink = sink;
        _md = md;
        // Changed follows the live store only; new warehouse rows do not raise it.
        _md.Changed += Raise;
    }

    public bool Enabled => _sink.Enabled;

    /// <summary>Broker digit precision for the symbol, from the live tape's quote
    /// (<see cref="QuoteState.Digits"/>), 5 when there is none.</summary>
    public int DigitsFor(long accountId, string symbol) =>
        _md.GetByName(accountId, symbol)?.Digits ?? 5;

    /// <summary>Newest tick page for a symbol.
    /// Straight pass-through to <see cref="DuckDbSink.ReadTicks"/>.</summary>
    public List<ChartTickRow> LoadRecentTicks(long accountId, string symbol, int cap = PageRowCap) =>
        _sink.ReadTicks(accountId, symbol, DateTime.UtcNow.AddSeconds(1), cap);

    /// <summary>Older tick page before beforeUtc. Pass the
    /// oldest loaded tick time to page farther back. A failed read on the open store throws, so
    /// that it is not taken for "nothing older".</summary>
    public List<ChartTickRow> LoadOlderTicks(long accountId, string symbol, DateTime beforeUtc, int cap = PageRowCap) =>
        _sink.ReadTicks(accountId, symbol, beforeUtc, cap, orThrow: true);

    /// <summary>Tick page ending at atUtc (inclusive) — the "center the chart here" read.
    /// cap bounds the window below.</summary>
    public List<ChartTickRow> LoadTicksAround(long accountId, string symbol, DateTime atUtc, int cap = PageRowCap) =>
        _sink.ReadTicks(accountId, symbol, DateTime.SpecifyKind(atUtc, DateTimeKind.Utc).AddSeconds(1), cap);

    /// <summary>Recent bars for a symbol + timeframe, at most `cap` rows.</summary>
    public List<ChartBarRow> LoadRecentBars(long accountId, string symbol, string timeframe, int cap = 500) =>
        _sink.ReadBars(accountId, symbol, timeframe, DateTime.UtcNow.AddSeconds(1), cap);

    /// <summary>Older bar page before beforeUtc.
    /// Pass the oldest loaded bar's open time to page farther back. A failed read on the open
    /// store throws.</summary>
    public List<ChartBarRow> LoadOlderBars(long accountId, string symbol, string timeframe, DateTime beforeUtc, int cap = 500) =>
        _sink.ReadBars(accountId, symbol, timeframe, beforeUtc, cap, orThrow: true);

    /// <summary>Coverage epochs (md_sessions) for a symbol on one account.</summary>
    public List<ChartSessionRow> Sessions(long accountId, string symbol) =>
        _sink.ReadSessionsForSymbol(accountId, symbol);

    /// <summary>Freshest in-memory tail for (account, symbol) — the newest edge of a page
    /// can lag the tape between warehouse flushes. null when the symbol has no live quote.
    /// Stamped UtcNow when the symbol has never received a real timestamp.</summary>
    public ChartTickRow? LiveTail(long accountId, string symbol)
    {
        var q = _md.GetByName(accountId, symbol);
        // A missing or one-sided quote has no tail.
        if (q is null || q.Bid <= 0 || q.Ask <= 0) return null;
        // A quote that was never stamped gets now, so the tail always sits at the newest edge.
        var ts = q.LastUtc == default ? DateTime.UtcNow : q.LastUtc;
        return new ChartTickRow(ts, q.Bid, q.Ask, q.Mid, true);
    }

    /// <summary>Distinct symbol names with live in-memory quotes for one
    /// account (<see cref="MarketDataStore.For"/>), sorted case-insensitively.</summary>
    public IReadOnlyList<string> StreamingSymbols(long accountId)
    {
        // The case-insensitive set also merges names that differ only in case; the first one seen
        // is kept.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var q in _md.For(accountId))
        {
            if (!string.IsNullOrEmpty(q.Name)) set.Add(q.Name);
        }
        // Copied into a list so the caller gets a fixed snapshot.
        return new List<string>(set);
    }

    private void Raise()
    {
        try { Changed?.Invoke(); }
        catch { /* subscriber fault must not break the UI thread */ }
    }

    public void Dispose() => _md.Changed -= Raise;
}
