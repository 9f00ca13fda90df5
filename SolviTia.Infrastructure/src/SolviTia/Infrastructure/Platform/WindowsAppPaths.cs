using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Platform;

/// <summary>Everything the app keeps lives under <c>%LOCALAPPDATA%\SolviTia</c>.</summary>
public sealed class WindowsAppPaths : IAppPaths
{
    public WindowsAppPaths()
    {
        LocalDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolviTia");
        LogDirectory = Path.Combine(LocalDataDirectory, "logs");
        CacheDirectory = Path.Combine(LocalDataDirectory, "cache");
        RuntimeBinDirectory = Path.Combine(LocalDataDirectory, "bin");
        XrayExecutablePath = Path.Combine(RuntimeBinDirectory, "xray.exe");
        WintunDllPath = Path.Combine(RuntimeBinDirectory, "wintun.dll");
    }

    public string LocalDataDirectory { get; }
    public string LogDirectory { get; }
    public string CacheDirectory { get; }
    public string RuntimeBinDirectory { get; }
    public string XrayExecutablePath { get; }
    public string WintunDllPath { get; }
}
