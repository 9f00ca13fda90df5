namespace SolviTia.Infrastructure.Tunnel;

/// <summary>
/// Locates the external tunnel core (<c>xray.exe</c>) and its Wintun driver companion.
/// </summary>
public interface ITunnelBinaryLocator
{
    /// <summary>Resolves the path to xray.exe.</summary>
    /// <exception cref="FileNotFoundException">Nothing found.</exception>
    string ResolveXrayExecutablePath();

    /// <summary>Resolves <c>wintun.dll</c> for the given xray.exe.</summary>
    /// <exception cref="FileNotFoundException">Missing.</exception>
    string ResolveWintunDllPath(string xrayExecutablePath);
}
