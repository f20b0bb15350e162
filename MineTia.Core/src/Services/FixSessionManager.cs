using System.Collections.Concurrent;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>Owns all concurrent FIX accounts. One independent session + port per account.</summary>
public sealed class FixSessionManager : IAsyncDisposable
{
    private readonly ConfigDb _db;
    private readonly MarketDataStore _md;
    private readonly OrderStore _orders;
    private readonly ConcurrentDictionary<long, FixSession> _sessions = new();
    /// <summary>
    /// Holds an entry only for accounts with SeparateTradeSession on and a TradePort above 0; it is
    /// keyed by the same account id as _sessions.
    /// </summary>
    private readonly ConcurrentDictionary<long, FixSession> _tradeLegs = new();   // leg-B only (SeparateTradeSession)
    public event Action? Changed;
    /// <summary>Fired once per constructed FixSession (trade leg first, then the quote leg) so
    /// services like the wire inspector can subscribe their own hooks.</summary>
    public event Action<FixSession, long, bool>? SessionAttached;

    public FixSessionManager(ConfigDb db, MarketDataStore md, OrderStore orders)
    {
        _db = db; _md = md; _orders = orders;
        // Resolves to 0 when the wire id is empty, the account has no session, or the symbol is
        // not in that session's catalog.
        _orders.DigitsResolver = (accountId, wireId) =>
            string.IsNullOrEmpty(wireId) ? 0 : (Get(accountId)?.FindByWireId(wireId)?.Digits ?? 0);
        // Every saved account gets a session object here, but none is started until AutoConnect or
        // Start is called.
        foreach (var acc in db.GetAccounts()) Attach(acc);
    }

    /// <summary>
    /// Sorted by account id and copied to an array, so callers get a stable order that later adds
    /// or removes cannot change.
    /// </summary>
    public IReadOnlyCollection<FixSession> Sessions => _sessions.Values.OrderBy(s => s.Account.Id).ToArray();
    public FixSession? Get(long accountId) => _sessions.TryGetValue(accountId, out var s) ? s : null;
    /// <summary>leg-B trade session for an account, or null when SeparateTradeSession is off.</summary>
    public FixSession? TradeLeg(long accountId) => _tradeLegs.TryGetValue(accountId, out var s) ? s : null;
    /// <summary>The session order messages go on: the trade leg where the account has one, else its session.</summary>
    public FixSession? OrderLeg(long accountId) => TradeLeg(accountId) ?? Get(accountId);

    public void AutoConnect()
    {
        foreach (var s in _sessions.Values) if (s.Account.AutoConnect) s.Start();
    }

    public async Task<FixSession> SaveAccountAsync(FixAccount acc)
    {
        // If we're replacing an existing session, stop it and start a fresh one with the new
        // settings - otherwise a config change (host/port/credentials) silently does nothing
        // until the app restarts.
        var existed = acc.Id != 0 && _sessions.ContainsKey(acc.Id);
        // The running state must be read before the old session is removed and stopped. Any state
        // other than these three leaves the new session stopped.
        var wasRunning = existed
                         && Get(acc.Id)!.State is FixSessionState.LoggedOn or FixSessionState.LogonSent or FixSessionState.Connecting;
        _db.SaveAccount(acc);
        if (existed)
        {
            // The stale session is stopped before Attach overwrites the map entries for this id.
            if (_sessions.TryRemove(acc.Id, out var stale)) await stale.StopAsync().ConfigureAwait(false);
            // Dropping the old trade leg means no order routes to it if SeparateTradeSession has
            // since been turned off.
            _tradeLegs.TryRemove(acc.Id, out _);
        }
        var s = Attach(acc);
        // The session is restarted only if the old one was running, so an idle account stays idle
        // after an edit; a new account with AutoConnect starts at once.
        if (wasRunning || (!existed && acc.AutoConnect)) s.Start();
        Raise();
        return s;
    }

