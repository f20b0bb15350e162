namespace MineTia.Core.Services;

/// <summary>No-op notifier (headless / tests).</summary>
public sealed class NullNotifier : INotifier
{
    /// <summary>
    /// Discards every alert and ignores the sound flag.
    /// </summary>
    public void Notify(AlertEvent e, bool sound) { }
}
