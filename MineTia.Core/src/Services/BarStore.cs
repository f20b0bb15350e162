using System.Collections.Concurrent;

namespace MineTia.Core.Services;

/// <summary>
/// Candle history, built locally off the live quote stream. Ticks don't store
/// OHLC, so bars are derived from mid-price updates.
/// </summary>
public sealed class BarStore : IDisposable
{
    /// <summary>
    /// Each series keeps at most 300 closed bars plus the one forming.
    /// </summary>
    public const int Cap = 300;

    private sealed class Series
    {
        public readonly Bar[] Ring = new Bar[Cap];
        public int Count;
        public int Head;
        public Bar Forming;
        public bool HasForming;

        /// <summary>
        /// Once the ring is full, Head points at the oldest bar, which the next push overwrites.
        /// </summary>
        public void Push(Bar b)
        {
            Ring[Head] = b;
            Head = (Head + 1) % Cap;
            if (Count < Cap) Count++;
        }
    }

    private readonly MarketDataStore _md;
    private readonly ConcurrentDictionary<(long AccountId, string WireId, BarTimeframe Tf), Series> _series = new();
    /// <summary>Held while ticks are folded and while a snapshot copies a series.</summary>
    private readonly object _gate = new();

    public BarStore(MarketDataStore md)
    {
        _md = md;
        _md.Tick += OnTick;
    }

    private void OnTick(long accountId, QuoteState q)
    {
        var mid = q.Mid;
        if (mid <= 0) return;
        // A quote without a timestamp is bucketed by the local UTC clock.
        var now = q.LastUtc == default ? DateTime.UtcNow : q.LastUtc;
        lock (_gate) foreach (var tf in AllTfs) Fold(accountId, q.WireId, tf, mid, now);
    }

    private void Fold(long accountId, string wireId, BarTimeframe tf, double mid, DateTime now)
    {
        var s = _series.GetOrAdd((accountId, wireId, tf), _ => new Series());
        var start = BucketStart(now, tf);
        // A new bar starts on the first tick, on every tick of the Tick frame, and whenever a tick
        // falls in a different bucket than the forming bar.
        if (!s.HasForming || tf == BarTimeframe.Tick || s.Forming.OpenTime != start)
        {
            // Close whatever was forming, start fresh. A tick "bar" never
            // outlives its single price — it is a pure record of motion.
            if (s.HasForming) { var done = s.Forming; done.Closed = true; s.Push(done); }
            s.Forming = new Bar { OpenTime = start, O = mid, H = mid, L = mid, C = mid, Volume = 1, Closed = false };
            s.HasForming = true;
            return;
        }
        var b = s.Forming;
        b.C = mid;
        if (mid > b.H) b.H = mid;
        if (mid < b.L) b.L = mid;
        b.Volume += 1;
        s.Forming = b;
    }

    /// <summary>Start of the bucket <paramref name="utc"/> falls in. Tick frame buckets to the tick itself.</summary>
    private static DateTime BucketStart(DateTime utc, BarTimeframe tf)
    {
        var secs = tf.Seconds();
        if (secs <= 0) return utc;
        var ticks = secs * TimeSpan.TicksPerSecond;
        // Floors to a whole multiple of the frame width; M5 at 10:07:42 gives 10:05:00. The result
        // is always marked UTC.
        return new DateTime(utc.Ticks - (utc.Ticks % ticks), DateTimeKind.Utc);
    }

    public IReadOnlyList<Bar> Snapshot(long accountId, string wireId, BarTimeframe tf, int max = Cap)
    {
        if (!_series.TryGetValue((accountId, wireId, tf), out var s)) return Array.Empty<Bar>();
        var list = new List<Bar>(Math.Min(max, s.Count + 1));
        lock (_gate)
        {
            // Before the ring fills, the oldest bar sits at 0; after that, at Head.
            var start = s.Count < Cap ? 0 : s.Head;
            for (var i = 0; i < s.Count; i++) list.Add(s.Ring[(start + i) % Cap]);
            if (s.HasForming) list.Add(s.Forming);
        }
        // Trims from the front, so the newest bars, including the forming one, are kept.
        if (list.Count > max) list.RemoveRange(0, list.Count - max);
        return list;
    }

    private static readonly BarTimeframe[] AllTfs =
        { BarTimeframe.Tick, BarTimeframe.S1, BarTimeframe.S5, BarTimeframe.M1, BarTimeframe.M5, BarTimeframe.M15, BarTimeframe.H1 };

    public void Dispose() => _md.Tick -= OnTick;
}
