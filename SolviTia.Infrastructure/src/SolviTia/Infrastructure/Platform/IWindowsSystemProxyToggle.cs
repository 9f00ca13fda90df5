namespace SolviTia.Infrastructure.Platform;

/// <summary>
/// <see href="https://learn.microsoft.com/windows/win32/winhttp/winhttp-autoproxy-support">WinHTTP / IE proxy</see> abstraction.
/// </summary>
public interface IWindowsSystemProxyToggle
{
    /// <summary>Point Windows at <c>127.0.0.1:<paramref name="port" /></c> as a SOCKS proxy.</summary>
    void ApplyLoopbackSocks5(int port);

    /// <summary>Restore the previous system proxy settings.</summary>
    void Restore();
}
