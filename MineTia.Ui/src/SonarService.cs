using System.Collections.Concurrent;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;

namespace MineTia.Ui;

/// <summary>
/// Turns marketdata activity into Sonar cues.
///
/// <para><b>How we hear a "tick" with no per-tick feed.</b> FIX market data is
/// conflated — the venue hands us book snapshots/incrementals, never individual
/// prints. So instead of decoding nonexistent tick messages we listen to the book
/// itself: on every <see cref="MarketDataStore.Changed"/> a change in the quote's
/// mid-price since our last sample <i>is</i> a tick. Sample gap doesn't matter —
/// what we hear is "the market in this line just moved."</para>
///
/// <para>Everything else is a genuine event and fires the moment it happens:
/// fills, rejects, session drop and recovery. Only session state transitions
/// involving <see cref="FixSessionState.LoggedOn"/> fire, and a session seen for the
/// first time fires nothing.</para>
///
/// <para><b>Throttle.</b> At most one tick per symbol per <see cref="TickThrottle"/>
/// — the first tick of a burst wins and the rest are dropped rather than deferred.
/// Trailing, rate-limited feedback reads truer on a scrolling market than a
/// backlog replayed an instant late.</para>
///
/// <para><b>Threading.</b> Cues are raised on whatever thread the event arrives on;
/// an exception thrown by a subscriber is swallowed.</para>
/// </summary>
public sealed class SonarService : IDisposable
{
    /// <summary>
    /// DateTime ticks are 100 ns each, so 140 ms is 1,400,000 ticks, the same unit as
    /// DateTime.UtcNow.Ticks in OnPaint.
    /// </summary>
    private static readonly long TickThrottle = TimeSpan.FromMilliseconds(140).Ticks;

    private readonly MarketDataStore _md;
    private readonly OrderStore _orders;
    private readonly FixSessionManager _mgr;
    private readonly AppState _state;

    /// <summary>
    /// Keyed by account as well as wire id, so the same instrument on two sessions keeps separate
    /// baselines.
    /// </summary>
    private readonly ConcurrentDictionary<(long account, string wireId), double> _lastMid = new();
    /// <summary>
    /// The gate is keyed by symbol name alone, ignoring case, so one symbol quoted on several
    /// accounts shares a single throttle window.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _tickGate = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<long, FixSessionState> _sessState = new();

    public event Action<SonarCue>? Cue;

    public SonarService(MarketDataStore md, OrderStore orders, FixSessionManager mgr, AppState state)
    {
        _md = md;
        _orders = orders;
        _mgr = mgr;
        _state = state;

        _md.Changed += OnPaint;
        _orders.ExecCaptured += OnExec;
        _mgr.Changed += OnSessions;

        // Seed the session states so sessions already known at construction don't
        // read as state changes on the first update.
        foreach (var s in _mgr.Sessions)
            _sessState[s.Account.Id] = s.State;
    }

    private void OnPaint()
    {
        if (!_state.SonarEnabled)
            return;
        var ticksOn = (_state.SonarEventMask & SonarEvents.Ticks) != 0;
        var spreadOn = (_state.SonarEventMask & SonarEvents.Spread) != 0;
        if (!ticksOn && !spreadOn)
            return;

        var now = DateTime.UtcNow.Ticks;
        foreach (var s in _mgr.Sessions)
        {
            long acct = s.Account.Id;
            foreach (var q in _md.For(acct))
            {
                double mid = q.Mid;
                if (mid <= 0)
                    continue;

                var key = (acct, q.WireId);
                double prev = _lastMid.TryGetValue(key, out double p) ? p : 0;
                // The new mid is stored before any filter, so muted, throttled or disabled ticks
                // still move the baseline. The next delta is then measured from the latest sample.
                _lastMid[key] = mid;
                if (prev <= 0)
                    continue; // first sample establishes the baseline — not a move

                double delta = mid - prev;
                // Worth hearing, not just different — sub-rounding noise in a
                // conflated feed would otherwise fire near the throttle rate.
                if (Math.Abs(delta) < prev * 1e-6 || !ticksOn)
                    continue;

                var ch = _state.SonarChannel(q.Name);
                if (ch.Muted)
                    continue;
                // A symbol never seen has gate 0, so its first qualifying tick always passes.
                long gate = _tickGate.TryGetValue(q.Name, out long g) ? g : 0;
                if (now < gate)
                    continue;
                // The window opens only when a cue fires, so ticks dropped inside it don't extend
                // it.
                _tickGate[q.Name] = now + TickThrottle;

                int dir = delta > 0 ? +1 : -1;
                // How big this tick is, relative to a 0.04% move of the price, so
                // AUDUSD and BTCUSD both read as distinct strengths rather than the
                // cheap one always pinned at 1.0 and the expensive one always at ~0.
                double strength = Math.Min(1.0, Math.Abs(delta) / (prev * 0.0004));
                Emit(new SonarCue(SonarCueKind.Tick, q.Name, dir, strength, ""));
            }
        }
    }

    private void OnExec(OrderRecord o, FixCodec.Message _, int __)
    {
        if (!_state.SonarEnabled)
            return;
        switch (o.Status)
        {
            case OrderStatus.Filled:
            case OrderStatus.PartiallyFilled:
                if ((_state.SonarEventMask & SonarEvents.Fills) != 0 && !_state.SonarChannel(o.Symbol).Muted)
                    Emit(new SonarCue(SonarCueKind.Fill, o.Symbol, 0, 0, o.Side));
                break;
            case OrderStatus.Rejected:
                if ((_state.SonarEventMask & SonarEvents.Rejects) != 0)
                    Emit(new SonarCue(SonarCueKind.Reject, o.Symbol, 0, 0, o.Side));
                break;
        }
    }

    private void OnSessions()
    {
        if (!_state.SonarEnabled)
            return;
        var dropOn = (_state.SonarEventMask & SonarEvents.Drops) != 0;
        foreach (var s in _mgr.Sessions)
        {
            long acct = s.Account.Id;
            // A session first seen here defaults to its own current state, so it compares equal
            // and fires nothing.
            var prev = _sessState.TryGetValue(acct, out var p) ? p : s.State;
            // The state is recorded even when drops are filtered out, so turning the filter on
            // later doesn't replay old transitions.
            _sessState[acct] = s.State;
            if (!dropOn || prev == s.State)
                continue;
            if (prev == FixSessionState.LoggedOn && s.State != FixSessionState.LoggedOn)
                Emit(new SonarCue(SonarCueKind.Drop, s.Account.Name, 0, 0, ""));
            else if (prev != FixSessionState.LoggedOn && s.State == FixSessionState.LoggedOn)
                Emit(new SonarCue(SonarCueKind.Recover, s.Account.Name, 0, 0, ""));
        }
    }

    private void Emit(SonarCue cue)
    {
        // Cues run on the caller's thread, and a throwing subscriber stops any later subscribers
        // in the same invocation list.
        try { Cue?.Invoke(cue); }
        catch { /* never let a consumer's exception unwind the caller */ }
    }

    public void Dispose()
    {
        _md.Changed -= OnPaint;
        _orders.ExecCaptured -= OnExec;
        _mgr.Changed -= OnSessions;
    }
}
