/*
 * Runs one tunnel engine at a time: StartAsync first tears down whatever is running, resolves a
 * protocol order from the config and user preference, and tries matching engines in that order
 * until one starts. An engine that reports a local SOCKS port may have the Windows system proxy
 * pointed at it, while one without a port gets TUN routes installed. StopAsync undoes this, and
 * both paths report progress through SetState, which updates State and raises StateChanged. _sync
 * guards _state and _activeEngine, while _cts is replaced without it.
 */
using System.Diagnostics;

namespace SolviTia.Infrastructure.Tunnel;

/// <summary>Single tunnel mode at a time.</summary>
public sealed class VpnTunnelOrchestrator : SolviTia.Core.Services.IVpnTunnel, IDisposable
{
    private readonly object _sync = new();
    private readonly IReadOnlyList<ITunnelEngine> _engines;
    private readonly SolviTia.Core.Services.IUserSettings _userSettings;
    private readonly SolviTia.Core.Services.ILogFileWriter _log;
    private readonly SolviTia.Infrastructure.Platform.IWindowsSystemProxyToggle _systemProxy;
    private readonly SolviTia.Infrastructure.Platform.WindowsTunFullTunnelRouting _tunRoutes;

    private SolviTia.Core.TunnelConnectionState _state;
    private ITunnelEngine? _activeEngine;
    private CancellationTokenSource? _cts;

    public VpnTunnelOrchestrator(
        IEnumerable<ITunnelEngine> engines,
        SolviTia.Core.Services.IUserSettings userSettings,
        SolviTia.Core.Services.ILogFileWriter log,
        SolviTia.Infrastructure.Platform.IWindowsSystemProxyToggle systemProxy,
        SolviTia.Infrastructure.Platform.WindowsTunFullTunnelRouting tunRoutes)
    {
        // ToList copies the engines once; when several share a protocol, FirstOrDefault below
        // always picks the first.
        _engines = engines.ToList();
        _userSettings = userSettings;
        _log = log;
        _systemProxy = systemProxy;
        _tunRoutes = tunRoutes;
    }

    public SolviTia.Core.TunnelConnectionState State { get { lock (_sync) { return _state; } } }

    /// <summary>
    /// Null whenever no engine is active, including while an engine is still starting and right
    /// after StopAsync clears _activeEngine.
    /// </summary>
    public int? LocalSocksProxyPort
    {
        get
        {
            lock (_sync)
            {
                return _activeEngine?.LocalSocksProxyPort;
            }
        }
    }

    public event EventHandler<SolviTia.Core.TunnelConnectionState>? StateChanged;

