namespace MineTia.Core;

/// <summary>
/// One FIX message on one account's leg of a connection (outbound = we sent it). Fields is tag
/// number -> raw value.
/// </summary>
public sealed record AccountFixLogEntry(
    long AccountId,
    string AccountName,
    string Leg,
    int Seq,
    DateTime Utc,
    bool Outbound,
    string MsgType,
    string Preview,
    bool IsAdmin,
    IReadOnlyDictionary<int, string> Fields)
{
    /// <summary>
    /// Null means the message carried no such tag. An empty string means the tag was present but
    /// empty.
    /// </summary>
    public string? Value(int tag) => Fields.TryGetValue(tag, out var v) ? v : null;
}
