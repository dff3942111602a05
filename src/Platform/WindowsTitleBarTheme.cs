using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace SyraTra.Platform;

// Windows Forms cannot darken the title bar itself; the Desktop Window Manager does it for a
// window that asks. Applied again only when the Windows app theme changes.
internal sealed class WindowsTitleBarTheme
{
    private const int UseImmersiveDarkMode = 20;
    private const string Personalize =
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private bool? applied;

    internal void ResetWindow() => applied = null;

    internal void FollowWindows(IntPtr window)
    {
        // Elsewhere (Mono on Linux) there is neither dwmapi nor this registry key.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return;
        bool dark = Registry.GetValue(Personalize, "AppsUseLightTheme", 1) is 0;
        if (dark == applied)
            return;
        int value = dark ? 1 : 0;
        // Windows versions without the attribute refuse it; their title bar keeps its colours.
        if (DwmSetWindowAttribute(window, UseImmersiveDarkMode, ref value, sizeof(int)) == 0)
            applied = dark;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr window, int attribute, ref int value, int size);
}
