using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>
/// Per-symbol live TickList — every dedup'd tick with its real bid/ask, newest first.
/// <see cref="Changed"/> fires at most every 100ms, so 40+ Hz printing can't
/// flood the UI thread. UI-agnostic: consumes <see cref="MarketDataStore.OnTickHook"/>.
/// </summary>
public sealed class TapeStore : IDisposable
{
    private const int Cap = 2000;

    public event Action? Changed;

    private readonly MarketDataStore _md;
    private readonly object _gate = new();
    private readonly TapePrint[] _ring = new TapePrint[Cap];
    private long _focusAccount = -1;
    private volatile string _focusWire = "";
    private string _focusName = "";
    private int _focusDigits;
    private int _head;   // next write slot
    private int _count;
    private bool _hasSession;
    private double _prevMid;
    private double _hi, _lo;
    private long _printsInWindow;
    private long _perSec;

    private readonly System.Threading.Timer _flush;   // ≤10Hz Changed
    private readonly System.Threading.Timer _roller;  // 1Hz prints/s
    private int _dirty;

    public TapeStore(MarketDataStore md)
    {
        _md = md;
        _md.OnTickHook += OnTick;
        _flush = new System.Threading.Timer(_ => FlushIfDirty(), null, 100, 100);
        _roller = new System.Threading.Timer(_ => Roll(), null, 1000, 1000);
    }

    public bool IsFocused(long accountId, string wireId) =>
        _focusAccount == accountId && string.Equals(_focusWire, wireId, StringComparison.Ordinal);

    /// <summary>Live subscription switch: resets the ring, not the header's account/symbol.</summary>
    public void Focus(long accountId, string wireId, int digits, string name)
    {
        lock (_gate)
        {
            _focusAccount = accountId;
            _focusWire = wireId ?? "";
            _focusDigits = digits;
            _focusName = name ?? "";
            _head = 0; _count = 0;
            _hasSession = false; _prevMid = 0; _hi = 0; _lo = 0;
            _printsInWindow = 0; _perSec = 0;
        }
        MarkDirty();
    }

    public void ClearFocus()
    {
        lock (_gate)
        {
            _focusAccount = -1; _focusWire = "";
            _head = 0; _count = 0;
            _hasSession = false; _prevMid = 0; _hi = 0; _lo = 0;
            _printsInWindow = 0; _perSec = 0;
        }
        MarkDirty();
    }

    private void OnTick(long accountId, SymbolInfo sym, double bid, double ask)
    {
        if (accountId != _focusAccount ||
            !string.Equals(sym.WireId, _focusWire, StringComparison.Ordinal)) return;
        double mid = (bid + ask) / 2;
        lock (_gate)
        {
            // Re-check under the lock: Focus/ClearFocus can run between the check
            // outside it and here, and appending an old symbol's tick after its reset would
            // corrupt the session high/low (which persist in TapeSnapshot).
            if (accountId != _focusAccount ||
                !string.Equals(sym.WireId, _focusWire, StringComparison.Ordinal)) return;
            double chg = _hasSession ? mid - _prevMid : 0;
            int dir = !_hasSession ? 0 : mid > _prevMid ? +1 : mid < _prevMid ? -1 : 0;
            _ring[_head] = new TapePrint(DateTime.UtcNow, bid, ask, mid, chg, ask - bid, dir);
            _head = (_head + 1) % Cap;
            if (_count < Cap) _count++;
            if (!_hasSession) { _hi = mid; _lo = mid; _hasSession = true; }
            else { if (mid > _hi) _hi = mid; if (mid < _lo) _lo = mid; }
            _prevMid = mid;
            Interlocked.Increment(ref _printsInWindow);
        }
        MarkDirty();
    }

    /// <summary>Newest-first copy, at most <paramref name="max"/> rows (the UI renders exactly
    /// what was asked, no further truncation).</summary>
    public TapeSnapshot Snapshot(int max)
    {
        lock (_gate)
        {
            int n = Math.Min(max, _count);
            var arr = new TapePrint[n];
            for (int i = 0; i < n; i++)
                arr[i] = _ring[((_head - 1 - i) % Cap + Cap) % Cap];
            return new TapeSnapshot
            {
                Prints = arr, AccountId = _focusAccount, WireId = _focusWire,
                Name = _focusName, Digits = _focusDigits, HasSession = _hasSession,
                SessionHi = _hi, SessionLo = _lo, PerSec = (int)Interlocked.Read(ref _perSec),
                TotalCount = _count,
            };
        }
    }

    private void Roll()
    {
        Interlocked.Exchange(ref _perSec, Interlocked.Exchange(ref _printsInWindow, 0));
        MarkDirty();
    }

    private void MarkDirty() => Interlocked.Exchange(ref _dirty, 1);

    private void FlushIfDirty()
    {
        if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
        try { Changed?.Invoke(); } catch { /* never let UI failure surface on the timer thread */ }
    }

    public void Dispose()
    {
        _md.OnTickHook -= OnTick;
        _flush.Dispose();
        _roller.Dispose();
    }
}
