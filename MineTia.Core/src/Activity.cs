namespace MineTia.Core;

/// <summary>One activity lane: a ring of per-second counts.</summary>
public sealed class ActivityLane
{
    public readonly string Key;
    public readonly ActivityKind Kind;
    public string Label;
    /// <summary>
    /// Indexed by ActivityMeter's rolling head, not by age, so index 0 is not the oldest second.
    /// Its length is fixed at construction.
    /// </summary>
    public readonly int[] Ring;

    public ActivityLane(string key, ActivityKind kind, string label, int buckets)
    {
        Key = key;
        Kind = kind;
        Label = label;
        Ring = new int[buckets];
    }
}

/// <summary>Copied counts of one lane, oldest → newest.</summary>
public sealed class ActivityLaneSnapshot
{
    public string Key = string.Empty;
    public ActivityKind Kind;
    public string Label = string.Empty;
    public int[] Counts = [];
    /// <summary>
    /// The newest second's count, equal to the last entry of Counts.
    /// </summary>
    public int Current;
}

/// <summary>Copied state of all activity lanes.</summary>
public sealed class ActivitySnapshot
{
    public IReadOnlyList<ActivityLaneSnapshot> Lanes = Array.Empty<ActivityLaneSnapshot>();
    public int Buckets;
    public long HeadSecondUnix;
    public int Peak;
    public long Total;
}
