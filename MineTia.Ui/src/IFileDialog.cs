namespace MineTia.Ui;

/// <summary>
/// Bridge to the host's native file picker.
/// </summary>
public interface IFileDialog
{
    /// <summary>True when a native picker is wired and will open a real dialog.</summary>
    bool Available { get; }

    /// <summary>
    /// Open the native file picker. Returns the chosen filesystem path, or null
    /// when cancelled. <paramref name="extension"/> is the filter (e.g. "csv").
    /// </summary>
    Task<string?> OpenFileAsync(string title, string extension = "csv");
}
