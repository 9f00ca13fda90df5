using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Tunnel;

/// <summary>The user's override for xray first, else the copy in the app's bin directory.</summary>
public sealed class TunnelBinaryLocator : ITunnelBinaryLocator
{
    private readonly IAppPaths _paths;
    private readonly IUserSettings _settings;

    public TunnelBinaryLocator(IAppPaths paths, IUserSettings settings)
    {
        _paths = paths;
        _settings = settings;
    }

    public string ResolveXrayExecutablePath()
    {
        var path = string.IsNullOrWhiteSpace(_settings.XrayExecutablePathOverride)
            ? _paths.XrayExecutablePath
            : _settings.XrayExecutablePathOverride.Trim();
        return File.Exists(path) ? path : throw new FileNotFoundException("xray was not found.", path);
    }

    public string ResolveWintunDllPath(string xrayExecutablePath)
    {
        var path = Path.Combine(Path.GetDirectoryName(xrayExecutablePath) ?? "", "wintun.dll");
        return File.Exists(path) ? path : throw new FileNotFoundException("wintun.dll was not found beside xray.", path);
    }
}
