using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace MineTia.Core.Fix;

/// <summary>One FIX session against one account: logon, SecurityList catalog, quote and depth
/// subscriptions and order routing. A dedicated receive loop runs per session.</summary>
public sealed class FixSession : IAsyncDisposable
{
    const int LogCap = 1000;

    readonly object _gate = new();
    readonly SemaphoreSlim _writeLock = new(1, 1);
    CancellationTokenSource? _runCts;
    Task? _runTask;
    TcpClient? _client;
    NetworkStream? _stream;
    int _outSeq;
    long _lastInboundTicks = DateTime.UtcNow.Ticks;
    int _attempt;
    long _probeSentTicks;
    long _lastSendTicks;
    long _rttSentTicks;
    string _testReqId = string.Empty;
    string _rttProbeId = string.Empty;

    public FixSession(FixAccount account) => Account = account;

    public FixAccount Account { get; private set; }

    /// <summary>True for the order-routing leg of an account: after logon it does not request the
    /// SecurityList, so it neither builds a catalog nor auto-subscribes quotes.</summary>
    public bool OrdersOnly { get; set; }

    /// <summary>The account's second connection, if any. It is started and stopped together with
    /// this session.</summary>
    public FixSession? Companion { get; set; }

    public FixSessionState State { get; private set; }
    public string StateDetail { get; private set; } = string.Empty;
    public DateTime? LoggedOnUtc { get; private set; }
    public bool CatalogSynced { get; private set; }
    public int SeqIn { get; private set; }
    public int SeqOut => _outSeq;
    public long MsgsIn { get; private set; }
    public long MsgsOut { get; private set; }
    public int SubscribedCount { get { lock (_gate) return _subscribed.Count; } }

    /// <summary>Connection lifecycle counters. UnexpectedDrops counts connection attempts that had
    /// logged on before they ended; ReconnectCount counts the ones that never logged on.</summary>
    public int ReconnectCount { get; private set; }
    public int UnexpectedDrops { get; private set; }
    public int HeartbeatSec => Account.HeartbeatSec;
    public double? LastRttMs { get; private set; }

