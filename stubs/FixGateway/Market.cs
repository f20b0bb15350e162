// Stand-in for the broker's FIX gateway: the instruments it lists and their moving prices.
using System.Globalization;

namespace FixGateway;

/// <summary>One listed instrument: wire id (55), name (1007), digits (1008) and its current mid.</summary>
public sealed class Instrument(string wireId, string name, int digits, double mid, int spreadPoints)
{
    public string WireId { get; } = wireId;
    public string Name { get; } = name;
    public int Digits { get; } = digits;
    public double Point => Math.Pow(10, -Digits);
    public double Mid { get; set; } = mid;
    public double Bid => Math.Round(Mid - spreadPoints * Point / 2, Digits);
    public double Ask => Math.Round(Bid + spreadPoints * Point, Digits);
    public string Px(double v) => v.ToString("F" + Digits, CultureInfo.InvariantCulture);
}

/// <summary>The gateway's market: every instrument's mid takes a random-walk step on each tick.</summary>
public sealed class Market
{
    public IReadOnlyList<Instrument> Instruments { get; } =
    [
        new("1", "EURUSD", 5, 1.08500, 8),
        new("2", "GBPUSD", 5, 1.26500, 12),
        new("3", "AUDUSD", 5, 0.65500, 10),
        new("4", "USDJPY", 3, 151.250, 12),
        new("5", "XAUUSD", 2, 2350.00, 35),
        new("6", "US30", 2, 39000.00, 250),
        new("7", "AAPL.O", 2, 190.00, 4),
        new("8", "VOD.L", 2, 72.50, 6),
    ];

    /// <summary>Raised after each step with the instruments that moved.</summary>
    public event Action<IReadOnlyList<Instrument>>? Moved;

    public Instrument? Find(string wireId) => Instruments.FirstOrDefault(i => i.WireId == wireId);

    /// <summary>Moves every mid by a random step of about two points and rounds it to its digits.</summary>
    public void Step(Random rng)
    {
        foreach (var i in Instruments)
            i.Mid = Math.Round(i.Mid + (rng.NextDouble() - 0.5) * 4 * i.Point * (1 + i.Mid * Math.Pow(10, i.Digits) / 1e6), i.Digits);
        Moved?.Invoke(Instruments);
    }
}
