namespace MineTia.Core;

/// <summary>A configured cTrader account reached via the FIX gateway.</summary>
public sealed class FixAccount
{
    public long Id { get; set; }                         // db primary key
    public string Name { get; set; } = string.Empty;     // display label
    public string Host { get; set; } = "127.0.0.1";      // gateway host
    public int Port { get; set; } = 5441;                // gateway port
    public bool UseTls { get; set; }                     // plaintext default; TLS optional
    /// <summary>Start this account automatically when the app launches.</summary>
    public bool AutoConnect { get; set; }
    /// <summary>How market-data subscriptions are switched between symbols.</summary>
    public SubscribeMode SubscribeMode { get; set; }

    // ── FIX session identity ─────────────────────────────────────────────
    public string SenderCompId { get; set; } = string.Empty; // → SenderCompID(49)
    /// <summary>
    /// Tag 49 to send. Empty → "OBVETO." + Username.
    /// </summary>
    public string EffectiveSenderCompId => string.IsNullOrWhiteSpace(SenderCompId) ? "OBVETO." + Username : SenderCompId;
    public string TargetCompId { get; set; } = "VIISYNC";// → TargetCompID(56)
    /// <summary>
    /// Username also forms the default tag 49 ("OBVETO." + Username), so changing it changes the
    /// sender id whenever SenderCompId is blank.
    /// </summary>
    public string Username { get; set; } = string.Empty; // cTrader login
    public string Password { get; set; } = string.Empty; // cTrader password
    public int HeartbeatSec { get; set; } = 30;
    public bool ResetSeqOnLogon { get; set; } = true;

    // ── sub ids ──────────────────────────────────────────────────────────
    public string SenderSubId { get; set; } = string.Empty; // → SenderSubID(50); empty = gateway default
    public string TargetSubId { get; set; } = string.Empty;// → TargetSubID(57)
    /// <summary>
    /// Trade sub ids default to "TRADE", while the quote sub ids default to empty.
    /// </summary>
    public string TradeSenderSubId { get; set; } = "TRADE";// sub id used on the TRADING connection
    public string TradeTargetSubId { get; set; } = "TRADE";
    /// <summary>
    /// Dedicated socket for order flow.
    /// </summary>
    public bool SeparateTradeSession { get; set; }
    public int TradePort { get; set; }                    // 0 = the same port
    /// <summary>
    /// The default is the enum's zero value, since no initializer is given.
    /// </summary>
    public AccountMode AccountMode { get; set; }
    /// <summary>
    /// The default asks for 10 levels per side.
    /// </summary>
    public int DepthLevels { get; set; } = 10;
    public bool MdOnePerRequest { get; set; }

    // ── capability flags ─────────────────────────────────────────────────
    // Every flag defaults off.
    public bool SupportsAdvancedOrders { get; set; }
    public bool SupportsDepth { get; set; }
}