    /// <summary>
    /// Resolves the preferred protocol, then starts the engines of the resolved try sequence in order until one connects.
    /// </summary>
    public async Task StartAsync(SolviTia.Core.Services.TunnelStartContext context, CancellationToken cancellationToken = default)
    {
        // Each start begins with a full stop, so subscribers see Disconnected and then Connecting,
        // and any proxy or routes from an earlier run are undone.
        await StopAsync(cancellationToken).ConfigureAwait(false);

        var cfg = context.Config;
        if (cfg.ConfigsUnavailable)
        {
            throw new InvalidOperationException(Localization.StringTable.Text161());
        }

        // A blank preference is passed as null. Both checks here throw before Connecting is set,
        // so the state stays Disconnected on these errors.
        var pref = string.IsNullOrWhiteSpace(_userSettings.PreferredProtocol) ? null : _userSettings.PreferredProtocol.Trim();
        var primary = SolviTia.Core.Services.ConfigProtocolResolver.ResolvePrimaryProtocol(cfg, pref);
        var trySequence = SolviTia.Core.Services.ConfigProtocolResolver.BuildTrySequence(cfg, primary);
        if (trySequence.Count == 0)
        {
            throw new InvalidOperationException(Localization.StringTable.Text162());
        }

        SetState(SolviTia.Core.TunnelConnectionState.Connecting);
        // Linked to the caller's token, so either the caller or a later StopAsync, which cancels
        // _cts, aborts an engine start.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _cts.Token;

        Exception? lastError = null;
        foreach (var protocol in trySequence)
        {
            // Protocols with no registered engine are skipped; if every one is skipped, lastError
            // stays null and the generic exception at the end is thrown.
            var engine = _engines.FirstOrDefault(e => e.Protocol == protocol);
            if (engine == null)
            {
                continue;
            }

            var sw = Stopwatch.StartNew();
            try
            {
                _log.Info($"{Localization.StringTable.Text163()}{protocol}");
                await engine.StartAsync(context, ct).ConfigureAwait(false);

                // _activeEngine is set before proxy and route setup, so a failure there still lets
                // the catch block find and clear it.
                lock (_sync)
                {
                    _activeEngine = engine;
                }

                var localSocksPort = engine.LocalSocksProxyPort;
                // The system proxy is used unless VpnTrafficMode equals Text094 ignoring case, so
                // a null mode counts as using it; failing to apply it only logs a warning and does
                // not fail the attempt.
                var usesSystemProxy = !string.Equals(_userSettings.VpnTrafficMode, Localization.StringTable.Text094(), StringComparison.OrdinalIgnoreCase);
                if (localSocksPort is int socksPort && usesSystemProxy)
                {
                    try
                    {
                        _systemProxy.ApplyLoopbackSocks5(socksPort);
                        _log.Info($"{Localization.StringTable.Text164()}{socksPort}{Localization.StringTable.Text165()}");
                    }
                    catch (Exception ex)
                    {
                        _log.Warn(Localization.StringTable.Text166() + ex.Message);
                    }
                }
                else if (localSocksPort is int configuredPort && !usesSystemProxy)
                {
                    _log.Info($"{Localization.StringTable.Text167()}{configuredPort}{Localization.StringTable.Text168()}");
                }

                // If installing routes throws, the catch below treats this protocol as failed and
                // moves on to the next.
                if (localSocksPort is null)
                {
                    await _tunRoutes.TryInstallAsync(context, ct).ConfigureAwait(false);
                }

                SetState(SolviTia.Core.TunnelConnectionState.Connected);
                _log.Info($"{Localization.StringTable.Text169()}{protocol}{Localization.StringTable.Text170()}{sw.ElapsedMilliseconds}{Localization.StringTable.Text171()}");
                return;
            }
            catch (Exception ex)
            {
                // Routes are removed and the active engine cleared only if it is still this one,
                // then the engine is stopped with CancellationToken.None so cancellation cannot
                // skip its shutdown; errors from that stop are swallowed so the loop can go on.
                lastError = ex;
                _tunRoutes.TryRemove();
                lock (_sync)
                {
                    if (ReferenceEquals(_activeEngine, engine))
                    {
                        _activeEngine = null;
                    }
                }

                _log.Warn($"{Localization.StringTable.Text172()}{protocol}{Localization.StringTable.Text173()}{ex.Message}");
                try
                {
                    await engine.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // ignore
                }
            }
        }

        // Reached only when no protocol connected; the most recent failure is rethrown to the
        // caller.
        SetState(SolviTia.Core.TunnelConnectionState.Error);
        throw lastError ?? new InvalidOperationException(Localization.StringTable.Text174());
    }

    /// <summary>Stops any running engine and returns to <see cref="SolviTia.Core.TunnelConnectionState.Disconnected"/>.</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        ITunnelEngine? stopTarget;
        // Taking and clearing the engine under the lock makes LocalSocksProxyPort read null at
        // once and leaves a second StopAsync nothing to stop.
        lock (_sync)
        {
            stopTarget = _activeEngine;
            _activeEngine = null;
        }

        try
        {
            // Cancelling _cts aborts a start still in progress; routes are removed even when none
            // were installed.
            _cts?.Cancel();
            _tunRoutes.TryRemove();
            if (stopTarget != null)
            {
                await stopTarget.StopAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs even when the engine stop throws: the proxy is restored, the token source
            // disposed and Disconnected set, after which that exception still reaches the caller.
            try
            {
                _systemProxy.Restore();
            }
            catch (Exception ex)
            {
                _log.Warn(Localization.StringTable.Text175() + ex.Message);
            }

            _cts?.Dispose();
            _cts = null;
            SetState(SolviTia.Core.TunnelConnectionState.Disconnected);
        }
    }

    /// <summary>
    /// The state is written under the lock but StateChanged is raised outside it, so handlers never
    /// run while _sync is held. A throwing handler is logged and swallowed, and handlers after it
    /// in the multicast list are not called.
    /// </summary>
    private void SetState(SolviTia.Core.TunnelConnectionState state)
    {
        lock (_sync)
        {
            _state = state;
        }

        try
        {
            StateChanged?.Invoke(this, state);
        }
        catch (Exception ex)
        {
            _log.Warn(Localization.StringTable.Text005() + ex.Message);
        }
    }

    /// <summary>
    /// Disposes only the token source; engines are stopped through StopAsync.
    /// </summary>
    public void Dispose() => _cts?.Dispose();
}
