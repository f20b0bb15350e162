using MineTia.Core.Fix;
namespace MineTia.Core.Services;
/// <summary>
/// Turns the net-position book + the live mark into "where is the risk
/// concentrated right now" — one tile per symbol (with an OTHERS bucket past
/// <see cref="MaxTiles"/>) sized by gross notional and carrying its unrealized
/// P&amp;L, plus gross/net/directional-delta figures.
/// Positions come from <see cref="OrderStore"/>, marks from <see cref="MarketDataStore"/>.
///
/// Lot-size convention: notional =
/// <c>|netLots| × bid_or_ask × units-per-lot</c>, where the unit count is
/// <see cref="FixCodec.ContractSizeForDigits"/> of the symbol's quote decimals.
/// Long nets value at bid; flat/short nets at ask.
/// The quote's own digits are used when known; otherwise the optional digits resolver
/// supplies them.
/// </summary>
public sealed class RiskHeatmapService : IDisposable
{
    /// <summary>Most tiles drawn before the tail collapses into one OTHERS tile.</summary>
    public const int MaxTiles = 12;

    /// <summary>One concentration tile — a symbol's net book, or the OTHERS bucket.</summary>
    public readonly record struct RiskTile(
        OrderStore.PositionRow Row, string Symbol, string Side, double NetLots, double Mark, bool MarkKnown,
        double Notional, double Unrealized, double SignedNotional, int Digits, bool IsOthers, int OthersCount);

    /// <summary>Directional exposure of one symbol (long-net +, short-net −).</summary>
    public readonly record struct SymbolDelta(string Symbol, double SignedNotional);

    public readonly record struct RiskSnapshot(
        IReadOnlyList<RiskTile> Tiles, double Gross, double Net, bool NetLong,
        string LargestSymbol, double LargestNotional, double LargestShare,
        double WorstDrawdown, string WorstSymbol, string WorstSide, bool HasWorst,
        IReadOnlyList<SymbolDelta> Deltas, double MaxNotional, double MaxAbsPnl,
        bool MixedCurrency, int PositionCount)
    {
        public static readonly RiskSnapshot Empty = new(
            Array.Empty<RiskTile>(), 0, 0, true, "", 0, 0, 0, "", "", false,
            Array.Empty<SymbolDelta>(), 0, 1, false, 0);
    }

    private readonly OrderStore _orders;
    private readonly MarketDataStore _md;
    private readonly Func<long, bool>? _isHedging;
    private readonly Func<long, string, int>? _digitsResolver;

    public event Action? Changed;

    public RiskHeatmapService(OrderStore orders, MarketDataStore md, Func<long, bool>? isHedging = null,
                              Func<long, string, int>? digitsResolver = null)
    {
        _orders = orders;
        _md = md;
        _isHedging = isHedging;
        _digitsResolver = digitsResolver;
        _md.Changed += Raise;
        _orders.Changed += Raise;
    }

