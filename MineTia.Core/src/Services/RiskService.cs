using System.Globalization;
using System.Text.Json;
using MineTia.Core.Fix;

namespace MineTia.Core.Services;

/// <summary>Per-account pre-trade limits; 0 means no limit.</summary>
public sealed class RiskLimits
{
    public double MaxLot { get; set; }
    public int MaxOpenPositions { get; set; }
    public double MaxNetLots { get; set; }
    public double ConfirmOverLots { get; set; }
    /// <summary>A day P&amp;L at or below minus this disables new entries.</summary>
    public double MaxDailyLoss { get; set; }

    /// <summary>True when any limit is armed.</summary>
    public bool Any => MaxLot > 0 || MaxOpenPositions > 0 || MaxNetLots > 0 || ConfirmOverLots > 0 || MaxDailyLoss > 0;

    public RiskLimits Clone() => (RiskLimits)MemberwiseClone();
}

/// <summary>The risk gate's answer for one order, with what it saw.</summary>
public sealed record RiskDecision(RiskVerdict Verdict, string? Reason, double Notional, bool NotionalKnown,
    double NetAfter, double MaxNet);

/// <summary>
/// Pre-trade risk gate. Evaluate gives Allow, Confirm (larger than ConfirmOverLots) or Block (over a
/// limit, or the account disabled). A day loss at or past MaxDailyLoss disables new entries while
/// orders that reduce the position still go through. The limits live in ConfigDb's app_settings. The
/// service installs FixSessionManager.PreTradeGuard, so every order path passes this one gate.
/// </summary>
public sealed class RiskService : IDisposable
{
    readonly ConfigDb _db;
    readonly FixSessionManager _mgr;
    readonly OrderStore _orders;
    readonly MarketDataStore _md;
    readonly PnlService _pnl;
    readonly Dictionary<long, RiskLimits> _limits = [];
    HashSet<long> _disabled = [];

    public RiskService(ConfigDb db, FixSessionManager mgr, OrderStore orders, MarketDataStore md, PnlService pnl)
    {
        (_db, _mgr, _orders, _md, _pnl) = (db, mgr, orders, md, pnl);
        _mgr.PreTradeGuard = (account, symbol, side, lots) => Evaluate(account, symbol, side, lots).Verdict != RiskVerdict.Block;
        _pnl.Changed += OnPnlChanged;
    }

    public event Action? Changed;

    public RiskLimits GetLimits(long accountId)
    {
        lock (_limits)
        {
            if (!_limits.TryGetValue(accountId, out var l))
            {
                try { l = JsonSerializer.Deserialize<RiskLimits>(_db.GetSetting(Key(accountId)) ?? "null"); } catch (JsonException) { }
                _limits[accountId] = l ??= new RiskLimits();
            }
            return l;
        }
    }

    public void SaveLimits(long accountId, RiskLimits limits)
    {
        var copy = limits.Clone();
        _db.SetSetting(Key(accountId), JsonSerializer.Serialize(copy));
        lock (_limits) _limits[accountId] = copy;
        OnPnlChanged();
        Changed?.Invoke();
    }

    static string Key(long accountId) => "risk.limits." + accountId.ToString(CultureInfo.InvariantCulture);

    /// <summary>True while the account's day loss is at or past its MaxDailyLoss.</summary>
    public bool IsDisabled(long accountId) => GetLimits(accountId).MaxDailyLoss is > 0 and var max && _pnl.Compute(accountId).DayPnl <= -max;

    /// <summary>The account's day P&amp;L and its daily-loss limit (stored positive).</summary>
    public (double Pnl, double Limit) KillState(long accountId) => (_pnl.Compute(accountId).DayPnl, GetLimits(accountId).MaxDailyLoss);

    public RiskDecision Evaluate(long accountId, string symbol, string side, double qtyLots)
    {
        var lim = GetLimits(accountId);
        var session = _mgr.Get(accountId);
        var hedging = session?.Account.AccountMode == AccountMode.Hedging;
        var positions = _orders.Positions(id => _mgr.Get(id)?.Account.AccountMode == AccountMode.Hedging)
            .Where(p => p.AccountId == accountId).ToList();
        var netNow = positions.Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase)).Sum(p => p.NetQty);
        var signed = side == "Sell" ? -qtyLots : qtyLots;
        var netAfter = netNow + signed;
        // An order against the open net that does not pass through zero only reduces the position.
        var reducing = netNow != 0 && Math.Sign(signed) != Math.Sign(netNow) && qtyLots <= Math.Abs(netNow) + 1e-9;

        var q = session?.FindByName(symbol) is { } sym ? _md.Get(accountId, sym.WireId) : null;
        var known = q is { Bid: > 0, Ask: > 0 };
        var notional = known ? q!.Mid * qtyLots * FixCodec.ContractSizeForDigits(q.Digits) : 0;
        RiskDecision D(RiskVerdict v, string? reason) => new(v, reason, notional, known, netAfter, lim.MaxNetLots);

        if (!reducing && IsDisabled(accountId))
            return D(RiskVerdict.Block, "daily loss limit hit: new entries are disabled, closes still allowed");
        if (lim.MaxLot > 0 && qtyLots > lim.MaxLot)
            return D(RiskVerdict.Block, $"{Lots(qtyLots)} lots is over the max lot per order ({Lots(lim.MaxLot)})");
        if (!reducing && lim.MaxNetLots > 0 && Math.Abs(netAfter) > lim.MaxNetLots)
            return D(RiskVerdict.Block, $"net {Lots(Math.Abs(netAfter))} lots would be over the max net lots ({Lots(lim.MaxNetLots)})");
        if (!reducing && lim.MaxOpenPositions > 0 && (hedging || netNow == 0) && positions.Count >= lim.MaxOpenPositions)
            return D(RiskVerdict.Block, $"{positions.Count} open positions: at the max open positions ({lim.MaxOpenPositions})");
        if (lim.ConfirmOverLots > 0 && qtyLots > lim.ConfirmOverLots)
            return D(RiskVerdict.Confirm, $"{Lots(qtyLots)} lots is over the confirm size ({Lots(lim.ConfirmOverLots)})");
        return D(RiskVerdict.Allow, null);
    }

    static string Lots(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Raises Changed when an account's kill switch trips or clears.</summary>
    void OnPnlChanged()
    {
        var now = _mgr.Sessions.Select(s => s.Account.Id).Where(IsDisabled).ToHashSet();
        if (now.SetEquals(_disabled)) return;
        _disabled = now;
        Changed?.Invoke();
    }

    public void Dispose() => _pnl.Changed -= OnPnlChanged;
}
