/*
 * Controls a tunnel's lifecycle: StartAsync with a context and StopAsync drive it, State reports
 * the current TunnelConnectionState, and StateChanged passes each new state as its argument.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolviTia.Core.Services
{
    public interface IVpnTunnel
    {
        TunnelConnectionState State { get; }
        int? LocalSocksProxyPort { get; }
        event System.EventHandler<TunnelConnectionState>? StateChanged;
        Task StartAsync(TunnelStartContext context, CancellationToken cancellationToken = default);
        Task StopAsync(CancellationToken cancellationToken = default);
    }
}
