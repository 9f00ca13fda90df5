/*
 * Asynchronously reads and writes one access token; a get may return null, and the setter accepts
 * null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolviTia.Core.Services
{
    public interface ISecureTokenStore
    {
        Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
        Task SetAccessTokenAsync(string? token, CancellationToken cancellationToken = default);
    }
}
