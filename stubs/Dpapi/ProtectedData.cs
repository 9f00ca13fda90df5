// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into the
// net10.0 build of 002. AES-GCM under a random per-user key kept in a file only the user can read;
// the entropy is the associated data, so a wrong entropy fails with a CryptographicException as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(result, 0);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plain,
            optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateKey()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ".dpapi-standin");
        var path = Path.Combine(dir, "user.key");
        lock (KeyLock)
        {
            if (File.Exists(path))
                return File.ReadAllBytes(path);

            Directory.CreateDirectory(dir);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            {
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(fs.SafeFileHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                fs.Write(key);
            }

            return key;
        }
    }
}
