namespace MineTia.Core;

/// <summary>
/// A user-requested SL/TP attached to a trade, price-monitored locally.
/// </summary>
public sealed class Bracket
{
    public long Id;
    public long AccountId;
    public string Symbol = string.Empty;   // wireId key of the instrument
    public string EntryClOrdId = string.Empty;
    /// <summary>
    /// Broker position id, kept as a string. Empty until the broker confirms
    /// the id.
    /// </summary>
    public string PositionId = string.Empty;
    public string Side = "Buy";   // "Buy" / "Sell" — side of the POSITION
    public double Qty;                     // volume units
    public double StopPrice;              // 0 = no stop
    public double TakeProfitPrice;               // 0 = no take-profit
    public double StopPips;               // original SL distance, for pip trailing
    public double TpPips;                 // original TP distance
    public bool Trailing;
    public double TrailDistancePips;
    /// <summary>Trailing anchor = best favorable price seen since arming.</summary>
    public double TrailAnchor;
    public BracketState State;
    public BracketLeg FiredLeg;
    public DateTime CreatedUtc;
    public DateTime UpdatedUtc;

    /// <summary>
    /// Any Side other than "Buy" in any letter case counts as short, including an empty or
    /// misspelled value.
    /// </summary>
    public bool IsLong => string.Equals(Side, "Buy", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Zero or a negative price means the leg is absent, so a real price of zero cannot be stored
    /// as a stop.
    /// </summary>
    public bool HasStop => StopPrice > 0;
    public bool HasTp => TakeProfitPrice > 0;
    /// <summary>
    /// Only Armed and Trailing count as active; every other BracketState is inactive.
    /// </summary>
    public bool IsActive => State is BracketState.Armed or BracketState.Trailing;
}