    /// <summary>UTC time of the most recent outbound message on this session; null before the
    /// first send.</summary>
    public DateTime? LastSendUtc
    {
        get
        {
            var t = Interlocked.Read(ref _lastSendTicks);
            // 0 marks that nothing has been sent yet.
            return t == 0 ? null : new DateTime(t, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while the catalog is being replaced.
    /// </summary>
    public IReadOnlyCollection<SymbolInfo> Catalog => _byWireId.Values.ToArray();
    public int CatalogCount => _byWireId.Count;
    public SymbolInfo? FindByName(string name) => _byName.TryGetValue(name, out var s) ? s : null;
    public SymbolInfo? FindByWireId(string id) => _byWireId.TryGetValue(id, out var s) ? s : null;
    public bool IsSubscribed(string wireId) { lock (_gate) return _subscribed.Contains(wireId); }

    /// <summary>Raised from the receive thread after fields update — subscribers must not block.</summary>
    public event Action? Changed;
    /// <summary>Raised from the receive thread when a SecurityList has been loaded into the catalog.</summary>
    public event Action? CatalogChanged;
    /// <summary>Raised from the receive thread on every quote update with best bid and best ask.</summary>
    public event Action<SymbolInfo, double, double>? Tick;
    /// <summary>Raised from the receive thread when a depth subscription delivers a Full Refresh (W)
    /// or an Incremental Refresh (X). Bids come best (highest) first, asks best (lowest) first, one
    /// level per price.</summary>
    public event Action<SymbolInfo, DepthLevel[], DepthLevel[]>? DepthTick;
    /// <summary>Raised from the receive thread on ExecutionReport (35=8) and OrderCancelReject (35=9).</summary>
    public event Action<FixCodec.Message>? ExecutionReport;
    /// <summary>Raised for every journaled wire message with its formatted log entry.</summary>
    public event Action<FixLogEntry>? LogAppended;
    /// <summary>Raised for every journaled wire message with the decoded body, for consumers that
    /// need more than the formatted text. Fires on the sending or receiving thread.</summary>
    public event Action<FixLogEntry, FixCodec.Message>? MessageJournaled;

    /// <summary>Persistence hook for every journaled wire message; null keeps the journal in memory only.</summary>
    public Action<FixLogEntry>? PersistLog { get; set; }
    long _mdJournaled;

    readonly ConcurrentDictionary<string, SymbolInfo> _byWireId = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, SymbolInfo> _byName = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _subscribed = new(StringComparer.Ordinal);
    readonly HashSet<string> _depthSubscribed = new(StringComparer.Ordinal);
    readonly ConcurrentQueue<FixLogEntry> _log = new();

    /// <summary>Per-symbol books built from incremental refreshes: a level is set by price and removed
    /// on a delete action.</summary>
    readonly Dictionary<string, (Dictionary<double, double> Bids, Dictionary<double, double> Asks)> _incBooks
        = new(StringComparer.Ordinal);

    /// <summary>Symbols to subscribe at logon when the mode is Manual (display names).</summary>
    public IReadOnlyList<string> ManualSymbols { get; set; } = Array.Empty<string>();

    /// <summary>Snapshot of the message journal (newest last, at most LogCap entries).</summary>
    public IReadOnlyList<FixLogEntry> LogSnapshot() => _log.ToArray();

    /// <summary>"TRADE" or "QUOTE" — which connection of an account this session implements.</summary>
    public string Leg => OrdersOnly ? "TRADE" : "QUOTE";

    /// <summary>Pre-populates the journal from persisted history, keeping at most LogCap entries.</summary>
    public void SeedLog(IEnumerable<FixLogEntry> history)
    {
        foreach (var e in history)
        {
            // The cap is applied while seeding, so only the newest LogCap history entries remain.
            _log.Enqueue(e);
            while (_log.Count > LogCap) _log.TryDequeue(out _);
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            // Start does nothing while the run task is alive. A new token source is created only
            // after the previous loop has completed.
            if (_runTask is null || _runTask.IsCompleted)
            {
                _runCts = new CancellationTokenSource();
                _attempt = 0;
                var token = _runCts.Token;
                _runTask = Task.Run(() => RunAsync(token));
            }
        }
        Companion?.Start();
    }

    public async Task StopAsync()
    {
        if (Companion is not null)
        {
            try { await Companion.StopAsync().ConfigureAwait(false); } catch { }
        }
        CancellationTokenSource? cts;
        // Taking _runCts under the lock makes a concurrent second StopAsync return at the null
        // check.
        lock (_gate) { cts = _runCts; _runCts = null; }
        if (cts is null) return;
        SetState(FixSessionState.Stopping, "disconnecting");
        // Logout is attempted with a 2 s cap before cancelling. Errors are ignored because
        // SendAsync throws when no stream is connected.
        try { await SendAsync(FixCodec.Logout, Array.Empty<(int, string)>(), CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        try { cts.Cancel(); } catch { }
        try { if (_runTask is not null) await _runTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        SetState(FixSessionState.Disconnected, "stopped");
    }

    /// <summary>Replaces the account config in place so edits take effect on the next reconnect.</summary>
    public void UpdateAccount(FixAccount account) => Account = account;

    /// <summary>True while the background run loop of this session is running.</summary>
    public bool RunLoopActive => _runTask is { IsCompleted: false };

    async Task RunAsync(CancellationToken ct)
    {
        try
        {
            var t = Thread.CurrentThread;
            // Naming is best-effort: only an unnamed thread is renamed, and any failure is
            // ignored.
            if (t.Name is null) t.Name = $"{Leg} run-loop · {Account.Name}";
        }
        catch { }
        while (!ct.IsCancellationRequested)
        {
            var wasLoggedOn = await ConnectOnceAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) break;
            // A session that had logged on and then dropped counts as an unexpected drop; one that
            // never logged on counts as a plain reconnect.
            if (wasLoggedOn) UnexpectedDrops++; else ReconnectCount++;
            _attempt++;
            var delay = _attempt <= 5 ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(30);
            // For attempts that never logged on, the previous StateDetail (for example, a connect
            // error) is kept in the message. Attempts 1–5 wait 5 s and later ones 30 s; _attempt
            // resets on logon and on Start.
            SetState(FixSessionState.Disconnected, wasLoggedOn ? $"reconnecting in {delay.TotalSeconds:0}s" : $"retry {_attempt} in {delay.TotalSeconds:0}s — {StateDetail}");
            // Cancellation during the wait ends the loop instead of throwing.
            try { await Task.Delay(delay, ct).ConfigureAwait(false); } catch { break; }
        }
        SetState(FixSessionState.Disconnected, "stopped");
    }

    /// <summary>Single connection attempt. Returns true if it logged on.</summary>
    async Task<bool> ConnectOnceAsync(CancellationToken ct)
    {
        var loggedOn = false;
        try
        {
            SetState(FixSessionState.Connecting, $"{Account.Host}:{Account.Port}");
            _client = new TcpClient { NoDelay = true };
            // 8s caps the connect so an unreachable host fails fast instead of waiting on the OS timeout.
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connectCts.CancelAfter(TimeSpan.FromSeconds(8));
                await _client.ConnectAsync(Account.Host, Account.Port, connectCts.Token).ConfigureAwait(false);
            }
            _stream = _client.GetStream();
            // The outbound sequence restarts only when the logon asks for a reset (141=Y); otherwise
            // it carries on from the last message sent.
            if (Account.ResetSeqOnLogon) _outSeq = 0;
            // Resetting the inbound time keeps the time spent disconnected from counting as idle
            // in the heartbeat loop.
            Interlocked.Exchange(ref _lastInboundTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _probeSentTicks, 0); // fresh socket — no stale probe window
            SetState(FixSessionState.LogonSent, "logon sent");
            // 98=0 declares no encryption. The password in 554 is masked by Journal.
            await SendAsync(FixCodec.Logon, new (int, string)[]
            {
                (98, "0"), (108, Account.HeartbeatSec.ToString(CultureInfo.InvariantCulture)),
                (141, Account.ResetSeqOnLogon ? "Y" : "N"),
                (553, Account.Username), (554, Account.Password),
            }, ct).ConfigureAwait(false);

            var framer = new FixCodec.Framer();
            var buf = new byte[32 * 1024];
            using var hbCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source lets this connection's heartbeat loop be stopped without
            // cancelling the whole run.
            var hbTask = Task.Run(() => HeartbeatLoopAsync(hbCts.Token), CancellationToken.None);
            Exception? loopErr = null;
            try
            {
                var stop = false;
                while (!stop && !ct.IsCancellationRequested)
                {
                    var n = await _stream.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false);
                    // A zero-byte read means the peer closed the connection. The detail set here
                    // shows up in RunAsync's retry message.
                    if (n == 0) { StateDetail = "server closed connection"; break; }
                    foreach (var m in framer.Push(buf.AsSpan(0, n)))
                    {
                        MsgsIn++;
                        // Messages without a positive sequence number leave SeqIn at the last real
                        // value.
                        if (m.SeqNum > 0) SeqIn = m.SeqNum;
                        Interlocked.Exchange(ref _lastInboundTicks, DateTime.UtcNow.Ticks);
                        // Any inbound message closes the TestRequest window, so another probe may
                        // follow after a further two periods of silence.
                        Interlocked.Exchange(ref _probeSentTicks, 0);
                        Journal(false, m.MsgType, m);
                        var keepGoing = await HandleAsync(m, ct).ConfigureAwait(false);
                        // The attempt counts as logged on if it reached LoggedOn after any handled
                        // message, even if the link later drops, so RunAsync can tell a drop after
                        // logon from a failed attempt.
                        if (State == FixSessionState.LoggedOn) loggedOn = true;
                        if (!keepGoing) { stop = true; break; }
                    }
                }
            }
            catch (Exception ex) { loopErr = ex; }
            // The heartbeat loop is cancelled and awaited before the read error is rethrown, so it
            // has finished before the finally block closes the socket and clears _stream.
            // ExceptionDispatchInfo keeps the original stack trace for the outer catch.
            hbCts.Cancel();
            try { await hbTask.ConfigureAwait(false); } catch { }
            if (loopErr is not null) ExceptionDispatchInfo.Capture(loopErr).Throw();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StateDetail = ex.Message; }
        finally
        {
            // Per-connection state is cleared on every exit path, including errors and
            // cancellation.
            LoggedOnUtc = null;
            ResetConnectionState();
            try { _client?.Close(); } catch { }
            _client = null; _stream = null;
        }
        return loggedOn;
    }

    void ResetConnectionState()
    {
        CatalogSynced = false;
        // Subscriptions and incremental books belong to one connection. After a reconnect,
        // top-of-book subscriptions are rebuilt when the next SecurityList arrives, while depth
        // subscriptions must be requested again.
        lock (_gate) { _subscribed.Clear(); _depthSubscribed.Clear(); _incBooks.Clear(); }
        RaiseChanged();
    }

    // ---------------- inbound dispatch ----------------

    /// <summary>Returns false to stop the receive loop (logout received).</summary>
    async Task<bool> HandleAsync(FixCodec.Message m, CancellationToken ct)
    {
        switch (m.MsgType)
        {
            case FixCodec.Logon: // the quote leg requests the SecurityList
                _attempt = 0;
                LoggedOnUtc = DateTime.UtcNow;
                SetState(FixSessionState.LoggedOn, "logged on");
                if (!OrdersOnly)
                    await SendAsync(FixCodec.SecurityListRequest, new (int, string)[] { (320, $"sl-{DateTime.UtcNow.Ticks}"), (559, "0") }, ct).ConfigureAwait(false);
                return true;
            case FixCodec.Logout:
                StateDetail = m.First(FixTags.Text) ?? "logout";
                return false;
            case FixCodec.TestRequest: // answered with a Heartbeat
                // The Heartbeat echoes the TestReqID (112), or sends it empty if the request had
                // none.
                await SendAsync(FixCodec.Heartbeat, new (int, string)[] { (112, m.First(112) ?? string.Empty) }, ct).ConfigureAwait(false);
                return true;
            case FixCodec.Heartbeat: // one echoing our RTT probe's TestReqID (112) completes the measurement
                var pid = m.First(112);
                if (!string.IsNullOrEmpty(pid) && pid == _rttProbeId)
                {
                    // The exchange to 0 lets only the first matching echo produce a measurement.
                    // Ticks are 100 ns, so 2,500,000 ticks / 10,000 = 250 ms.
                    var t = Interlocked.Exchange(ref _rttSentTicks, 0);
                    if (t != 0) { LastRttMs = (DateTime.UtcNow.Ticks - t) / 10_000.0; RaiseChanged(); }
                }
                return true;
            case FixCodec.SecurityList:
                HandleSecurityList(m);
                await AutoSubscribeAsync(ct).ConfigureAwait(false);
                return true;
            case FixCodec.MdSnapshot: HandleMdSnapshot(m); return true;
            case FixCodec.MdIncremental: HandleMdIncremental(m); return true;
            case FixCodec.ExecutionReport: try { ExecutionReport?.Invoke(m); } catch { } return true;
            case FixCodec.OrderCancelReject: try { ExecutionReport?.Invoke(m); } catch { } return true;
            case FixCodec.MdReject: StateDetail = $"MD reject: {m.First(FixTags.Text) ?? "?"}"; RaiseChanged(); return true;
            default: return true;
        }
    }

    void HandleSecurityList(FixCodec.Message m)
    {
        // The catalog is replaced, not merged, so a symbol missing from the new list disappears.
        _byWireId.Clear(); _byName.Clear();
        string? id = null, name = null; int digits = 0;
        void Flush()
        {
            if (id is null) return;
            var s = new SymbolInfo(id, name ?? id, digits);
            _byWireId[s.WireId] = s;
            _byName[s.Name] = s;
        }
        foreach (var (tag, value) in m.Fields)
        {
            // Each Symbol (55) starts a new entry and flushes the previous one, so 1007 and 1008
            // apply to the most recent 55. The name falls back to the wire id, and a later
            // duplicate name overwrites the earlier one, ignoring case.
            if (tag == FixTags.Symbol) { Flush(); id = value; name = null; digits = 0; }
            else if (tag == 1007) name = value;
            else if (tag == 1008) int.TryParse(value, out digits);
        }
        Flush();
        CatalogSynced = true;
        try { CatalogChanged?.Invoke(); } catch { }
        RaiseChanged();
    }

    void HandleMdSnapshot(FixCodec.Message m)
    {
        var wireId = m.First(FixTags.Symbol);
        if (wireId is null || !_byWireId.TryGetValue(wireId, out var sym)) return;
        var wantDepth = IsDepthSubscribed(wireId);
        List<DepthLevel>? bidLevels = wantDepth ? new() : null, askLevels = wantDepth ? new() : null;
        double bestBid = 0, bestAsk = 0;
        int entry = -1; double px = 0, sz = 0; bool havePx = false;

        void Commit()
        {
            if (entry >= 0 && havePx)
            {
                // A best price of 0 means none has been seen yet. For bids 1.1010 and 1.1012,
                // bestBid ends as 1.1012.
                if (entry == 0) { if (bestBid == 0 || px > bestBid) bestBid = px; bidLevels?.Add(new DepthLevel(px, sz)); }
                else { if (bestAsk == 0 || px < bestAsk) bestAsk = px; askLevels?.Add(new DepthLevel(px, sz)); }
            }
            entry = -1; havePx = false; px = 0; sz = 0;
        }
        foreach (var (tag, value) in m.Fields)
        {
            switch (tag)
            {
                // In a snapshot, each MDEntryType (269) starts an entry. Types other than 0 (bid)
                // and 1 (offer) become -1, and their price and size are ignored.
                case FixTags.MDEntryType: Commit(); entry = value == "0" ? 0 : value == "1" ? 1 : -1; break;
                case FixTags.MDEntryPx: if (entry >= 0 && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var p)) { px = p; havePx = true; } break;
                case FixTags.MDEntrySize: if (entry >= 0) double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out sz); break;
            }
        }
        Commit();
        // Tick fires for every snapshot of a catalog symbol, carrying 0 for a side with no
        // entries.
        try { Tick?.Invoke(sym, bestBid, bestAsk); } catch { }
        if (wantDepth && bidLevels is not null && askLevels is not null)
        {
            var bids = Aggregate(bidLevels, descending: true);
            var asks = Aggregate(askLevels, descending: false);
            try { DepthTick?.Invoke(sym, bids, asks); } catch { }
        }
    }

    /// <summary>Applies one Incremental Refresh to the per-symbol books of depth-subscribed symbols:
    /// New and Change set the size at a price, Delete removes the price. Each touched book is then
    /// published as a full ladder, and its best prices as a tick.</summary>
    void HandleMdIncremental(FixCodec.Message m)
    {
        string? sym = null;
        int action = -1, entry = -1; double px = 0, sz = 0; bool havePx = false;
        var touched = new HashSet<string>(StringComparer.Ordinal);

        void Commit()
        {
            // Entries for symbols outside the catalog or without a depth subscription are dropped
            // without touching any book.
            if (sym is not null && action >= 0 && entry >= 0 && havePx && _byWireId.ContainsKey(sym))
            {
                // The book is changed under the lock that an unsubscribe takes to drop it.
                lock (_gate)
                if (_depthSubscribed.Contains(sym))
                {
                    if (!_incBooks.TryGetValue(sym, out var book))
                        _incBooks[sym] = book = (new Dictionary<double, double>(), new Dictionary<double, double>());
                    var side = entry == 0 ? book.Bids : book.Asks;
                    // Action 2 (Delete) removes the price. Any other action sets the size, keyed
                    // by exact double equality of the price.
                    if (action == 2) side.Remove(px); else side[px] = sz;
                    touched.Add(sym);
                }
            }
            action = -1; entry = -1; havePx = false; px = 0; sz = 0;
        }
        foreach (var (tag, value) in m.Fields)
        {
            switch (tag)
            {
                case FixTags.Symbol: sym = value; break;
                case FixTags.MDEntryType: entry = value == "0" ? 0 : value == "1" ? 1 : -1; break;
                case FixTags.MDEntryPx: if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var p)) { px = p; havePx = true; } break;
                case FixTags.MDEntrySize: double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out sz); break;
                // In an incremental refresh, each entry starts at MDUpdateAction (279), so the
                // previous entry is committed here. Symbol is not reset by Commit, so a 55 carries
                // over to later entries that omit it.
                case FixTags.MDUpdateAction: Commit(); int.TryParse(value, out action); break;
            }
        }
        Commit();
        foreach (var wid in touched)
        {
            if (!_byWireId.TryGetValue(wid, out var info)) continue;
            DepthLevel[] bids, asks;
            // The ladder is copied under the lock that guards the book against an unsubscribe.
            lock (_gate)
            {
                if (!_incBooks.TryGetValue(wid, out var book)) continue;
                bids = book.Bids.OrderByDescending(kv => kv.Key).Select(kv => new DepthLevel(kv.Key, kv.Value)).ToArray();
                asks = book.Asks.OrderBy(kv => kv.Key).Select(kv => new DepthLevel(kv.Key, kv.Value)).ToArray();
            }
            // A tick is published only when both sides of the book still hold at least one level.
            if (bids.Length > 0 && asks.Length > 0) try { Tick?.Invoke(info, bids[0].Price, asks[0].Price); } catch { }
            try { DepthTick?.Invoke(info, bids, asks); } catch { }
        }
    }

    /// <summary>Collapses a side's entries to one level per price, summing sizes and skipping
    /// non-positive prices; bids sort descending, asks ascending.</summary>
    static DepthLevel[] Aggregate(List<DepthLevel> levels, bool descending)
    {
        if (levels.Count == 0) return Array.Empty<DepthLevel>();
        var sums = new Dictionary<double, double>();
        foreach (var l in levels)
        {
            // Sizes are summed per price. Bids 1.10×2, 1.10×3, 1.09×1 become 1.10×5, 1.09×1.
            if (l.Price <= 0) continue;
            sums[l.Price] = sums.TryGetValue(l.Price, out var s) ? s + l.Size : l.Size;
        }
        return (descending ? sums.OrderByDescending(kv => kv.Key) : sums.OrderBy(kv => kv.Key))
            .Select(kv => new DepthLevel(kv.Key, kv.Value)).ToArray();
    }

    async Task AutoSubscribeAsync(CancellationToken ct)
    {
        switch (Account.SubscribeMode)
        {
            case SubscribeMode.All:
                // All subscribes every catalog id. Modes other than All and Manual send no
                // subscription.
                await SubscribeAsync(_byWireId.Keys.ToArray(), ct).ConfigureAwait(false);
                break;
            case SubscribeMode.Manual:
                var ids = ManualWireIds();
                if (ids.Count > 0) await SubscribeAsync(ids, ct).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>Catalog wire ids for the current ManualSymbols (unknown names are ignored).</summary>
    public List<string> ManualWireIds()
    {
        var ids = new List<string>();
        foreach (var name in ManualSymbols)
            if (_byName.TryGetValue(name, out var s)) ids.Add(s.WireId);
        return ids;
    }

    /// <summary>Live top-of-book subscription (35=V), batched 300 symbols per request.</summary>
    public async Task SubscribeAsync(IReadOnlyList<string> wireIds, CancellationToken ct = default)
    {
        // When not logged on, nothing is sent and nothing is recorded as subscribed.
        if (State != FixSessionState.LoggedOn) return;
        // Accounts that accept only one symbol per market data request get one per request.
        var step = Account.MdOnePerRequest ? 1 : 300;
        // With the default step, 650 ids go out as requests of 300, 300 and 50.
        foreach (var chunk in wireIds.Chunk(step))
        {
            var body = new List<(int, string)>
            {
                (FixTags.MDReqID, $"md-{DateTime.UtcNow.Ticks}"), (FixTags.SubscriptionRequestType, "1"),
                (FixTags.MarketDepth, "1"), (FixTags.MDUpdateType, "1"), (267, "2"),
                (FixTags.MDEntryType, "0"), (FixTags.MDEntryType, "1"), (FixTags.NoRelatedSym, chunk.Length.ToString()),
            };
            foreach (var id in chunk) body.Add((FixTags.Symbol, id));
            await SendAsync(FixCodec.MarketDataRequest, body, ct).ConfigureAwait(false);
            // Ids are marked subscribed only after their request has been written.
            lock (_gate) foreach (var id in chunk) _subscribed.Add(id);
        }
        RaiseChanged();
    }

    /// <summary>Market-depth subscription (35=V, 264=<see cref="FixAccount.DepthLevels"/>) for one
    /// instrument. Accounts without depth support are skipped.</summary>
    public async Task SubscribeDepthAsync(string wireId, CancellationToken ct = default)
    {
        if (State != FixSessionState.LoggedOn || !Account.SupportsDepth) return;
        // The id is marked before sending, so a second call for the same id returns without
        // sending another request while the first is in flight.
        lock (_gate) { if (!_depthSubscribed.Add(wireId)) return; }
        // A negative DepthLevels is clamped to 0, which FIX MarketDepth (264) reads as full book.
        var levels = Account.DepthLevels < 0 ? 0 : Account.DepthLevels;
        var body = new List<(int, string)>
        {
            (FixTags.MDReqID, $"dp-{DateTime.UtcNow.Ticks}"), (FixTags.SubscriptionRequestType, "1"),
            (FixTags.MarketDepth, levels.ToString(CultureInfo.InvariantCulture)), (FixTags.MDUpdateType, "1"),
            (267, "2"), (FixTags.MDEntryType, "0"), (FixTags.MDEntryType, "1"),
            (FixTags.NoRelatedSym, "1"), (FixTags.Symbol, wireId),
        };
        // A request that fails to go out clears the mark again, so a later call can retry it.
        try { await SendAsync(FixCodec.MarketDataRequest, body, ct).ConfigureAwait(false); }
        catch { lock (_gate) _depthSubscribed.Remove(wireId); throw; }
        RaiseChanged();
    }

    /// <summary>Stops a depth subscription and drops its incremental book.</summary>
    public async Task UnsubscribeDepthAsync(string wireId, CancellationToken ct = default)
    {
        // Local state is dropped even when logged off or without depth support. The request itself
        // is only sent while logged on.
        lock (_gate) { if (!_depthSubscribed.Remove(wireId)) return; _incBooks.Remove(wireId); }
        if (State != FixSessionState.LoggedOn || !Account.SupportsDepth) return;
        var body = new List<(int, string)>
        {
            (FixTags.MDReqID, $"dp-u-{DateTime.UtcNow.Ticks}"), (FixTags.SubscriptionRequestType, "2"),
            (FixTags.MarketDepth, "0"), (FixTags.NoRelatedSym, "1"), (FixTags.Symbol, wireId),
        };
        // A failed unsubscribe send is ignored because the local state has already been removed.
        try { await SendAsync(FixCodec.MarketDataRequest, body, ct).ConfigureAwait(false); } catch { }
        RaiseChanged();
    }

    public bool IsDepthSubscribed(string wireId) { lock (_gate) return _depthSubscribed.Contains(wireId); }

    public async Task UnsubscribeAsync(IReadOnlyList<string> wireIds, CancellationToken ct = default)
    {
        if (State != FixSessionState.LoggedOn) return;
        foreach (var chunk in wireIds.Chunk(Account.MdOnePerRequest ? 1 : 300))
        {
            var body = new List<(int, string)> { (FixTags.MDReqID, $"md-u-{DateTime.UtcNow.Ticks}"), (FixTags.SubscriptionRequestType, "2"), (FixTags.NoRelatedSym, chunk.Length.ToString()) };
            foreach (var id in chunk) body.Add((FixTags.Symbol, id));
            await SendAsync(FixCodec.MarketDataRequest, body, ct).ConfigureAwait(false);
            lock (_gate) foreach (var id in chunk) _subscribed.Remove(id);
        }
        RaiseChanged();
    }

    // ---------------- trade path ----------------

    /// <summary>Optional order tags for advanced order types, added to a New Order Single:
    /// StopPx (99), ExpireTime (126, GTD only), MinQty (110), MaxFloor (111), ExecInst (18) and
    /// Text (58).</summary>
    public readonly record struct AdvancedOrderTags(
        double StopPx = 0, DateTime? ExpireTimeUtc = null,
        double MinQtyUnits = 0, double DisplayQtyUnits = 0,
        string ExecInst = "", string Text = "");

    /// <summary>Sends a NewOrderSingle (35=D); returns the ClOrdID (11) to correlate against reports.</summary>
    public async Task<string> SendOrderAsync(string wireId, string side, double units, string type, double price, string tif,
        string? positionId = null, AdvancedOrderTags adv = default, CancellationToken ct = default)
    {
        // The id is the send time to the second plus a random number from 1000 to 9998.
        var clOrdId = $"vft-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Random.Shared.Next(1000, 9999)}";
        var body = new List<(int, string)>
        {
            (FixTags.ClOrdID, clOrdId), (FixTags.Symbol, wireId),
            (FixTags.Side, side == "Sell" ? "2" : "1"),
            (FixTags.OrderQty, FixCodec.Qty(units)),
            (FixTags.OrdType, type switch { "Limit" => "2", "Stop" => "3", "StopLimit" => "4", _ => "1" }),
            (FixTags.TimeInForce, tif switch { "IOC" => "3", "FOK" => "4", "DAY" => "0", "GTD" => "6", _ => "1" }),
            (FixTags.TransactTime, FixCodec.FixTimeUtc(DateTime.UtcNow)),
        };
        // StopPx takes adv.StopPx when set, otherwise the order price.
        if (type is "Stop" or "StopLimit") body.Add((FixTags.StopPx, FixCodec.Px(adv.StopPx > 0 ? adv.StopPx : price)));
        if (type is "Limit" or "StopLimit") body.Add((FixTags.Price, FixCodec.Px(price)));
        // A GTD order without ExpireTimeUtc is sent without tag 126.
        if (tif == "GTD" && adv.ExpireTimeUtc.HasValue) body.Add((FixTags.ExpireTime, FixCodec.FixTimeUtc(adv.ExpireTimeUtc.Value)));
        if (adv.MinQtyUnits > 0) body.Add((FixTags.MinQty, FixCodec.Qty(adv.MinQtyUnits)));
        if (adv.DisplayQtyUnits > 0) body.Add((FixTags.MaxFloor, FixCodec.Qty(adv.DisplayQtyUnits)));
        if (!string.IsNullOrEmpty(adv.ExecInst)) body.Add((FixTags.ExecInst, adv.ExecInst));
        if (!string.IsNullOrEmpty(positionId)) body.Add((FixTags.PosMaintRptID, positionId));
        if (!string.IsNullOrEmpty(adv.Text)) body.Add((FixTags.Text, adv.Text));
        await SendAsync(FixCodec.NewOrderSingle, body, ct).ConfigureAwait(false);
        return clOrdId;
    }

    public Task CancelOrderAsync(string clOrdId, string ticket, CancellationToken ct = default)
    {
        // The cancel request gets its own ClOrdID, and the order being cancelled goes in
        // OrigClOrdID.
        var body = new List<(int, string)> { (FixTags.ClOrdID, $"cx-{DateTime.UtcNow.Ticks}"), (FixTags.OrigClOrdID, clOrdId) };
        // An empty ticket or "0" is treated as having no OrderID.
        if (!string.IsNullOrEmpty(ticket) && ticket != "0") body.Add((FixTags.OrderID, ticket));
        body.Add((FixTags.TransactTime, FixCodec.FixTimeUtc(DateTime.UtcNow)));
        return SendAsync(FixCodec.OrderCancelRequest, body, ct);
    }

    /// <summary>Round-trip probe: sends a TestRequest whose Heartbeat echo sets <see cref="LastRttMs"/>.
    /// While a probe is outstanding, no new one is sent for 5 seconds.</summary>
    public async Task PingRttAsync(CancellationToken ct = default)
    {
        if (State != FixSessionState.LoggedOn) return;
        var sent = Interlocked.Read(ref _rttSentTicks);
        // While a probe is under 5 s old no new one is sent. After that a new id replaces
        // _rttProbeId, so a late echo of the older probe no longer matches.
        if (sent != 0 && DateTime.UtcNow.Ticks - sent < TimeSpan.FromSeconds(5).Ticks) return;
        _rttProbeId = $"vft-rtt-{DateTime.UtcNow.Ticks}";
        Interlocked.Exchange(ref _rttSentTicks, DateTime.UtcNow.Ticks);
        try
        {
            await SendAsync(FixCodec.TestRequest, new (int, string)[] { (112, _rttProbeId) }, ct).ConfigureAwait(false);
        }
        catch
        {
            // Clearing the send time on failure keeps the 5 s guard from holding back the next
            // probe.
            Interlocked.Exchange(ref _rttSentTicks, 0);
        }
    }

    /// <summary>Heartbeat keepalive and idle-link detection: a Heartbeat every period, a TestRequest
    /// after two periods of inbound silence, and a forced reconnect after three.</summary>
    async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            var t = Thread.CurrentThread;
            if (t.Name is null) t.Name = $"{Leg} heartbeat loop · {Account.Name}";
        }
        catch { }
        // The period has a floor of 5 s. With HeartbeatSec 30, a TestRequest goes out after more
        // than 60 s of silence and a reconnect after more than 90 s. Checks run only once per
        // period, so detection can lag by up to one period.
        var period = TimeSpan.FromSeconds(Math.Max(5, Account.HeartbeatSec));
        TimeSpan Idle() => DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastInboundTicks), DateTimeKind.Utc);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(period, ct).ConfigureAwait(false);
                if (State != FixSessionState.LoggedOn)
                {
                    // A logon left unanswered for more than three periods closes the socket, so
                    // RunAsync tries again.
                    if (State == FixSessionState.LogonSent && Idle() > 3 * period)
                    { StateDetail = "no answer to logon — reconnecting"; try { _client?.Close(); } catch { } break; }
                    continue;
                }
                // A Heartbeat goes out every period regardless of other outbound traffic.
                await SendAsync(FixCodec.Heartbeat, Array.Empty<(int, string)>(), ct).ConfigureAwait(false);
                var idle = Idle();
                if (idle > 3 * period)
                {
                    StateDetail = $"no inbound for {idle.TotalSeconds:0}s — reconnecting";
                    // Closing the client makes the pending ReadAsync in ConnectOnceAsync fail,
                    // which ends this attempt and lets RunAsync reconnect.
                    try { _client?.Close(); } catch { }
                    break;
                }
                // Only one TestRequest outstanding at a time; any inbound message clears it.
                if (idle > 2 * period && Interlocked.Read(ref _probeSentTicks) == 0)
                {
                    Interlocked.Exchange(ref _probeSentTicks, DateTime.UtcNow.Ticks);
                    _testReqId = $"vft-ka-{DateTime.UtcNow.Ticks}";
                    await SendAsync(FixCodec.TestRequest, new (int, string)[] { (112, _testReqId) }, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    // ---------------- wire plumbing ----------------

    async Task SendAsync(string msgType, IReadOnlyList<(int Tag, string Value)> body, CancellationToken ct)
    {
        // The stream is read before taking the lock. When disconnected this throws, and callers
        // such as StopAsync ignore it.
        var stream = _stream ?? throw new InvalidOperationException("not connected");
        byte[] bytes;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The sequence number is taken inside the write lock, so numbers reach the wire in
            // increasing order. It is pre-incremented, so the first message of a connection
            // carries 1.
            var seq = Interlocked.Increment(ref _outSeq);
            bytes = FixCodec.Encode(msgType, Account.EffectiveSenderCompId, Account.TargetCompId, seq, body,
                null, Account.SenderSubId, Account.TargetSubId);
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            MsgsOut++;
            Interlocked.Exchange(ref _lastSendTicks, DateTime.UtcNow.Ticks);
        }
        finally { _writeLock.Release(); }
        // The encoded bytes are parsed back, so the journal shows exactly what went on the wire.
        // Journaling happens after the write lock is released.
        Journal(true, msgType, FixCodec.Parse(bytes));
    }

    void Journal(bool outbound, string msgType, FixCodec.Message m)
    {
        // Full-refresh snapshots journal only the first and then every 500th.
        if (msgType == FixCodec.MdSnapshot && Interlocked.Increment(ref _mdJournaled) % 500 != 1)
            return;
        // Heartbeats and TestRequests are flagged as admin entries.
        var isAdmin = msgType is FixCodec.Heartbeat or FixCodec.TestRequest;
        // Order-related types keep up to 40 fields in the text, all others 14.
        var dump = msgType is FixCodec.NewOrderSingle or FixCodec.ExecutionReport or FixCodec.OrderCancelRequest
            or FixCodec.OrderCancelReject or FixCodec.Reject or FixCodec.BusinessReject ? 40 : 14;
        // Header/trailer tags stay out of the text; the password is masked.
        var text = string.Join(' ', m.Fields
            .Where(f => f.Tag is not (8 or 9 or 10 or 49 or 52 or 56))
            .Take(dump).Select(f => f.Tag == 554 ? "554=***" : $"{f.Tag}={f.Value}"));
        var entry = new FixLogEntry(DateTime.UtcNow, outbound, msgType, text, isAdmin);
        _log.Enqueue(entry);
        while (_log.Count > LogCap) _log.TryDequeue(out _);
        try { PersistLog?.Invoke(entry); } catch { }
        try { LogAppended?.Invoke(entry); } catch { }
        try { MessageJournaled?.Invoke(entry, m); } catch { }
    }

    void SetState(FixSessionState s, string detail)
    {
        State = s;
        StateDetail = detail;
        RaiseChanged();
    }

    void RaiseChanged() { try { Changed?.Invoke(); } catch { } }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
