using System;

namespace MineTia.Core;

/// <summary>One recorded quote tick. Pure data, no broker assumptions.</summary>
public readonly record struct ReplayFrame(DateTime Ts, double Bid, double Ask, double Mid);

/// <summary>One recorded order event (all kinds share the same struct;
/// the *Kind* disambiguates). Pure data — no broker assumptions, no I/O.</summary>
public readonly record struct ReplayEvent(
    DateTime       Ts,
    string         Side,
    double         Px,
    double         Qty,
    ReplayEventKind Kind);

/// <summary>What a recorded order event was: a fill or a cancel.</summary>
public enum ReplayEventKind
{
    Fill,
    Cancel
}
