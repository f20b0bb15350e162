using System.Linq;
using System.Threading.Tasks;

namespace MineTia.Core.Services;

/// <summary>Built-in demo connections -- cTrader demo + HFTBridge demo, both credential-registered
/// (SenderCompID = "<broker>.<login>", Logon tag 553 Username and tag 554 Password).</summary>
public static class DemoAccounts
{
    /// <summary>
    /// Both entries carry placeholder passwords and AutoConnect on. Names are the match key for
    /// EnsureDefaultsAsync, so renaming one makes it seed a second row. The environment variable
    /// OBVETO_DEMO_HOST, when set, replaces the host of both.
    /// </summary>
    public static IEnumerable<FixAccount> Defaults() => Defaults(Environment.GetEnvironmentVariable("OBVETO_DEMO_HOST"));

    static IEnumerable<FixAccount> Defaults(string? host) => new[]
    {
        new FixAccount
        {
            Name = "cTrader 1000001", Host = host ?? "demo-uk-eqx-01.p.c-trader.com", Port = 5201,
            SenderCompId = "demo.ctrader.1000001", TargetCompId = "cServer",
            Username = "1000001", Password = "CHANGE_ME",
            SenderSubId = "QUOTE", TargetSubId = "QUOTE", SeparateTradeSession = true,
            TradePort = 5202, TradeSenderSubId = "TRADE", TradeTargetSubId = "TRADE",
            AutoConnect = true, SubscribeMode = SubscribeMode.All
        },
        new FixAccount
        {
            Name = "HFTBridge SR Global", Host = host ?? "203.0.113.10", Port = 9401,
            SenderCompId = "hftbridge.demo-user-01", TargetCompId = "HFTbridge",
            Username = "demo-user-01", Password = "CHANGE_ME",
            SenderSubId = "QUOTE", TargetSubId = "QUOTE", SeparateTradeSession = true,
            TradePort = 9403, TradeSenderSubId = "TRADE", TradeTargetSubId = "TRADE",
            MdOnePerRequest = true,    // HFT bridge closes on a batch MarketDataRequest
            SupportsDepth = true, DepthLevels = 10,
            AutoConnect = true, SubscribeMode = SubscribeMode.All
        }
    };

    /// <summary>
    /// Saves every default unconditionally, so existing rows with the same names are written again
    /// with these values.
    /// </summary>
    public static async Task SeedAsync(FixSessionManager mgr)
    {
        foreach (var d in Defaults()) await mgr.SaveAccountAsync(d).ConfigureAwait(false);
    }

    /// <summary>Add any built-in default account that isn't in the table yet, without touching ones
    /// already there. Returns how many were added. Safe to call on every startup.</summary>
    public static async Task<int> EnsureDefaultsAsync(ConfigDb db, FixSessionManager mgr)
    {
        // Names are compared case-insensitively. Duplicate names in the table would make
        // ToDictionary throw before anything is saved.
        var existing = db.GetAccounts().ToDictionary(a => a.Name, a => a, StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (var d in Defaults())
        {
            // An existing row keeps all its user edits. Only MdOnePerRequest is brought into line
            // with the default below.
            if (existing.TryGetValue(d.Name, out var saved))
            {
                // Upgrade rows saved by an older build that defaulted this off.
                if (saved.MdOnePerRequest != d.MdOnePerRequest)
                {
                    saved.MdOnePerRequest = d.MdOnePerRequest;
                    await mgr.SaveAccountAsync(saved).ConfigureAwait(false);
                }
                // A reconciled row doesn't count towards the return value, which reports new rows
                // only.
                continue;
            }
            await mgr.SaveAccountAsync(d).ConfigureAwait(false);
            added++;
        }
        return added;
    }
}
