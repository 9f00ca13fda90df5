/*
 * Asynchronously reads and writes one session password; a get may return null, and the setter
 * accepts null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolviTia.Core.Services
{
    public interface ISecureSessionPasswordStore
    {
        Task<string?> GetPasswordAsync(CancellationToken cancellationToken = default);
        Task SetPasswordAsync(string? password, CancellationToken cancellationToken = default);
    }
}