    public async Task DeleteAccountAsync(long accountId)
    {
        // The session is stopped before the account row is deleted.
        if (_sessions.TryRemove(accountId, out var s)) await s.StopAsync().ConfigureAwait(false);
        _tradeLegs.TryRemove(accountId, out _);
        _db.DeleteAccount(accountId);
        Raise();
    }

    private FixSession Attach(FixAccount acc)
    {
        var s = new FixSession(acc) { ManualSymbols = _db.GetAccountSymbols(acc.Id) };
        // Persisted history seeds the log window across restarts.
        s.SeedLog(_db.LoadLog(acc.Id, s.Leg, 1000));
        // Database errors are swallowed so a failed append never breaks the session's logging
        // path.
        s.PersistLog = e => { try { _db.AppendLog(acc.Id, "QUOTE", e); } catch { } };
        s.Tick        += (sym, b, a) => _md.OnTick(acc.Id, sym, b, a);
        s.DepthTick   += (sym, bids, asks) => _md.OnDepth(acc.Id, sym, bids, asks);
        s.ExecutionReport += m => _orders.OnExecReport(acc.Id, m);
        s.CatalogChanged += () => { try { _db.CacheSymbols(acc.Id, s.Catalog); } catch { } };
        s.Changed     += Raise;
        // Separate OSM TRADE port - open a second session with the same credentials.
        // 35=D/F/G/H go only there; the leg-A quote socket keeps serving the catalog + subscriptions.
        if (acc.SeparateTradeSession && acc.TradePort > 0)
        {
            // The trade leg gets no tick, depth or catalog hooks. Only its execution reports feed
            // the same order store as the quote leg.
            var trade = new FixSession(CloneForTrade(acc)) { OrdersOnly = true };
            trade.SeedLog(_db.LoadLog(acc.Id, trade.Leg, 1000));
            trade.PersistLog = e => { try { _db.AppendLog(acc.Id, "TRADE", e); } catch { } };
            trade.ExecutionReport += m => _orders.OnExecReport(acc.Id, m);
            trade.Changed += Raise;
            // Companion lets holders of the quote session reach the trade leg. The message
            // inspector finds it this way.
            s.Companion = trade;
            _tradeLegs[acc.Id] = trade;
            // This fires before the quote leg is stored in _sessions, so a handler calling Get for
            // this account still sees the previous session or null.
            try { SessionAttached?.Invoke(trade, acc.Id, true); } catch { }
        }
        _sessions[acc.Id] = s;
        // Handler exceptions are swallowed so one subscriber cannot abort the attach.
        try { SessionAttached?.Invoke(s, acc.Id, false); } catch { }
        Raise();
        return s;
    }

    /// <summary>Trade-leg session must authenticate like the quote leg (same creds) but runs on its
    /// own port with the trade sub-ids.</summary>
    private static FixAccount CloneForTrade(FixAccount acc) => new()
    {
        Id = acc.Id, Name = acc.Name, Host = acc.Host, Port = acc.TradePort,
        UseTls = acc.UseTls, SenderCompId = acc.SenderCompId, TargetCompId = acc.TargetCompId,
        Username = acc.Username, Password = acc.Password,
        HeartbeatSec = acc.HeartbeatSec, ResetSeqOnLogon = acc.ResetSeqOnLogon,
        AutoConnect = acc.AutoConnect, SubscribeMode = SubscribeMode.None,
        AccountMode = acc.AccountMode,
        SenderSubId = acc.TradeSenderSubId,
        TargetSubId = acc.TradeTargetSubId,
    };

