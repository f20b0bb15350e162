namespace MineTia.Core.Services;

/// <summary>One account's session health: both legs' state, counters and round-trip latency.</summary>
public sealed record SessionHealth(
    long AccountId, string AccountName, FixSessionState QuoteState, FixSessionState TradeState, bool HasTrade,
    DateTime? LoggedOnUtc, int? NextHbSec, int SeqIn, int SeqOut, int MsgsPerSec, int Reconnects, int Drops,
    int HeartbeatSec, double? RttMs, IReadOnlyList<double> Spark);

/// <summary>All sessions at a glance: legs up, total, mean round trip, unexpected drops.</summary>
public readonly record struct SessionHealthAggregate(int Up, int Total, double? RttMs, int Alerts);

/// <summary>
/// Samples every account's sessions once a second into <see cref="Snapshot"/>: state of the quote and
/// trade legs, uptime, next heartbeat (from the last send), sequence numbers, messages per second,
/// reconnects and drops. Every five seconds it times a TestRequest/Heartbeat round trip on each
/// logged-on quote leg; the last 30 round trips make the sparkline.
/// </summary>
public sealed class SessionHealthService : IDisposable
{
    const int SparkLength = 30;
    readonly FixSessionManager _mgr;
    readonly Timer _timer;
    readonly Dictionary<long, (long Msgs, List<double> Spark, double? LastRtt)> _state = [];
    int _ticks;

    public SessionHealthService(FixSessionManager mgr)
    {
        _mgr = mgr;
        _timer = new Timer(_ => Sample(), null, 0, 1000);
    }

    public event Action? Changed;

    public IReadOnlyList<SessionHealth> Snapshot { get; private set; } = [];

    public SessionHealthAggregate Aggregate
    {
        get
        {
            var rows = Snapshot;
            var rtts = rows.Where(h => h.QuoteState == FixSessionState.LoggedOn && h.RttMs is not null).Select(h => h.RttMs!.Value).ToList();
            return new(rows.Count(h => h.QuoteState == FixSessionState.LoggedOn), rows.Count,
                rtts.Count > 0 ? rtts.Average() : null, rows.Sum(h => h.Drops));
        }
    }

    void Sample()
    {
        var ping = _ticks++ % 5 == 0;
        var rows = new List<SessionHealth>();
        lock (_state)
        {
            foreach (var s in _mgr.Sessions)
            {
                var id = s.Account.Id;
                var trade = _mgr.TradeLeg(id);
                var msgs = s.MsgsIn + s.MsgsOut + (trade is null ? 0 : trade.MsgsIn + trade.MsgsOut);
                var st = _state.TryGetValue(id, out var prev) ? prev : (msgs, new List<double>(), null);
                if (s.LastRttMs is double rtt && rtt != st.LastRtt)
                {
                    st.Spark.Add(rtt);
                    if (st.Spark.Count > SparkLength) st.Spark.RemoveAt(0);
                }
                var period = Math.Max(5, s.HeartbeatSec);
                int? nextHb = s.State == FixSessionState.LoggedOn && s.LastSendUtc is { } sent
                    ? Math.Max(0, period - (int)(DateTime.UtcNow - sent).TotalSeconds) : null;
                rows.Add(new SessionHealth(id, s.Account.Name, s.State, trade?.State ?? FixSessionState.Disconnected,
                    trade is not null, s.LoggedOnUtc, nextHb, s.SeqIn, s.SeqOut, (int)Math.Max(0, msgs - st.Msgs),
                    s.ReconnectCount + (trade?.ReconnectCount ?? 0), s.UnexpectedDrops + (trade?.UnexpectedDrops ?? 0),
                    s.HeartbeatSec, s.LastRttMs, st.Spark.ToArray()));
                _state[id] = (msgs, st.Spark, s.LastRttMs);
                if (ping && s.State == FixSessionState.LoggedOn) _ = s.PingRttAsync();
            }
        }
        Snapshot = rows;
        try { Changed?.Invoke(); } catch { }
    }

    public void Dispose() => _timer.Dispose();
}
