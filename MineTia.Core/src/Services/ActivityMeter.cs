/*
 * Counts messages per second for each market-data instrument, session leg, order flow and depth
 * feed, keeping 300 one-second buckets per lane. Event handlers call Bump, which creates a lane on
 * first use and increments the bucket at the shared head index. A one-second timer advances the
 * head and zeroes the bucket it lands on, and a 50 ms timer raises Changed at most once per
 * interval when anything moved. Snapshot copies every lane from oldest to newest, and Dispose
 * detaches the store, the manager and every wired session.
 */
using System.Collections.Concurrent;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>
/// Per-second message counts over a rolling window — one lane per market-data
/// instrument, session leg, order flow and depth feed.
/// </summary>
public sealed class ActivityMeter : IDisposable
{
    /// <summary>
    /// The ring holds 300 one-second buckets, which is a five-minute window.
    /// </summary>
    public const int Buckets = 300;

    private readonly MarketDataStore _md;
    private readonly FixSessionManager _mgr;
    private readonly ConcurrentDictionary<string, ActivityLane> _lanes = new();
    /// <summary>Each wired session with the action that unwires it; a session is wired once.</summary>
    private readonly ConcurrentDictionary<FixSession, Action> _wired = new();
    private readonly Timer _roller;
    private readonly Timer _flush;
    private volatile int _head;
    private long _headSecond;
    /// <summary>
    /// Set to 1 when a bump or roll has happened since the last Changed, and swapped back to 0 by
    /// FlushIfDirty.
    /// </summary>
    private int _dirty;

    public event Action? Changed;

    public ActivityMeter(MarketDataStore md, FixSessionManager mgr)
    {
        _md = md;
        _mgr = mgr;
        _headSecond = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _md.Tick += OnMdTick;
        _mgr.SessionAttached += WireSession;
        foreach (var s in _mgr.Sessions)
        {
            // Sessions attached before construction are wired here, and later ones arrive through
            // SessionAttached. A null TradeLeg result is skipped.
            WireSession(s, s.Account.Id, false);
            var trade = _mgr.TradeLeg(s.Account.Id);
            if (trade is not null) WireSession(trade, s.Account.Id, true);
        }
        _roller = new Timer(_ => Roll(), null, 1000, 1000);
        _flush = new Timer(_ => FlushIfDirty(), null, 50, 50);
    }

    private void OnMdTick(long accountId, QuoteState q) =>
        Bump($"md:{accountId}:{q.WireId}", ActivityKind.MarketData, q.Name.Length > 0 ? q.Name : q.WireId);

    private void WireSession(FixSession s, long accountId, bool isTradeLeg)
    {
        var acct = s.Account.Name;
        var legKey = $"sess:{accountId}:{(isTradeLeg ? "T" : "Q")}";
        var legLabel = acct + " · " + (isTradeLeg ? "TRADE" : "QUOTE") + " leg";
        _lanes.GetOrAdd(legKey, k => new ActivityLane(k, ActivityKind.Session, legLabel, Buckets));
        Action<FixLogEntry, FixCodec.Message> journaled = (_, _) => Bump(legKey, ActivityKind.Session, legLabel);
        Action<FixCodec.Message> report = _ => Bump($"order:{accountId}", ActivityKind.Order, acct + " · ORDERS");
        Action<SymbolInfo, DepthLevel[], DepthLevel[]> depth = (_, _, _) => Bump($"depth:{accountId}", ActivityKind.Depth, acct + " · DEPTH");
        // The handlers are built before TryAdd so the unwire action captures the same delegates.
        // TryAdd fails for a session that is already wired, so a second attach adds no duplicate
        // handlers.
        if (!_wired.TryAdd(s, () => { s.MessageJournaled -= journaled; s.ExecutionReport -= report; s.DepthTick -= depth; })) return;
        s.MessageJournaled += journaled;
        s.ExecutionReport += report;
        s.DepthTick += depth;
    }

    private void Bump(string key, ActivityKind kind, string label)
    {
        var lane = _lanes.GetOrAdd(key, k => new ActivityLane(k, kind, label, Buckets));
        // Interlocked so that concurrent handlers and the roller's reset don't lose counts.
        Interlocked.Increment(ref lane.Ring[_head]);
        Interlocked.Exchange(ref _dirty, 1);
    }

    /// <summary>Advances the head one second and clears the bucket it moves onto.</summary>
    private void Roll()
    {
        // The next bucket is zeroed before it is published as head, so bumps never add onto a
        // count from 300 seconds ago. For example, head 299 rolls to 0.
        var next = (_head + 1) % Buckets;
        foreach (var lane in _lanes.Values) Interlocked.Exchange(ref lane.Ring[next], 0);
        _headSecond = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _head = next;
        Interlocked.Exchange(ref _dirty, 1);
    }

    private void FlushIfDirty()
    {
        if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
        try { Changed?.Invoke(); } catch { }
    }

    public ActivitySnapshot Snapshot()
    {
        var head = _head;
        var headSecond = _headSecond;
        var lanes = new List<ActivityLaneSnapshot>(_lanes.Count);
        var peak = 0;
        long total = 0;
        foreach (var lane in _lanes.Values.OrderBy(l => (int)l.Kind).ThenBy(l => l.Label, StringComparer.Ordinal))
        {
            var counts = new int[Buckets];
            for (var i = 0; i < Buckets; i++)
            {
                // Reading from head + 1 gives oldest first. With head 5, counts[0] is bucket 6 and
                // the last entry, Current, is bucket 5, the one still filling.
                var v = Volatile.Read(ref lane.Ring[(head + 1 + i) % Buckets]);
                counts[i] = v;
                if (v > peak) peak = v;
                total += v;
            }
            lanes.Add(new ActivityLaneSnapshot { Key = lane.Key, Kind = lane.Kind, Label = lane.Label, Counts = counts, Current = counts[Buckets - 1] });
        }
        return new ActivitySnapshot { Lanes = lanes, Buckets = Buckets, HeadSecondUnix = headSecond, Peak = peak, Total = total };
    }

    public void Dispose()
    {
        _md.Tick -= OnMdTick;
        _mgr.SessionAttached -= WireSession;
        foreach (var unwire in _wired.Values) unwire();
        _roller.Dispose();
        _flush.Dispose();
    }
}
