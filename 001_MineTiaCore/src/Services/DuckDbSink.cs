using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;
using DuckDB.NET.Data;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>
/// Embedded columnar store (DuckDB): a record of every quote tick, order event and
/// execution report as the app sees, plus a read-only SQL console over it.
///
/// Writes are decoupled from the FIX threads: producers enqueue rows; one background timer drains
/// the queues into batched columnar INSERTs through a DuckDBAppender (much cheaper than per-row
/// INSERT for high-rate ticks).
/// A periodic retention pass rolls old ticks up into 1-minute OHLC bars (kept forever, tiny) and drops
/// raw ticks past RetentionDays. Queries run with a hard row cap and timeout so the UI can never be
/// left dragging raw history over the wire.
/// </summary>
public sealed class DuckDbSink : IDisposable
{
    public string DbPath { get; }
    public bool Enabled { get; private set; }
    public string? InitError { get; private set; }

    // Unbounded in memory is not an option over days (a busy tick stream is ~100k+/min), so when the
    // queue is over cap new ticks are dropped: the table prefix stays a true, contiguous record and
    // the backlog shows up in Pending. Order & execution queues are low volume and capped generously.
    private readonly ConcurrentQueue<TickRow> _ticks = new();
    private readonly ConcurrentQueue<OrderRow> _orders = new();
    private readonly ConcurrentQueue<ExecRow> _execs = new();
    /// <summary>
    /// At roughly 100k ticks a minute, 250k rows is about two and a half minutes of backlog before
    /// shedding starts.
    /// </summary>
    private const int TickQueueCap = 250_000;
    private const int MetaQueueCap = 50_000;
    /// <summary>
    /// Kept separately from _ticks.Count so the producer check and Stats() read one interlocked int
    /// instead of counting the concurrent queue.
    /// </summary>
    private int _pendingTicks;
    private readonly object _dbLock = new();     // single writer connection + appender -> serialise flushes
    private DuckDBConnection? _con;
    private System.Threading.Timer? _drain, _retention;

    public int RetentionDays { get; set; } = 7;       // raw ticks kept this long; older roll to M1 bars
    public int DefaultRowCap { get; set; } = 1000;
    public int QueryTimeoutMs { get; set; } = 4000;

    // stats
    private long _rowsPersisted, _ticksPersisted, _ordersPersisted, _execsPersisted, _rowsAtLastSample;
    /// <summary>
    /// The drain timer can fire late or overlap under load, so the rate divides by the real time
    /// elapsed since the last sample.
    /// </summary>
    private DateTime _lastSampleUtc = DateTime.UtcNow;   // rate denominator must be this, not a fixed cadence
    private int _rate, _lastBatch;
    private DateTime _lastFlushUtc;

