/*
 * Registers the infrastructure layer in the DI container. It binds two option types to
 * configuration sections, registers platform services, and sets up three named HttpClients. Two of
 * those clients feed the API client: one uses a plain pooled handler, and the other goes through
 * FallbackHostHeaderHandler over the fallback-IP socket handler. The VPN tunnel is assembled last
 * from two engine singletons, the user settings, the log writer, and the Windows proxy and routing
 * services. Services are added as singletons, so each AddSingleton factory runs at most once per
 * container, on first resolution.
 */
using System.Net;
using System.Net.Http.Headers;
using App.Matching;
using Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SolviTia.Core.Services;
using SolviTia.Infrastructure.Api;
using SolviTia.Infrastructure.Platform;
using SolviTia.Infrastructure.Tunnel;

namespace SolviTia.Infrastructure.DependencyInjection;

/// <summary>
/// Регистрация инфраструктуры SolviTia для DI.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Добавляет все сервисы слоя <c>SolviTia.Infrastructure</c>.
    /// </summary>
    /// <param name="services">Коллекция сервисов.</param>
    /// <param name="configuration">Конфигурация приложения.</param>
    /// <returns>Переданная коллекция сервисов для цепочки вызовов.</returns>
    public static IServiceCollection AddSolviTiaInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Section values override the field defaults in ApiClientOptions only for keys that are
        // present.
        services.Configure<ApiClientOptions>(configuration.GetSection(StringTable.Text134()));
        services.Configure<RuntimeDownloadOptions>(configuration.GetSection(StringTable.Text135()));

        services.AddSingleton<IAppPaths, WindowsAppPaths>();
        services.AddSingleton<ITunnelBinaryLocator, TunnelBinaryLocator>();

        // This client has a 6-minute timeout and is used by TunnelRuntimeBootstrapper, which is
        // built below with this same named client.
        services.AddHttpClient(
            StringTable.Text136(),
            static d =>
            {
                d.Timeout = TimeSpan.FromMinutes(6);
                d.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.Text210());
            });
        // The bootstrapper gets one HttpClient created when it is resolved and keeps it for the
        // container's lifetime.
        services.AddSingleton<ITunnelRuntimeBootstrapper>(static provider =>
            new TunnelRuntimeBootstrapper(
                provider.GetRequiredService<IHttpClientFactory>().CreateClient(StringTable.Text136()),
                provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<RuntimeDownloadOptions>>(),
                provider.GetRequiredService<ILogFileWriter>()));

        services.AddSingleton(static provider =>
        {
            // Load runs here once, so anything resolving either settings type receives an already
            // loaded instance.
            var s = new JsonUserSettings(provider.GetRequiredService<IAppPaths>());
            s.Load();

            return s;
        });
        // IUserSettings forwards to the JsonUserSettings singleton, so both types share one
        // instance instead of two loaded copies.
        services.AddSingleton<IUserSettings>(static p => p.GetRequiredService<JsonUserSettings>());

        services.AddSingleton<IFingerprintProvider, FingerprintProvider>();
        services.AddSingleton<ISecureTokenStore, DpapiTokenStore>();
        services.AddSingleton<ISecureSessionPasswordStore, DpapiSessionPasswordStore>();
        services.AddSingleton<IConfigStore, MemoryConfigStore>();
        // ILogFileWriter is registered after the bootstrapper factory that needs it. This works
        // because factories resolve their dependencies only when first requested.
        services.AddSingleton<ILogFileWriter, LogFileWriter>();
        services.AddSingleton<IUserAgentProvider, UserAgentProvider>();

        // Primary API client: 45-second timeout and all decompression methods. Connections older
        // than 2 minutes are not reused, so new connections resolve the host again.
        services.AddHttpClient(StringTable.Text137(), static d => d.Timeout = TimeSpan.FromSeconds(45))
            .ConfigurePrimaryHttpMessageHandler(static () =>
                new SocketsHttpHandler
                {
                    AutomaticDecompression = DecompressionMethods.All,
                    PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                });

        // Fallback API client: its primary handler is FallbackHostHeaderHandler wrapping the
        // socket handler that always dials the fallback IP. Each request therefore goes to that IP
        // with TLS for the fallback host name.
        services.AddHttpClient(StringTable.Text138(), static d => d.Timeout = TimeSpan.FromSeconds(45))
            .ConfigurePrimaryHttpMessageHandler(static p =>
            {
                var opts = p.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiClientOptions>>();

                return new FallbackHostHeaderHandler(
                    SocketHandlerFactory.CreateSocketsHandler(opts),
                    opts);
            });

        // SubscriptionApiClient receives both clients, the primary one first and the fallback one
        // second.
        services.AddSingleton<IApiClient>(static p =>
            new SubscriptionApiClient(
                p.GetRequiredService<IHttpClientFactory>().CreateClient(StringTable.Text137()),
                p.GetRequiredService<IHttpClientFactory>().CreateClient(StringTable.Text138()),
                p.GetRequiredService<IFingerprintProvider>(),
                p.GetRequiredService<IUserAgentProvider>(),
                p.GetRequiredService<IUserSettings>(),
                p.GetRequiredService<ISecureTokenStore>(),
                p.GetRequiredService<ISecureSessionPasswordStore>(),
                p.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiClientOptions>>(),
                p.GetRequiredService<ILogFileWriter>()));

        services.AddSingleton<IWindowsSystemProxyToggle, WindowsSystemProxyToggle>();
        services.AddSingleton<WindowsTunFullTunnelRouting>();

        // The engines are registered as concrete singletons so the orchestrator below can request
        // each one by its type.
        services.AddSingleton<global::App.Matching.XrayTunnelEngine>();
        services.AddSingleton<global::App.Matching.CustomTunnelEngine>();

        // Engines are passed in a fixed order: XrayTunnelEngine first, then CustomTunnelEngine.
        services.AddSingleton<IVpnTunnel>(static p => new VpnTunnelOrchestrator(
            new ITunnelEngine[] { p.GetRequiredService<global::App.Matching.XrayTunnelEngine>(), p.GetRequiredService<global::App.Matching.CustomTunnelEngine>() },
            p.GetRequiredService<IUserSettings>(),
            p.GetRequiredService<ILogFileWriter>(),
            p.GetRequiredService<IWindowsSystemProxyToggle>(),
            p.GetRequiredService<WindowsTunFullTunnelRouting>()));

        // The same collection is returned so further registrations can be chained.
        return services;
    }
}
