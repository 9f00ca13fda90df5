/*
 * End-to-end tests of the VPN tunnel. Each test signs in against the stub server, sets the
 * preferred protocol and starts the tunnel, then proves traffic flows by reading a greeting
 * through the local SOCKS5 port. Marzban links run an external core process from the V2ray path,
 * and the tests check its written config and, through /proc, that stopping ends it. Other tests
 * cover a pin failure, TUN mode needing wintun.dll, fallback from Marzban to Custom, and first-run
 * download of the core and wintun archives.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Localization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SolviTia.Core;
using SolviTia.Core.Api;
using SolviTia.Core.Services;
using SolviTiaServer;

namespace SolviTia.Tests;

public sealed class TunnelTests
{
    /// <summary>
    /// Used as XrayExecutablePathOverride so Marzban tests run a core executable that exists on
    /// this host.
    /// </summary>
    private const string V2ray = "/usr/bin/v2ray";

    private static async Task<ConfigResponse> SignInAsync(ServiceProvider sp, StubServer stub)
    {
        var api = sp.GetRequiredService<IApiClient>();
        sp.GetRequiredService<IUserSettings>().BaseUrl = stub.BaseUrl;
        return await api.GetConfigAsync(
            new ConfigFetchOptions { UseBasicAuthOnly = true, BasicLoginOverride = "alice", BasicPasswordOverride = "secret" });
    }

    /// <summary>
    /// The preference is written before the tunnel is resolved and started.
    /// </summary>
    private static IVpnTunnel Tunnel(ServiceProvider sp, string preferred)
    {
        sp.GetRequiredService<IUserSettings>().PreferredProtocol = preferred;
        return sp.GetRequiredService<IVpnTunnel>();
    }

    /// <summary>Connects through the SOCKS5 port to a loopback server that greets, and returns the greeting.</summary>
    private static async Task<string> ReadThroughSocksAsync(int socksPort)
    {
        var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        // Serves exactly one connection: it accepts it, writes the greeting and closes.
        var serve = Task.Run(async () =>
        {
            using var peer = await target.AcceptTcpClientAsync();
            await peer.GetStream().WriteAsync("hello through the node"u8.ToArray());
        });
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, socksPort);
            var s = client.GetStream();
            // SOCKS5 greeting: version 5 offering one method, no authentication. The two-byte
            // reply holds the server's choice and is not checked.
            await s.WriteAsync(new byte[] { 5, 1, 0 });
            var choice = new byte[2];
            await s.ReadExactlyAsync(choice);
            var port = ((IPEndPoint)target.LocalEndpoint).Port;
            await s.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port });
            // An IPv4 reply is 10 bytes, and a second byte of 0 means the proxy reached the
            // target.
            var reply = new byte[10];
            await s.ReadExactlyAsync(reply);
            Assert.Equal(0, reply[1]);
            // 22 bytes is the exact length of the greeting text the target sends.
            var text = new byte[22];
            await s.ReadExactlyAsync(text);
            // Awaiting the server task surfaces any failure on the target side.
            await serve;
            return Encoding.ASCII.GetString(text);
        }
        finally
        {
            target.Stop();
        }
    }

    /// <summary>
    /// Scans /proc for processes whose command line contains the config path. Entries without a
    /// cmdline file are skipped, and a process that exits mid-read counts as empty.
    /// </summary>
    private static IEnumerable<string> ProcessesRunning(string configPath) =>
        Directory.GetDirectories("/proc")
            .Select(d => Path.Combine(d, "cmdline"))
            .Where(File.Exists)
            .Select(f => { try { return File.ReadAllText(f); } catch (IOException) { return ""; } })
            .Where(cmd => cmd.Contains(configPath, StringComparison.Ordinal));

    [Fact]
    public async Task CustomConnectsThroughTheNodeAndDisconnects()
    {
        await using var stub = await ApiClientTests.StartStubAsync(ApiClientTests.Alice());
        using var sp = TestServices.Fresh();
        var cfg = await SignInAsync(sp, stub);
        var tunnel = Tunnel(sp, "custom");

        await tunnel.StartAsync(new TunnelStartContext { Config = cfg });

        Assert.Equal(TunnelConnectionState.Connected, tunnel.State);
        Assert.Equal("hello through the node", await ReadThroughSocksAsync(tunnel.LocalSocksProxyPort!.Value));

        var port = tunnel.LocalSocksProxyPort.Value;
        await tunnel.StopAsync();
        // After stopping, the state and port reset, and connecting to the old port fails because
        // the SOCKS listener is gone.
        Assert.Equal((TunnelConnectionState.Disconnected, (int?)null), (tunnel.State, tunnel.LocalSocksProxyPort));
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task AWrongPinFailsTheStartAndLeavesError()
    {
        await using var stub = await ApiClientTests.StartStubAsync(ApiClientTests.Alice());
        using var sp = TestServices.Fresh();
        var cfg = await SignInAsync(sp, stub);
        // Removing Marzban leaves Custom as the only protocol, so the mismatching pin cannot be
        // hidden by a fallback to the other protocol.
        cfg.Configs!.Marzban = null;
        cfg.Configs.Custom!.Nodes![0].PinSha256 = new string('0', 64);
        var tunnel = Tunnel(sp, "custom");

        // The failed pin check escapes StartAsync and leaves the tunnel in Error with no port.
        await Assert.ThrowsAnyAsync<System.Security.Authentication.AuthenticationException>(() => tunnel.StartAsync(new TunnelStartContext { Config = cfg }));
        Assert.Equal(TunnelConnectionState.Error, tunnel.State);
        Assert.Null(tunnel.LocalSocksProxyPort);
    }

    [Fact]
    public async Task TheOrchestratorsTunValueStartsTheEnginesInTunMode()
    {
        await using var stub = await ApiClientTests.StartStubAsync(ApiClientTests.Alice());
        using var sp = TestServices.Fresh();
        var cfg = await SignInAsync(sp, stub);
        var settings = sp.GetRequiredService<IUserSettings>();
        settings.XrayExecutablePathOverride = V2ray;
        settings.VpnTrafficMode = StringTable.Text094();
        var tunnel = Tunnel(sp, "custom");

        // Only TUN mode needs wintun.dll beside the core, and there is none beside v2ray.
        var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => tunnel.StartAsync(new TunnelStartContext { Config = cfg }));
        // The exception names the missing DLL, and the failed start leaves the tunnel in Error.
        Assert.EndsWith("wintun.dll", ex.FileName);
        Assert.Equal(TunnelConnectionState.Error, tunnel.State);
    }

    [Fact]
    public async Task MarzbanRunsTheCoreOnTheWrittenInboundPortAndDisconnectEndsIt()
    {
        await using var stub = await ApiClientTests.StartStubAsync(ApiClientTests.Alice());
        using var sp = TestServices.Fresh();
        var cfg = await SignInAsync(sp, stub);
        sp.GetRequiredService<IUserSettings>().XrayExecutablePathOverride = V2ray;
        var tunnel = Tunnel(sp, "marzban");

        await tunnel.StartAsync(new TunnelStartContext { Config = cfg });

        Assert.Equal(TunnelConnectionState.Connected, tunnel.State);
        // The Marzban config is written into the cache directory. The first inbound's port, read
        // through property names from StringTable, must equal the SOCKS port the tunnel reports.
        var configPath = Path.Combine(sp.GetRequiredService<IAppPaths>().CacheDirectory, "xray-marzban.json");
        using (var written = JsonDocument.Parse(File.ReadAllText(configPath)))
        {
            var inbound = written.RootElement.GetProperty(StringTable.Text029())[0];
            Assert.Equal(tunnel.LocalSocksProxyPort, inbound.GetProperty(StringTable.Text010()).GetInt32());
        }

        // The core process is found running with that config path before the stop, and none is
        // left right after it.
        Assert.NotEmpty(ProcessesRunning(configPath));
        // App.OnExit blocks on this stop on the UI thread, so it must finish without yielding.
        Assert.True(tunnel.StopAsync().IsCompletedSuccessfully);
        Assert.Empty(ProcessesRunning(configPath));
        Assert.Null(tunnel.LocalSocksProxyPort);
    }

    [Fact]
    public async Task AnUnusableMarzbanLinkFallsBackToCustom()
    {
        await using var stub = await ApiClientTests.StartStubAsync(ApiClientTests.Alice());
        using var sp = TestServices.Fresh();
        var cfg = await SignInAsync(sp, stub);
        // A link to port 0 cannot be used, so the start must move on to Custom; the greeting then
        // arriving through SOCKS shows the custom node carries the traffic.
        cfg.Configs!.Marzban!.PrimaryLink = "vless://id@127.0.0.1:0";
        var tunnel = Tunnel(sp, "marzban");

        await tunnel.StartAsync(new TunnelStartContext { Config = cfg });

        Assert.Equal(TunnelConnectionState.Connected, tunnel.State);
        Assert.Equal("hello through the node", await ReadThroughSocksAsync(tunnel.LocalSocksProxyPort!.Value));
        await tunnel.StopAsync();
    }

    [Fact]
    public async Task FirstRunDownloadsTheCoreAndWintunAndMissingFilesAreNamedWhenNotAllowed()
    {
        var marzbanOnly = new ConfigResponse
        {
            Configs = new ConfigsBlock { Marzban = new MarzbanProtocolConfig { PrimaryLink = "vless://id@127.0.0.1:9" } },
        };
        using (var refused = TestServices.Fresh())
        {
            // With downloads off, one error lists both missing files at once.
            var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => Tunnel(refused, "").StartAsync(new TunnelStartContext { Config = marzbanOnly }));
            Assert.Contains("xray.exe", ex.Message);
            Assert.Contains("wintun.dll", ex.Message);
        }

        // The downloaded "xray.exe" is a script that hands on to the stand-in core.
        var xrayZip = Zip(("xray.exe", "#!/bin/sh\nexec " + V2ray + " \"$@\"\n"), ("README.md", "core"));
        // arm64 is listed first, so reading amd64 content later shows the amd64 entry is chosen,
        // not simply the first one.
        var wintunZip = Zip(("wintun/bin/arm64/wintun.dll", "arm64"), ("wintun/bin/amd64/wintun.dll", "amd64"));
        // A minimal local web app on a free port serves both archives at the configured download
        // URLs.
        var builder = WebApplication.CreateSlimBuilder(["--urls", "http://127.0.0.1:0"]);
        await using var files = builder.Build();
        files.MapGet("/xray.zip", () => Results.Bytes(xrayZip, "application/zip"));
        files.MapGet("/wintun.zip", () => Results.Bytes(wintunZip, "application/zip"));
        await files.StartAsync();
        var baseUrl = files.Urls.First();

        using var sp = TestServices.Fresh(new()
        {
            [StringTable.Text135() + ":AllowRuntimeDownload"] = "true",
            [StringTable.Text135() + ":XrayWindowsZipUrl"] = baseUrl + "/xray.zip",
            [StringTable.Text135() + ":WintunZipUrl"] = baseUrl + "/wintun.zip",
        });
        var tunnel = Tunnel(sp, "");
        await tunnel.StartAsync(new TunnelStartContext { Config = marzbanOnly });

        var paths = sp.GetRequiredService<IAppPaths>();
        Assert.Equal(TunnelConnectionState.Connected, tunnel.State);
        Assert.Equal("amd64", File.ReadAllText(paths.WintunDllPath));
        await tunnel.StopAsync();
    }

    private static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                var entry = zip.CreateEntry(name);
                // Zip external attributes keep the Unix mode in their high 16 bits. Octal 755
                // marks an entry readable and executable by all, so the extracted shell script can
                // run.
                entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                using var w = new StreamWriter(entry.Open());
                w.Write(content);
            }
        }

        // The archive is disposed before this line so its central directory is written; reading
        // the buffer earlier would yield an incomplete zip.
        return buffer.ToArray();
    }
}
