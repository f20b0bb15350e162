using System.Collections.Concurrent;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>Thread-safe latest-value store keyed by (account, symbol). FIX threads write; the UI
/// thread reads a coalesced snapshot a few times a second - it never touches raw wire data.</summary>
public sealed class MarketDataStore : IDisposable
{
    /// <summary>
    /// Keyed by wire id, not display name.
    /// </summary>
    private readonly ConcurrentDictionary<(long acc, string sym), QuoteState> _quotes = new();
    private readonly ConcurrentDictionary<(long acc, string sym), DepthBook> _books = new();
    private readonly ConcurrentDictionary<long, long> _ticksPerAccount = new();
    private readonly ConcurrentDictionary<(long acc, string sym), int> _tpsWindow = new();
    /// <summary>Timestamped ticks per (account, wire id), the newest TickHistoryCap kept.</summary>
    private readonly ConcurrentDictionary<(long acc, string sym), Queue<AnalysisTick>> _history = new();
    private const int TickHistoryCap = 20_000;
    private readonly Timer _flush;
    private readonly Timer _tpsRoller;
    private int _dirty;
    private long _msgsInWindow;

    public MarketDataStore()
    {
        // Coalescing every 50 ms caps Changed at about 20 raises per second.
        _flush    = new Timer(_ => FlushIfDirty(), null, 50, 50);
        _tpsRoller = new Timer(_ => RollTps(), null, 1000, 1000);
    }

    /// <summary>Raised (possibly from a non-UI thread) whenever new data exists; UI coalesces.</summary>
    public event Action? Changed;

    /// <summary>Per-tick delivery, raised on the FIX thread for every tick with a valid mid.
    /// Event streams (rate/indicators/OHLC) hang off this.</summary>
    public event Action<long, QuoteState>? Tick;
    /// <summary>Optional inline hook: fires ON the pump thread for every tick, before
    /// Changed. The alert engine subscribes here.</summary>
    public Action<long, SymbolInfo, double, double>? OnTickHook;

    public void OnTick(long accountId, SymbolInfo sym, double bid, double ask)
    {
        var q = _quotes.GetOrAdd((accountId, sym.WireId), _ => new QuoteState { WireId = sym.WireId, Name = sym.Name, Digits = sym.Digits });
        // The previous mid is captured before Bid and Ask are overwritten, so the direction can be
        // computed.
        var prevMid = q.Mid;
        q.Bid = bid; q.Ask = ask;
        var mid = q.Mid;
        // An unchanged mid keeps the last direction. The first tick, when prevMid is 0, leaves Dir
        // as it was.
        if (prevMid > 0) q.Dir = mid > prevMid ? 1 : mid < prevMid ? -1 : q.Dir;
        q.Ticks++; q.LastUtc = DateTime.UtcNow; if (mid > 0) q.PushMid(mid);
        var ring = _history.GetOrAdd((accountId, sym.WireId), _ => new Queue<AnalysisTick>());
        lock (ring)
        {
            ring.Enqueue(new AnalysisTick(q.LastUtc.Ticks, bid, ask));
            if (ring.Count > TickHistoryCap) ring.Dequeue();
        }
        _ticksPerAccount.AddOrUpdate(accountId, 1, (_, v) => v + 1);
        _tpsWindow.AddOrUpdate((accountId, sym.WireId), 1, (_, v) => v + 1);
        Interlocked.Increment(ref _msgsInWindow);
        Interlocked.Exchange(ref _dirty, 1);
        // Tick needs a positive mid, but OnTickHook below fires for every call, even when the mid
        // is 0.
        if (mid > 0) Tick?.Invoke(accountId, q);
        OnTickHook?.Invoke(accountId, sym, bid, ask);
    }

