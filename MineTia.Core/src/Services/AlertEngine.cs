/*
 * Turns live quote updates and order status changes into logged alert events. OnQuotes compares
 * each armed rule's previous and current mid-price to detect a crossing, and OnOrders emits one
 * event per order that reaches Filled or Rejected. Fire persists each event, keeps the newest 200
 * in memory, notifies, and raises Fired and Changed. Rule edits go to the database first, then to
 * the in-memory list under _gate. Per-rule previous mids are dropped whenever a rule is saved,
 * toggled, deleted or disarmed, so the next quote only reseeds the value.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace MineTia.Core.Services;

/// <summary>
/// Evaluates alert rules against live quotes and execution reports.
/// Fires on the edge of a condition — once per crossing — so a price hovering
/// above a level doesn't spam. Rules can repeat or auto-disarm on fire.
/// </summary>
public sealed class AlertEngine : IDisposable
{
    private const int AlertLogCap = 200;

    private readonly object _gate = new();
    private readonly MarketDataStore _md;
    private readonly OrderStore _orders;
    private readonly ConfigDb _db;
    private readonly INotifier _notifier;

    /// <summary>
    /// Holds the last mid seen per rule id. A crossing needs a prior value, so a rule's first quote
    /// after a reset never fires.
    /// </summary>
    private readonly ConcurrentDictionary<long, double> _prevMid = new();
    private readonly List<AlertRule> _rules;
    private readonly List<AlertEvent> _events;
    /// <summary>
    /// Holds keys of the form ClOrdId:Status that have already alerted, so each fill or reject
    /// alerts only once.
    /// </summary>
    private readonly HashSet<string> _notifiedOrders = new();
    private int _evaluating;

    public event Action? Changed;
    public event Action<AlertEvent>? Fired;

    public AlertEngine(MarketDataStore md, OrderStore orders, ConfigDb db, INotifier notifier)
    {
        _md = md;
        _orders = orders;
        _db = db;
        _notifier = notifier;
        _rules = db.LoadAlertRules();
        _events = db.LoadAlertEvents(AlertLogCap);
        // Don't replay historical fills as new alerts on launch.
        foreach (var o in _orders.All)
            if (o.Status is OrderStatus.Filled or OrderStatus.Rejected)
                _notifiedOrders.Add(o.ClOrdId + ":" + o.Status);
        _md.Changed += OnQuotes;
        _orders.Changed += OnOrders;
    }

    public IReadOnlyList<AlertRule> Rules { get { lock (_gate) return _rules.ToArray(); } }
    public IReadOnlyList<AlertEvent> Events { get { lock (_gate) return _events.ToArray(); } }
    public int UnreadCount { get { lock (_gate) return _events.Count(e => !e.Read); } }
    public int ArmedCount { get { lock (_gate) return _rules.Count(r => r.Armed); } }

    public void SaveRule(AlertRule rule)
    {
        _db.SaveAlertRule(rule);
        lock (_gate)
        {
            var i = _rules.FindIndex(r => r.Id == rule.Id);
            // New rules go to the front, keeping the newest first; an existing id is replaced in
            // place.
            if (i >= 0) _rules[i] = rule; else _rules.Insert(0, rule);
            _prevMid.TryRemove(rule.Id, out _);
        }
        Raise();
    }

    public void DeleteRule(long id)
    {
        _db.DeleteAlertRule(id);
        lock (_gate) _rules.RemoveAll(r => r.Id == id);
        _prevMid.TryRemove(id, out _);
        Raise();
    }

    public void ToggleArmed(long id)
    {
        AlertRule? r;
        lock (_gate) r = _rules.FirstOrDefault(x => x.Id == id);
        if (r is null) return;
        // The rule object itself is flipped, so arrays already returned by Rules show the change
        // too.
        r.Armed = !r.Armed;
        _prevMid.TryRemove(id, out _);
        _db.SaveAlertRule(r);
        Raise();
    }

    public void MarkAllRead()
    {
        _db.MarkAlertEventsRead();
        lock (_gate) foreach (var e in _events) e.Read = true;
        Raise();
    }

    public void ClearHistory()
    {
        _db.ClearAlertEvents();
        lock (_gate) _events.Clear();
        Raise();
    }

    private void OnQuotes()
    {
        // Overlapping or re-entrant calls return at once instead of waiting, so a quote update
        // that arrives during evaluation is skipped, not queued.
        if (Interlocked.Exchange(ref _evaluating, 1) == 1) return;
        try
        {
            AlertRule[] armed;
            lock (_gate) armed = _rules.Where(r => r.Armed).ToArray();

            foreach (var r in armed)
            {
                var q = ResolveQuote(r);
                if (q is null) continue;
                // A one-sided quote has no real mid, so it is skipped.
                if (q.Bid <= 0 || q.Ask <= 0) continue;
                var mid = q.Mid;
                // A rule matched by symbol name is pinned to the quote's wire id and saved, so
                // later lookups use the wire id.
                if (r.WireId.Length == 0 && q.WireId.Length > 0)
                {
                    r.WireId = q.WireId;
                    _db.SaveAlertRule(r);
                }
                if (_prevMid.TryGetValue(r.Id, out var prev))
                {
                    // Fires on the edge only. For above with level 1.2000: prev 1.1999 and mid
                    // 1.2000 fires, but prev 1.2000 and mid 1.2001 does not. Any condition other
                    // than CrossesAbove is tested as below.
                    var crossed = r.Condition == AlertCondition.CrossesAbove ? prev < r.Price && mid >= r.Price
                                                                           : prev > r.Price && mid <= r.Price;
                    if (crossed) FirePrice(r, mid, q.Digits);
                }
                _prevMid[r.Id] = mid;
            }
        }
        finally { Interlocked.Exchange(ref _evaluating, 0); }
    }

    private QuoteState? ResolveQuote(AlertRule rule) =>
        rule.WireId.Length > 0
            ? _md.Get(rule.AccountId, rule.WireId)
            : _md.GetByName(rule.AccountId, rule.Symbol);

    private void FirePrice(AlertRule rule, double mid, int digits)
    {
        var dir = rule.Condition == AlertCondition.CrossesAbove ? "above" : "below";
        // Digits sets the number of decimals, with at least one: 5 digits formats 1.2 as 1.20000,
        // and 0 digits formats it as 1.2.
        var level = rule.Price.ToString("0." + new string('0', Math.Max(1, digits)), CultureInfo.InvariantCulture);
        Fire(new AlertEvent { Kind = AlertKind.Price, AccountId = rule.AccountId, Symbol = rule.Symbol, Text = $"crossed {dir} {level}", TsUtc = DateTime.UtcNow }, rule.Sound);
        // A one-shot rule disarms after firing and forgets its previous mid.
        if (!rule.Repeat)
        {
            rule.Armed = false;
            _db.SaveAlertRule(rule);
            _prevMid.TryRemove(rule.Id, out _);
        }
    }

    private void OnOrders()
    {
        var any = false;
        foreach (var o in _orders.All)
        {
            // Only the Filled and Rejected statuses alert; every other status is skipped.
            if (o.Status is not (OrderStatus.Filled or OrderStatus.Rejected)) continue;
            var key = o.ClOrdId + ":" + o.Status;
            bool isNew;
            lock (_gate) isNew = _notifiedOrders.Add(key);
            if (!isNew) continue;
            any = true;
            if (o.Status == OrderStatus.Filled)
            {
                // A fill with no average price is shown as market.
                var px = o.AvgPx > 0 ? o.AvgPx.ToString("0.#####", CultureInfo.InvariantCulture) : "market";
                Fire(new AlertEvent { Kind = AlertKind.Fill, AccountId = o.AccountId, Symbol = o.Symbol, Text = $"order FILLED · {o.Side} {o.FilledQty:0.##} @ {px}", TsUtc = DateTime.UtcNow }, sound: true);
            }
            else
            {
                var reason = string.IsNullOrWhiteSpace(o.RejectText) ? "rejected" : o.RejectText;
                Fire(new AlertEvent { Kind = AlertKind.Reject, AccountId = o.AccountId, Symbol = o.Symbol, Text = $"order REJECTED — {reason}", TsUtc = DateTime.UtcNow }, sound: true);
            }
        }
        // Fire already raises Changed for each event, and this raises it once more only if a new
        // order alert fired.
        if (any) Raise();
    }

    private void Fire(AlertEvent e, bool sound)
    {
        _db.AppendAlertEvent(e, AlertLogCap);
        lock (_gate)
        {
            _events.Insert(0, e);
            // The newest event sits at index 0, so trimming past 200 drops the oldest.
            if (_events.Count > AlertLogCap) _events.RemoveRange(AlertLogCap, _events.Count - AlertLogCap);
        }
        // Notifier and subscriber exceptions are swallowed so that one failing handler can't stop
        // the log or Changed from updating.
        try { _notifier.Notify(e, sound); } catch { }
        try { Fired?.Invoke(e); } catch { }
        Raise();
    }

    private void Raise()
    {
        try { Changed?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        _md.Changed -= OnQuotes;
        _orders.Changed -= OnOrders;
    }
}
