using MineTia.Connectivity.History;

namespace MineTia.Core;

/// <summary>The chart timeframes. A key not listed here is invalid — <see cref="Interval"/> returns null.</summary>
public static class ChartTimeframes
{
    /// <summary>
    /// Each Key here must also appear in Interval, or IsValidKey rejects it.
    /// </summary>
    public static readonly (ChartTimeframe Tf, string Key, string Label)[] All =
    [
        (ChartTimeframe.M1, "1m", "M1"),
        (ChartTimeframe.M5, "5m", "M5"),
        (ChartTimeframe.M15, "15m", "M15"),
        (ChartTimeframe.H1, "1h", "H1"),
        (ChartTimeframe.H4, "4h", "H4"),
        (ChartTimeframe.D1, "1D", "D1"),
        (ChartTimeframe.W1, "1W", "W1"),
        (ChartTimeframe.MN1, "1M", "MN1"),
    ];

    /// <summary>
    /// Interval trims its input, so " 1h " counts as valid even though it matches no Key in All
    /// exactly.
    /// </summary>
    public static bool IsValidKey(string key) => key is not null && Interval(key) is not null;

    /// <summary>The bar size for a timeframe key.</summary>
    public static string? Interval(string key) => (key ?? "").Trim() switch
    {
        "1m" => "1 minute",
        "5m" => "5 minutes",
        "15m" => "15 minutes",
        "1h" => "1 hour",
        "4h" => "4 hours",
        "1D" => "1 day",
        "1W" => "1 week",
        "1M" => "1 month",
        _ => null,
    };
}
