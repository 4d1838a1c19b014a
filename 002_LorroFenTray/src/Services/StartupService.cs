/*
 * Turns launch at sign-in on or off for the current user by adding or removing a named value under
 * the HKCU Run key, whose data is the running executable's path.
 */
using Microsoft.Win32;
using System.Diagnostics;

namespace LorroFen.Tray.Services;

public static class StartupService
{
    private const string StartupKeyName = "LorroFenTray";

    public static void EnableStartup()
    {
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (exePath == null) return;

        using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        key?.SetValue(StartupKeyName, exePath);
    }

    public static void DisableStartup()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        // Passing false makes the removal a no-op when the value is absent.
        key?.DeleteValue(StartupKeyName, false);
    }

    public static bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
        // Only checks that the value exists, not what path it holds.
        return key?.GetValue(StartupKeyName) != null;
    }
}
