namespace MineTia.Core;

/// <summary>One quote print on the tape.</summary>
public readonly struct TapePrint(
    DateTime tsUtc,
    double bid,
    double ask,
    double mid,
    double delta,
    double spread,
    int dir)
{
    /// <summary>Print time, UTC.</summary>
    public readonly DateTime TsUtc = tsUtc;
    /// <summary>
    /// Values are stored exactly as passed; nothing here computes Mid, Delta or Spread from Bid and
    /// Ask. Example: bid 1.1000 and ask 1.1002 give mid 1.1001 and spread 0.0002.
    /// </summary>
    public readonly double Bid = bid;
    public readonly double Ask = ask;
    /// <summary>(Bid + Ask) / 2.</summary>
    public readonly double Mid = mid;
    /// <summary>Mid − the previous print’s mid.</summary>
    public readonly double Delta = delta;
    /// <summary>Ask − Bid, price units.</summary>
    public readonly double Spread = spread;
    /// <summary><c>1</c> up-tick, <c>-1</c> down-tick, <c>0</c> unchanged.</summary>
    public readonly int Dir = dir;
}

/// <summary>Immutable copy of one account's tape.</summary>
public sealed class TapeSnapshot
{
    /// <summary>
    /// Every member is init-only, so a snapshot cannot change once built.
    /// </summary>
    public long AccountId { get; init; }

    /// <summary>Instrument wire id this tape belongs to.</summary>
    public string WireId { get; init; } = string.Empty;

    /// <summary>Instrument name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Digits used to format price columns.</summary>
    public int Digits { get; init; }

    /// <summary>Prints oldest → newest.</summary>
    public IReadOnlyList<TapePrint> Prints { get; init; } = Array.Empty<TapePrint>();

    /// <summary>Whether this tape has a session range yet.</summary>
    public bool HasSession { get; init; }

    /// <summary>Session high.</summary>
    public double SessionHi { get; init; }

    /// <summary>Session low.</summary>
    public double SessionLo { get; init; }

    public int PerSec { get; init; }

    /// <summary>
    /// Set by whoever builds the snapshot and not derived from Prints, so it need not equal
    /// Prints.Count.
    /// </summary>
    public int TotalCount { get; init; }

    /// <summary>Session range — <see cref="SessionHi"/> − <see cref="SessionLo"/>, or 0 without a session.</summary>
    public double Range => HasSession ? SessionHi - SessionLo : 0;
}
