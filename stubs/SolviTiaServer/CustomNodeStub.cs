// Stand-in for a custom-protocol node: TLS with a self-signed certificate made at start; an HTTP
// CONNECT with the custom token of an active account gets 200 and a relay, anything else 407.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SolviTiaServer;

public sealed class CustomNodeStub : IDisposable
{
    private readonly Func<string, bool> _tokenIsValid;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cts = new();

    public CustomNodeStub(Func<string, bool> tokenIsValid)
    {
        _tokenIsValid = tokenIsValid;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        PinSha256 = Convert.ToHexString(SHA256.HashData(_certificate.RawData)).ToLowerInvariant();
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public string Host => "127.0.0.1";

    public int Port { get; }

    /// <summary>SHA-256 of the certificate, lower-case hex, as the config reply reports it.</summary>
    public string PinSha256 { get; }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_cts.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = HandleAsync(client);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        try
        {
            using (client)
            await using (var tls = new SslStream(client.GetStream()))
            {
                await tls.AuthenticateAsServerAsync(_certificate);
                var head = await ReadHeadAsync(tls);
                var lines = head.Split("\r\n");
                var request = lines[0].Split(' ');
                var token = lines.Skip(1)
                    .Where(l => l.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
                    .Select(l => l["Proxy-Authorization:".Length..].Trim())
                    .Where(v => v.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    .Select(v => v[7..].Trim())
                    .FirstOrDefault();
                var colon = request.Length == 3 ? request[1].LastIndexOf(':') : -1;
                if (request.Length != 3 || request[0] != "CONNECT" || colon < 0 || token is null || !_tokenIsValid(token))
                {
                    await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nContent-Length: 0\r\n\r\n"));
                    return;
                }

                using var target = new TcpClient();
                await target.ConnectAsync(request[1][..colon].Trim('[', ']'), int.Parse(request[1][(colon + 1)..]), _cts.Token);
                await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                var upstream = target.GetStream();
                await Task.WhenAny(tls.CopyToAsync(upstream, _cts.Token), upstream.CopyToAsync(tls, _cts.Token));
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or System.Security.Authentication.AuthenticationException or FormatException)
        {
            // One failed connection ends only itself.
        }
    }

    private static async Task<string> ReadHeadAsync(Stream s)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (head.Length < 8192 && !head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await s.ReadAsync(one) == 0)
            {
                break;
            }

            head.Append((char)one[0]);
        }

        return head.ToString();
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        _certificate.Dispose();
    }
}
