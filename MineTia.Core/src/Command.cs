namespace MineTia.Core;

/// <summary>An action the palette can run — the single source for both keyboard
/// shortcuts and the searchable list.</summary>
public sealed record Command(
    string Id,
    string Group,
    string Label,
    string Sublabel,
    string Icon,
    string Shortcut,
    Func<Task> Run,
    Func<bool>? Enabled = null)
{
    /// <summary>
    /// A command with no Enabled predicate is always enabled; otherwise the predicate runs on every
    /// read.
    /// </summary>
    public bool IsEnabled => Enabled?.Invoke() ?? true;
}
