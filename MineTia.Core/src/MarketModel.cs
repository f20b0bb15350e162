namespace MineTia.Core;

/// <summary>One level of the book.</summary>
public readonly struct DepthLevel
{
    public readonly double Price;
    public readonly double Size;

    public DepthLevel(double price, double size)
    {
        Price = price;
        Size = size;
    }
}

/// <summary>Top-of-book ladders for one symbol.</summary>
public sealed class DepthBook
{
    public string WireId = string.Empty;
    public string Name = string.Empty;
    public int Digits;
    /// <summary>Best → worse; index 0 is the touch. Empty = no depth received.</summary>
    public DepthLevel[] Bids = Array.Empty<DepthLevel>();
    public DepthLevel[] Asks = Array.Empty<DepthLevel>();
    public DateTime LastUtc;

    /// <summary>
    /// A side with no levels reports 0, so an empty side cannot be told apart from a zero price.
    /// </summary>
    public double BestBid => Bids.Length > 0 ? Bids[0].Price : 0;
    public double BestAsk => Asks.Length > 0 ? Asks[0].Price : 0;
    /// <summary>
    /// Spread and Mid stay 0 unless both sides have a positive best price, e.g. bid 1.1000 and ask
    /// 1.1002 give spread 0.0002 and mid 1.1001.
    /// </summary>
    public double Spread => BestBid > 0 && BestAsk > 0 ? BestAsk - BestBid : 0;
    public double Mid => BestBid > 0 && BestAsk > 0 ? (BestBid + BestAsk) / 2 : 0;

    public double SumBid
    {
        get { double s = 0; foreach (var l in Bids) s += l.Size; return s; }
    }

    public double SumAsk
    {
        get { double s = 0; foreach (var l in Asks) s += l.Size; return s; }
    }

    /// <summary>0..1 — how much of the visible volume stands on the bid side.</summary>
    public double BidShare
    {
        // With no visible volume this returns a neutral 0.5 instead of dividing by zero; bid 30
        // and ask 10 give 0.75.
        get { double b = SumBid, a = SumAsk, t = b + a; return t > 0 ? b / t : 0.5; }
    }

    /// <summary>
    /// A one-sided book still counts as having depth, even though Spread and Mid are 0 for it.
    /// </summary>
    public bool HasDepth => Bids.Length > 0 || Asks.Length > 0;
}

/// <summary>One instrument from the FIX 35=y SecurityList — the dropdown's model.</summary>
public sealed record SymbolInfo(string WireId, string Name, int Digits)
{
    /// <summary>
    /// Best-effort exchange grouping from the symbol name's suffix after the
    /// last dot; names without a short suffix fall into "Spot / FX".
    /// </summary>
    public string Folder
    {
        get
        {
            int dot = Name.LastIndexOf('.');
            // dot > 0 skips names that start with a dot, and the length test allows at most two
            // suffix characters; "AAPL.O" maps to NASDAQ, "BRK.B" yields "B", and ".ASX" falls
            // through to Spot / FX.
            if (dot > 0 && dot >= Name.Length - 3)
            {
                return Name[(dot + 1)..] switch
                {
                    "N" => "NYSE",
                    "O" => "NASDAQ",
                    "L" => "LSE",
                    "S" => "SIX",
                    "PA" => "Euronext",
                    "DE" => "XETRA",
                    "MI" => "Milan",
                    "T" => "Tokyo",
                    "HK" => "HKEX",
                    "AX" => "ASX",
                    var other => other,
                };
            }
            return "Spot / FX";
        }
    }
}
