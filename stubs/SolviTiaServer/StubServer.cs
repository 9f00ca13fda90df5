// Stand-in for the SolviTia subscription API: /api/info and /api/config over the accounts it is given.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SolviTiaServer;

public sealed class StubServer : IAsyncDisposable
{
    private const string BearerHint = "Send Authorization: Bearer + X-Device-ID";

    private readonly StubOptions _options;
    private readonly ConcurrentDictionary<string, (StubAccount Account, string Device)> _tokens = new();
    private readonly Dictionary<StubAccount, HashSet<string>> _devices = new();
    private WebApplication _app = null!;

    private StubServer(StubOptions options)
    {
        _options = options;
        Node = new CustomNodeStub(token => options.Accounts.Any(a => a.Active && a.CustomToken == token));
    }

    public string BaseUrl { get; private set; } = "";

    public CustomNodeStub Node { get; }

    /// <summary>Starts on the addresses <c>--urls</c> names, or over TLS on a free loopback port with <paramref name="httpsCertificate"/>.</summary>
    public static async Task<StubServer> StartAsync(StubOptions options, string[] args, X509Certificate2? httpsCertificate = null)
    {
        var server = new StubServer(options);
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (httpsCertificate is not null)
        {
            builder.WebHost.UseKestrelHttpsConfiguration();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(httpsCertificate)));
        }

        server._app = builder.Build();
        server._app.MapGet("/api/info", () => Results.Json(new Dictionary<string, object?>
        {
            ["api_version"] = "1",
            ["config_schema_version"] = "2",
            ["config_path"] = "/api/config",
            ["expected_user_agent"] = options.ExpectedUserAgent,
            ["auth_note"] = options.AuthNote,
        }));
        server._app.MapGet("/api/config", server.GetConfig);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    private IResult GetConfig(HttpContext context)
    {
        var device = context.Request.Headers["X-Device-ID"].ToString();
        if (string.IsNullOrWhiteSpace(device))
        {
            return Error(400, "device_id_required", null);
        }

        var auth = context.Request.Headers.Authorization.ToString();
        StubAccount? account;
        if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim()));
            }
            catch (FormatException)
            {
                pair = "";
            }

            var colon = pair.IndexOf(':');
            account = colon < 0 ? null : _options.Accounts.FirstOrDefault(a => a.Login == pair[..colon] && a.Password == pair[(colon + 1)..]);
            if (account is null)
            {
                return Error(401, "unauthorized", null);
            }
        }
        else
        {
            account = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                && _tokens.TryGetValue(auth[7..].Trim(), out var issued) && issued.Device == device
                    ? issued.Account
                    : null;
            if (account is null)
            {
                return Error(401, "unauthorized", BearerHint);
            }
        }

        if (!account.Active)
        {
            return Error(403, "account_inactive", null);
        }

        if (account.ExpiresAt is { } expires && expires <= DateTimeOffset.UtcNow)
        {
            return Error(403, "subscription_expired", null);
        }

        int devicesUsed;
        lock (_devices)
        {
            if (!_devices.TryGetValue(account, out var devices))
            {
                _devices[account] = devices = [];
            }

            if (!devices.Contains(device) && account.DevicesLimit > 0 && devices.Count >= account.DevicesLimit)
            {
                return Error(403, "device_limit_reached", null);
            }

            devices.Add(device);
            devicesUsed = devices.Count;
        }

        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        _tokens[token] = (account, device);

        var protocols = new List<string>();
        var configs = new Dictionary<string, object?>();
        if (account.Marzban is { } marzban)
        {
            protocols.Add("marzban");
            configs["marzban"] = new Dictionary<string, object?> { ["primary_link"] = marzban.PrimaryLink, ["links"] = marzban.Links ?? [] };
        }

        if (account.CustomNodes is { Count: > 0 } nodes)
        {
            protocols.Add("custom");
            configs["custom"] = new Dictionary<string, object?>
            {
                ["token"] = account.CustomToken,
                ["nodes"] = nodes.Select(n => new Dictionary<string, object?>
                {
                    ["host"] = Node.Host,
                    ["port"] = Node.Port,
                    ["location"] = n.Location,
                    ["location_code"] = n.LocationCode,
                    ["pin_sha256"] = Node.PinSha256,
                }).ToList(),
            };
        }

        return Results.Json(new Dictionary<string, object?>
        {
            ["config_schema_version"] = "2",
            ["access_token"] = token,
            ["expires_at"] = account.ExpiresAt?.ToString("O"),
            ["devices_used"] = devicesUsed,
            ["devices_limit"] = account.DevicesLimit,
            ["account"] = new Dictionary<string, object?> { ["login"] = account.Login, ["email"] = account.Email, ["telegram_linked"] = account.TelegramLinked },
            ["available_protocols"] = protocols,
            ["default_protocol"] = protocols.FirstOrDefault(),
            ["configs"] = configs,
        });
    }

    private static IResult Error(int status, string error, string? hint) =>
        Results.Json(hint is null ? new Dictionary<string, string> { ["error"] = error } : new Dictionary<string, string> { ["error"] = error, ["hint"] = hint }, statusCode: status);

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Node.Dispose();
    }
}
