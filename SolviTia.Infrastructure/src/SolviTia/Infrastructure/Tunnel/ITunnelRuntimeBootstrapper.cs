namespace SolviTia.Infrastructure.Tunnel;

/// <summary>
/// First-run convenience: if <c>xray.exe</c> / <c>wintun.dll</c> aren't around, fetch and unpack them.
/// </summary>
public interface ITunnelRuntimeBootstrapper
{
    /// <summary>Ensures <c>xray.exe</c> and <c>wintun.dll</c> are on disk for <paramref name="xrayExecutablePath" />; downloads them when missing.</summary>
    Task EnsureXrayAndWintunAsync(string xrayExecutablePath, CancellationToken cancellationToken = default);
}
