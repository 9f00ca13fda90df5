using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ProtocolType = SolviTia.Core.ProtocolType;
using SolviTia.Core.Api;
using SolviTia.Core.Services;
using SolviTia.Infrastructure.Tunnel;

namespace App.Matching;

/// <summary>
/// Custom-protocol tunnel: a local SOCKS5 listener whose connections each go to the custom node
/// over TLS as an HTTP CONNECT with the subscription's bearer token.
/// </summary>
public sealed class CustomTunnelEngine : ITunnelEngine
{
    private readonly IUserSettings _settings;
    private readonly ILogFileWriter _log;
    private readonly XrayProcess _xray;
    private readonly ConcurrentDictionary<TcpClient, byte> _connections = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private CustomNode? _node;
    private string? _token;

    public CustomTunnelEngine(
        IUserSettings settings,
        IAppPaths paths,
        ITunnelBinaryLocator locator,
        ITunnelRuntimeBootstrapper bootstrapper,
        ILogFileWriter log)
    {
        _settings = settings;
        _log = log;
        _xray = new XrayProcess(locator, bootstrapper, paths, log);
    }

    public ProtocolType Protocol => ProtocolType.Custom;

    public int? LocalSocksProxyPort { get; private set; }

    public async Task StartAsync(TunnelStartContext ctx, CancellationToken cancellationToken)
    {
        var node = TunnelSelection.CustomNode(ctx) ?? throw new InvalidOperationException("The config has no custom node.");
        if (string.IsNullOrWhiteSpace(node.Host) || node.Port is not int)
        {
            throw new InvalidOperationException("The custom node has no host or port.");
        }

        _node = node;
        _token = ctx.Config.Configs!.Custom!.Token;

        // One TLS handshake first, so a node that is down or shows another certificate fails here.
        await using ((await ConnectNodeAsync(cancellationToken).ConfigureAwait(false)).ConfigureAwait(false))
        {
        }

        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(_listener, _cts.Token);
        _log.Info($"Custom SOCKS5 listener on 127.0.0.1:{port} for node {node.Host}:{node.Port}");

        if (XrayTunnelEngine.IsTunMode(_settings))
        {
            await _xray.StartAsync(XrayConfigBuilder.BuildLocalConfig(port), "xray-custom.json", true, cancellationToken).ConfigureAwait(false);
            LocalSocksProxyPort = null;
            return;
        }

        LocalSocksProxyPort = port;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        LocalSocksProxyPort = null;
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
        foreach (var client in _connections.Keys)
        {
            client.Dispose();
        }

        _connections.Clear();
        _cts?.Dispose();
        _cts = null;
        _xray.Stop();
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            _connections[client] = 0;
            _ = HandleClientAsync(client, ct);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            using (client)
            {
                var local = client.GetStream();
                var target = await ReadSocksRequestAsync(local, ct).ConfigureAwait(false);
                if (target is null)
                {
                    return;
                }

                SslStream? upstream = null;
                try
                {
                    upstream = await ConnectNodeAsync(ct).ConfigureAwait(false);
                    var request = $"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\nProxy-Authorization: Bearer {_token}\r\n\r\n";
                    await upstream.WriteAsync(Encoding.ASCII.GetBytes(request), ct).ConfigureAwait(false);
                    var status = await ReadResponseHeadAsync(upstream, ct).ConfigureAwait(false);
                    if (!status.StartsWith("HTTP/1.1 200", StringComparison.Ordinal) && !status.StartsWith("HTTP/1.0 200", StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("The node refused the connection: " + status);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Warn($"Custom tunnel to {target} failed: {ex.Message}");
                    await WriteSocksReplyAsync(local, 0x01, ct).ConfigureAwait(false);
                    if (upstream is not null)
                    {
                        await upstream.DisposeAsync().ConfigureAwait(false);
                    }

                    return;
                }

                await using (upstream.ConfigureAwait(false))
                {
                    await WriteSocksReplyAsync(local, 0x00, ct).ConfigureAwait(false);
                    // Bytes flow both ways until either side closes.
                    await Task.WhenAny(local.CopyToAsync(upstream, ct), upstream.CopyToAsync(local, ct)).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // A client or node that went away ends only its own relay.
        }
        finally
        {
            _connections.TryRemove(client, out _);
        }
    }

    /// <summary>SOCKS5 greeting and CONNECT request; returns <c>host:port</c>, or null after a failure reply.</summary>
    private static async Task<string?> ReadSocksRequestAsync(NetworkStream s, CancellationToken ct)
    {
        var head = new byte[2];
        await s.ReadExactlyAsync(head, ct).ConfigureAwait(false);
        if (head[0] != 5)
        {
            return null;
        }

        var methods = new byte[head[1]];
        await s.ReadExactlyAsync(methods, ct).ConfigureAwait(false);
        if (Array.IndexOf(methods, (byte)0) < 0)
        {
            await s.WriteAsync(new byte[] { 5, 0xFF }, ct).ConfigureAwait(false);
            return null;
        }

        await s.WriteAsync(new byte[] { 5, 0 }, ct).ConfigureAwait(false);

        var request = new byte[4];
        await s.ReadExactlyAsync(request, ct).ConfigureAwait(false);
        string host;
        switch (request[3])
        {
            case 1:
                var v4 = new byte[4];
                await s.ReadExactlyAsync(v4, ct).ConfigureAwait(false);
                host = new IPAddress(v4).ToString();
                break;
            case 3:
                var length = new byte[1];
                await s.ReadExactlyAsync(length, ct).ConfigureAwait(false);
                var name = new byte[length[0]];
                await s.ReadExactlyAsync(name, ct).ConfigureAwait(false);
                host = Encoding.ASCII.GetString(name);
                break;
            case 4:
                var v6 = new byte[16];
                await s.ReadExactlyAsync(v6, ct).ConfigureAwait(false);
                host = "[" + new IPAddress(v6) + "]";
                break;
            default:
                await WriteSocksReplyAsync(s, 0x08, ct).ConfigureAwait(false);
                return null;
        }

        var port = new byte[2];
        await s.ReadExactlyAsync(port, ct).ConfigureAwait(false);
        if (request[1] != 1)
        {
            await WriteSocksReplyAsync(s, 0x07, ct).ConfigureAwait(false);
            return null;
        }

        return $"{host}:{BinaryPrimitives.ReadUInt16BigEndian(port)}";
    }

    private static Task WriteSocksReplyAsync(Stream s, byte reply, CancellationToken ct) =>
        s.WriteAsync(new byte[] { 5, reply, 0, 1, 0, 0, 0, 0, 0, 0 }, ct).AsTask();

    /// <summary>Reads the reply head byte by byte, so no relayed byte after it is consumed; returns the status line.</summary>
    private static async Task<string> ReadResponseHeadAsync(Stream s, CancellationToken ct)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 8192)
        {
            if (await s.ReadAsync(one, ct).ConfigureAwait(false) == 0)
            {
                break;
            }

            head.Add(one[0]);
            if (head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n')
            {
                break;
            }
        }

        var text = Encoding.ASCII.GetString(head.ToArray());
        var end = text.IndexOf("\r\n", StringComparison.Ordinal);
        return end >= 0 ? text[..end] : text;
    }

    private async Task<SslStream> ConnectNodeAsync(CancellationToken ct)
    {
        var node = _node!;
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(node.Host!, node.Port!.Value, ct).ConfigureAwait(false);
            var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(
                new SslClientAuthenticationOptions
                {
                    TargetHost = node.Host,
                    RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                    {
                        var pin = node.PinSha256?.Replace(":", "", StringComparison.Ordinal).Trim();
                        if (string.IsNullOrEmpty(pin))
                        {
                            return errors == SslPolicyErrors.None;
                        }

                        return certificate is not null
                            && string.Equals(pin, Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())), StringComparison.OrdinalIgnoreCase);
                    },
                },
                ct).ConfigureAwait(false);
            return ssl;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }
}