    /// <summary>
    /// If the store fails to open, the sink stays disabled with InitError set and no timers start.
    /// The event handlers are still attached and return at once.
    /// </summary>
    public DuckDbSink(MarketDataStore md, OrderStore orders, string? dbPath = null)
    {
        DbPath = dbPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        "MineTia", "viitrader.duckdb");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
            _con = new DuckDBConnection("Data Source=" + DbPath);
            _con.Open();
            CreateSchema();
            Enabled = true;
        }
        catch (Exception ex)
        {
            InitError = ex.Message;
            Enabled = false;
            try { _con?.Dispose(); } catch { }
            _con = null;
        }

        // Handlers are attached after Enabled is decided, so a failed open never enqueues rows.
        md.Tick += OnTick;
        orders.ExecCaptured += OnExec;
        if (Enabled)
        {
            // Drains every 500 ms. Retention first runs 5 minutes after startup, then every 6
            // hours.
            _drain = new System.Threading.Timer(_ => DrainSafe(), null, 500, 500);
            _retention = new System.Threading.Timer(_ => RetentionSafe(),
                null, TimeSpan.FromMinutes(5), TimeSpan.FromHours(6));
        }
    }

    private void CreateSchema()
    {
        Exec(@"CREATE TABLE IF NOT EXISTS ticks (
  ts TIMESTAMP, account_id BIGINT, wire_id VARCHAR, symbol VARCHAR,
  bid DOUBLE, ask DOUBLE, mid DOUBLE, digits INTEGER);
CREATE TABLE IF NOT EXISTS orders (
  ts TIMESTAMP, cl_ord_id VARCHAR, account_id BIGINT, account VARCHAR, symbol VARCHAR, wire_id VARCHAR,
  side VARCHAR, type VARCHAR, tif VARCHAR, status VARCHAR, ticket VARCHAR, position_id VARCHAR,
  reject_text VARCHAR, qty_units DOUBLE, price DOUBLE, filled_units DOUBLE, avg_px DOUBLE);
CREATE TABLE IF NOT EXISTS executions (
  ts TIMESTAMP, exec_id VARCHAR, cl_ord_id VARCHAR, ticket VARCHAR, account_id BIGINT, symbol VARCHAR,
  wire_id VARCHAR, side VARCHAR, exec_type VARCHAR, status VARCHAR, last_qty_units DOUBLE, last_px DOUBLE,
  cum_qty_units DOUBLE, leaves_units DOUBLE, avg_px DOUBLE);
CREATE TABLE IF NOT EXISTS tick_bars (
  bucket TIMESTAMP, account_id BIGINT, symbol VARCHAR, o DOUBLE, h DOUBLE, l DOUBLE, c DOUBLE, ticks BIGINT);");
    }

    // ------------------------------------------------------------- producers (any thread) --

    private void OnTick(long accountId, QuoteState q)
    {
        if (!Enabled) return;
        // The check and the increment are not atomic, so concurrent producers can overshoot the
        // cap by a few rows. The bound is approximate.
        if (Volatile.Read(ref _pendingTicks) >= TickQueueCap) return;   // shed, see cap note above
        Interlocked.Increment(ref _pendingTicks);
        _ticks.Enqueue(new TickRow(q.LastUtc, accountId, q.WireId, q.Name, q.Bid, q.Ask, q.Mid, q.Digits));
    }

    private void OnExec(OrderRecord o, FixCodec.Message m, int digits)
    {
        if (!Enabled) return;
        // Lots are converted to units with the contract size for the symbol's digits. For example,
        // 0.5 lots at a contract size of 100000 is 50000 units.
        double contract = FixCodec.ContractSizeForDigits(digits);
        if (_orders.Count < MetaQueueCap)
            _orders.Enqueue(new OrderRow(o.UpdatedUtc, o.ClOrdId, o.AccountId, o.AccountName, o.Symbol,
                o.WireId, o.Side, o.Type, o.Tif, o.Status.ToString(), o.Ticket, o.PositionId, o.RejectText,
                o.Qty * contract, o.Price, o.FilledQty * contract, o.AvgPx));
        // Uses FIX ExecType (150), falls back to OrdStatus (39), then to empty. Tag 151 below is
        // LeavesQty.
        string execType = m.First(150) ?? m.First(39) ?? "";
        double last = m.Double(FixCodec.Tag.LastQty);
        // A report is recorded as an execution when it has a positive LastQty or one of these
        // status codes. Other order events go only to the orders table.
        bool hasFill = last > 0 || execType == "F" || execType == "2" || execType == "8" || execType == "4";
        if (hasFill && _execs.Count < MetaQueueCap)
            _execs.Enqueue(new ExecRow(o.UpdatedUtc, m.First(FixCodec.Tag.ExecID) ?? "", o.ClOrdId,
                o.Ticket, o.AccountId, o.Symbol, m.First(FixCodec.Tag.Symbol) ?? o.WireId, o.Side,
                execType, o.Status.ToString(), last, m.Double(FixCodec.Tag.LastPx),
                m.Double(FixCodec.Tag.CumQty), m.Double(151), m.Double(FixCodec.Tag.AvgPx, o.AvgPx)));
    }

    // ------------------------------------------------------------- background drain ---------

    private void DrainSafe() { try { Drain(); } catch { } }

    private void Drain()
    {
        if (!Enabled || _con == null) return;
        int batch = 0;
        lock (_dbLock)
        {
            // ticks first (highest volume)
            if (!_ticks.IsEmpty)
            {
                using var ap = _con.CreateAppender("ticks");
                int n = 0;
                // At most 20000 ticks per pass bounds how long the lock is held. At 500 ms that
                // drains up to about 40k ticks a second. Order and execution queues are drained
                // fully.
                while (n < 20000 && _ticks.TryDequeue(out var r))
                {
                    // Decremented per row dequeued, so Pending tracks what is still waiting in the
                    // queue.
                    Interlocked.Decrement(ref _pendingTicks);
                    ap.CreateRow().AppendValue(r.TsUtc).AppendValue(r.AccountId).AppendValue(r.WireId)
                      .AppendValue(r.Symbol).AppendValue(r.Bid).AppendValue(r.Ask).AppendValue(r.Mid)
                      .AppendValue(r.Digits).EndRow();
                    n++; _ticksPersisted++; batch++;
                }
            }
            if (!_orders.IsEmpty)
            {
                using var ap = _con.CreateAppender("orders");
                while (_orders.TryDequeue(out var r))
                {
                    ap.CreateRow().AppendValue(r.TsUtc).AppendValue(r.ClOrdId).AppendValue(r.AccountId)
                      .AppendValue(r.AccountName).AppendValue(r.Symbol).AppendValue(r.WireId)
                      .AppendValue(r.Side).AppendValue(r.Type).AppendValue(r.Tif)
                      .AppendValue(r.Status).AppendValue(r.Ticket).AppendValue(r.PositionId)
                      .AppendValue(r.RejectText).AppendValue(r.QtyUnits).AppendValue(r.Price)
                      .AppendValue(r.FilledUnits).AppendValue(r.AvgPx).EndRow();
                    batch++; _ordersPersisted++;
                }
            }
            if (!_execs.IsEmpty)
            {
                using var ap = _con.CreateAppender("executions");
                while (_execs.TryDequeue(out var r))
                {
                    ap.CreateRow().AppendValue(r.TsUtc).AppendValue(r.ExecId).AppendValue(r.ClOrdId)
                      .AppendValue(r.Ticket).AppendValue(r.AccountId).AppendValue(r.Symbol)
                      .AppendValue(r.WireId).AppendValue(r.Side).AppendValue(r.ExecType)
                      .AppendValue(r.Status).AppendValue(r.LastQtyUnits).AppendValue(r.LastPx)
                      .AppendValue(r.CumQtyUnits).AppendValue(r.LeavesUnits).AppendValue(r.AvgPx).EndRow();
                    batch++; _execsPersisted++;
                }
            }
        }
        // Stats fields are written outside the lock. Drain can also run from Dispose while a timer
        // callback is in flight.
        if (batch > 0)
        {
            _rowsPersisted += batch; _lastBatch = batch; _lastFlushUtc = DateTime.UtcNow;
        }
        var now = DateTime.UtcNow;
        double dt = (now - _lastSampleUtc).TotalSeconds;
        // Samples no more often than about every 450 ms, so a short gap can't inflate the rate.
        if (dt >= 0.45)
        {
            _rate = (int)Math.Round((_rowsPersisted - _rowsAtLastSample) / dt);
            _rowsAtLastSample = _rowsPersisted;
            _lastSampleUtc = now;
        }
    }

    private void RetentionSafe() { try { Retention(); } catch { } }

    /// <summary>Roll raw ticks past retention into 1-minute bars, then drop the raw ticks.</summary>
    private void Retention()
    {
        // A RetentionDays of zero or less turns off both the roll-up and the delete, so raw ticks
        // are kept indefinitely.
        if (!Enabled || _con == null || RetentionDays <= 0) return;
        // The insert and the delete share one lock hold and the same cutoff expression, so the
        // drain can't add rows between them.
        lock (_dbLock)
        {
            Exec($@"INSERT INTO tick_bars
                    SELECT time_bucket(INTERVAL '1 minute', ts) AS bucket, account_id, symbol,
                           first(mid ORDER BY ts) AS o, max(mid) AS h, min(mid) AS l,
                           last(mid ORDER BY ts) AS c, count(*) AS ticks
                    FROM ticks WHERE ts < now() - INTERVAL '{RetentionDays} days'
                    GROUP BY bucket, account_id, symbol;");
            Exec($"DELETE FROM ticks WHERE ts < now() - INTERVAL '{RetentionDays} days';");
        }
    }

    // ------------------------------------------------------------- read-only SQL console ----

    public sealed class QueryResult
    {
        public string[] Columns = Array.Empty<string>();
        public List<string[]> Rows = new();
        public double ElapsedMs;
        public bool Capped;
        public string? Error;
        public bool Ok => Error == null;
    }

    /// <summary>Run a user query. SELECT/WITH only (single statement), capped at DefaultRowCap rows
    /// unless the caller raises it, and aborted past QueryTimeoutMs -- a half-typed query can't drag
    /// the whole multi-day tick history over the wire.</summary>
    public QueryResult Query(string sql, int? rowCap = null)
    {
        var res = new QueryResult();
        if (!Enabled || _con == null) { res.Error = InitError ?? "capture store is disabled"; return res; }
        // Trailing semicolons are stripped first, so "SELECT 1;" is accepted. Any semicolon left
        // after that rejects the query.
        sql = (sql ?? "").Trim().TrimEnd(';').Trim();
        if (sql.Length == 0) { res.Error = "empty query"; return res; }
        // Leading parentheses are skipped so that "(SELECT ...)" passes the prefix check.
        var head = sql.TrimStart('(').TrimStart();
        if (!head.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) &&
            !head.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
        { res.Error = "read-only: only SELECT / WITH queries are allowed"; return res; }
        if (sql.Contains(';')) { res.Error = "read-only: a single statement only"; return res; }

        int cap = rowCap ?? DefaultRowCap;
        var sw = Stopwatch.StartNew();
        try
        {
            // Holding the lock blocks the drain for the whole query, so a slow query also delays
            // tick persistence.
            lock (_dbLock)   // the connection is shared with the background writer
            using (var cmd = _con.CreateCommand())
            {
                cmd.CommandText = sql;
                using var r = cmd.ExecuteReader();
                res.Columns = new string[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++) res.Columns[i] = r.GetName(i);
                while (r.Read())
                {
                    // When the cap is reached, one extra row is read only to prove there was more,
                    // then Capped is set.
                    if (res.Rows.Count >= cap) { res.Capped = true; break; }
                    // The timeout is checked only between fetched rows. Time spent inside
                    // ExecuteReader before the first row is not interrupted. Rows read so far are
                    // returned along with the error.
                    if (sw.ElapsedMilliseconds > QueryTimeoutMs)
                    { res.Error = $"query timed out after {QueryTimeoutMs} ms"; break; }
                    var row = new string[r.FieldCount];
                    for (int i = 0; i < r.FieldCount; i++)
                        row[i] = r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    res.Rows.Add(row);
                }
            }
        }
        catch (Exception ex) { res.Error = ex.Message; }
        res.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return res;
    }

    // ------------------------------------------------------------- stats / utils ------------

    public readonly record struct CaptureStats(
        bool Enabled, long Rows, int Rate, int LastBatch, double FileMb, DateTime LastFlushUtc,
        long Ticks, long Orders, long Execs, int Pending, string? Error);

    public CaptureStats Stats()
    {
        double mb = 0;
        // File size is in MiB: 1048576 bytes is 1.0.
        try { if (File.Exists(DbPath)) mb = new FileInfo(DbPath).Length / 1048576.0; } catch { }
        return new CaptureStats(Enabled, _rowsPersisted, _rate, _lastBatch, mb, _lastFlushUtc,
                                _ticksPersisted, _ordersPersisted, _execsPersisted,
                                Volatile.Read(ref _pendingTicks), InitError);
    }

    private void Exec(string sql)
    {
        using var cmd = _con!.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Timers are stopped before the final drain so no new pass starts, then whatever is still
        // queued is flushed before the connection closes.
        _drain?.Dispose(); _retention?.Dispose();
        try { Drain(); } catch { }      // best-effort final flush
        try { _con?.Dispose(); } catch { }
    }
}
