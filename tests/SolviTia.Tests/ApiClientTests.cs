/*
 * Runs the real API client against an in-process stub server and checks how each server reply
 * shows up on the client: saved settings, a stored bearer token, typed errors, or a retry at the
 * reserve IP. Every test starts its own stub on a free loopback port and builds a provider over a
 * wiped data directory. It then sets IUserSettings.BaseUrl before the first call. Tests that read
 * state back build a second provider over the same directory, as a restarted program would.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using SolviTia.Core.Services;
using SolviTia.Infrastructure.Api;
using SolviTiaServer;

namespace SolviTia.Tests;

public sealed class ApiClientTests
{
    /// <summary>
    /// The account allows three devices and expires thirty days ahead by default, so neither limit
    /// is hit unless a test overrides it. The primary link and the custom node make both protocols
    /// available.
    /// </summary>
    internal static StubAccount Alice(int devicesLimit = 3, DateTimeOffset? expiresAt = null) => new()
    {
        Login = "alice",
        Password = "secret",
        Email = "alice@example.org",
        DevicesLimit = devicesLimit,
        ExpiresAt = expiresAt ?? DateTimeOffset.UtcNow.AddDays(30),
        Marzban = new StubMarzban { PrimaryLink = "vless://11111111-2222-3333-4444-555555555555@127.0.0.1:9#Loopback" },
        CustomNodes = [new StubCustomNode { Location = "Local", LocationCode = "LO" }],
    };

    /// <summary>
    /// Port 0 lets the OS pick a free port, which StubServer.BaseUrl reports back, so stubs started
    /// by different tests never collide.
    /// </summary>
    internal static async Task<StubServer> StartStubAsync(params StubAccount[] accounts) =>
        await StubServer.StartAsync(new StubOptions { Accounts = [.. accounts] }, ["--urls", "http://127.0.0.1:0"]);

    /// <summary>
    /// The tests rely on the client reading its base URL from the settings of the same provider, so
    /// this must run before any call.
    /// </summary>
    private static (IApiClient Api, IUserSettings Settings) Client(ServiceProvider sp, string baseUrl)
    {
        var api = sp.GetRequiredService<IApiClient>();
        var settings = sp.GetRequiredService<IUserSettings>();
        settings.BaseUrl = baseUrl;
        return (api, settings);
    }

    /// <summary>
    /// Forces a Basic sign-in with exactly these credentials rather than any stored token.
    /// </summary>
    private static ConfigFetchOptions Basic(string login, string password) =>
        new() { UseBasicAuthOnly = true, BasicLoginOverride = login, BasicPasswordOverride = password };

    [Fact]
    public async Task ServiceCheckKeepsUserAgentConfigPathAndAuthNote()
    {
        await using var stub = await StartStubAsync(Alice());
        using var sp = TestServices.Fresh();
        var (api, settings) = Client(sp, stub.BaseUrl);

        var info = await api.GetInfoAsync();

        Assert.Equal("2", info.ConfigSchemaVersion);
        Assert.Equal("SolviTiaStub/1.0", sp.GetRequiredService<IUserAgentProvider>().CurrentUserAgent);
        // Build reuses the data directory, so these values prove GetInfoAsync saved them to disk
        // and did not just keep them in the live provider.
        using var again = TestServices.Build();
        var saved = again.GetRequiredService<IUserSettings>();
        Assert.Equal(("/api/config", "SolviTiaStub/1.0"), (saved.CachedConfigPath, saved.CachedServerUserAgent));
        Assert.False(string.IsNullOrEmpty(saved.CachedAuthNote));
    }

    [Fact]
    public async Task SignInWithBasicThenRefreshWithTheStoredBearerToken()
    {
        await using var stub = await StartStubAsync(Alice());
        using var sp = TestServices.Fresh();
        var (api, _) = Client(sp, stub.BaseUrl);

        // The sign-in result carries the token both as a typed field and inside the raw JSON
        // reply.
        var signIn = await api.GetConfigAsync(Basic("alice", "secret"));
        Assert.Equal("alice", signIn.Account?.Login);
        Assert.False(string.IsNullOrEmpty(signIn.AccessToken));
        Assert.Contains("\"access_token\"", signIn.RawJson);

        // As MainViewModel.ApplyConfigAsync does, then a refresh with no login or password.
        await sp.GetRequiredService<ISecureTokenStore>().SetAccessTokenAsync(signIn.AccessToken);
        // This refresh passes no options, so it can only authenticate with the token stored just
        // above.
        var refresh = await api.GetConfigAsync();
        Assert.Equal(["marzban", "custom"], refresh.AvailableProtocols);
        Assert.Equal(stub.Node.Port, refresh.Configs?.Custom?.Nodes?[0].Port);
    }

    [Fact]
    public async Task WrongPasswordIsA401WithItsPayloadAndNoCredentialsGetTheBearerHint()
    {
        await using var stub = await StartStubAsync(Alice());
        using var sp = TestServices.Fresh();
        var (api, _) = Client(sp, stub.BaseUrl);

        // A wrong password gives a 401 with an error code and no hint; only the call without
        // credentials gets the hint.
        var wrong = await Assert.ThrowsAsync<SolviTiaApiException>(() => api.GetConfigAsync(Basic("alice", "nope")));
        Assert.Equal((HttpStatusCode.Unauthorized, "unauthorized", null), (wrong.StatusCode, wrong.Payload?.Error, wrong.Payload?.Hint));

        var anonymous = await Assert.ThrowsAsync<SolviTiaApiException>(() => api.GetConfigAsync());
        Assert.Equal("Send Authorization: Bearer + X-Device-ID", anonymous.Payload?.Hint);
    }

    [Fact]
    public async Task ANewDevicePastTheLimitIsRefused()
    {
        await using var stub = await StartStubAsync(Alice(devicesLimit: 1));
        using (var first = TestServices.Fresh())
        {
            await Client(first, stub.BaseUrl).Api.GetConfigAsync(Basic("alice", "secret"));
        }

        // Another device: a fresh data directory whose stored fingerprint differs.
        using var second = TestServices.Fresh();
        // Fresh has just deleted the directory, so it is recreated and the fingerprint file is
        // written before the client is resolved. Protected under the fingerprint purpose string,
        // that file makes this provider a second device after the first one took the only slot.
        Directory.CreateDirectory(TestServices.DataDirectory);
        File.WriteAllBytes(
            Path.Combine(TestServices.DataDirectory, "device.fp"),
            App.Matching.DpapiProtector.Protect("second-device"u8.ToArray(), "SolviTia.Fingerprint"));
        var ex = await Assert.ThrowsAsync<SolviTiaApiException>(() => Client(second, stub.BaseUrl).Api.GetConfigAsync(Basic("alice", "secret")));
        Assert.Equal((HttpStatusCode.Forbidden, "device_limit_reached"), (ex.StatusCode, ex.Payload?.Error));
    }

    [Fact]
    public async Task AnExpiredSubscriptionIsRefused()
    {
        await using var stub = await StartStubAsync(Alice(expiresAt: DateTimeOffset.UtcNow.AddDays(-1)));
        using var sp = TestServices.Fresh();

        var ex = await Assert.ThrowsAsync<SolviTiaApiException>(() => Client(sp, stub.BaseUrl).Api.GetConfigAsync(Basic("alice", "secret")));
        Assert.Equal((HttpStatusCode.Forbidden, "subscription_expired"), (ex.StatusCode, ex.Payload?.Error));
    }

    [Fact]
    public async Task AConfigSchemaNewerThanSupportedAsksForAnUpdate()
    {
        await using var stub = await StartStubAsync(Alice());
        // Caps the supported schema at 1 while the stub sends 2, so the client must refuse the
        // config and ask for an update.
        using var sp = TestServices.Fresh(new() { [Localization.StringTable.Text134() + ":MaxSupportedConfigSchemaVersion"] = "1" });

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Client(sp, stub.BaseUrl).Api.GetConfigAsync(Basic("alice", "secret")));
        Assert.Contains("update", ex.Message);
    }

    [Fact]
    public async Task UnreachableHostFallsBackToTheReserveIp()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + TestServices.FallbackApiHost, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(TestServices.FallbackApiHost);
        request.CertificateExtensions.Add(san.Build());
        // A validity of one day either side of now tolerates clock drift, and the DNS SAN lets the
        // TLS name check pass for the fallback host.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The PFX round trip gives the server a certificate with a usable private key; only a
        // public copy is added to the trust store.
        using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        using var publicOnly = X509CertificateLoader.LoadCertificate(certificate.RawData);
        // Trusting the certificate in the current user's root store lets default validation accept
        // it, and the finally block removes it again even if the test fails.
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(publicOnly);
        try
        {
            await using var stub = await StubServer.StartAsync(new StubOptions { Accounts = [Alice()] }, [], certificate);
            var port = new Uri(stub.BaseUrl).Port;
            using var sp = TestServices.Fresh();

            // Nothing listens on 127.0.0.2, so only the reserve IP (127.0.0.1 by configuration) answers.
            var cfg = await Client(sp, $"https://127.0.0.2:{port}").Api.GetConfigAsync(Basic("alice", "secret"));

            // Success proves the retry went to the reserve IP under the fallback host name, the
            // only name the certificate carries.
            Assert.Equal("alice", cfg.Account?.Login);
        }
        finally
        {
            root.Remove(publicOnly);
        }
    }

    [Fact]
    public async Task AnApiThatNeverAnswersIsATimeoutErrorWhileTheCallersCancelStaysACancel()
    {
        // The listener is started but never accepts, so it completes TCP handshakes through its
        // backlog and never answers, and each request hangs until cancelled.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            using var sp = TestServices.Fresh(services: s =>
            {
                // Registering the same names again adds configure actions that run after the
                // program's own, so the 300 ms timeout applies to both named clients.
                s.AddHttpClient(Localization.StringTable.Text137(), c => c.Timeout = TimeSpan.FromMilliseconds(300));
                s.AddHttpClient(Localization.StringTable.Text138(), c => c.Timeout = TimeSpan.FromMilliseconds(300));
            });
            var api = Client(sp, $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}").Api;

            // The client's own timeout surfaces as SolviTiaApiException, whose message keeps the
            // cancellation wording.
            var ex = await Assert.ThrowsAsync<SolviTiaApiException>(() => api.GetInfoAsync());
            Assert.Contains("canceled", ex.Message);

            // A caller token firing at 100 ms, before the 300 ms timeout, must stay a cancellation
            // rather than become an API error.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.GetInfoAsync(cts.Token));
        }
        finally
        {
            silent.Stop();
        }
    }
}
