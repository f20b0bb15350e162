/*
 * Immutable chart row values: quote ticks with mid and direction, OHLC bars with volume, per-day
 * tick counts.
 */
namespace MineTia.Core;

public readonly record struct ChartTickRow(DateTime Ts, double Bid, double Ask, double Mid, bool Up);
public readonly record struct ChartBarRow(DateTime Ts, double Open, double High, double Low, double Close, long Volume);
public readonly record struct ChartSessionRow(DateTime Day, long Ticks);
