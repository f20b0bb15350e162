namespace MineTia.Ui;

/// <summary>
/// Used whenever a native dialog can't be shown, so the editor builds against one
/// interface and the runtime decides the dialog, not the compile.
/// </summary>
public sealed class NullFileDialog : IFileDialog
{
    public bool Available => false;
    /// <summary>
    /// Always returns a completed task holding null, whatever title or extension is passed.
    /// </summary>
    public Task<string?> OpenFileAsync(string title, string extension = "csv") => Task.FromResult<string?>(null);
}
