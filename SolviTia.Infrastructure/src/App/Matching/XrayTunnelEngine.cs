using System.Net;
using System.Net.Sockets;
using Localization;
using ProtocolType = SolviTia.Core.ProtocolType;
using SolviTia.Core.Services;
using SolviTia.Core.Vless;
using SolviTia.Infrastructure.Tunnel;

namespace App.Matching;

/// <summary>Marzban tunnel: the selected VLESS link through the xray core.</summary>
public sealed class XrayTunnelEngine : ITunnelEngine
{
    private readonly IUserSettings _settings;
    private readonly XrayProcess _xray;

    public XrayTunnelEngine(
        IUserSettings settings,
        IAppPaths paths,
        ITunnelBinaryLocator locator,
        ITunnelRuntimeBootstrapper bootstrapper,
        ILogFileWriter log)
    {
        _settings = settings;
        _xray = new XrayProcess(locator, bootstrapper, paths, log);
    }

    public ProtocolType Protocol => ProtocolType.Marzban;

    public int? LocalSocksProxyPort { get; private set; }

    public async Task StartAsync(TunnelStartContext ctx, CancellationToken cancellationToken)
    {
        var link = TunnelSelection.MarzbanLink(ctx) ?? throw new InvalidOperationException("The config has no Marzban link.");
        if (!VlessUriParser.TryParse(link, out var endpoint, out var error) || endpoint is null)
        {
            throw new InvalidOperationException(error);
        }

        if (IsTunMode(_settings))
        {
            await _xray.StartAsync(XrayConfigBuilder.BuildConfig(endpoint), "xray-marzban.json", true, cancellationToken).ConfigureAwait(false);
            LocalSocksProxyPort = null;
            return;
        }

        var port = GetFreeLoopbackPort();
        await _xray.StartAsync(XrayConfigBuilder.BuildConfigWithPort(endpoint, port), "xray-marzban.json", false, cancellationToken).ConfigureAwait(false);
        LocalSocksProxyPort = port;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        LocalSocksProxyPort = null;
        _xray.Stop();
        return Task.CompletedTask;
    }

    internal static bool IsTunMode(IUserSettings settings) =>
        string.Equals(settings.VpnTrafficMode, StringTable.Text094(), StringComparison.OrdinalIgnoreCase);

    private static int GetFreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
