/*
 * Maps each bar timeframe to its width in seconds and to a short display label; Tick and any
 * unlisted value get 0 seconds.
 */
namespace MineTia.Core;

public static class BarTimeframeExtensions
{
    /// <summary>Wall-clock seconds a bar of this frame spans. Tick has no width.</summary>
    public static int Seconds(this BarTimeframe tf) => tf switch
    {
        BarTimeframe.S5 => 5,
        BarTimeframe.M1 => 60,
        BarTimeframe.M5 => 300,
        BarTimeframe.M15 => 900,
        BarTimeframe.S1 => 1,
        BarTimeframe.H1 => 3600,
        _ => 0,
    };

    /// <summary>
    /// Tick has a label here but no case in Seconds, and any unlisted value is labelled "?".
    /// </summary>
    public static string Label(this BarTimeframe tf) => tf switch
    {
        BarTimeframe.Tick => "tick",
        BarTimeframe.S5 => "5s",
        BarTimeframe.M1 => "1m",
        BarTimeframe.M5 => "5m",
        BarTimeframe.M15 => "15m",
        BarTimeframe.S1 => "1s",
        BarTimeframe.H1 => "1h",
        _ => "?",
    };
}