    public void OnDepth(long accountId, SymbolInfo sym, DepthLevel[] bids, DepthLevel[] asks)
    {
        var b = _books.GetOrAdd((accountId, sym.WireId), _ => new DepthBook { WireId = sym.WireId, Name = sym.Name, Digits = sym.Digits });
        // Both sides are replaced whole on each update, never merged.
        b.Bids = bids; b.Asks = asks; b.LastUtc = DateTime.UtcNow;
        Interlocked.Exchange(ref _dirty, 1);
    }

    public DepthBook? GetBook(long accountId, string wireId)
        => _books.TryGetValue((accountId, wireId), out var b) ? b : null;

    public QuoteState? Get(long accountId, string wireId)
        => _quotes.TryGetValue((accountId, wireId), out var q) ? q : null;
    /// <summary>Latest quote for an account+symbol by name (null if never seen).</summary>
    public QuoteState? GetByName(long accountId, string name)
        => _quotes.Values.FirstOrDefault(q => q.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                                              && _quotes.ContainsKey((accountId, q.WireId)) && _quotes[(accountId, q.WireId)] == q);
    /// <summary>The ticks of (account, wire id) stamped at or after <paramref name="sinceUtcTicks"/>,
    /// oldest first, from the in-memory ring.</summary>
    public List<AnalysisTick> TickHistory(long accountId, string wireId, long sinceUtcTicks)
    {
        if (!_history.TryGetValue((accountId, wireId), out var ring)) return new();
        lock (ring) return ring.Where(t => t.UtcTicks >= sinceUtcTicks).ToList();
    }

    /// <summary>One radar blip over the quote's whole mid ring, by RadarService's momentum and
    /// intensity. Zero for a quote with under two mids.</summary>
    public RadarBlip RadarMetrics(long accountId, string wireId)
    {
        if (Get(accountId, wireId) is not { MidCount: >= 2 } q) return new RadarBlip(wireId, wireId, 0, 0);
        var (momentum, intensity) = RadarService.Motion(q.Mids().ToArray(), 0, Math.Pow(10, q.Digits));
        return new RadarBlip(q.WireId, q.Name, momentum, intensity);
    }

    public long TicksFor(long accountId) => _ticksPerAccount.TryGetValue(accountId, out var v) ? v : 0;
    public int StreamingCount(long accountId) => _quotes.Keys.Count(k => k.acc == accountId);
    public IEnumerable<QuoteState> For(long accountId) => _quotes.Where(kv => kv.Key.acc == accountId).Select(kv => kv.Value);

    private void RollTps()
    {
        foreach (var kv in _tpsWindow)
        {
            // The count from the past second becomes the rate. For example, 37 ticks in the window
            // gives TicksPerSec 37. The entry is removed as it is read, so a tick landing in between
            // is counted in the next window, and a symbol that stops ticking has nothing left.
            if (_tpsWindow.TryRemove(kv.Key, out var n) && _quotes.TryGetValue(kv.Key, out var q)) q.TicksPerSec = n;
        }
        // Quotes silent for more than 1.5 s are zeroed here, because they have no window entry to
        // overwrite their rate.
        foreach (var q in _quotes.Values) if ((DateTime.UtcNow - q.LastUtc).TotalSeconds > 1.5 && q.TicksPerSec != 0) q.TicksPerSec = 0;
        // The exchange reads and resets the counter in one atomic step.
        MsgsPerSec = (int)Interlocked.Exchange(ref _msgsInWindow, 0);
        // Marks the store dirty every second, so rates refresh on screen even with no new ticks.
        Interlocked.Exchange(ref _dirty, 1);
    }

    /// <summary>Inbound ticks (all streaming accounts) per second - drives the status bar.</summary>
    public int MsgsPerSec { get; private set; }

    private void FlushIfDirty()
    {
        // The exchange clears the flag, so many ticks within 50 ms produce a single Changed.
        if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
        try { Changed?.Invoke(); } catch { }
    }

    public void Dispose() { _flush.Dispose(); _tpsRoller.Dispose(); }
}
