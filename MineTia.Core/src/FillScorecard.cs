using System;

namespace MineTia.Core;

/// <summary>Execution-quality score for one fill: how far the fill landed
/// from the mark at the moment of arrival, and the latency of the fill.
/// Pure data — no broker or storage assumptions.</summary>
public readonly record struct FillScore(
    string Symbol,
    string Side,
    double ArrivalMark,
    double FillPx,
    int    Digits,
    double SlipPips,
    double SlipBps,
    double LatencyMs,
    bool   MarkKnown,
    DateTime TimeUtc);

/// <summary>Aggregate for the scorecard: mean slip (in pips),
/// count of fills at or better than the budget, mean latency, and the
/// single worst fill (largest slip) of the set. Pure counter struct —
/// no broker assumptions, no I/O.</summary>
public readonly record struct FillScorecard(
    double AvgSlipPips,
    int    AtOrBetterCount,
    int    Total,
    double AvgLatencyMs,
    double WorstSlipPips,
    string WorstSymbol)
{
    /// <summary>
    /// With Total at zero the averages and worst slip here are placeholders of 0, not measurements,
    /// so readers should check Total before showing or comparing them.
    /// </summary>
    public static readonly FillScorecard Empty = new(0, 0, 0, 0, 0, "");
}
