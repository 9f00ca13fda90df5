/*
 * Returns a device identifier that is fixed once it is first created. The first read computes a
 * SHA-256 hex string, writes it encrypted to the local data directory, and caches it. Later reads
 * use the cache or the stored file. The stored value therefore wins even if MachineGuid or the SID
 * later change, until the file is lost, blank or fails to decrypt.
 */
using System.Security.Cryptography;
using System.Text;
using App.Matching;
using Microsoft.Win32;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Platform;


/// <summary>
/// Windows device identity with no user steps: SHA256 of machine GUID and user SID,
/// persisted protected for the current user. Cached after first use (no per-request registry reads).
/// </summary>
public sealed class FingerprintProvider : IFingerprintProvider
{
    private const string FingerprintFileName = "device.fp";
    private const string EntropyPurpose = "SolviTia.Fingerprint";
    private const string SaltV2 = "SolviTia.Fingerprint/v2|";

    private readonly IAppPaths _paths;
    private readonly object _sync = new();
    private string? _cached;

    public FingerprintProvider(IAppPaths paths)
    {
        _paths = paths;
    }

    public string Fingerprint
    {
        get
        {
            // The lock makes the cache check, file read and first write a single step. Concurrent
            // first callers get one value, and the file is written once.
            lock (_sync)
            {
                if (_cached is not null)
                {
                    return _cached;
                }

                Directory.CreateDirectory(_paths.LocalDataDirectory);
                var fingerprintPath = Path.Combine(_paths.LocalDataDirectory, FingerprintFileName);

                if (File.Exists(fingerprintPath))
                {
                    try
                    {
                        byte[] encryptedBytes = File.ReadAllBytes(fingerprintPath);
                        byte[] decryptedBytes = DpapiProtector.Unprotect(encryptedBytes, EntropyPurpose);
                        var existing = Encoding.UTF8.GetString(decryptedBytes).Trim();

                        // A blank or whitespace-only decrypted value is regenerated, just like a
                        // file that fails to decrypt.
                        if (existing.Length > 0)
                        {
                            _cached = existing;
                            return _cached;
                        }
                    }
                    catch
                    {
                        // Regenerate below
                    }
                }

                // _cached is set before the write. If the write throws, this caller gets the
                // exception, but later calls return the in-memory value and never retry the write.
                _cached = ComputeFingerprint();
                var plainBytes = Encoding.UTF8.GetBytes(_cached);
                File.WriteAllBytes(fingerprintPath, DpapiProtector.Protect(plainBytes, EntropyPurpose));
                return _cached;
            }
        }
    }

    private static string ComputeFingerprint()
    {
        var machineGuid = ReadMachineGuid();
        var userSid = ReadUserSid();
        // The salt and the "|" separators go into the hash input. With both fallbacks, the input
        // is "SolviTia.Fingerprint/v2|no-machine-guid|no-sid".
        var material = SaltV2 + machineGuid + "|" + userSid;
        // SHA-256 yields 32 bytes, which is 64 hex characters, lowercased here for a stable form.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
            {
                return guid.Trim();
            }
        }
        catch
        {
            // Ignored: use neutral string for SHA (still stable per machine).
        }

        // A missing value, a blank value and a registry error all return this constant. Machines
        // that fall back are told apart only by the user SID.
        return "no-machine-guid";
    }

    private static string ReadUserSid()
    {
        try
        {
            var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
            if (!string.IsNullOrWhiteSpace(sid))
            {
                return sid.Trim();
            }
        }
        catch
        {
            // ignored
        }

        // When both fallbacks apply, every such machine and user produces the same fingerprint.
        return "no-sid";
    }
}
