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
    private readonly MarketDataStore _md;
    private readonly OrderStore _orderStore;
    /// <summary>The last drain failure, shown in Stats while the store stays enabled.</summary>
    private string? _drainError;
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
        _md = md; _orderStore = orders;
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

    private void DrainSafe() { try { Drain(); _drainError = null; } catch (Exception ex) { _drainError = ex.Message; } }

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
            // Stats fields are written under the lock too, since Drain can also run from Dispose
            // or an overlapping timer callback.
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
    }

    private void RetentionSafe() { try { Retention(); } catch { } }

    /// <summary>Roll raw ticks past retention into 1-minute bars, then drop the raw ticks.</summary>
    private void Retention()
    {
        // A RetentionDays of zero or less turns off both the roll-up and the delete, so raw ticks
        // are kept indefinitely.
        if (!Enabled || _con == null || RetentionDays <= 0) return;
        // The insert and the delete share one lock hold and one cutoff, taken once and floored to
        // the minute, so the drain can't add rows between them and no minute is rolled up in two
        // parts.
        var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
        cutoff = new DateTime(cutoff.Ticks - cutoff.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
        lock (_dbLock)
        {
            Exec(@"INSERT INTO tick_bars
                    SELECT time_bucket(INTERVAL '1 minute', ts) AS bucket, account_id, symbol,
                           first(mid ORDER BY ts) AS o, max(mid) AS h, min(mid) AS l,
                           last(mid ORDER BY ts) AS c, count(*) AS ticks
                    FROM ticks WHERE ts < $cutoff
                    GROUP BY bucket, account_id, symbol;", ("cutoff", cutoff));
            Exec("DELETE FROM ticks WHERE ts < $cutoff;", ("cutoff", cutoff));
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
                    res.Rows.Add(Cells(r));
                }
            }
        }
        catch (Exception ex) { res.Error = ex.Message; }
        res.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return res;
    }

    // ------------------------------------------------------------- chart and replay readers --

    /// <summary>Runs a parameterised read under the connection lock; empty when the store is off
    /// or the read fails.</summary>
    private List<T> Read<T>(string sql, Func<DbDataReader, T> row, params (string Name, object Value)[] args)
    {
        try { return ReadOrThrow(sql, row, args); }
        catch { return new(); }
    }

    private List<T> ReadOrThrow<T>(string sql, Func<DbDataReader, T> row, params (string Name, object Value)[] args)
    {
        if (!Enabled || _con == null) throw new InvalidOperationException(InitError ?? "capture store is disabled");
        var list = new List<T>();
        lock (_dbLock)
        using (var cmd = _con.CreateCommand())
        {
            cmd.CommandText = sql;
            foreach (var (name, value) in args) cmd.Parameters.Add(new DuckDBParameter(name, value));
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(row(r));
        }
        return list;
    }

    /// <summary>The current row's cells as invariant text, NULL as "".</summary>
    private static string[] Cells(DbDataReader r)
    {
        var row = new string[r.FieldCount];
        for (int i = 0; i < r.FieldCount; i++)
            row[i] = r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "";
        return row;
    }

    private static DateTime Utc(DbDataReader r, int i) => DateTime.SpecifyKind(r.GetDateTime(i), DateTimeKind.Utc);

    /// <summary>The newest ticks of a symbol before <paramref name="beforeUtc"/>, at most
    /// <paramref name="cap"/>, oldest first; Up marks a mid at or above the one before it. A failed
    /// read gives none, or throws when <paramref name="orThrow"/> is set and the store is on.</summary>
    public List<ChartTickRow> ReadTicks(long accountId, string symbol, DateTime beforeUtc, int cap, bool orThrow = false)
    {
        List<(DateTime Ts, double Bid, double Ask, double Mid)> rows;
        try
        {
            rows = ReadOrThrow(@"SELECT ts, bid, ask, mid FROM ticks
                WHERE account_id = $a AND symbol = $s AND ts < $before ORDER BY ts DESC LIMIT $cap",
                r => (Ts: Utc(r, 0), Bid: r.GetDouble(1), Ask: r.GetDouble(2), Mid: r.GetDouble(3)),
                ("a", accountId), ("s", symbol), ("before", beforeUtc.ToUniversalTime()), ("cap", cap));
        }
        catch when (!orThrow || !Enabled) { return new(); }
        rows.Reverse();
        return rows.Select((t, i) => new ChartTickRow(t.Ts, t.Bid, t.Ask, t.Mid, i == 0 || t.Mid >= rows[i - 1].Mid)).ToList();
    }

    /// <summary>OHLC bars of the mid for a ChartTimeframes key, from the raw ticks and the rolled-up
    /// minute bars, the newest <paramref name="cap"/> opening before <paramref name="beforeUtc"/>,
    /// oldest first. An unknown key gives none, and so does a failed read unless
    /// <paramref name="orThrow"/> is set and the store is on.</summary>
    public List<ChartBarRow> ReadBars(long accountId, string symbol, string timeframe, DateTime beforeUtc, int cap, bool orThrow = false)
    {
        if (ChartTimeframes.Interval(timeframe) is not { } interval) return new();
        List<ChartBarRow> rows;
        try
        {
            rows = ReadOrThrow(@"WITH pts AS (
                    SELECT ts, mid AS o, mid AS h, mid AS l, mid AS c, 1 AS n FROM ticks WHERE account_id = $a AND symbol = $s
                    UNION ALL
                    SELECT bucket, o, h, l, c, ticks FROM tick_bars WHERE account_id = $a AND symbol = $s)
                SELECT time_bucket(CAST($i AS INTERVAL), ts) AS b, arg_min(o, ts), max(h), min(l), arg_max(c, ts), CAST(sum(n) AS BIGINT)
                FROM pts GROUP BY b HAVING b < $before ORDER BY b DESC LIMIT $cap",
                r => new ChartBarRow(Utc(r, 0), r.GetDouble(1), r.GetDouble(2), r.GetDouble(3), r.GetDouble(4), Convert.ToInt64(r.GetValue(5))),
                ("a", accountId), ("s", symbol), ("i", interval), ("before", beforeUtc.ToUniversalTime()), ("cap", cap));
        }
        catch when (!orThrow || !Enabled) { return new(); }
        rows.Reverse();
        return rows;
    }

    /// <summary>Ticks captured per UTC day for a symbol, oldest day first.</summary>
    public List<ChartSessionRow> ReadSessionsForSymbol(long accountId, string symbol) =>
        Read(@"SELECT date_trunc('day', ts) AS d, count(*) FROM ticks WHERE account_id = $a AND symbol = $s
            GROUP BY d ORDER BY d",
            r => new ChartSessionRow(Utc(r, 0), Convert.ToInt64(r.GetValue(1))), ("a", accountId), ("s", symbol));

    /// <summary>The ticks of a symbol in [from, to], the latest <paramref name="cap"/>, oldest first.</summary>
    public List<ReplayFrame> ReplayTicks(long accountId, string symbol, DateTime fromUtc, DateTime toUtc, int cap)
    {
        var rows = Read(@"SELECT ts, bid, ask, mid FROM ticks
            WHERE account_id = $a AND symbol = $s AND ts BETWEEN $from AND $to ORDER BY ts DESC LIMIT $cap",
            r => new ReplayFrame(Utc(r, 0), r.GetDouble(1), r.GetDouble(2), r.GetDouble(3)),
            ("a", accountId), ("s", symbol), ("from", fromUtc.ToUniversalTime()), ("to", toUtc.ToUniversalTime()), ("cap", cap));
        rows.Reverse();
        return rows;
    }

    /// <summary>The account's fills and cancels on a symbol in [from, to], oldest first. A fill
    /// carries its last price and quantity; a cancel the order's price and quantity.</summary>
    public List<ReplayEvent> ReplayEvents(long accountId, string symbol, DateTime fromUtc, DateTime toUtc, int cap) =>
        Read(@"WITH o AS (SELECT cl_ord_id, max(price) AS price, max(qty_units) AS qty FROM orders GROUP BY cl_ord_id)
            SELECT e.ts, e.side, e.exec_type,
                   CASE WHEN e.exec_type = '4' THEN coalesce(o.price, 0) ELSE e.last_px END,
                   CASE WHEN e.exec_type = '4' THEN coalesce(o.qty, 0) ELSE e.last_qty_units END
            FROM executions e LEFT JOIN o ON o.cl_ord_id = e.cl_ord_id
            WHERE e.account_id = $a AND e.symbol = $s AND e.ts BETWEEN $from AND $to
              AND (e.exec_type = '4' OR e.last_qty_units > 0)
            ORDER BY e.ts LIMIT $cap",
            r => new ReplayEvent(Utc(r, 0), r.GetString(1), r.GetDouble(3), r.GetDouble(4),
                r.GetString(2) == "4" ? ReplayEventKind.Cancel : ReplayEventKind.Fill),
            ("a", accountId), ("s", symbol), ("from", fromUtc.ToUniversalTime()), ("to", toUtc.ToUniversalTime()), ("cap", cap));

    // ------------------------------------------------------------- table browser ------------

    public sealed record DbColumn(string Name, string Type, bool Nullable);
    /// <summary>A filter on one column: =, !=, &lt;, &gt; (value cast to the column's type) or LIKE
    /// (on the column as text).</summary>
    public sealed record DbFilter(string Column, string Op, string Value);

    public sealed class DbPage
    {
        public DbColumn[] Columns = Array.Empty<DbColumn>();
        public List<string[]> Rows = new();
        public long Total;
        public double ElapsedMs;
        public string? Error;
        public bool Ok => Error == null;
    }

    public sealed class DbColumnStats
    {
        public string Column = string.Empty;
        public long Rows, Distinct, Nulls;
        public string Min = string.Empty, Max = string.Empty;
        public double ElapsedMs;
        public string? Error;
        public bool Ok => Error == null;
    }

    private static readonly string[] FilterOps = { "=", "!=", "<", ">", "LIKE" };
    private static string Ident(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>The table's columns from the catalog; the names checked here are the only ones that
    /// go into the SQL text, quoted.</summary>
    private DbColumn[] TableColumns(string schema, string table) =>
        ReadOrThrow(@"SELECT column_name, data_type, is_nullable = 'YES' FROM information_schema.columns
            WHERE table_schema = $sc AND table_name = $t ORDER BY ordinal_position",
            r => new DbColumn(r.GetString(0), r.GetString(1), r.GetBoolean(2)), ("sc", schema), ("t", table)).ToArray();

    /// <summary>The WHERE clause for the filters, their values bound as parameters.</summary>
    private static (string Sql, List<(string, object)> Args) Where(DbColumn[] cols, List<DbFilter> filters)
    {
        var parts = new List<string>();
        var args = new List<(string, object)>();
        foreach (var f in filters)
        {
            var col = cols.FirstOrDefault(c => c.Name == f.Column) ?? throw new ArgumentException("unknown column " + f.Column);
            if (!FilterOps.Contains(f.Op)) throw new ArgumentException("unknown operator " + f.Op);
            var p = "f" + args.Count;
            parts.Add(f.Op == "LIKE" ? $"CAST({Ident(col.Name)} AS VARCHAR) LIKE ${p}" : $"{Ident(col.Name)} {f.Op} CAST(${p} AS {col.Type})");
            args.Add((p, f.Value));
        }
        return (parts.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parts), args);
    }

    /// <summary>One page of a table's rows under the filters, and the filtered row count when
    /// <paramref name="countTotal"/> is set.</summary>
    public DbPage Page(string schema, string table, int pageSize, long offset, List<DbFilter> filters, bool countTotal)
    {
        var page = new DbPage();
        var sw = Stopwatch.StartNew();
        try
        {
            page.Columns = TableColumns(schema, table);
            if (page.Columns.Length == 0) throw new ArgumentException($"no table {schema}.{table}");
            var (where, args) = Where(page.Columns, filters);
            var from = $" FROM {Ident(schema)}.{Ident(table)}{where}";
            args.Add(("lim", pageSize));
            args.Add(("off", offset));
            page.Rows = ReadOrThrow("SELECT *" + from + " LIMIT $lim OFFSET $off", Cells, args.ToArray());
            if (countTotal)
                page.Total = ReadOrThrow("SELECT count(*)" + from, r => Convert.ToInt64(r.GetValue(0)), args.SkipLast(2).ToArray()).FirstOrDefault();
        }
        catch (Exception ex) { page.Error = ex.Message; }
        page.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return page;
    }

    /// <summary>Row, distinct and null counts and the min and max of one column under the filters.</summary>
    public DbColumnStats ColumnStats(string schema, string table, string column, List<DbFilter> filters)
    {
        var stats = new DbColumnStats { Column = column };
        var sw = Stopwatch.StartNew();
        try
        {
            var cols = TableColumns(schema, table);
            if (!cols.Any(c => c.Name == column)) throw new ArgumentException($"no column {column} in {schema}.{table}");
            var (where, args) = Where(cols, filters);
            var c = Ident(column);
            var row = ReadOrThrow($"SELECT count(*), count(DISTINCT {c}), count(*) - count({c}), CAST(min({c}) AS VARCHAR), CAST(max({c}) AS VARCHAR) FROM {Ident(schema)}.{Ident(table)}{where}",
                r => (Convert.ToInt64(r.GetValue(0)), Convert.ToInt64(r.GetValue(1)), Convert.ToInt64(r.GetValue(2)),
                      r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(4) ? "" : r.GetString(4)), args.ToArray());
            (stats.Rows, stats.Distinct, stats.Nulls, stats.Min, stats.Max) = row[0];
        }
        catch (Exception ex) { stats.Error = ex.Message; }
        stats.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return stats;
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
                                Volatile.Read(ref _pendingTicks), InitError ?? _drainError);
    }

    private void Exec(string sql, params (string Name, object Value)[] args)
    {
        using var cmd = _con!.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.Add(new DuckDBParameter(name, value));
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Timers are stopped and the handlers detached before the final drain so no new pass or
        // row starts, then whatever is still queued is flushed before the connection closes.
        _drain?.Dispose(); _retention?.Dispose();
        _md.Tick -= OnTick;
        _orderStore.ExecCaptured -= OnExec;
        try { Drain(); } catch { }      // best-effort final flush
        Enabled = false;
        try { _con?.Dispose(); } catch { }
    }
}
