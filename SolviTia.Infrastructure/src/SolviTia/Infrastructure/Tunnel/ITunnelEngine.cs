using SolviTia.Core;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Tunnel;

/// <summary>
/// Everything SolviTia needs to swap one tunnel backend for another: a protocol tag for icons/logs, an optional loopback-SOCKS port for Windows system proxy, and neutral async entry points.
/// </summary>
public interface ITunnelEngine
{
    /// <summary>Which protocol this engine speaks; used for icons and user-facing strings.</summary>
    ProtocolType Protocol { get; }

    /// <summary>Local loopback SOCKS5 port we ask Windows to use, or <c>null</c> for TUN/raw datapaths.</summary>
    int? LocalSocksProxyPort { get; }

    /// <summary>Starts the tunnel with the given context.</summary>
    Task StartAsync(TunnelStartContext ctx, CancellationToken cancellationToken);

    /// <summary>Stops the tunnel.</summary>
    Task StopAsync(CancellationToken cancellationToken);
}
