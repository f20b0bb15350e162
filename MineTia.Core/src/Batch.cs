/*
 * Records the outcome of each leg of a batch cancel-or-close action and tallies the legs into
 * counts and a one-line summary.
 */
namespace MineTia.Core;

/// <summary>One leg of a batch action — cancelling a pending ClOrdId, or flattening a symbol.</summary>
public readonly record struct BatchLeg(string Kind, string Label, bool Ok, string? Error)
{
    public static BatchLeg Sent(string kind, string label) => new(kind, label, true, null);
    public static BatchLeg Fail(string kind, string label, string error) => new(kind, label, false, error);
}

/// <summary>Tally of a batch action's legs.</summary>
public sealed class BatchResult
{
    public List<BatchLeg> Legs { get; } = new();
    public int Cancelled { get; set; }
    public int Closed { get; set; }
    public int Failed { get; set; }

    public bool AnyFailure => Failed > 0;

    /// <summary>
    /// A failed leg counts only toward Failed, whatever its kind. A successful leg counts by kind,
    /// and kinds other than "cancel" or "close" are kept in Legs but counted nowhere.
    /// </summary>
    public void Add(BatchLeg leg)
    {
        Legs.Add(leg);
        if (!leg.Ok) { Failed++; return; }
        if (leg.Kind == "cancel") Cancelled++;
        else if (leg.Kind == "close") Closed++;
    }

    public string Summary => AnyFailure
        ? $"cancelled {Cancelled} · closed {Closed} · {Failed} failed"
        : Cancelled + Closed == 0 ? "nothing to do" : $"cancelled {Cancelled} · closed {Closed} — book clean";
}
