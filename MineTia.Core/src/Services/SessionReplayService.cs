using System;

namespace MineTia.Core.Services;

/// <summary>
/// Session replay: passive playback data for one symbol's bid/ask tape
/// off the DuckDB warehouse.
///
/// DuckDB-only, like <see cref="TickChartService"/>: nothing here produces journal data or
/// feeds execution. No transport, no endpoint, no order/position path — a passive read of
/// <see cref="MarketDataStore"/> + the warehouse.
/// </summary>
public sealed class SessionReplayService : IDisposable
{
    /// <summary>Neither warehouse query is ever allowed to hydrate an unbounded row set.</summary>
    public const int WindowRowCap = 4000;

    private readonly DuckDbSink _sink;
    private readonly MarketDataStore _md;
    private readonly Func<long, string, int>? _digitsResolver;

    public event Action? Changed;

    public SessionReplayService(DuckDbSink sink, MarketDataStore md, Func<long, string, int>? digitsResolver = null)
    {
        _sink = sink;
        _md = md;
        _digitsResolver = digitsResolver;
        // Changed relays live store changes only; warehouse writes do not raise it.
        _md.Changed += Raise;
    }

    public bool Enabled => _sink.Enabled;

    /// <summary>Ticks + events in [now-window, now] off the warehouse.
    /// <paramref name="cap"/> bounds BOTH queries; may hold fewer than the window actually
    /// contains for a hot symbol.</summary>
    public ReplaySnapshot Load(long accountId, string symbol, TimeSpan window, int cap = WindowRowCap)
    {
        // A disabled sink or an empty symbol returns Empty without touching the warehouse.
        if (!_sink.Enabled || string.IsNullOrEmpty(symbol)) return ReplaySnapshot.Empty;
        // The clock is read once so both queries share the same window bounds.
        var toUtc = DateTime.UtcNow;
        var fromUtc = toUtc - window;
        var ticks = _sink.ReplayTicks(accountId, symbol, fromUtc, toUtc, cap);
        // Each query gets the full cap on its own, so a snapshot can hold up to 2 × cap rows, and
        // each list may be cut short independently.
        var events = _sink.ReplayEvents(accountId, symbol, fromUtc, toUtc, cap);
        // Never feed a non-positive digit count forward — fall back to the
        // live store's Digits, then the forex default of 5.
        int digits = _digitsResolver?.Invoke(accountId, symbol) ?? 0;
        if (digits <= 0) digits = _md.GetByName(accountId, symbol)?.Digits ?? 5;
        return new ReplaySnapshot(ticks, events, digits);
    }

    /// <summary>Freshest live tick for (account, symbol) — the newest edge of a window ticks[] can lag.
    /// Stamped UtcNow when the symbol has never held a real timestamp.</summary>
    public ReplayFrame? LiveTail(long accountId, string symbol)
    {
        var q = _md.GetByName(accountId, symbol);
        // A missing or one-sided quote yields no frame.
        if (q is null || q.Bid <= 0 || q.Ask <= 0) return null;
        // Stamping now keeps a never-timestamped quote at the newest edge instead of at
        // DateTime.MinValue.
        var ts = q.LastUtc == default ? DateTime.UtcNow : q.LastUtc;
        return new ReplayFrame(ts, q.Bid, q.Ask, q.Mid);
    }

    private void Raise()
    {
        try { Changed?.Invoke(); }
        catch { /* subscriber fault must not break the UI thread */ }
    }

    /// <summary>
    /// Must run so the store's event stops holding this service.
    /// </summary>
    public void Dispose() => _md.Changed -= Raise;
}
