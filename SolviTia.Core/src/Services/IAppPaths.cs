/*
 * Exposes the local data, log, cache and runtime directories plus the Xray executable and Wintun
 * DLL locations, all as read-only string paths.
 */
namespace SolviTia.Core.Services
{
    public interface IAppPaths
    {
        string LocalDataDirectory { get; }
        string LogDirectory { get; }
        string CacheDirectory { get; }
        string RuntimeBinDirectory { get; }
        string XrayExecutablePath { get; }
        string WintunDllPath { get; }
    }
}
