/*
 * Turns launch at sign-in on or off by writing or deleting a named value under the current user's
 * Run registry key. IsEnabled only checks that the value is not blank, not that it names this
 * executable.
 */
using Microsoft.Win32;

using Localization;

namespace SolviTia.App.Services;

public static class WindowsAutostart
{
    private const string RunKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string ValueName = "SolviTia";

    public static void SetEnabled(bool enabled, string executablePath)
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (runKey is null)
        {
            return;
        }

        if (enabled)
        {
            // Wraps the path in the same table string on both sides before storing it.
            runKey.SetValue(ValueName, $"{StringTable.GetString082()}{executablePath}{StringTable.GetString082()}");
            return;
        }

        // A value that is already absent is not treated as an error.
        runKey.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public static bool IsEnabled()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        var value = runKey?.GetValue(ValueName) as string;
        return !string.IsNullOrWhiteSpace(value);
    }
}
