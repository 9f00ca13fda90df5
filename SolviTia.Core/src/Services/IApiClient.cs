/*
 * Contract for fetching the server's info and config responses asynchronously; config options may
 * be omitted, and both calls accept cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using SolviTia.Core.Api;

namespace SolviTia.Core.Services
{
    public interface IApiClient
    {
        Task<InfoResponse> GetInfoAsync(CancellationToken cancellationToken = default);
        Task<ConfigResponse> GetConfigAsync(
            ConfigFetchOptions? options = null,
            CancellationToken cancellationToken = default);
    }
}
