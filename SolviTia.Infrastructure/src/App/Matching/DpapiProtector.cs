using System.Security.Cryptography;
using System.Text;

namespace App.Matching;

/// <summary>DPAPI for the current user, with the purpose as entropy so each store has its own.</summary>
internal static class DpapiProtector
{
    public static byte[] Protect(byte[] data, string purpose) =>
        ProtectedData.Protect(data, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] data, string purpose) =>
        ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);
}
