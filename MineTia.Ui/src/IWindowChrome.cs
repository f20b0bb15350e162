namespace MineTia.Ui;

/// <summary>The window's own controls, for a title bar the UI draws itself.</summary>
public interface IWindowChrome
{
    /// <summary>True when the window has no OS title bar.</summary>
    bool Chromeless { get; }
    void Minimize();
    void ToggleMaximize();
    void Close();
}