    public async Task SetSymbolSubscriptionAsync(long accountId, string symbolName, bool on)
    {
        // The choice is saved even when there is no session or it is not logged on. In that case
        // only the saved list and ManualSymbols change.
        _db.SetAccountSymbol(accountId, symbolName, on);
        var s = Get(accountId);
        if (s == null) return;
        s.ManualSymbols = _db.GetAccountSymbols(accountId);
        var sym = s.FindByName(symbolName);
        if (sym != null && s.State == FixSessionState.LoggedOn)
        {
            if (on) await s.SubscribeAsync(new[] { sym.WireId }).ConfigureAwait(false);
            else await s.UnsubscribeAsync(new[] { sym.WireId }).ConfigureAwait(false);
        }
    }

    /// <summary>Live DOM subscription for the DOM screen's ladder. Works only on accounts that
    /// support depth; returns silently otherwise (no subscription) so the UI can remain agnostic.
    /// Depth lives in MarketDataStore._books.</summary>
    public async Task SubscribeDepthAsync(long accountId, string symbolName)
    {
        var s = Get(accountId); var sym = s?.FindByName(symbolName);
        // Returns silently for an unknown account or symbol, or an account without depth support.
        if (s == null || sym == null || !s.Account.SupportsDepth) return;
        if (s.State != FixSessionState.LoggedOn) return;
        await s.SubscribeDepthAsync(sym.WireId).ConfigureAwait(false);
    }

    public async Task UnsubscribeDepthAsync(long accountId, string symbolName)
    {
        var s = Get(accountId); var sym = s?.FindByName(symbolName);
        // Unlike subscribe, this does not check SupportsDepth or the logon state.
        if (s == null || sym == null) return;
        await s.UnsubscribeDepthAsync(sym.WireId).ConfigureAwait(false);
    }

    /// <summary>Market buy/sell (Order tab legacy entry).</summary>
    public Task<OrderRecord?> PlaceOrderAsync(long accountId, string symbolName, string side,
                                              double qty, string type = "Market", double price = 0,
                                              string tif = "GTC", string? positionId = null)
        => PlaceOrderAsync(new OrderRequest(symbolName, side, qty, type, price, tif, PositionId: positionId), accountId);

