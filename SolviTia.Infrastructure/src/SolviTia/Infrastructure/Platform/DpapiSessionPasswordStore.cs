/*
 * Keeps one session password in a file under the app's local data directory. The password is UTF-8
 * encoded and encrypted with DpapiProtector, using a purpose value from StringTable. Both methods
 * share one SemaphoreSlim, so a read on this instance never overlaps a write or delete of the same
 * file.
 */
using App.Matching;
using Localization;
using SolviTia.Core.Services;
using System.Text;

namespace SolviTia.Infrastructure.Platform;

public sealed class DpapiSessionPasswordStore : ISecureSessionPasswordStore
{
    private readonly IAppPaths _paths;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DpapiSessionPasswordStore(IAppPaths paths)
    {
        _paths = paths;
    }

    public async Task<string?> GetPasswordAsync(CancellationToken cancellationToken = default)
    {
        // The gate is taken before the try block, so a cancelled wait throws straight out and
        // never reaches the Release in the finally block.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var filePath = Path.Combine(_paths.LocalDataDirectory, StringTable.Text176());

            if (!File.Exists(filePath))
            {
                return null;
            }

            byte[] encryptedBytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
            
            byte[] decryptedBytes = DpapiProtector.Unprotect(encryptedBytes, StringTable.Text177());
            
            return Encoding.UTF8.GetString(decryptedBytes);
        }
        catch
        {
            // Every failure inside the try becomes "no password" rather than an exception. This
            // includes a corrupt file, an Unprotect error or a cancelled read.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetPasswordAsync(string? password, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The directory is created first so that the first save on a fresh profile succeeds.
            Directory.CreateDirectory(_paths.LocalDataDirectory);
            var filePath = Path.Combine(_paths.LocalDataDirectory, StringTable.Text176());

            // A null or empty password deletes the file, so a later get returns null rather than
            // an empty string.
            if (string.IsNullOrEmpty(password))
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                return;
            }

            byte[] plainBytes = Encoding.UTF8.GetBytes(password);
            
            byte[] encryptedBytes = DpapiProtector.Protect(plainBytes, StringTable.Text177());
            
            // Exceptions here are not caught and reach the caller.
            await File.WriteAllBytesAsync(filePath, encryptedBytes, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
