using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SolviTia.Infrastructure.Platform;

/// <summary>
/// Points the current user's WinINet proxy at the local SOCKS port and puts the previous values
/// back on restore.
/// </summary>
public sealed class WindowsSystemProxyToggle : IWindowsSystemProxyToggle
{
    private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    private readonly object _sync = new();
    private bool _saved;
    private object? _savedEnable;
    private object? _savedServer;

    public void ApplyLoopbackSocks5(int port)
    {
        lock (_sync)
        {
            using var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey, writable: true);
            if (!_saved)
            {
                _savedEnable = key.GetValue("ProxyEnable");
                _savedServer = key.GetValue("ProxyServer");
                _saved = true;
            }

            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            key.SetValue("ProxyServer", $"socks=127.0.0.1:{port}", RegistryValueKind.String);
        }

        NotifyWinInet();
    }

    public void Restore()
    {
        lock (_sync)
        {
            if (!_saved)
            {
                return;
            }

            using var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey, writable: true);
            Put(key, "ProxyEnable", _savedEnable, RegistryValueKind.DWord);
            Put(key, "ProxyServer", _savedServer, RegistryValueKind.String);
            _saved = false;
        }

        NotifyWinInet();
    }

    private static void Put(RegistryKey key, string name, object? value, RegistryValueKind kind)
    {
        if (value is null)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(name, value, kind);
        }
    }

    private static void NotifyWinInet()
    {
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
}
