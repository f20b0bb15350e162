/*
 * Immutable set of replay frames and events, with a Digits value.
 */
namespace MineTia.Core;

public sealed record ReplaySnapshot(IReadOnlyList<ReplayFrame> Frames, IReadOnlyList<ReplayEvent> Events, int Digits)
{
    /// <summary>
    /// Shared instance with no frames or events, Digits 5.
    /// </summary>
    public static readonly ReplaySnapshot Empty = new(Array.Empty<ReplayFrame>(), Array.Empty<ReplayEvent>(), 5);
}
