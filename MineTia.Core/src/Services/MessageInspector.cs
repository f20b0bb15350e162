using System.Collections.Concurrent;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>FIX wire journal aggregated across all concurrent accounts: per-MsgType tabs (each tab
/// only ever holds its own message type, 1,000 message rolling window) plus an "All" synthetic
/// tab with the same cap. Bounded memory by construction; no WPF types, no per-field resolution
/// (raw tag=value string comes from FixSession.MessageJournaled). State survives view
/// dispose/re-attach - it's a plain singleton.</summary>
public sealed class MessageInspectorService : IDisposable
{
    private readonly FixSessionManager _mgr;
    private readonly ConfigDb _db;
    /// <summary>
    /// The key "*" is the synthetic All tab.
    /// </summary>
    private readonly ConcurrentDictionary<string, MsgTypeWindow> _windows = new(StringComparer.Ordinal);
    /// <summary>
    /// Each hooked session with its handler. It keeps a session from being hooked twice when
    /// WireSessions reruns, and lets Dispose unhook it.
    /// </summary>
    private readonly ConcurrentDictionary<FixSession, Action<FixLogEntry, FixCodec.Message>> _hooked = new();
    private readonly Timer _flush;
    private int _dirty;
    private static readonly IReadOnlyDictionary<int, string> EmptyFields = new Dictionary<int, string>(0);

    public MessageInspectorService(FixSessionManager mgr, ConfigDb db)
    {
        _mgr = mgr; _db = db;
        // Seeding runs before live hooks, so history sits ahead of live rows and is evicted first.
        SeedFromDisk();
        WireSessions();
        // The manager raises Changed often; repeated rewiring is cheap because Hook skips sessions
        // it already holds.
        _mgr.Changed += WireSessions;
        // One coalesced UI-notify tick rather than one Changed fire per message - the journal
        // can move 20-50/s during a resync burst and the View marshals onto the UI thread.
        _flush = new Timer(_ => FlushIfDirty(), null, 50, 50);
    }

    public event Action? Changed;

    /// <summary>Tab captions: the fixed OSM FIX 4.2 subset, then anything else seen (a broker
    /// addendum to the data dictionary) in first-seen order. Never empty - the fixed tabs are
    /// always present so the strip renders before the first message lands.</summary>
    public IReadOnlyList<string> TabTypes()
    {
        var ordered = new List<string>(FixTagSchema.TabOrder);
        foreach (var mt in _windows.Keys)
            if (mt != "*" && !ordered.Contains(mt)) ordered.Add(mt);
        return ordered;
    }

    public int CountFor(string msgType) => _windows.TryGetValue(msgType, out var w) ? w.Count : 0;

    /// <summary>Newest-first snapshot of one message-type tab for visible-row materialization.</summary>
    public IReadOnlyList<AccountFixLogEntry> Rows(string msgType)
    {
        if (!_windows.TryGetValue(msgType, out var w)) return Array.Empty<AccountFixLogEntry>();
        var snap = w.Snapshot();
        // Sorted by timestamp rather than queue order, because seeded and live rows are
        // interleaved by type.
        Array.Sort(snap, (a, b) => b.Utc.CompareTo(a.Utc));
        return snap;
    }

    public int TotalCount()
    {
        int sum = 0;
        // "*" is skipped because it duplicates every entry.
        foreach (var kv in _windows) if (kv.Key != "*") sum += kv.Value.Count;
        return sum;
    }

    private MsgTypeWindow Window(string msgType)
        => _windows.GetOrAdd(msgType, mt => new MsgTypeWindow(mt));

    // ---- wiring ---------------------------------------------------------------------------

    private void WireSessions()
    {
        foreach (var s in _mgr.Sessions)
        {
            Hook(s);
            var companion = s.Companion;
            if (companion != null) Hook(companion);
        }
    }

    private void Hook(FixSession s)
    {
        Action<FixLogEntry, FixCodec.Message> handler = (e, m) => OnJournaled(s, e, m);
        if (!_hooked.TryAdd(s, handler)) return;   // each new session is wired exactly once
        s.MessageJournaled += handler;
    }

    private void OnJournaled(FixSession s, FixLogEntry e, FixCodec.Message m)
    {
        var columns = FixTagSchema.For(e.MsgType);
        IReadOnlyDictionary<int, string> fields;
        // Types with no schema columns share one empty dictionary instead of allocating per
        // message.
        if (columns.Count == 0) fields = EmptyFields;
        else
        {
            var dict = new Dictionary<int, string>(columns.Count);
            foreach (var c in columns)
            {
                var v = m.First(c.Tag);
                // Credential tags are masked before storage, and absent tags are left out of the
                // dictionary.
                if (v != null) dict[c.Tag] = FixTagSchema.IsCredential(c.Tag) ? "***" : v;
            }
            fields = dict;
        }
        var entry = new AccountFixLogEntry(s.Account.Id, s.Account.Name, s.Leg, m.SeqNum, e.Utc,
                                           e.Outbound, e.MsgType, e.Preview, e.IsAdmin, fields);
        Window(e.MsgType).Add(entry);
        Window("*").Add(entry);
        Interlocked.Exchange(ref _dirty, 1);
    }

    private void SeedFromDisk()
    {
        // Daemon parity: seed each tab from the persisted journal (tail 1,000 per MsgType),
        // so the inspector survives a restart. Preview/IsAdmin here are the sanitized form
        // (*** over credentials) that was persisted - enough for column population + admin tint.
        foreach (var mt in FixTagSchema.TabOrder)
        {
            List<(long accountId, string leg, FixLogEntry entry)> rows;
            // A load failure skips only this message type's tab.
            try { rows = _db.LoadLogByType(mt, MsgTypeWindow.Cap); }
            catch { continue; }
            var columns = FixTagSchema.For(mt);
            foreach (var (accountId, leg, e) in rows)
            {
                var dict = new Dictionary<int, string>(columns.Count);
                foreach (var c in columns)
                    if (ParsePreview(e.Preview).TryGetValue(c.Tag, out var v))
                        dict[c.Tag] = FixTagSchema.IsCredential(c.Tag) ? "***" : v;
                // The sequence number comes from tag 34 in the preview; if it is missing or not
                // numeric, 0 is used.
                var seq = ParsePreview(e.Preview).TryGetValue(34, out var seqStr) && int.TryParse(seqStr, out var s) ? s : 0;
                // Accounts that no longer have a session are shown as "acct" plus the id.
                var name = _mgr.Get(accountId)?.Account.Name ?? $"acct {accountId}";
                var entry = new AccountFixLogEntry(accountId, name, leg, seq, e.Utc,
                                                   e.Outbound, e.MsgType, e.Preview, e.IsAdmin, dict);
                Window(mt).Add(entry);
                // The All tab shares the 1,000 cap. Seeding five full types in turn leaves it
                // holding only the last type's rows.
                Window("*").Add(entry);
            }
        }
    }

    /// <summary>tag=value whitespace-split lookup - only fires for seed rows (live rows come
    /// from FixCodec.Message), so the Split/Substring allocations sit outside any hot path.</summary>
    private static Dictionary<int, string> ParsePreview(string? preview)
    {
        var d = new Dictionary<int, string>();
        if (string.IsNullOrEmpty(preview)) return d;
        foreach (var tok in preview.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = tok.IndexOf('=');
            // Tokens without "=" or starting with it are skipped. The value is everything after
            // the first "=", and a repeated tag keeps its last value.
            if (eq > 0 && int.TryParse(tok.AsSpan(0, eq), out var tag)) d[tag] = tok.Substring(eq + 1);
        }
        return d;
    }

    // ---- coalesced notify -----------------------------------------------------------------

    private void FlushIfDirty()
    {
        if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
        try { Changed?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        _mgr.Changed -= WireSessions;
        foreach (var (s, handler) in _hooked) s.MessageJournaled -= handler;
        _flush.Dispose();
    }
}

/// <summary>Rolling per-MsgType window. Kept separate from MessageInspectorService so the
/// cap + ring behavior is unit-testable without WPF.</summary>
public sealed class MsgTypeWindow
{
    public const int Cap = 1000;
    private readonly object _gate = new();
    private readonly Queue<AccountFixLogEntry> _q = new();

    public MsgTypeWindow(string msgType) => MsgType = msgType;
    public string MsgType { get; }

    public int Count { get { lock (_gate) return _q.Count; } }

    public void Add(AccountFixLogEntry e)
    {
        // Count never exceeds Cap, and the oldest added entry is dropped first.
        lock (_gate) { _q.Enqueue(e); while (_q.Count > Cap) _q.Dequeue(); }
    }

    /// <summary>
    /// Copied under the lock so callers can sort the result without holding it.
    /// </summary>
    public AccountFixLogEntry[] Snapshot() { lock (_gate) return _q.ToArray(); }
}
