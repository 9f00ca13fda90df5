using System;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SolviTia.App.Localization;
using SolviTia.App.Services;
using SolviTia.App.ViewModels;
using SolviTia.Core.Services;
using SolviTia.Infrastructure.DependencyInjection;

namespace SolviTia.App;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds the host; OnExit checks for null because exit can come before or
    /// without a built host.
    /// </summary>
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(config =>
            {
                config.SetBasePath(AppContext.BaseDirectory);
                config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
            })
            .ConfigureServices((context, services) =>
            {
                services.AddSolviTiaInfrastructure(context.Configuration);
                services.AddSingleton<UiStrings>();
                services.AddSingleton<MainViewModel>();
                services.AddSingleton<TrayService>();
                services.AddTransient<MainWindow>();
            })
            .Build();

        // Hosted services must be running before the tunnel is resolved and stopped, so a tunnel
        // left from an earlier run is shut down first.
        // No ConfigureAwait(false) here: the window below must be made on the UI thread.
        await _host.StartAsync();

        var tunnel = _host.Services.GetService<IVpnTunnel>();
        if (tunnel != null)
        {
            await tunnel.StopAsync(default);
        }

        var settings = _host.Services.GetRequiredService<IUserSettings>();
        WindowsAutostart.SetEnabled(settings.StartWithWindows, Environment.ProcessPath ?? "");

        _host.Services.GetRequiredService<MainWindow>().Show();
        // Set only after the main window is shown, so the app stays alive while startup awaits
        // with no window open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    /// <summary>
    /// Stops the tunnel before the tray and log writer are disposed and the host is stopped, so the
    /// shutdown steps can still use them.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Any failure during shutdown is swallowed so that base.OnExit still runs. Each step is
        // waited for here, since the process can end as soon as OnExit returns.
        try
        {
            if (_host != null)
            {
                var tunnel = _host.Services.GetService<IVpnTunnel>();
                if (tunnel != null)
                {
                    tunnel.StopAsync(default).GetAwaiter().GetResult();
                }

                _host.Services.GetService<TrayService>()?.Dispose();
                if (_host.Services.GetService<ILogFileWriter>() is IDisposable logWriter)
                {
                    logWriter.Dispose();
                }

                _host.StopAsync().GetAwaiter().GetResult();
                _host.Dispose();
            }
        }
        catch
        {
        }

        base.OnExit(e);
    }
}
