namespace MineTia.Core;

public sealed class AnalysisWatchlist
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    /// <summary>
    /// New watchlists default to 5 digits and bid/ask pricing until set otherwise.
    /// </summary>
    public int Digits { get; set; } = 5;
    public string PriceMode { get; set; } = "bidask";
    public List<AnalysisSeries> Series { get; set; } = new();
}

public sealed class AnalysisSeries
{
    public long AccountId { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public string Color { get; set; } = "bid";
    public string ChartType { get; set; } = "step";
}

/// <summary>One chart/watchlist's viewport &amp; pinned state.</summary>
public struct JalnobexChartViewState
{
    public bool Pinned;
    public double WindowMs;
    public double PxScale;
    public double AnchorMs;
    /// <summary>
    /// Use this rather than default(JalnobexChartViewState), which leaves PxScale at 0 and Pinned
    /// false. Here the window is 60_000 ms, one minute, pinned at scale 1.
    /// </summary>
    public static JalnobexChartViewState Default => new() { Pinned = true, WindowMs = 60_000, PxScale = 1, AnchorMs = 0 };
}
