/*
 * Holds the latest bid/ask for one symbol and keeps the last 100 mids in a ring; PushMid
 * overwrites the oldest slot once full, and Mids replays them oldest first.
 */
namespace MineTia.Core;

/// <summary>Live quote for one symbol.</summary>
public sealed class QuoteState
{
    public string WireId = string.Empty;
    public string Name = string.Empty;
    public int Digits;
    public double Bid, Ask;
    public int Dir;                       // +1 up on last tick, -1 down, 0 flat
    public long Ticks;
    public int TicksPerSec;
    public DateTime LastUtc;

    public double Mid => (Bid + Ask) / 2;

    // ── mid-price history ring ───────────────────────────────────────────
    public readonly double[] MidRing = new double[100];
    public int MidCount;
    public int MidHead;

    public void PushMid(double mid)
    {
        MidRing[MidHead] = mid;
        MidHead = (MidHead + 1) % MidRing.Length;
        if (MidCount < MidRing.Length) MidCount++;
    }

    /// <summary>Mid history oldest → newest.</summary>
    public IEnumerable<double> Mids()
    {
        // Until the ring fills, values start at slot 0; afterwards MidHead marks the oldest, e.g.
        // after 105 pushes it is 5, holding the sixth push.
        int start = MidCount < MidRing.Length ? 0 : MidHead;
        for (int i = 0; i < MidCount; i++)
            yield return MidRing[(start + i) % MidRing.Length];
    }
}
