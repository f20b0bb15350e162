namespace MineTia.Connectivity.History;

/// <summary>The bar timeframes a history chart offers, from one minute to one month.</summary>
public enum ChartTimeframe
{
    M1,
    M5,
    M15,
    H1,
    H4,
    D1,
    W1,
    MN1
}
