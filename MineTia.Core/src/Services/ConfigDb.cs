/*
 * Persists the app's configuration and activity in one SQLite file: FIX accounts with encrypted
 * passwords, per-account symbol selections and a cached symbol catalog, trading and analysis
 * watchlists, client brackets, alert rules and fired events, an order journal, a capped FIX
 * message log, and key/value UI state and settings. The constructor opens the connection, switches
 * it to WAL, loads or creates the encryption key and then runs Migrate, so every data method can
 * assume the full schema exists. Each public read or write method takes _gate around the single
 * shared connection; the private helpers Exec, ColumnExists and AddColumn take no lock and rely on
 * their caller holding it or on running during construction. Passwords pass through Encrypt on
 * save and Decrypt on load, and the alert-event and FIX log tables are trimmed on insert to stay
 * bounded.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;

namespace MineTia.Core.Services;

/// <summary>
/// SQLite config store: multiple FIX accounts, per-account symbol selection with a cached catalog,
/// watchlists, an order journal and UI state.
/// FIX passwords are AES-GCM-encrypted at rest with a random 32-byte key stored beside the DB.
/// </summary>
public sealed class ConfigDb : IDisposable
{
    /// <summary>
    /// The one connection every method uses; it is opened in the constructor and closed only by
    /// Dispose.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// The 32-byte AES key from LoadOrCreateKey, shared by Encrypt and Decrypt. If it differs from
    /// the key that encrypted a stored password, Decrypt returns an empty string for that password.
    /// </summary>
    private readonly byte[] _key;
    /// <summary>
    /// Serialises every use of the shared connection by this instance, reads as well as writes,
    /// since one connection is not safe across threads and a read during an open transaction fails.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Full path of the SQLite file. The key file is looked up in the same directory, so moving the
    /// database without its key file leaves stored passwords reading back empty.
    /// </summary>
    public string DbPath { get; }
    /// <summary>
    /// Row bound per account and leg that AppendLog's periodic purge trims fix_log down to; between
    /// purges a pair can grow past it by up to 199 rows.
    /// </summary>
    public const int FixLogCap = 1000;
    /// <summary>
    /// In-memory insert counter per (account id, leg) that drives AppendLog's every-200th-insert
    /// purge. It starts empty for each instance, so counts are not carried over between runs.
    /// </summary>
    private readonly ConcurrentDictionary<(long, string), int> _logInserts = new();

    /// <summary>
    /// Opens, creating if needed, the database at dbPath, or at MineTia/minetia.db under the user's
    /// application-data folder when none is given. Any failure here, such as an unopenable file, an
    /// unreadable key file or a failed migration, propagates out of the constructor.
    /// </summary>
    public ConfigDb(string? dbPath = null)
    {
        DbPath = dbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MineTia",
            "minetia.db");
        // SQLite does not create missing directories when it opens a file, so the parent folder is
        // made first; CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        _db = new SqliteConnection("Data Source=" + DbPath);
        _db.Open();
        // WAL mode lets other connections read while a write is in progress; this instance's own
        // reads and writes all take _gate.
        Exec("PRAGMA journal_mode=WAL");
        // The key must be loaded before any account is saved or read, because Encrypt and Decrypt
        // use it. Its path comes from the database's own directory.
        _key = LoadOrCreateKey(Path.Combine(Path.GetDirectoryName(DbPath)!, ".obveto.key"));
        // Schema setup runs without _gate because no other thread can reach this instance until
        // the constructor returns.
        Migrate();
    }

    private void Migrate()
    {
        // One multi-statement batch that creates the base tables and the fix_log indexes.
        // ix_fix_log matches LoadLog's account+leg filter ordered by id, and ix_fix_log_type
        // matches LoadLogByType's msg_type filter ordered by id.
        Exec("""
        CREATE TABLE IF NOT EXISTS accounts (
          id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE,
          host TEXT NOT NULL, port INTEGER NOT NULL, use_tls INTEGER DEFAULT 0,
          sender_comp_id TEXT DEFAULT '', target_comp_id TEXT DEFAULT 'WELLEVO',
          username TEXT DEFAULT '', password_enc BLOB,
          heartbeat_sec INTEGER DEFAULT 30, reset_seq_on_logon INTEGER DEFAULT 1,
          auto_connect INTEGER DEFAULT 0,
          subscribe_mode TEXT CHECK(subscribe_mode IN ('all','manual','none')) DEFAULT 'all',
          created_at TEXT, updated_at TEXT);
        CREATE TABLE IF NOT EXISTS account_symbols (
          account_id INTEGER REFERENCES accounts(id) ON DELETE CASCADE,
          symbol TEXT NOT NULL, added_at TEXT,
          PRIMARY KEY(account_id, symbol));
        CREATE TABLE IF NOT EXISTS symbol_cache (
          account_id INTEGER REFERENCES accounts(id) ON DELETE CASCADE,
          symbol TEXT NOT NULL, security_id TEXT NOT NULL, digits INTEGER DEFAULT 0,
          synced_at TEXT,
          PRIMARY KEY(account_id, symbol));
        CREATE TABLE IF NOT EXISTS watchlists (
          id INTEGER PRIMARY KEY, name TEXT NOT NULL,
          account_id INTEGER REFERENCES accounts(id) ON DELETE CASCADE,
          sort_order INTEGER DEFAULT 0, created_at TEXT);
        CREATE TABLE IF NOT EXISTS watchlist_symbols (
          watchlist_id INTEGER REFERENCES watchlists(id) ON DELETE CASCADE,
          account_id INTEGER DEFAULT 0, symbol TEXT NOT NULL,
          sort_order INTEGER DEFAULT 0, qt_lots REAL DEFAULT 0.1,
          PRIMARY KEY(watchlist_id, account_id, symbol));
        CREATE TABLE IF NOT EXISTS analysis_watchlists (
          id INTEGER PRIMARY KEY, name TEXT NOT NULL, sort_order INTEGER DEFAULT 0,
          digits INTEGER DEFAULT 5, price_mode TEXT DEFAULT 'bidask');
        CREATE TABLE IF NOT EXISTS analysis_series (
          watchlist_id INTEGER REFERENCES analysis_watchlists(id) ON DELETE CASCADE,
          account_id INTEGER, symbol TEXT NOT NULL, sort_order INTEGER DEFAULT 0,
          color TEXT DEFAULT 'bid', chart_type TEXT DEFAULT 'step');
        CREATE TABLE IF NOT EXISTS orders_journal (
          cl_ord_id TEXT PRIMARY KEY, account_id INTEGER, symbol TEXT, side TEXT,
          qty REAL, type TEXT, tif TEXT, px REAL, status TEXT,
          filled_qty REAL DEFAULT 0, avg_px REAL DEFAULT 0, ticket TEXT DEFAULT '',
          reject_text TEXT DEFAULT '', created_at TEXT, updated_at TEXT);
        CREATE TABLE IF NOT EXISTS ui_state (key TEXT PRIMARY KEY, value_json TEXT);
        CREATE TABLE IF NOT EXISTS app_settings (key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE IF NOT EXISTS fix_log (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          account_id INTEGER NOT NULL, leg TEXT NOT NULL,
          utc TEXT NOT NULL, outbound INTEGER, msg_type TEXT, preview TEXT, is_admin INTEGER);
        CREATE INDEX IF NOT EXISTS ix_fix_log ON fix_log(account_id, leg, id);
        CREATE INDEX IF NOT EXISTS ix_fix_log_type ON fix_log(msg_type, id);
        """);
        // DB migrations -- additive only; CREATE TABLE IF NOT EXISTS never alters an
        // existing table, so new columns must be added to installs that already have the table.
        AddColumn("accounts", "sender_sub_id", "TEXT DEFAULT ''");
        // Each AddColumn runs ALTER TABLE only when the column is absent. SQLite shows the
        // declared DEFAULT on rows that already exist, so older accounts read back with 'TRADE'
        // sub IDs and 10 depth levels.
        AddColumn("accounts", "target_sub_id", "TEXT DEFAULT ''");
        AddColumn("accounts", "separate_trade_session", "INTEGER DEFAULT 0");
        AddColumn("accounts", "trade_port", "INTEGER DEFAULT 0");
        AddColumn("accounts", "trade_sender_sub_id", "TEXT DEFAULT 'TRADE'");
        AddColumn("accounts", "trade_target_sub_id", "TEXT DEFAULT 'TRADE'");
        AddColumn("accounts", "account_mode", "TEXT DEFAULT 'hedging'");
        AddColumn("accounts", "md_one_per_request", "INTEGER DEFAULT 0");
        AddColumn("orders_journal", "position_id", "TEXT DEFAULT ''");
        AddColumn("accounts", "supports_advanced_orders", "INTEGER DEFAULT 0");
        AddColumn("accounts", "supports_depth", "INTEGER DEFAULT 0");
        AddColumn("accounts", "depth_levels", "INTEGER DEFAULT 10");
        AddColumn("orders_journal", "stop_px", "REAL DEFAULT 0");
        AddColumn("orders_journal", "expire_time", "TEXT DEFAULT ''");
        AddColumn("orders_journal", "min_qty", "REAL DEFAULT 0");
        AddColumn("orders_journal", "display_qty", "REAL DEFAULT 0");
        AddColumn("orders_journal", "exec_inst", "TEXT DEFAULT ''");
        AddColumn("orders_journal", "text_note", "TEXT DEFAULT ''");
        // watchlist_symbols was keyed by (watchlist_id, symbol) only, but Channel -> Symbols shows
        // the symbol list per (account, active watchlist) -- so two accounts bound to the same
        // watchlist shared one row set and leaked each other's symbols. Rebuild the table once to
        // add an account_id column to the key (0 = unscoped, pre-existing/orphaned rows).
        if (!ColumnExists("watchlist_symbols", "account_id"))
        {
            // Rename, create, copy, drop: the old table is moved aside, recreated with the
            // three-part key, and every old row is copied with its account_id taken from its
            // watchlist's owner through a LEFT JOIN. Example: a row of watchlist 3, whose
            // watchlist has account_id 7, becomes (3, 7, symbol); if watchlist 3 no longer exists,
            // or has a null account_id, the row becomes (3, 0, symbol).
            Exec("""
            ALTER TABLE watchlist_symbols RENAME TO watchlist_symbols_old;
            CREATE TABLE watchlist_symbols (
              watchlist_id INTEGER REFERENCES watchlists(id) ON DELETE CASCADE,
              account_id INTEGER DEFAULT 0, symbol TEXT NOT NULL,
              sort_order INTEGER DEFAULT 0, qt_lots REAL DEFAULT 0.1,
              PRIMARY KEY(watchlist_id, account_id, symbol));
            INSERT INTO watchlist_symbols (watchlist_id, account_id, symbol, sort_order, qt_lots)
              SELECT o.watchlist_id, COALESCE(w.account_id, 0), o.symbol, o.sort_order, o.qt_lots
              FROM watchlist_symbols_old o LEFT JOIN watchlists w ON w.id = o.watchlist_id;
            DROP TABLE watchlist_symbols_old;
            """);
        }
        // brackets: client stop-loss / take-profit and trailing.
        // trailing + trail_distance_pips + trail_anchor turn on trailing-stop management.
        Exec("""
        CREATE TABLE IF NOT EXISTS brackets (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          account_id INTEGER, symbol TEXT NOT NULL,
          entry_cl_ord_id TEXT DEFAULT '', position_id TEXT DEFAULT '',
          side TEXT DEFAULT 'Buy', qty REAL DEFAULT 0,
          stop_price REAL DEFAULT 0, tp_price REAL DEFAULT 0,
          stop_pips REAL DEFAULT 0, tp_pips REAL DEFAULT 0,
          trailing INTEGER DEFAULT 0, trail_distance_pips REAL DEFAULT 0, trail_anchor REAL DEFAULT 0,
          state TEXT DEFAULT 'Pending', fired_leg TEXT DEFAULT 'None',
          created_at TEXT, updated_at TEXT);
        CREATE INDEX IF NOT EXISTS ix_brackets_state ON brackets(state);
        """);
        // alert rules + their fired-events ledger.
        Exec("""
        CREATE TABLE IF NOT EXISTS alerts (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          account_id INTEGER, wire_id TEXT DEFAULT '', symbol TEXT NOT NULL,
          condition TEXT DEFAULT 'CrossesAbove', price REAL DEFAULT 0,
          repeat INTEGER DEFAULT 0, sound INTEGER DEFAULT 1, armed INTEGER DEFAULT 1,
          created_at TEXT);
        CREATE TABLE IF NOT EXISTS alert_events (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          kind TEXT DEFAULT 'Price', account_id INTEGER, symbol TEXT,
          text TEXT, ts TEXT, read INTEGER DEFAULT 0);
        CREATE INDEX IF NOT EXISTS ix_alert_events ON alert_events(id);
        """);
    }

    // ---------- Alerts ----------

    public long SaveAlertRule(AlertRule a)
    {
        // An Id of 0 means a new rule and takes the INSERT; any other Id updates that row.
        // created_at appears only in the INSERT, so an update never changes it even though $now is
        // always bound.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            if (a.Id == 0)
            {
                cmd.CommandText = """
                INSERT INTO alerts (account_id,wire_id,symbol,condition,price,repeat,sound,armed,created_at)
                VALUES ($a,$w,$s,$c,$p,$r,$snd,$arm,$now) RETURNING id
                """;
            }
            else
            {
                cmd.CommandText = """
                UPDATE alerts SET account_id=$a,wire_id=$w,symbol=$s,condition=$c,price=$p,
                    repeat=$r,sound=$snd,armed=$arm WHERE id=$id RETURNING id
                """;
                cmd.Parameters.AddWithValue("$id", a.Id);
            }
            cmd.Parameters.AddWithValue("$a", a.AccountId);
            cmd.Parameters.AddWithValue("$w", a.WireId);
            cmd.Parameters.AddWithValue("$s", a.Symbol);
            // The condition is stored by its enum name, which LoadAlertRules parses back.
            cmd.Parameters.AddWithValue("$c", a.Condition.ToString());
            cmd.Parameters.AddWithValue("$p", a.Price);
            cmd.Parameters.AddWithValue("$r", a.Repeat ? 1 : 0);
            cmd.Parameters.AddWithValue("$snd", a.Sound ? 1 : 0);
            cmd.Parameters.AddWithValue("$arm", a.Armed ? 1 : 0);
            // A default CreatedUtc means the rule was never stamped, so the current time is used.
            // The 'o' format writes a round-trip ISO 8601 string that the load methods parse back.
            cmd.Parameters.AddWithValue("$now", (a.CreatedUtc == default ? DateTime.UtcNow : a.CreatedUtc).ToString("o"));
            // RETURNING id makes ExecuteScalar yield the row id on both paths; for an update it
            // equals the Id passed in.
            a.Id = (long)cmd.ExecuteScalar()!;
            return a.Id;
        }
    }

    public List<AlertRule> LoadAlertRules()
    {
        // Returns rules newest first by id. An unknown condition name falls back to CrossesAbove,
        // a null wire_id to empty and a null created_at to the load time, so those columns never
        // stop a row from mapping.
        lock (_gate)
        {
            var list = new List<AlertRule>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT id,account_id,wire_id,symbol,condition,price,repeat,sound,armed,created_at FROM alerts ORDER BY id DESC";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new AlertRule
            {
                Id = r.GetInt64(0), AccountId = r.GetInt64(1),
                WireId = r.IsDBNull(2) ? "" : r.GetString(2), Symbol = r.GetString(3),
                Condition = Enum.TryParse<AlertCondition>(r.GetString(4), out var c) ? c : AlertCondition.CrossesAbove,
                Price = r.GetDouble(5), Repeat = r.GetInt32(6) != 0, Sound = r.GetInt32(7) != 0,
                Armed = r.GetInt32(8) != 0,
                CreatedUtc = r.IsDBNull(9) ? DateTime.UtcNow : DateTime.Parse(r.GetString(9)).ToUniversalTime()
            });
            return list;
        }
    }

    /// <summary>
    /// Interpolating the long id gives a plain integer literal; an id with no row deletes nothing.
    /// </summary>
    public void DeleteAlertRule(long id) { lock (_gate) Exec($"DELETE FROM alerts WHERE id={id}"); }

    /// <summary>Append a fired-alert event and trim to the newest <paramref name="cap"/>.</summary>
    public long AppendAlertEvent(AlertEvent e, int cap = 200)
    {
        // The insert and the trim share one hold of the lock, so no other call sees the table
        // above cap. The trim keeps the cap highest ids: with cap 200 and ids 1..250 present, ids
        // 51..250 remain. A cap of 0 empties the table, including the row just added, and a
        // negative cap keeps everything because SQLite treats a negative LIMIT as no limit.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
            INSERT INTO alert_events (kind,account_id,symbol,text,ts,read)
            VALUES ($k,$a,$s,$t,$ts,$rd) RETURNING id
            """;
            cmd.Parameters.AddWithValue("$k", e.Kind.ToString());
            cmd.Parameters.AddWithValue("$a", e.AccountId);
            cmd.Parameters.AddWithValue("$s", e.Symbol);
            cmd.Parameters.AddWithValue("$t", e.Text);
            // A default TsUtc is replaced by the current time, just as CreatedUtc is in
            // SaveAlertRule.
            cmd.Parameters.AddWithValue("$ts", (e.TsUtc == default ? DateTime.UtcNow : e.TsUtc).ToString("o"));
            cmd.Parameters.AddWithValue("$rd", e.Read ? 1 : 0);
            e.Id = (long)cmd.ExecuteScalar()!;
            using var trim = _db.CreateCommand();
            trim.CommandText = "DELETE FROM alert_events WHERE id NOT IN (SELECT id FROM alert_events ORDER BY id DESC LIMIT $cap)";
            trim.Parameters.AddWithValue("$cap", cap);
            trim.ExecuteNonQuery();
            return e.Id;
        }
    }

    public List<AlertEvent> LoadAlertEvents(int limit = 200)
    {
        // Returns at most limit events, newest first. An unknown kind name reads as Price, and
        // null symbol or text read as empty strings.
        lock (_gate)
        {
            var list = new List<AlertEvent>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT id,kind,account_id,symbol,text,ts,read FROM alert_events ORDER BY id DESC LIMIT $l";
            cmd.Parameters.AddWithValue("$l", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new AlertEvent
            {
                Id = r.GetInt64(0),
                Kind = Enum.TryParse<AlertKind>(r.GetString(1), out var k) ? k : AlertKind.Price,
                AccountId = r.GetInt64(2), Symbol = r.IsDBNull(3) ? "" : r.GetString(3),
                Text = r.IsDBNull(4) ? "" : r.GetString(4),
                TsUtc = r.IsDBNull(5) ? DateTime.UtcNow : DateTime.Parse(r.GetString(5)).ToUniversalTime(),
                Read = r.GetInt32(6) != 0
            });
            return list;
        }
    }

    /// <summary>
    /// Sets every unread event to read in one statement; rows that are already read are left alone
    /// by the WHERE.
    /// </summary>
    public void MarkAlertEventsRead() { lock (_gate) Exec("UPDATE alert_events SET read=1 WHERE read=0"); }
    /// <summary>
    /// Deletes every event, read or not; alert rules are unaffected.
    /// </summary>
    public void ClearAlertEvents() { lock (_gate) Exec("DELETE FROM alert_events"); }

    public long SaveBracket(Bracket b)
    {
        // Uses the same insert-or-update choice on b.Id == 0 as SaveAlertRule. An insert sets
        // created_at and updated_at to the same $now, and an update refreshes only updated_at.
        // State and FiredLeg are stored by enum name for LoadBrackets to parse.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            if (b.Id == 0)
            {
                cmd.CommandText = """
                INSERT INTO brackets (account_id,symbol,entry_cl_ord_id,position_id,side,qty,
                    stop_price,tp_price,stop_pips,tp_pips,trailing,trail_distance_pips,trail_anchor,
                    state,fired_leg,created_at,updated_at)
                VALUES ($a,$s,$e,$pid,$sd,$q,$sp,$tp,$spp,$tpp,$tr,$td,$ta,$st,$fl,$now,$now) RETURNING id
                """;
            }
            else
            {
                cmd.CommandText = """
                UPDATE brackets SET account_id=$a,symbol=$s,entry_cl_ord_id=$e,position_id=$pid,side=$sd,qty=$q,
                    stop_price=$sp,tp_price=$tp,stop_pips=$spp,tp_pips=$tpp,trailing=$tr,
                    trail_distance_pips=$td,trail_anchor=$ta,state=$st,fired_leg=$fl,updated_at=$now
                    WHERE id=$id RETURNING id
                """;
                cmd.Parameters.AddWithValue("$id", b.Id);
            }
            cmd.Parameters.AddWithValue("$a", b.AccountId);
            cmd.Parameters.AddWithValue("$s", b.Symbol);
            cmd.Parameters.AddWithValue("$e", b.EntryClOrdId);
            cmd.Parameters.AddWithValue("$pid", b.PositionId);
            cmd.Parameters.AddWithValue("$sd", b.Side);
            cmd.Parameters.AddWithValue("$q", b.Qty);
            cmd.Parameters.AddWithValue("$sp", b.StopPrice);
            cmd.Parameters.AddWithValue("$tp", b.TakeProfitPrice);
            cmd.Parameters.AddWithValue("$spp", b.StopPips);
            cmd.Parameters.AddWithValue("$tpp", b.TpPips);
            cmd.Parameters.AddWithValue("$tr", b.Trailing ? 1 : 0);
            cmd.Parameters.AddWithValue("$td", b.TrailDistancePips);
            cmd.Parameters.AddWithValue("$ta", b.TrailAnchor);
            cmd.Parameters.AddWithValue("$st", b.State.ToString());
            cmd.Parameters.AddWithValue("$fl", b.FiredLeg.ToString());
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
            b.Id = (long)cmd.ExecuteScalar()!;
            return b.Id;
        }
    }

    /// <summary>All brackets, newest first.</summary>
    public List<Bracket> LoadBrackets()
    {
        // Unparseable state names fall back to Pending and fired-leg names to None. Both timestamp
        // columns are parsed without null checks, and rows written by SaveBracket always have them
        // set.
        lock (_gate)
        {
            var list = new List<Bracket>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
            SELECT id,account_id,symbol,entry_cl_ord_id,position_id,side,qty,stop_price,tp_price,stop_pips,tp_pips,
                   trailing,trail_distance_pips,trail_anchor,state,fired_leg,created_at,updated_at
            FROM brackets ORDER BY id DESC
            """;
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Bracket
                {
                    Id = r.GetInt64(0), AccountId = r.GetInt64(1), Symbol = r.GetString(2),
                    EntryClOrdId = r.GetString(3), PositionId = r.GetString(4),
                    Side = r.GetString(5), Qty = r.GetDouble(6),
                    StopPrice = r.GetDouble(7), TakeProfitPrice = r.GetDouble(8),
                    StopPips = r.GetDouble(9), TpPips = r.GetDouble(10),
                    Trailing = r.GetInt32(11) != 0, TrailDistancePips = r.GetDouble(12), TrailAnchor = r.GetDouble(13),
                    State = Enum.TryParse<BracketState>(r.GetString(14), out var st) ? st : BracketState.Pending,
                    FiredLeg = Enum.TryParse<BracketLeg>(r.GetString(15), out var fl) ? fl : BracketLeg.None,
                    CreatedUtc = DateTime.Parse(r.GetString(16)).ToUniversalTime(),
                    UpdatedUtc = DateTime.Parse(r.GetString(17)).ToUniversalTime()
                });
            return list;
        }
    }

    /// <summary>
    /// Interpolating the long id gives a plain integer literal; an id with no row deletes nothing.
    /// </summary>
    public void DeleteBracket(long id) { lock (_gate) Exec($"DELETE FROM brackets WHERE id={id}"); }

    /// <summary>True if <paramref name="table"/> already has a column named <paramref name="column"/>.
    /// Unlike <see cref="AddColumn"/> this doesn't ALTER TABLE, it only inspects the schema (used
    /// for one-off table rebuilds where a row needs backfilling, not just a new defaulted column).</summary>
    private bool ColumnExists(string table, string column)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + table + "') WHERE name=$c";
        cmd.Parameters.AddWithValue("$c", column);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>Add a column to an existing table if it isn't there yet (CREATE TABLE IF NOT EXISTS
    /// never alters an existing table, so installs created by an older build need this).</summary>
    private void AddColumn(string table, string column, string decl)
    {
        // The same existence check as ColumnExists; when the column is present it returns without
        // touching the table. decl is appended verbatim after the column name, so it must be a
        // valid SQLite column definition.
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + table + "') WHERE name=$c";
        cmd.Parameters.AddWithValue("$c", column);
        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) return;
        Exec($"ALTER TABLE {table} ADD COLUMN {column} {decl}");
    }

    // ---------- Accounts ----------

    public List<FixAccount> GetAccounts()
    {
        // Maps columns by position, so the SELECT list and the indexes below must change together.
        // Password blobs go through Decrypt, and a null blob gives an empty password.
        // subscribe_mode values other than 'manual' or 'none' map to All, and account_mode maps to
        // Netting only for the exact string 'netting'. The later nullable columns fall back to
        // empty sub IDs, 'TRADE', false, 0 or 10.
        lock (_gate)
        {
            var list = new List<FixAccount>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT id,name,host,port,use_tls,sender_comp_id,target_comp_id,username,password_enc,heartbeat_sec,reset_seq_on_logon,auto_connect,subscribe_mode,sender_sub_id,target_sub_id,separate_trade_session,trade_port,trade_sender_sub_id,trade_target_sub_id,account_mode,md_one_per_request,supports_advanced_orders,supports_depth,depth_levels FROM accounts ORDER BY id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new FixAccount
                {
                    Id = r.GetInt64(0), Name = r.GetString(1), Host = r.GetString(2), Port = r.GetInt32(3),
                    UseTls = r.GetInt32(4) != 0, SenderCompId = r.GetString(5), TargetCompId = r.GetString(6),
                    Username = r.GetString(7),
                    Password = r.IsDBNull(8) ? string.Empty : Decrypt((byte[])r.GetValue(8)),
                    HeartbeatSec = r.GetInt32(9), ResetSeqOnLogon = r.GetInt32(10) != 0, AutoConnect = r.GetInt32(11) != 0,
                    SubscribeMode = r.GetString(12) switch { "manual" => SubscribeMode.Manual, "none" => SubscribeMode.None, _ => SubscribeMode.All },
                    SenderSubId = r.IsDBNull(13) ? "" : r.GetString(13),
                    TargetSubId = r.IsDBNull(14) ? "" : r.GetString(14),
                    SeparateTradeSession = !r.IsDBNull(15) && r.GetInt32(15) != 0,
                    TradePort = r.IsDBNull(16) ? 0 : r.GetInt32(16),
                    TradeSenderSubId = r.IsDBNull(17) ? "TRADE" : r.GetString(17),
                    TradeTargetSubId = r.IsDBNull(18) ? "TRADE" : r.GetString(18),
                    AccountMode = (!r.IsDBNull(19) && r.GetString(19) == "netting") ? AccountMode.Netting : AccountMode.Hedging,
                    MdOnePerRequest = !r.IsDBNull(20) && r.GetInt32(20) != 0,
                    SupportsAdvancedOrders = !r.IsDBNull(21) && r.GetInt32(21) != 0,
                    SupportsDepth = !r.IsDBNull(22) && r.GetInt32(22) != 0,
                    DepthLevels = r.IsDBNull(23) ? 10 : r.GetInt32(23)
                });
            return list;
        }
    }

    public long SaveAccount(FixAccount a)
    {
        // An Id of 0 inserts and any other Id updates that row; RETURNING id lets both paths set
        // a.Id. The password is encrypted on every save with a fresh random nonce, so the stored
        // blob changes even when the password does not. created_at is set only on insert.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            if (a.Id == 0)
            {
                cmd.CommandText = """
                INSERT INTO accounts (name,host,port,use_tls,sender_comp_id,target_comp_id,username,password_enc,
                    heartbeat_sec,reset_seq_on_logon,auto_connect,subscribe_mode,
                    sender_sub_id,target_sub_id,separate_trade_session,trade_port,trade_sender_sub_id,trade_target_sub_id,
                    account_mode,md_one_per_request,supports_advanced_orders,supports_depth,depth_levels,created_at,updated_at)
                VALUES ($n,$h,$p,$tls,$scid,$tcid,$u,$pw,$hb,$rs,$ac,$sm,
                    $ssid,$tsid,$sts,$tp,$tssid,$ttsid,$am,$mopr,$sao,$sd,$dl,$now,$now) RETURNING id
                """;
            }
            else
            {
                cmd.CommandText = """
                UPDATE accounts SET name=$n,host=$h,port=$p,use_tls=$tls,sender_comp_id=$scid,target_comp_id=$tcid,
                    username=$u,password_enc=$pw,heartbeat_sec=$hb,reset_seq_on_logon=$rs,auto_connect=$ac,
                    subscribe_mode=$sm,sender_sub_id=$ssid,target_sub_id=$tsid,separate_trade_session=$sts,
                    trade_port=$tp,trade_sender_sub_id=$tssid,trade_target_sub_id=$ttsid,account_mode=$am,md_one_per_request=$mopr,supports_advanced_orders=$sao,supports_depth=$sd,depth_levels=$dl,updated_at=$now WHERE id=$id RETURNING id
                """;
                cmd.Parameters.AddWithValue("$id", a.Id);
            }
            cmd.Parameters.AddWithValue("$n", a.Name);
            cmd.Parameters.AddWithValue("$h", a.Host);
            cmd.Parameters.AddWithValue("$p", a.Port);
            cmd.Parameters.AddWithValue("$tls", a.UseTls ? 1 : 0);
            cmd.Parameters.AddWithValue("$scid", a.SenderCompId);
            cmd.Parameters.AddWithValue("$tcid", a.TargetCompId);
            cmd.Parameters.AddWithValue("$u", a.Username);
            // Encrypt is given the plain password; GetAccounts reverses it through Decrypt.
            cmd.Parameters.AddWithValue("$pw", Encrypt(a.Password));
            cmd.Parameters.AddWithValue("$hb", a.HeartbeatSec);
            cmd.Parameters.AddWithValue("$rs", a.ResetSeqOnLogon ? 1 : 0);
            cmd.Parameters.AddWithValue("$ac", a.AutoConnect ? 1 : 0);
            // This enum-to-text mapping must match the reverse switch in GetAccounts and the CHECK
            // constraint on subscribe_mode, which accepts only 'all', 'manual' and 'none'.
            cmd.Parameters.AddWithValue("$sm", a.SubscribeMode switch { SubscribeMode.Manual => "manual", SubscribeMode.None => "none", _ => "all" });
            cmd.Parameters.AddWithValue("$ssid", a.SenderSubId ?? "");
            cmd.Parameters.AddWithValue("$tsid", a.TargetSubId ?? "");
            cmd.Parameters.AddWithValue("$sts", a.SeparateTradeSession ? 1 : 0);
            cmd.Parameters.AddWithValue("$tp", a.TradePort);
            // Null trade sub IDs are stored as 'TRADE', the same value as the column default.
            cmd.Parameters.AddWithValue("$tssid", a.TradeSenderSubId ?? "TRADE");
            cmd.Parameters.AddWithValue("$ttsid", a.TradeTargetSubId ?? "TRADE");
            cmd.Parameters.AddWithValue("$am", a.AccountMode == AccountMode.Netting ? "netting" : "hedging");
            cmd.Parameters.AddWithValue("$mopr", a.MdOnePerRequest ? 1 : 0);
            cmd.Parameters.AddWithValue("$sao", a.SupportsAdvancedOrders ? 1 : 0);
            cmd.Parameters.AddWithValue("$sd", a.SupportsDepth ? 1 : 0);
            cmd.Parameters.AddWithValue("$dl", a.DepthLevels);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
            var id = (long)cmd.ExecuteScalar()!;
            a.Id = id;
            return id;
        }
    }

    public void DeleteAccount(long id)
    {
        // Removes the account and then its fix_log rows. fix_log declares no foreign key to
        // accounts, so its rows are deleted explicitly.
        lock (_gate)
        {
            Exec($"DELETE FROM accounts WHERE id={id}");
            Exec($"DELETE FROM fix_log WHERE account_id={id}");
        }
    }

    public List<string> GetAccountSymbols(long accountId)
    {
        // Returns the account's selected symbols in alphabetical order, or an empty list when none
        // are selected.
        lock (_gate)
        {
            var list = new List<string>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT symbol FROM account_symbols WHERE account_id=$a ORDER BY symbol";
            cmd.Parameters.AddWithValue("$a", accountId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }
    }

    public void SetAccountSymbol(long accountId, string symbol, bool on)
    {
        // With on true, INSERT OR IGNORE makes a repeated add a no-op that keeps the original
        // added_at. With on false the pair is deleted, and deleting an absent pair does nothing.
        // $now is bound only for the insert text, since only that text uses it.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = on
                ? "INSERT OR IGNORE INTO account_symbols (account_id,symbol,added_at) VALUES ($a,$s,$now)"
                : "DELETE FROM account_symbols WHERE account_id=$a AND symbol=$s";
            cmd.Parameters.AddWithValue("$a", accountId);
            cmd.Parameters.AddWithValue("$s", symbol);
            if (on) cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    public void CacheSymbols(long accountId, IReadOnlyCollection<SymbolInfo> symbols)
    {
        // Replaces the account's whole cached catalog by a delete followed by inserts inside one
        // transaction. If any insert throws, disposing the uncommitted transaction rolls back the
        // delete too. An empty collection leaves the account with no cached symbols.
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            using (var del = _db.CreateCommand())
            {
                // While a transaction is open on the connection, Microsoft.Data.Sqlite requires
                // each command to be enlisted in it, so both commands set Transaction to tx.
                del.Transaction = tx;
                del.CommandText = "DELETE FROM symbol_cache WHERE account_id=$a";
                del.Parameters.AddWithValue("$a", accountId);
                del.ExecuteNonQuery();
            }
            using var cmd = _db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR REPLACE INTO symbol_cache (account_id,symbol,security_id,digits,synced_at) VALUES ($a,$s,$id,$d,$now)";
            // The parameters are created once and only their values change per symbol, so one
            // command serves every row. All rows from one call share the same synced_at.
            var pa = cmd.Parameters.Add("$a", SqliteType.Integer);
            var ps = cmd.Parameters.Add("$s", SqliteType.Text);
            var pid = cmd.Parameters.Add("$id", SqliteType.Text);
            var pd = cmd.Parameters.Add("$d", SqliteType.Integer);
            var pn = cmd.Parameters.Add("$now", SqliteType.Text);
            pa.Value = accountId; pn.Value = DateTime.UtcNow.ToString("o");
            foreach (var s in symbols)
            {
                // INSERT OR REPLACE means that when a name appears twice in the input, the last
                // entry's wire id and digits win.
                ps.Value = s.Name; pid.Value = s.WireId; pd.Value = s.Digits;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    public List<SymbolInfo> GetCachedSymbols(long accountId)
    {
        // There is no ORDER BY, so rows come back in whatever order SQLite returns them. The
        // constructor receives security_id, symbol and digits in that order.
        lock (_gate)
        {
            var list = new List<SymbolInfo>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT security_id,symbol,digits FROM symbol_cache WHERE account_id=$a";
            cmd.Parameters.AddWithValue("$a", accountId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new SymbolInfo(r.GetString(0), r.GetString(1), r.GetInt32(2)));
            return list;
        }
    }

    // ---------- Watchlists ----------

    public List<Watchlist> GetWatchlists()
    {
        // Works in two passes: first the watchlists keyed by id, then every symbol row attached to
        // its owner. Symbol rows are read in sort_order across all lists, so each Symbols list
        // ends up in sort_order. Rows whose watchlist_id matches no watchlist are skipped.
        lock (_gate)
        {
            var lists = new Dictionary<long, Watchlist>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT id,name,account_id,sort_order FROM watchlists ORDER BY sort_order,id";
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    lists[r.GetInt64(0)] = new Watchlist { Id = r.GetInt64(0), Name = r.GetString(1), AccountId = r.GetInt64(2), SortOrder = r.GetInt32(3) };
            using var c2 = _db.CreateCommand();
            c2.CommandText = "SELECT watchlist_id,account_id,symbol,sort_order,qt_lots FROM watchlist_symbols ORDER BY sort_order";
            using var r2 = c2.ExecuteReader();
            while (r2.Read())
                if (lists.TryGetValue(r2.GetInt64(0), out var wl))
                    wl.Symbols.Add(new WatchlistSymbol { AccountId = r2.GetInt64(1), Symbol = r2.GetString(2), SortOrder = r2.GetInt32(3), QtLots = r2.GetDouble(4) });
            return lists.Values.ToList();
        }
    }

    public long SaveWatchlist(Watchlist wl)
    {
        // An Id of 0 inserts and stamps created_at; any other Id updates the name, account and
        // order, with RETURNING giving the id on both paths. Only the watchlist row is written
        // here; its symbols change through SetWatchlistSymbol and SetWatchlistLots.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            if (wl.Id == 0)
            {
                cmd.CommandText = "INSERT INTO watchlists (name,account_id,sort_order,created_at) VALUES ($n,$a,$o,$now) RETURNING id";
            }
            else
            {
                cmd.CommandText = "UPDATE watchlists SET name=$n,account_id=$a,sort_order=$o WHERE id=$id RETURNING id";
                cmd.Parameters.AddWithValue("$id", wl.Id);
            }
            cmd.Parameters.AddWithValue("$n", wl.Name);
            cmd.Parameters.AddWithValue("$a", wl.AccountId);
            cmd.Parameters.AddWithValue("$o", wl.SortOrder);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
            wl.Id = (long)cmd.ExecuteScalar()!;
            return wl.Id;
        }
    }

    /// <summary>
    /// Deletes only the watchlists row; watchlist_symbols declares ON DELETE CASCADE on
    /// watchlist_id.
    /// </summary>
    public void DeleteWatchlist(long id) { lock (_gate) Exec($"DELETE FROM watchlists WHERE id={id}"); }

    /// <summary>Add/remove a symbol from a watchlist on one account's exchange. <paramref name="accountId"/>
    /// identifies which account's quotes/symbols this entry belongs to, so two accounts bound to the
    /// same watchlist each get their own independent list (and lot size).</summary>
    public void SetWatchlistSymbol(long watchlistId, long accountId, string symbol, bool on, int sortOrder = 0)
    {
        // On add, a repeat of the same watchlist, account and symbol is ignored and keeps its old
        // sort_order and lots, while a new row gets qt_lots from the column default of 0.1. On
        // removal only that account's row goes, so the same symbol under another account stays.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = on
                ? "INSERT OR IGNORE INTO watchlist_symbols (watchlist_id,account_id,symbol,sort_order) VALUES ($w,$a,$s,$o)"
                : "DELETE FROM watchlist_symbols WHERE watchlist_id=$w AND account_id=$a AND symbol=$s";
            cmd.Parameters.AddWithValue("$w", watchlistId);
            cmd.Parameters.AddWithValue("$a", accountId);
            cmd.Parameters.AddWithValue("$s", symbol);
            if (on) cmd.Parameters.AddWithValue("$o", sortOrder);
            cmd.ExecuteNonQuery();
        }
    }

    public void SetWatchlistLots(long watchlistId, long accountId, string symbol, double lots)
    {
        // Changes the lots only on an existing row. If the symbol was never added for this
        // watchlist and account, zero rows match and nothing is created.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "UPDATE watchlist_symbols SET qt_lots=$l WHERE watchlist_id=$w AND account_id=$a AND symbol=$s";
            cmd.Parameters.AddWithValue("$l", lots);
            cmd.Parameters.AddWithValue("$w", watchlistId);
            cmd.Parameters.AddWithValue("$a", accountId);
            cmd.Parameters.AddWithValue("$s", symbol);
            cmd.ExecuteNonQuery();
        }
    }

    // ---------- Analysis watchlists ----------

    /// <summary>Every analysis watchlist with its series, in sort order.</summary>
    public List<AnalysisWatchlist> GetAnalysisWatchlists()
    {
        // Uses the same two-pass load as GetWatchlists: watchlists are keyed by id, and series
        // rows read in sort_order are attached to their owner. Series whose watchlist_id matches
        // no watchlist are dropped.
        lock (_gate)
        {
            var lists = new Dictionary<long, AnalysisWatchlist>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT id,name,sort_order,digits,price_mode FROM analysis_watchlists ORDER BY sort_order,id";
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    lists[r.GetInt64(0)] = new AnalysisWatchlist { Id = r.GetInt64(0), Name = r.GetString(1), SortOrder = r.GetInt32(2), Digits = r.GetInt32(3), PriceMode = r.GetString(4) };
            using var c2 = _db.CreateCommand();
            c2.CommandText = "SELECT watchlist_id,account_id,symbol,sort_order,color,chart_type FROM analysis_series ORDER BY sort_order";
            using var r2 = c2.ExecuteReader();
            while (r2.Read())
                if (lists.TryGetValue(r2.GetInt64(0), out var wl))
                    wl.Series.Add(new AnalysisSeries { AccountId = r2.GetInt64(1), Symbol = r2.GetString(2), SortOrder = r2.GetInt32(3), Color = r2.GetString(4), ChartType = r2.GetString(5) });
            return lists.Values.ToList();
        }
    }

    /// <summary>Inserts or updates the watchlist and replaces its series.</summary>
    public long SaveAnalysisWatchlist(AnalysisWatchlist wl)
    {
        lock (_gate)
        {
            // Writes the watchlist row and then replaces all of its series inside one transaction,
            // so the stored series match wl.Series exactly and an empty Series removes them all.
            // An exception before Commit rolls back the watchlist change as well.
            using var tx = _db.BeginTransaction();
            using var cmd = _db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = wl.Id == 0
                ? "INSERT INTO analysis_watchlists (name,sort_order,digits,price_mode) VALUES ($n,$o,$d,$p) RETURNING id"
                : "UPDATE analysis_watchlists SET name=$n,sort_order=$o,digits=$d,price_mode=$p WHERE id=$id RETURNING id";
            // $id is bound on both paths; the INSERT text does not refer to it.
            cmd.Parameters.AddWithValue("$id", wl.Id);
            cmd.Parameters.AddWithValue("$n", wl.Name);
            cmd.Parameters.AddWithValue("$o", wl.SortOrder);
            cmd.Parameters.AddWithValue("$d", wl.Digits);
            cmd.Parameters.AddWithValue("$p", wl.PriceMode);
            // The id from RETURNING is written back before the series statements run, because a
            // brand-new watchlist has no id until now.
            wl.Id = (long)cmd.ExecuteScalar()!;
            // The command is reused, so its parameters are cleared whenever the statement changes
            // or a new series row is bound.
            cmd.Parameters.Clear();
            cmd.CommandText = "DELETE FROM analysis_series WHERE watchlist_id=$w";
            cmd.Parameters.AddWithValue("$w", wl.Id);
            cmd.ExecuteNonQuery();
            cmd.CommandText = "INSERT INTO analysis_series (watchlist_id,account_id,symbol,sort_order,color,chart_type) VALUES ($w,$a,$s,$o,$c,$t)";
            foreach (var se in wl.Series)
            {
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("$w", wl.Id);
                cmd.Parameters.AddWithValue("$a", se.AccountId);
                cmd.Parameters.AddWithValue("$s", se.Symbol);
                cmd.Parameters.AddWithValue("$o", se.SortOrder);
                cmd.Parameters.AddWithValue("$c", se.Color);
                cmd.Parameters.AddWithValue("$t", se.ChartType);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return wl.Id;
        }
    }

    public void DeleteAnalysisWatchlist(long id)
    {
        lock (_gate)
        {
            // Both deletes run from one command text, and the series are removed explicitly rather
            // than left to the ON DELETE CASCADE declaration.
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "DELETE FROM analysis_series WHERE watchlist_id=$id; DELETE FROM analysis_watchlists WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    // ---------- Orders journal ----------

    public void JournalOrder(OrderRecord o) => WriteOrder(o, """
            INSERT INTO orders_journal (cl_ord_id,account_id,symbol,side,qty,type,tif,px,status,filled_qty,avg_px,ticket,position_id,reject_text,created_at,updated_at,stop_px,expire_time,min_qty,display_qty,exec_inst,text_note)
            VALUES ($c,$a,$s,$sd,$q,$t,$tf,$p,$st,$fq,$ap,$tk,$pid,$rj,$cr,$up,$spx,$exp,$mq,$dq,$ei,$tx)
            ON CONFLICT(cl_ord_id) DO UPDATE SET status=$st,filled_qty=$fq,avg_px=$ap,ticket=$tk,position_id=$pid,reject_text=$rj,updated_at=$up
            """);

    /// <summary>Writes the order's own fields over a journal row that an execution report created
    /// first, before the order was tracked.</summary>
    public void JournalOrderDetails(OrderRecord o) => WriteOrder(o, """
            UPDATE orders_journal SET account_id=$a,symbol=$s,side=$sd,qty=$q,type=$t,tif=$tf,px=$p,created_at=$cr,
                stop_px=$spx,expire_time=$exp,min_qty=$mq,display_qty=$dq,exec_inst=$ei,text_note=$tx
            WHERE cl_ord_id=$c
            """);

    /// <summary>Runs a journal statement with every field of the order bound; a statement that
    /// names fewer leaves the others unused.</summary>
    private void WriteOrder(OrderRecord o, string sql)
    {
        // All 22 values are bound whatever the statement. Through JournalOrder, the first write of
        // a cl_ord_id inserts the full row, and later writes of the same id update only status,
        // fills, ticket, position id, reject text and updated_at. Symbol, side, quantity and
        // created_at therefore keep their first values unless JournalOrderDetails overwrites them.
        // That UPDATE changes nothing when no row with the cl_ord_id exists yet.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$c", o.ClOrdId);
            cmd.Parameters.AddWithValue("$a", o.AccountId);
            cmd.Parameters.AddWithValue("$s", o.Symbol);
            cmd.Parameters.AddWithValue("$sd", o.Side);
            cmd.Parameters.AddWithValue("$q", o.Qty);
            cmd.Parameters.AddWithValue("$t", o.Type);
            cmd.Parameters.AddWithValue("$tf", o.Tif);
            cmd.Parameters.AddWithValue("$p", o.Price);
            // The status is stored by enum name; LoadJournal falls back to New for names it cannot
            // parse.
            cmd.Parameters.AddWithValue("$st", o.Status.ToString());
            cmd.Parameters.AddWithValue("$fq", o.FilledQty);
            cmd.Parameters.AddWithValue("$ap", o.AvgPx);
            cmd.Parameters.AddWithValue("$tk", o.Ticket);
            cmd.Parameters.AddWithValue("$pid", o.PositionId);
            cmd.Parameters.AddWithValue("$rj", o.RejectText);
            cmd.Parameters.AddWithValue("$cr", o.CreatedUtc.ToString("o"));
            cmd.Parameters.AddWithValue("$up", o.UpdatedUtc.ToString("o"));
            cmd.Parameters.AddWithValue("$spx", o.StopPx);
            // A null expiry is stored as an empty string, which LoadJournal turns back into null.
            cmd.Parameters.AddWithValue("$exp", o.ExpireTimeUtc?.ToString("o") ?? "");
            cmd.Parameters.AddWithValue("$mq", o.MinQty);
            cmd.Parameters.AddWithValue("$dq", o.DisplayQty);
            cmd.Parameters.AddWithValue("$ei", o.ExecInst ?? "");
            cmd.Parameters.AddWithValue("$tx", o.Text ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    public List<OrderRecord> LoadJournal(int limit = 500)
    {
        // Returns at most limit orders, newest first by created_at compared as text. Round-trip
        // 'o' strings written from UTC times share one form, so text order follows time order. The
        // nullable later columns fall back to 0 or empty, and an empty expire_time becomes a null
        // ExpireTimeUtc.
        lock (_gate)
        {
            var list = new List<OrderRecord>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT cl_ord_id,account_id,symbol,side,qty,type,tif,px,status,filled_qty,avg_px,ticket,reject_text,created_at,updated_at,position_id,stop_px,expire_time,min_qty,display_qty,exec_inst,text_note FROM orders_journal ORDER BY created_at DESC LIMIT $l";
            cmd.Parameters.AddWithValue("$l", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new OrderRecord
                {
                    ClOrdId = r.GetString(0), AccountId = r.GetInt64(1), Symbol = r.GetString(2), Side = r.GetString(3),
                    Qty = r.GetDouble(4), Type = r.GetString(5), Tif = r.GetString(6), Price = r.GetDouble(7),
                    Status = Enum.TryParse<OrderStatus>(r.GetString(8), out var s) ? s : OrderStatus.New,
                    FilledQty = r.GetDouble(9), AvgPx = r.GetDouble(10), Ticket = r.GetString(11), RejectText = r.GetString(12),
                    CreatedUtc = DateTime.Parse(r.GetString(13)).ToUniversalTime(),
                    UpdatedUtc = DateTime.Parse(r.GetString(14)).ToUniversalTime(),
                    PositionId = r.IsDBNull(15) ? string.Empty : r.GetString(15),
                    StopPx = r.IsDBNull(16) ? 0.0 : r.GetDouble(16),
                    ExpireTimeUtc = (!r.IsDBNull(17) && !string.IsNullOrEmpty(r.GetString(17))) ? DateTime.Parse(r.GetString(17)).ToUniversalTime() : null,
                    MinQty = r.IsDBNull(18) ? 0.0 : r.GetDouble(18),
                    DisplayQty = r.IsDBNull(19) ? 0.0 : r.GetDouble(19),
                    ExecInst = r.IsDBNull(20) ? string.Empty : r.GetString(20),
                    Text = r.IsDBNull(21) ? string.Empty : r.GetString(21)
                });
            return list;
        }
    }

    // ---------- FIX message log ----------

    /// <summary>Append one message to the in-app log, keeping only the newest
    /// <see cref="FixLogCap"/> rows per account+leg (purged incrementally on insert, not every time).</summary>
    public void AppendLog(long accountId, string leg, FixLogEntry e)
    {
        // The insert and any purge share one hold of the lock. The purge keeps the FixLogCap
        // highest ids for this account and leg and deletes the rest; other pairs are never touched
        // by it.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
            INSERT INTO fix_log (account_id,leg,utc,outbound,msg_type,preview,is_admin)
            VALUES ($a,$lg,$u,$o,$mt,$pv,$ad)
            """;
            cmd.Parameters.AddWithValue("$a", accountId);
            cmd.Parameters.AddWithValue("$lg", leg);
            cmd.Parameters.AddWithValue("$u", e.Utc.ToString("o"));
            cmd.Parameters.AddWithValue("$o", e.Outbound ? 1 : 0);
            cmd.Parameters.AddWithValue("$mt", e.MsgType);
            cmd.Parameters.AddWithValue("$pv", e.Preview);
            cmd.Parameters.AddWithValue("$ad", e.IsAdmin ? 1 : 0);
            cmd.ExecuteNonQuery();
            // Purge per account+leg every 200 inserts instead of on every row.
            if (_logInserts.AddOrUpdate((accountId, leg), 1, (_, v) => v + 1) % 200 != 0) return;
            using var purge = _db.CreateCommand();
            purge.CommandText = """
            DELETE FROM fix_log WHERE account_id=$a AND leg=$lg AND id NOT IN (
              SELECT id FROM fix_log WHERE account_id=$a AND leg=$lg ORDER BY id DESC LIMIT $cap)
            """;
            purge.Parameters.AddWithValue("$a", accountId);
            purge.Parameters.AddWithValue("$lg", leg);
            purge.Parameters.AddWithValue("$cap", FixLogCap);
            purge.ExecuteNonQuery();
        }
    }

    /// <summary>The newest <paramref name="limit"/> messages for one account+leg, oldest-first.</summary>
    public List<FixLogEntry> LoadLog(long accountId, string leg, int limit = 1000)
    {
        // The inner query takes the newest limit rows by id and the outer one re-sorts them
        // ascending. Example: ids 1..5 with limit 3 give 3, 4, 5. outbound and is_admin are read
        // as longs, and any non-zero value counts as true.
        lock (_gate)
        {
            var list = new List<FixLogEntry>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
            SELECT utc,outbound,msg_type,preview,is_admin FROM (
              SELECT id,utc,outbound,msg_type,preview,is_admin FROM fix_log
              WHERE account_id=$a AND leg=$lg ORDER BY id DESC LIMIT $l
            ) ORDER BY id ASC
            """;
            cmd.Parameters.AddWithValue("$a", accountId);
            cmd.Parameters.AddWithValue("$lg", leg);
            cmd.Parameters.AddWithValue("$l", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new FixLogEntry(
                    DateTime.Parse(r.GetString(0)).ToUniversalTime(), r.GetInt64(1) != 0L, r.GetString(2), r.GetString(3), r.GetInt64(4) != 0L));
            return list;
        }
    }

    /// <summary>The newest <paramref name="limit"/> messages of a given MsgType across all accounts/legs, oldest-first.</summary>
    public List<(long AccountId, string Leg, FixLogEntry Entry)> LoadLogByType(string msgType, int limit = 1000)
    {
        // The same newest-then-ascending pattern as LoadLog, filtered only by an exact msg_type
        // match, so rows from every account and leg are interleaved by id.
        lock (_gate)
        {
            var list = new List<(long, string, FixLogEntry)>();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = """
            SELECT account_id,leg,utc,outbound,msg_type,preview,is_admin FROM (
              SELECT id,account_id,leg,utc,outbound,msg_type,preview,is_admin FROM fix_log
              WHERE msg_type=$m ORDER BY id DESC LIMIT $l
            ) ORDER BY id ASC
            """;
            cmd.Parameters.AddWithValue("$m", msgType);
            cmd.Parameters.AddWithValue("$l", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add((r.GetInt64(0), r.GetString(1), new FixLogEntry(
                    DateTime.Parse(r.GetString(2)).ToUniversalTime(), r.GetInt64(3) != 0L, r.GetString(4), r.GetString(5), r.GetInt64(6) != 0L)));
            return list;
        }
    }

    // ---------- UI state ----------

    public string? GetUiState(string key)
    {
        lock (_gate)
        {
            // ExecuteScalar yields null when the key has no row, and a stored NULL comes back as
            // DBNull; 'as string' turns both into null.
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT value_json FROM ui_state WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            return cmd.ExecuteScalar() as string;
        }
    }

    public void SetUiState(string key, string json)
    {
        // Upsert by key: the first call inserts and later calls replace value_json. The text is
        // stored as given and is not checked as JSON.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "INSERT INTO ui_state (key,value_json) VALUES ($k,$v) ON CONFLICT(key) DO UPDATE SET value_json=$v";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", json);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Generic app settings (string-valued); null when the key is unset.</summary>
    public string? GetSetting(string key)
    {
        lock (_gate)
        {
            // Returns null both for a missing key and for a stored NULL, because 'as string' maps
            // DBNull to null.
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT value FROM app_settings WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            return cmd.ExecuteScalar() as string;
        }
    }

    public void SetSetting(string key, string value)
    {
        // Upsert by key, the same pattern as SetUiState, but against app_settings.
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "INSERT INTO app_settings (key,value) VALUES ($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.ExecuteNonQuery();
        }
    }

    // ---------- Crypto at rest ----------

    private static byte[] LoadOrCreateKey(string path)
    {
        // Reads an existing key file as base64 after trimming surrounding whitespace such as a
        // trailing newline; otherwise it writes 32 new random bytes, an AES-256 key, as base64. A
        // file that exists but is not valid base64 throws here, and with it the constructor.
        if (File.Exists(path))
            return Convert.FromBase64String(File.ReadAllText(path).Trim());
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllText(path, Convert.ToBase64String(key));
        // Restricts the new key file to owner read and write. SetUnixFileMode is not supported on
        // Windows and throws there, and the empty catch absorbs that, so on Windows the file keeps
        // its default permissions.
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { /* windows */ }
        return key;
    }

    /// <summary>AES-GCM, layout [12 nonce][16 tag][cipher].</summary>
    private byte[] Encrypt(string plain)
    {
        // Each call draws a new random 12-byte nonce, so encrypting the same password twice gives
        // different blobs. GCM adds no padding, so the cipher is as long as the UTF-8 input: a
        // 5-byte password yields a 12 + 16 + 5 = 33-byte blob, and an empty password a 28-byte
        // blob.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plainBytes = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[plainBytes.Length];
        var tag = new byte[16];
        // The tag size of 16 bytes here must match the size Decrypt passes.
        using var g = new AesGcm(_key, 16);
        g.Encrypt(nonce, plainBytes, cipher, tag);
        var blob = new byte[12 + 16 + cipher.Length];
        // The nonce is written at offset 0, the tag at 12 and the cipher at 28, the same offsets
        // Decrypt slices.
        nonce.CopyTo(blob, 0); tag.CopyTo(blob, 12); cipher.CopyTo(blob, 28);
        return blob;
    }

    private string Decrypt(byte[] blob)
    {
        // Any failure is caught and the password reads back as an empty string, so GetAccounts
        // still returns the account. Failures include a blob shorter than 28 bytes, which makes
        // the span slicing throw, and a wrong key or altered bytes, which fail the tag check.
        try
        {
            var nonce = blob.AsSpan(0, 12);
            var tag = blob.AsSpan(12, 16);
            var cipher = blob.AsSpan(28);
            var plain = new byte[cipher.Length];
            using var g = new AesGcm(_key, 16);
            g.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Runs parameterless SQL and takes no lock, so callers either hold _gate or run inside the
    /// constructor. Multi-statement text is executed in full, which Migrate and the id-based
    /// deletes use.
    /// </summary>
    private void Exec(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Disposes only the connection and does not take _gate, so other callers should be finished
    /// before it runs.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
