/*
 * Connects the desktop window to the UI's window-chrome contract and to static methods that the
 * title bar's JavaScript calls. DesktopHost holds the shared window reference, which stays null
 * until it is assigned, so members check it before acting. The maximize state is a flag flipped on
 * each toggle, and both chrome classes route maximize through it.
 */
using Microsoft.JSInterop;
using Photino.NET;
using MineTia.Ui;

namespace MineTia.Desktop;

public static class DesktopHost
{
    public static PhotinoWindow? Window;
    private static bool _maximized;

    public static void ToggleMaximize()
    {
        _maximized = !_maximized;
        Window?.SetMaximized(_maximized);
    }
}

public sealed class PhotinoWindowChrome : IWindowChrome
{
    public bool Chromeless => true;

    public void Minimize() => DesktopHost.Window?.SetMinimized(true);
    public void ToggleMaximize() => DesktopHost.ToggleMaximize();
    public void Close() => DesktopHost.Window?.Close();
}

/// <summary>
/// Static-method surface the TitleBar JS module calls for window chrome.
/// </summary>
public static class WindowInterop
{
    [JSInvokable] public static int[] GetPosition()
    {
        // With no window assigned yet, the caller gets position 0,0 instead of an error.
        var w = DesktopHost.Window; if (w == null) return new int[] { 0, 0 };
        return new int[] { w.Left, w.Top };
    }

    [JSInvokable] public static void MoveTo(int left, int top)
    {
        var w = DesktopHost.Window; if (w == null) return;
        w.SetLeft(left); w.SetTop(top);
    }

    [JSInvokable] public static void ToggleMaximize() => DesktopHost.ToggleMaximize();
}
