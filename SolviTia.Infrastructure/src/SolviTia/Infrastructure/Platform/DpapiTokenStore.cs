/*
 * Stores a single access token as a DpapiProtector-encrypted UTF-8 file in the local data
 * directory. It uses its own file name and purpose value from StringTable, separate from the
 * session password. A capacity-1 SemaphoreSlim serializes the get and set methods across awaits,
 * which a lock statement cannot span.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Matching;
using Localization;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Platform;

public sealed class DpapiTokenStore : ISecureTokenStore
{
    private readonly IAppPaths _paths;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DpapiTokenStore(IAppPaths paths)
    {
        _paths = paths;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // The wait happens outside the try block, so cancellation while waiting propagates and
        // never triggers a Release that was never acquired.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var filePath = Path.Combine(_paths.LocalDataDirectory, StringTable.Text178());

            if (!File.Exists(filePath))
            {
                return null;
            }

            byte[] encryptedBytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);

            byte[] decryptedBytes = DpapiProtector.Unprotect(encryptedBytes, StringTable.Text179());

            return Encoding.UTF8.GetString(decryptedBytes);
        }
        catch
        {
            // Read, decryption and cancellation errors all collapse to null, so callers cannot
            // tell a missing token from an unreadable one.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetAccessTokenAsync(string? token, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_paths.LocalDataDirectory);
            var filePath = Path.Combine(_paths.LocalDataDirectory, StringTable.Text178());

            // Passing null or an empty string signs out by removing the file. Deleting a file that
            // is already absent is skipped.
            if (string.IsNullOrEmpty(token))
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                return;
            }

            byte[] plainBytes = Encoding.UTF8.GetBytes(token);

            byte[] encryptedBytes = DpapiProtector.Protect(plainBytes, StringTable.Text179());

            // The new token overwrites any previous file in full.
            await File.WriteAllBytesAsync(filePath, encryptedBytes, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