    public RiskSnapshot Compute(long scopeAccountId)
    {
        var tiles = new List<RiskTile>();
        foreach (var row in _orders.Positions(_isHedging))
        {
            // A scope of 0 means every account.
            if (scopeAccountId != 0 && row.AccountId != scopeAccountId) continue;
            var q = _md.GetByName(row.AccountId, row.Symbol);
            // Rows without a usable quote or average price are dropped entirely, so they are
            // absent from gross, net, deltas and PositionCount.
            if (q == null || q.Bid <= 0 || q.Ask <= 0 || row.AvgPx <= 0) continue;   // no mark yet → not in book
            var digits = DigitsFor(row.AccountId, row.Symbol, q.Digits);
            var contractSize = FixCodec.ContractSizeForDigits(digits);
            // A zero NetQty falls into the short branch and marks at ask, matching the flat/short
            // convention. Its notional and P&L come out zero anyway because the lot count is zero.
            var mark = row.NetQty > 0 ? q.Bid : q.Ask;          // close-out price for the current side
            var dir = row.NetQty > 0 ? 1 : -1;
            var lots = Math.Abs(row.NetQty);
            var notional = mark * lots * contractSize;
            // Example: long 2 lots, average 1.1000, bid 1.1050, and 100000 units per lot give
            // (0.0050) × 1 × 2 × 100000 = +1000.
            var pnl = (mark - row.AvgPx) * dir * lots * contractSize;
            var side = row.NetQty > 0 ? "Buy" : "Sell";
            tiles.Add(new RiskTile(row, row.Symbol, side, lots, mark, true, notional, pnl, dir * notional, digits, false, 0));
        }
        // Below this point tiles is non-empty, so Aggregate and Max cannot throw. On ties, the
        // earlier tile wins.
        if (tiles.Count == 0) return RiskSnapshot.Empty;

        var gross = tiles.Sum(r => r.Notional);
        var net = tiles.Sum(r => r.SignedNotional);
        var largest = tiles.Aggregate((a, r) => r.Notional > a.Notional ? r : a);
        var worst = tiles.Aggregate((a, r) => r.Unrealized < a.Unrealized ? r : a);

        // Per-symbol deltas cover every symbol, not only the drawn tiles.
        var deltas = tiles.GroupBy(r => r.Symbol)
                          .Select(g => new SymbolDelta(g.Key, g.Sum(r => r.SignedNotional)))
                          .OrderByDescending(d => Math.Abs(d.SignedNotional)).ToList();

        var byHeat = tiles.OrderByDescending(r => r.Notional).ToList();
        List<RiskTile> display;
        if (byHeat.Count > MaxTiles)
        {
            // Keep MaxTiles − 1 tiles so the OTHERS bucket brings the total to exactly MaxTiles.
            // With 20 symbols, 11 are drawn and OTHERS carries the other 9.
            display = byHeat.Take(MaxTiles - 1).ToList();
            var rest = byHeat.Skip(MaxTiles - 1).ToList();
            display.Add(new RiskTile(default, "OTHERS", "", 0, 0, true,
                rest.Sum(r => r.Notional), rest.Sum(r => r.Unrealized), rest.Sum(r => r.SignedNotional),
                0, true, rest.Count));
        }
        else display = byHeat;

        var maxNotional = display.Max(r => r.Notional);
        // The floor of 1 keeps this usable as a divisor when every drawn tile has zero P&L.
        var maxAbsPnl = Math.Max(1.0, display.Max(r => Math.Abs(r.Unrealized)));
        var mixed = tiles.Select(r => QuoteCcy(r.Symbol)).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;

        // A net of exactly zero is reported as long. LargestShare falls back to 0 when gross is
        // zero.
        return new RiskSnapshot(display, gross, net, net >= 0,
            largest.Symbol, largest.Notional, gross > 0 ? largest.Notional / gross : 0,
            worst.Unrealized, worst.Symbol, worst.Side, true,
            deltas, maxNotional, maxAbsPnl, mixed, tiles.Count);
    }

    /// <summary>Heuristic quote-currency tag: the 3-letter tail of the symbol ("EUR/USD" → "USD",
    /// "XAUUSD" → "USD"). Enough to flag a mixed-currency book without a cross-rate table.</summary>
    private static string QuoteCcy(string symbol) =>
        symbol.Length >= 6 ? symbol[^3..].ToUpperInvariant() : symbol.ToUpperInvariant();

    private int DigitsFor(long accountId, string symbol, int quoteDigits)
        => quoteDigits > 0 ? quoteDigits : (_digitsResolver?.Invoke(accountId, symbol) ?? 0);

    /// <summary>
    /// A throwing subscriber is swallowed so the exception never propagates back into the store's
    /// own event.
    /// </summary>
    private void Raise() { try { Changed?.Invoke(); } catch { } }

    /// <summary>
    /// Undoes the constructor's subscriptions; without this, the stores keep the service alive.
    /// </summary>
    public void Dispose() { _md.Changed -= Raise; _orders.Changed -= Raise; }
}
