/*
 * Builds a SocketsHttpHandler whose connect callback skips DNS for the requested host and always
 * opens TCP to the configured fallback IP. It then runs TLS using the configured fallback host
 * name as the server name, so the certificate is checked against that name rather than the IP.
 * Both values are read when the handler is built, so later option changes do not reach an existing
 * handler.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using Microsoft.Extensions.Options;

namespace App.Matching;

/// <summary>
/// Вспомогательные сборки <see cref="SocketsHttpHandler"/> с ручным подключением TLS по резервному IP API.
/// </summary>
internal static class SocketHandlerFactory
{
    public static SocketsHttpHandler CreateSocketsHandler(IOptions<SolviTia.Infrastructure.Api.ApiClientOptions> options)
    {
        var fallbackIp = options.Value.FallbackApiIp;
        var fallbackHost = options.Value.FallbackApiHost;

        return new SocketsHttpHandler
        {
            ConnectCallback = async (ctx, token) =>
            {
                var ep = ctx.DnsEndPoint;
                // Port -1 or 0 means no port was given, and both map to 443. A URI without an
                // explicit port therefore still connects on 443.
                var port = ep.Port is -1 or 0 ? 443 : ep.Port;
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                SslStream? ssl = null;
                try
                {
                    // IPAddress.Parse throws FormatException on a malformed FallbackApiIp. That
                    // exception reaches the catch below, which disposes the socket.
                    await socket.ConnectAsync(IPAddress.Parse(fallbackIp), port, token).ConfigureAwait(false);
                    // The NetworkStream owns the socket and the SslStream owns the NetworkStream,
                    // so disposing the returned stream closes the whole chain.
                    var ns = new NetworkStream(socket, ownsSocket: true);
                    ssl = new SslStream(ns, leaveInnerStreamOpen: false);
                    await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = fallbackHost }, token).ConfigureAwait(false);

                    return ssl;
                }
                catch
                {
                    // A failed connect or handshake releases the socket here; on success the
                    // handler owns the returned stream.
                    ssl?.Dispose();
                    socket.Dispose();
                    throw;
                }
            },
        };
    }
}
