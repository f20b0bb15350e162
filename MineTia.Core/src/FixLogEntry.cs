namespace MineTia.Core;

/// <summary>One raw FIX frame.</summary>
public sealed record FixLogEntry(DateTime Utc, bool Outbound, string MsgType, string Preview, bool IsAdmin);
