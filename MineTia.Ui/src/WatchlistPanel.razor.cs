/*
 * Drives a Blazor watchlist panel: it loads saved watchlists from ConfigDb, shows live quotes from
 * MarketDataStore and sends market orders through FixSessionManager. Change events from the market
 * data store and the session manager are subscribed in OnInitialized and removed in Dispose.
 * Session changes also clear the cached watchlist list so that it reloads on the next render.
 * Expanded watchlists and quick-trade rows live in shared AppState, while collapsed account nodes
 * and quick-trade messages stay local to this component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MineTia.Core;
using MineTia.Core.Fix;
using MineTia.Core.Services;
using CoreOrderStatus = MineTia.Core.OrderStatus;

namespace MineTia.Ui;

public partial class WatchlistPanel : ComponentBase, IDisposable
{
    [Inject] ConfigDb Db { get; set; } = default!;
    [Inject] AppState St { get; set; } = default!;
    [Inject] MarketDataStore Md { get; set; } = default!;
    [Inject] FixSessionManager Mgr { get; set; } = default!;

    string _filter = "", _newName = "";
    bool _newOpen;
    long _newAccountId;
    Watchlist? _addSymbolsWl;
    readonly Dictionary<string, string> _qtMsg = new();   // last quick-trade result per watchlist row

    // Account nodes collapsed inside the panel.
    readonly HashSet<string> _collapsedAccts = new();

    List<Watchlist>? _wlCache;
    /// <summary>
    /// Loads the list lazily; create, delete and session changes set the cache to null to force a
    /// reload.
    /// </summary>
    List<Watchlist> Watchlists => _wlCache ??= Db.GetWatchlists();
    bool AnyLive => Mgr.Sessions.Any(s => s.State == FixSessionState.LoggedOn);

    protected override void OnInitialized()
    {
        Md.Changed += OnMd;
        Mgr.Changed += OnMgr;
        // New watchlists default to the first session's account; the id stays 0 when there are no
        // sessions.
        if (Mgr.Sessions.Count > 0) _newAccountId = Mgr.Sessions.First().Account.Id;
    }
    private void OnMd() => InvokeAsync(StateHasChanged);
    private void OnMgr() { _wlCache = null; InvokeAsync(StateHasChanged); }

    IEnumerable<WatchlistSymbol> FilteredSymbols(Watchlist wl) =>
        string.IsNullOrWhiteSpace(_filter) ? wl.Symbols :
            wl.Symbols.Where(s => s.Symbol.Contains(_filter, StringComparison.OrdinalIgnoreCase));

    // ---------- live reads from the MarketDataStore ----------
    QuoteState? QuoteFor(long accountId, string symbol)
    {
        // Maps the symbol name to its wire id through the account's session, giving null when
        // either the session or the symbol is unknown.
        SymbolInfo? si = Mgr.Get(accountId)?.FindByName(symbol);
        return si == null ? null : Md.Get(accountId, si.WireId);
    }

    /// <summary>
    /// Null or zero shows a dash, and digits default to 5, clamped to 0..8; for example, 1.23456
    /// with 3 digits gives "1.235".
    /// </summary>
    static string Fmt(double? v, int? digits) =>
        (v == null || v == 0) ? "—" : ((double)v).ToString("F" + Math.Clamp(digits ?? 5, 0, 8),
            System.Globalization.CultureInfo.InvariantCulture);

    static string Spread(QuoteState? q)
    {
        if (q == null || q.Bid <= 0 || q.Ask <= 0) return "—";
        // Measures the spread in points by scaling by 10^(Digits-1): bid 1.10000 and ask 1.10015
        // with 5 digits give 0.00015 × 10^4 = 1.5.
        double pts = (q.Ask - q.Bid) * Math.Pow(10, Math.Max(0, q.Digits - 1));
        return pts.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    // ---------- UI actions ----------
    void TogglePanelAccount(string acctKey)
    {
        // Remove returns false when the key was absent, so a single call either expands or
        // collapses.
        if (!_collapsedAccts.Remove(acctKey)) _collapsedAccts.Add(acctKey);
        StateHasChanged();
    }

    void ToggleWatchlist(long id)
    {
        // This state is shared, so Raise notifies the other listeners rather than re-rendering
        // only here.
        if (!St.ExpandedWatchlists.Remove(id)) St.ExpandedWatchlists.Add(id);
        St.Raise();
    }
    void ToggleQuickTrade(string key)
    {
        if (!St.QuickTradeRows.Remove(key)) St.QuickTradeRows.Add(key);
        StateHasChanged();
    }

    void CreateWatchlist()
    {
        if (string.IsNullOrWhiteSpace(_newName)) return;
        long acct = _newAccountId != 0 ? _newAccountId : (Mgr.Sessions.FirstOrDefault()?.Account.Id ?? 0);
        var wl = new Watchlist { Name = _newName.Trim(), AccountId = acct };
        Db.SaveWatchlist(wl);
        // Expands both the new watchlist and its account node; account keys in ExpandedAccounts
        // are stored negated.
        St.ExpandedWatchlists.Add(wl.Id); St.ExpandedAccounts.Add(-acct);
        _newOpen = false; _wlCache = null;
        St.Raise();
    }

    void DeleteWatchlist(Watchlist wl)
    {
        Db.DeleteWatchlist(wl.Id);
        // Closes any open tab whose key is this watchlist's "wl:{id}".
        St.PruneTabs(k => k != $"wl:{wl.Id}");
        _wlCache = null; StateHasChanged();
    }

    void SetLots(Watchlist wl, WatchlistSymbol ws, string? raw)
    {
        // Only positive numbers in invariant format are accepted; input such as "0,5" fails to
        // parse and leaves the lots unchanged.
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
        { ws.QtLots = v; Db.SetWatchlistLots(wl.Id, ws.AccountId, ws.Symbol, v); }
    }

    async Task QuickOrder(Watchlist wl, WatchlistSymbol ws, string side)
    {
        string key = $"{wl.Id}:{ws.AccountId}:{ws.Symbol}";
        var rec = await Mgr.PlaceOrderAsync(ws.AccountId, ws.Symbol, side, ws.QtLots, "Market");
        // A null record means the order was not sent. Order values are passed through Enc because
        // the message carries markup.
        if (rec == null) { _qtMsg[key] = "<span class='er'>send failed — session offline?</span>"; }
        else
        {
            _qtMsg[key] = $"sent {side} {ws.QtLots:0.##} · {Enc(rec.ClOrdId)}";
            _ = Task.Run(async () =>
            {
                await Task.Delay(1800);
                // Reads rec.Status after a fixed 1.8 s wait, so an order still in flight at that
                // point shows its interim status and ticket rather than the fill or rejection.
                // The continuation runs on a thread-pool thread, so the message and the re-render
                // are marshalled back through InvokeAsync, where rendering reads the messages.
                await InvokeAsync(() =>
                {
                    _qtMsg[key] = rec.Status switch
                    {
                        CoreOrderStatus.Filled => $"<span class='ok2'>FILLED @ {Enc(rec.AvgPx)}</span>",
                        CoreOrderStatus.Rejected => $"<span class='er'>REJECTED — {Enc(rec.RejectText)}</span>",
                        _ => $"{Enc(rec.Status)} · ticket {Enc(rec.Ticket)}"
                    };
                    StateHasChanged();
                });
            });
        }
        // Re-renders at once so the sent or failed message shows before the delayed status update.
        StateHasChanged();
    }

    /// <summary>
    /// Yields "" for null values.
    /// </summary>
    private static string Enc(object? v) => System.Net.WebUtility.HtmlEncode(Convert.ToString(v)) ?? "";

    public void Dispose()
    {
        // Unsubscribing stops store and session events from re-rendering a disposed component.
        Md.Changed -= OnMd;
        Mgr.Changed -= OnMgr;
    }
}
