namespace MineTia.Core;

/// <summary>A pure, read-only snapshot of one blip the radar canvas
/// draws, handed across by value.</summary>
public readonly record struct RadarBlip(
    string WireId, // the raw wire instrument id (blip identity)
    string Name,
    double Momentum,
    double Activity);

/// <summary>The momentum/activity report for one instrument of one account
/// that the radar aggregates.</summary>
public readonly struct RadarPoint
{
    /// <summary>
    /// Per the type summary, each report covers one instrument of one account, keyed by AccountId
    /// with WireId.
    /// </summary>
    public readonly long AccountId;
    public readonly string WireId;
    public readonly string Sym;
    public readonly double Momentum;
    public readonly double Vol;
    public readonly double Spread;
    public readonly int Dir;
    public readonly double Bid;
    public readonly double Ask;
    public readonly int Digits;

    /// <summary>
    /// Arguments are stored exactly as passed; nothing checks that Bid sits below Ask, the range of
    /// Dir, or non-null strings.
    /// </summary>
    public RadarPoint(long accountId, string wireId, string sym, double momentum, double vol,
        double spread, int dir, double bid, double ask, int digits)
    {
        AccountId = accountId;
        WireId = wireId;
        Sym = sym;
        Momentum = momentum;
        Vol = vol;
        Spread = spread;
        Dir = dir;
        Bid = bid;
        Ask = ask;
        Digits = digits;
    }
}
