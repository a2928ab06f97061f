/*
 * Restores a minimized window to normal size, shows it in the taskbar and activates it; a window
 * that is not minimized is left untouched.
 */
using System.Windows;

namespace TaldaTra.Extensions;

public static class WindowExtensions
{
    public static void ShowWindow(this Window window)
    {
        if (window.WindowState != WindowState.Minimized)
            return;

        window.WindowState = WindowState.Normal;
        window.ShowInTaskbar = true;
        window.Activate();
    }
}
