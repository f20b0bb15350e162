namespace MineTia.Core;

/// <summary>A user-named, per-account list of symbols.</summary>
public sealed class Watchlist
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Position among the account's watchlists; each symbol carries its own SortOrder within the
    /// list.
    /// </summary>
    public int SortOrder { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new watchlist has no symbols rather than null.
    /// </summary>
    public List<WatchlistSymbol> Symbols { get; set; } = new();
}

/// <summary>One symbol inside a <see cref="Watchlist"/>.</summary>
public sealed class WatchlistSymbol
{
    public long AccountId { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    /// <summary>Order size for this symbol, in lots.</summary>
    public double QtLots { get; set; } = 0.1;
}
