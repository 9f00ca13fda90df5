/*
 * Makes sure that an Xray executable and wintun.dll sit side by side in the directory of the given
 * executable path, downloading zip archives from configured URLs only when a file is missing and
 * downloads are allowed. The public method checks first without locking, then takes a single-slot
 * semaphore and checks again, so concurrent callers download at most once. Each missing file is
 * fetched by the private helper, which streams the zip to a temporary file, asks a caller-supplied
 * selector for one entry and extracts it to the target path.
 */
using System.IO.Compression;
using Microsoft.Extensions.Options;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Tunnel;

/// <summary>
/// Xray ve Wintun zip'lerini indirip gerekli dosyaları çıkarır.
/// </summary>
public sealed class TunnelRuntimeBootstrapper : ITunnelRuntimeBootstrapper
{
    private readonly HttpClient _http;
    private readonly RuntimeDownloadOptions _opt;
    private readonly ILogFileWriter _log;
    /// <summary>
    /// One permit, so only one caller at a time downloads and extracts into the bin directory.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public TunnelRuntimeBootstrapper(HttpClient http, IOptions<RuntimeDownloadOptions> options, ILogFileWriter log)
    {
        _http = http;
        _opt = options.Value;
        _log = log;
    }

    public async Task EnsureXrayAndWintunAsync(string xrayExecutablePath, CancellationToken cancellationToken = default)
    {
        var binDir = Path.GetDirectoryName(xrayExecutablePath);
        if (string.IsNullOrEmpty(binDir))
            throw new InvalidOperationException("Xray çıktı dizini çözümlenemedi.");

        Directory.CreateDirectory(binDir);
        var wintunDll = Path.Combine(binDir, "wintun.dll");
        // Quick path with no locking: when both files already exist, nothing is downloaded, even
        // if downloads are disabled.
        if (File.Exists(xrayExecutablePath) && File.Exists(wintunDll))
            return;

        // With downloads disabled, the exception lists only the missing files, e.g. "wintun.dll"
        // alone when xray.exe is present.
        if (!_opt.AllowRuntimeDownload)
        {
            var missing = new List<string>();
            if (!File.Exists(xrayExecutablePath)) missing.Add("xray.exe");
            if (!File.Exists(wintunDll)) missing.Add("wintun.dll");
            throw new FileNotFoundException(
                $"Tünel çalışma dosyaları bulunamadı: {string.Join(", ", missing)}. " +
                "İndirmeye izin vermek için ayarlara bakın veya geliştirici build’ını güncelleyin.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have finished downloading while this one
            // waited on the gate.
            if (File.Exists(xrayExecutablePath) && File.Exists(wintunDll))
                return;

            _log.Info($"Tünel araç zincirinin hazırlanması: {binDir}");

            if (!File.Exists(xrayExecutablePath))
            {
                _log.Info("Xray indiriliyor…");
                await DownloadAndExtractZipPickEntryAsync(
                    _opt.XrayWindowsZipUrl,
                    cancellationToken,
                    zip => zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "xray.exe", StringComparison.OrdinalIgnoreCase)),
                    xrayExecutablePath).ConfigureAwait(false);
            }

            if (!File.Exists(wintunDll))
            {
                _log.Info("Wintun DLL indiriliyor…");
                await DownloadAndExtractZipPickEntryAsync(
                    _opt.WintunZipUrl,
                    cancellationToken,
                    zip =>
                    {
                        // Several wintun.dll builds can exist in one archive; preference is an
                        // entry under an amd64 folder, then x64, then the first match of any path.
                        var all = zip.Entries
                            .Where(e => string.Equals(e.Name, "wintun.dll", StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        var amd64 = all.FirstOrDefault(e =>
                            NormalizeEntryPath(e).Contains("/amd64/", StringComparison.OrdinalIgnoreCase));
                        return amd64 ?? all.FirstOrDefault(e =>
                            NormalizeEntryPath(e).Contains("/x64/", StringComparison.OrdinalIgnoreCase)) ?? all.FirstOrDefault();
                    },
                    wintunDll).ConfigureAwait(false);
            }

            // Confirms both files exist after the downloads before returning.
            if (!File.Exists(xrayExecutablePath) || !File.Exists(wintunDll))
                throw new FileNotFoundException("Xray veya wintun indirmesi tamamlanamadı.");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task DownloadAndExtractZipPickEntryAsync(
        string zipUrl,
        CancellationToken cancellationToken,
        Func<ZipArchive, ZipArchiveEntry?> pickEntry,
        string outputPath)
    {
        // A GUID in the name keeps concurrent or leftover temporary files from colliding.
        var tempZip = Path.Combine(Path.GetTempPath(), $"solvitia-dl-{Guid.NewGuid():N}.zip");
        try
        {
            // Headers-only completion lets the body be streamed to disk instead of buffered in
            // memory.
            using var response = await _http.GetAsync(zipUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            // This write stream is closed before the file is reopened for reading, so the data is
            // flushed and the exclusive share mode no longer blocks the reader.
            await using (var fs = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await stream.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
            }

            await using (var fs = new FileStream(tempZip, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                var entry = pickEntry(archive) ?? throw new InvalidOperationException($"Arşivde beklenen girdi yok: {zipUrl}");
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                // Overwrite is true, so a partial or stale file at the target path is replaced.
                entry.ExtractToFile(outputPath, true);
            }
        }
        finally
        {
            // Cleanup failures are swallowed so they never hide the outcome of the download or
            // extraction.
            try
            {
                if (File.Exists(tempZip))
                    File.Delete(tempZip);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Backslashes become forward slashes so folder checks such as "/amd64/" match archives built
    /// with either separator.
    /// </summary>
    internal static string NormalizeEntryPath(ZipArchiveEntry entry) =>
        entry.FullName.Replace('\\', '/');
}
