namespace SolviTia.Infrastructure.Tunnel;

/// <summary>Where the first-run download of the tunnel binaries comes from, and whether it may run.</summary>
public sealed class RuntimeDownloadOptions
{
    public bool AllowRuntimeDownload { get; set; } = true;

    public string XrayWindowsZipUrl { get; set; } = "https://github.com/XTLS/Xray-core/releases/latest/download/Xray-windows-64.zip";

    public string WintunZipUrl { get; set; } = "https://www.wintun.net/builds/wintun-0.14.1.zip";
}