    /// <summary>Full ticket-driven order: ticket validation, the pre-trade gate, and advanced
    /// order tags on 35=D.</summary>
    public async Task<OrderRecord?> PlaceOrderAsync(OrderRequest req, long accountId)
    {
        // Cleared on entry, so a successful send leaves it null.
        LastPlaceError = null;
        var s   = Get(accountId);
        var sym = s?.FindByName(req.Symbol);
        if (s == null || sym == null) { LastPlaceError = "unknown symbol"; return null; }
        // Command traffic routes to the paired TRADE session if this account has one;
        // otherwise the quote leg handles it as before.
        var leg = TradeLeg(accountId) ?? s;
        // The symbol is looked up on the quote leg, but the logon check applies to the session
        // that will actually send.
        if (leg.State != FixSessionState.LoggedOn) { LastPlaceError = "order session not logged on"; return null; }
        // A value of 0 means the field is unset, so only positive values are checked against Qty.
        if (req.DisplayQty > 0 && req.DisplayQty > req.Qty) { LastPlaceError = "display qty (111) exceeds order qty"; return null; }
        if (req.MinQty > 0 && req.MinQty > req.Qty) { LastPlaceError = "min qty (110) exceeds order qty"; return null; }
        if (req.Tif == "GTD")
        {
            if (!req.ExpireTimeUtc.HasValue) { LastPlaceError = "GTD requires an expire time (126)"; return null; }
            // Compared with UtcNow, so ExpireTimeUtc must be in UTC.
            if (req.ExpireTimeUtc.Value <= DateTime.UtcNow) { LastPlaceError = "GTD expire time is in the past"; return null; }
        }
        // The stop level is field 99, and a stop MUST carry one.
        if (req.Type is "Stop" or "StopLimit")
        {
            // Falls back to Price when StopPx is 0. For example, StopPx 0 and Price 1.1050 give a
            // trigger of 1.1050.
            var trigger = req.StopPx > 0 ? req.StopPx : req.Price;
            if (trigger <= 0) { LastPlaceError = "stop order requires a stop price (99)"; return null; }
            // FIX has no standard stop-side validation; a stop wrongly placed through the market
            // would fire (or never fire) at the broker. Guard against the cached bid/ask midpoint.
            var mid = _md.Get(accountId, sym.WireId)?.Mid ?? 0;
            // With no cached quote or a zero mid, the side check is skipped. With a mid of 1.1000,
            // a buy stop at 1.0990 is rejected.
            if (mid > 0)
            {
                if (req.Side == "Buy"  && trigger < mid) { LastPlaceError = "buy stop must be at or above the market"; return null; }
                if (req.Side == "Sell" && trigger > mid) { LastPlaceError = "sell stop must be at or below the market"; return null; }
            }
        }
        // Risk gate runs BEFORE any order id is minted: a block charges the account no message
        // sequence number, and the per-account ClOrdID sequence is left untouched.
        if (PreTradeGuard is { } guard && !guard(accountId, req.Symbol, req.Side, req.Qty))
        { LastPlaceError = "blocked by pre-trade risk gate"; return null; }
        // Field 38 is in contract units; the ticket speaks units of the instrument,
        // so convert before hitting the wire.
        var contractSize = FixCodec.ContractSizeForDigits(sym.Digits);
        // With a contract size of 1000, a ticket qty of 2 goes out as 2000.
        var contractQty  = req.Qty * contractSize;
        // MinQty and DisplayQty are scaled by the same contract size; 0 stays 0.
        var tags = new FixSession.AdvancedOrderTags(
            StopPx:        req.StopPx,
            ExpireTimeUtc: req.Tif == "GTD" ? req.ExpireTimeUtc : null,
            MinQtyUnits:   req.MinQty > 0 ? req.MinQty * contractSize : 0,
            DisplayQtyUnits: req.DisplayQty > 0 ? req.DisplayQty * contractSize : 0,
            ExecInst:      req.ExecInst ?? "",
            Text:          req.Text ?? "");
        var id = await leg.SendOrderAsync(sym.WireId, req.Side, contractQty, req.Type, req.Price, req.Tif,
                                        req.PositionId, tags).ConfigureAwait(false);
        // The record keeps ticket-unit quantities, not the contract units sent on the wire.
        var rec = _orders.Track(new OrderRecord
        {
            ClOrdId = id, AccountId = accountId, AccountName = s.Account.Name,
            WireId = sym.WireId, Symbol = sym.Name, Side = req.Side,
            Qty = req.Qty, Type = req.Type, Tif = req.Tif, Price = req.Price,
            PositionId = req.PositionId ?? "", StopPx = req.StopPx,
            ExpireTimeUtc = req.Tif == "GTD" ? req.ExpireTimeUtc : null,
            MinQty = req.MinQty, DisplayQty = req.DisplayQty,
            ExecInst = req.ExecInst ?? "", Text = req.Text ?? "",
            CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
            ArrivalMark = _md.Get(accountId, sym.WireId)?.Mid ?? 0
        });
        return rec;
    }
    /// <summary>Why the last PlaceOrderAsync returned null (basket/blotter can surface it).</summary>
    public string? LastPlaceError { get; private set; }

    /// <summary>Risk gate consulted by ticket-driven orders BEFORE sending. Returning false blocks
    /// the order locally - no broker round-trip, no account sequence number charged.
    /// Null = ungated.</summary>
    public Func<long, string, string, double, bool>? PreTradeGuard { get; set; }

    /// <summary>
    /// Handler exceptions are swallowed so a UI fault cannot break session callbacks.
    /// </summary>
    private void Raise() { try { Changed?.Invoke(); } catch { } }

    public async ValueTask DisposeAsync()
    {
        // Stop failures are swallowed so each remaining session still gets its stop call.
        foreach (var s in _sessions.Values) { try { await s.StopAsync().ConfigureAwait(false); } catch { } }
    }
}
