/*
 * Immutable value pairing a tick timestamp with bid and ask prices.
 */
namespace MineTia.Core;

public readonly record struct AnalysisTick(long UtcTicks, double Bid, double Ask);
