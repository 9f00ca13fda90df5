/*
 * Backs the main window: it signs a user in to a subscription with a login and password, fetches
 * and applies the server config, lists the config's locations with TCP ping times, and starts or
 * stops the VPN tunnel. On construction it shows the cached config, restores the stored login and
 * password pair, checks the service, revalidates the session and starts a periodic poll. Every
 * fetch passes through RefreshConfigsAsync, which holds a one-slot gate and picks the credentials,
 * and then through ApplyConfigAsync, which stores the token and config and rebuilds the rows. Much
 * of the work resumes on pool threads after ConfigureAwait(false), so changes to bound state are
 * marshalled to the Dispatcher. A change of selection writes the protocol and node index to
 * settings, and ResolveSelectedRowIndex reads them back whenever the rows are rebuilt.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Localization;
using SolviTia.App.Localization;
using SolviTia.App.Services;
using SolviTia.Core;
using SolviTia.Core.Api;
using SolviTia.Core.Services;
using SolviTia.Core.Vless;
using SolviTia.Infrastructure.Api;

namespace SolviTia.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IApiClient _api;
    private readonly ISecureTokenStore _tokens;
    private readonly ISecureSessionPasswordStore _sessionPassword;
    private readonly IUserSettings _settings;
    private readonly IConfigStore _configStore;
    private readonly IVpnTunnel _tunnel;
    private readonly ILogFileWriter _log;
    private readonly UiStrings _ui;
    /// <summary>
    /// Its token is passed only to the startup CheckServiceInfoAsync chain. SignInAsync and
    /// SignOutAsync cancel it, so that chain stops at its next cancellation check instead of
    /// changing the session under the user's own action.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>Serializes interactive config loads with the periodic poll.</summary>
    private readonly SemaphoreSlim _configGate = new(1, 1);
    /// <summary>
    /// Set by ApplyConfig while the rows are cleared and refilled, so the selection hook does not
    /// write intermediate indices to settings. The final selection is saved once after the rebuild.
    /// </summary>
    private bool _suppressLocationSave;
    /// <summary>
    /// The in-memory login and password used to build Basic auth options in RefreshConfigsAsync.
    /// They are set together after a successful sign-in or validation, filled from settings and the
    /// secure store when missing, and cleared on sign-out.
    /// </summary>
    private string? _sessionLogin;
    private string? _sessionPasswordValue;

    /// <summary>True when the user completed password sign-in.</summary>
    public bool IsSubscriptionPasswordSignedIn => _settings.SubscriptionSignedInWithPassword;

    /// <summary>Main panel layout: match subscription password session (not Bearer configs).</summary>
    public bool IsSignedInUi => IsSubscriptionPasswordSignedIn;

    /// <summary>Two-way <see cref="PasswordBox"/> in sign-in view is cleared from code (not via <see cref="Password"/> string binding).</summary>
    public event Action? ClearPasswordBoxRequested;

    /// <summary>
    /// Empty text when no note is cached, so the view can bind to it without a null check.
    /// </summary>
    public string SignInAuthNoteText =>
        _settings.CachedAuthNote?.Trim() ?? "";

    public string SignOutLabel => _ui[UiStrings.SignOutButton];

    [ObservableProperty]
    private string _login = "";

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private bool _rememberLogin = true;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private string _tunnelStateText = "";

    [ObservableProperty]
    private bool _configsUnavailable;

    [ObservableProperty]
    private bool _isPinging;

    /// <summary>
    /// Rebuilt by ApplyConfig with Marzban rows first and then custom nodes; LocationSelectedIndex
    /// points into this list and is -1 when nothing is selected.
    /// </summary>
    public ObservableCollection<LocationRow> Locations { get; } = [];

    [ObservableProperty]
    private int _locationSelectedIndex = -1;

    /// <summary>0 = subscription sign-in, 1 = main.</summary>
    [ObservableProperty]
    private int _selectedMainTabIndex;

    [ObservableProperty]
    private string _tariffDevicesText = "";

    [ObservableProperty]
    private string _tariffExpiryText = "";

    /// <summary>
    /// True when either tariff line is non-empty; set at the end of PopulateTariffInfo.
    /// </summary>
    [ObservableProperty]
    private bool _hasTariffInfo;

    /// <summary>
    /// Profile lines show a dash until a config is applied, and PopulateProfileInfo resets them to
    /// a dash when the config reports configs as unavailable.
    /// </summary>
    [ObservableProperty]
    private string _profileMaskedLogin = "—";

    [ObservableProperty]
    private string _profileEmailLine = "—";

    [ObservableProperty]
    private string _profileTelegramLine = "—";

    [ObservableProperty]
    private string _profileDevicesLine = "—";

    [ObservableProperty]
    private string _profileExpiryLine = "—";

    [ObservableProperty]
    private bool _hasProfileDetails;

    public MainViewModel(
        IApiClient api,
        ISecureTokenStore tokens,
        ISecureSessionPasswordStore sessionPassword,
        IUserSettings settings,
        IConfigStore configStore,
        IVpnTunnel tunnel,
        ILogFileWriter log,
        UiStrings ui)
    {
        _api = api;
        _tokens = tokens;
        _sessionPassword = sessionPassword;
        _settings = settings;
        _configStore = configStore;
        _tunnel = tunnel;
        _log = log;
        _ui = ui;

        // The saved login is restored only when RememberLogin is on; otherwise the field starts
        // empty even if a login is stored.
        Login = settings.RememberLogin ? settings.SavedLogin ?? "" : "";
        RememberLogin = settings.RememberLogin;

        // Subscribing first and then applying the current state once means the text is correct
        // before the first event arrives.
        _tunnel.StateChanged += OnTunnelStateChanged;
        OnTunnelConnectedChanged(_tunnel.State);
        // Both tasks are started without awaiting, and each yields first, so the constructor
        // returns before they do any work.
        _ = LoadConfigOnStartAsync();
        _ = EnsureSessionCredentialsHydratedAsync();

        // Settings outside the range are pulled into it: a stored 2 gives a 5-minute poll, and
        // 10000 gives 1440 minutes, which is one day.
        var pollMinutes = Math.Clamp(_settings.ConfigPollMinutes, 5, 1440);
        // DispatcherTimer raises Tick on the UI thread. Each tick runs a quiet refresh that
        // neither shows a status message nor pings.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(pollMinutes) };
        timer.Tick += OnPollTimerTick;
        timer.Start();
        _ = CheckServiceInfoAsync(_cts.Token);
    }

    /// <summary>Localized UI string (e.g. XAML explicit bindings).</summary>
    public string T(string key) => _ui[key];

    /// <summary>
    /// Shows the last stored config before any network call and then pings its rows. Task.Yield
    /// lets the caller continue first; the rest of the method then runs later on the caller's
    /// context.
    /// </summary>
    private async Task LoadConfigOnStartAsync()
    {
        await Task.Yield();
        var cached = _configStore.LastConfig;
        if (cached is not null)
        {
            ApplyConfig(cached);
            await RefreshPingAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Startup chain. It calls GetInfoAsync and then tries to revalidate the stored session. If
    /// validation succeeds it has already fetched the config; otherwise a plain refresh runs
    /// without a status message but with pinging. Cancellation ends the chain silently, while API
    /// and other errors are logged and shown in a dialog.
    /// </summary>
    private async Task CheckServiceInfoAsync(CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            await _api.GetInfoAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (await ValidateSessionAsync(ct).ConfigureAwait(false))
                return;
            await RefreshConfigsAsync(false, true, null, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (SolviTiaApiException ex)
        {
            _log.Warn($"{StringTable.GetString211()}{ex.StatusCode}): {ex.Message}");
            await ShowErrorAsync(StringTable.GetString213(), BuildApiErrorMessage(ex)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn(StringTable.GetString214() + ex.Message);
            // The inner exception's message is preferred when it is non-blank, so a wrapper
            // exception whose inner exception carries the network detail shows that detail.
            var inner = ex.InnerException?.Message;
            var message = !string.IsNullOrWhiteSpace(inner) ? inner : ex.Message;
            await ShowErrorAsync(StringTable.GetString215(), message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns true only when the saved login and stored password fetch a config whose account
    /// login matches. In that case it marks the session signed in, switches to the main tab,
    /// applies the config and refreshes again. Returns false when the pair is missing or on any
    /// failure other than cancellation, and clears the signed-in flag if it was set.
    /// </summary>
    private async Task<bool> ValidateSessionAsync(CancellationToken ct)
    {
        var saved = _settings.SavedLogin?.Trim();
        var pw = await _sessionPassword.GetPasswordAsync(ct).ConfigureAwait(false);
        // A blank login or an empty password means there is no session to check. The flag is
        // cleared so the UI falls back to the sign-in layout.
        if (string.IsNullOrWhiteSpace(saved) || string.IsNullOrEmpty(pw))
        {
            if (_settings.SubscriptionSignedInWithPassword)
            {
                _settings.SubscriptionSignedInWithPassword = false;
                _settings.Save();
                await Application.Current.Dispatcher.InvokeAsync(NotifySignInStateChanged, DispatcherPriority.Normal, ct);
            }

            return false;
        }

        try
        {
            var cfg = await _api.GetConfigAsync(new ConfigFetchOptions
            {
                UseBasicAuthOnly = true,
                BasicLoginOverride = saved,
                BasicPasswordOverride = pw,
            }, ct).ConfigureAwait(false);

            // Throws SignInAccountValidationException when the config has no account login or a
            // different one. The catch below treats that as a failed validation.
            ValidateAccountLoginMatchesProfile(cfg, saved);

            _sessionLogin = saved;
            _sessionPasswordValue = pw;
            if (!_settings.SubscriptionSignedInWithPassword)
            {
                _settings.SubscriptionSignedInWithPassword = true;
                _settings.Save();
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                NotifySignInStateChanged();
                SelectedMainTabIndex = 1;
            }, DispatcherPriority.Normal, ct);
            await ApplyConfigAsync(cfg, false, true, ct).ConfigureAwait(false);
            // This second fetch goes through the gate and uses the session fields set just above.
            // The call returns true only after it completes.
            await RefreshConfigsAsync(false, true, null, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that CheckServiceInfoAsync ends the chain silently instead of treating
            // cancellation as a failed session.
            throw;
        }
        catch (Exception ex)
        {
            _log.Warn(StringTable.GetString229() + ex.Message);
            if (_settings.SubscriptionSignedInWithPassword)
            {
                _settings.SubscriptionSignedInWithPassword = false;
                _settings.Save();
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    NotifySignInStateChanged();
                    SelectedMainTabIndex = 0;
                }, DispatcherPriority.Normal, ct);
            }

            return false;
        }
    }

    /// <summary>
    /// Makes the signed-in flag match whether both a saved login and a stored password exist. It
    /// sets the in-memory pair or clears it to null, then refreshes the sign-in properties and
    /// opens the main tab when signed in. Store errors are only logged, and the UI update still
    /// runs.
    /// </summary>
    private async Task EnsureSessionCredentialsHydratedAsync()
    {
        await Task.Yield();
        try
        {
            var p = await _sessionPassword.GetPasswordAsync().ConfigureAwait(false);
            var saved = _settings.SavedLogin?.Trim();
            var pair = !string.IsNullOrWhiteSpace(saved) && !string.IsNullOrEmpty(p);
            _sessionLogin = pair ? saved : null;
            _sessionPasswordValue = pair ? p : null;
            if (_settings.SubscriptionSignedInWithPassword != pair)
            {
                _settings.SubscriptionSignedInWithPassword = pair;
                _settings.Save();
            }
        }
        catch (Exception ex)
        {
            _log.Warn("EnsureSession: " + ex.Message);
        }

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            NotifySignInStateChanged();
            if (_settings.SubscriptionSignedInWithPassword)
                SelectedMainTabIndex = 1;
        });
    }

    /// <summary>
    /// Uses the blocking Invoke. Callers already inside a Dispatcher lambda are on the UI thread,
    /// so there the call runs directly.
    /// </summary>
    private void NotifySignInStateChanged()
    {
        Application.Current.Dispatcher.Invoke(RaiseSignInPropertiesChanged);
    }

    /// <summary>
    /// The property names come from the string table. Raising these changes updates the bindings to
    /// the sign-in state that derive from settings.
    /// </summary>
    private void RaiseSignInPropertiesChanged()
    {
        OnPropertyChanged(StringTable.GetString071());
        OnPropertyChanged(StringTable.GetString072());
    }

    /// <summary>
    /// Uses the selected row's label when the index is in range. For example, index 2 with three
    /// rows formats Locations[2].Label into the parallel-mode text; an out-of-range index gives the
    /// generic connected text.
    /// </summary>
    private string BuildConnectedStatusBody()
    {
        if (LocationSelectedIndex >= 0 && LocationSelectedIndex < Locations.Count)
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _ui[UiStrings.ConnectionConnectedModeParallel], Locations[LocationSelectedIndex].Label);
        return _ui[UiStrings.ConnectionConnectedGeneric];
    }

    /// <summary>
    /// The tunnel may raise this event on any thread. Invoke blocks until the text has been updated
    /// on the UI thread.
    /// </summary>
    private void OnTunnelStateChanged(object? sender, TunnelConnectionState state)
    {
        Application.Current.Dispatcher.Invoke(() => OnTunnelConnectedChanged(state));
    }

    private void OnTunnelConnectedChanged(TunnelConnectionState state)
    {
        // Any state not listed falls back to the enum name, so the text is never left stale.
        TunnelStateText = state switch
        {
            TunnelConnectionState.Disconnected => _ui[UiStrings.ConnectionStateOff],
            TunnelConnectionState.Connecting => _ui[UiStrings.ConnectionStateConnecting],
            TunnelConnectionState.Connected => BuildConnectedStatusBody(),
            TunnelConnectionState.Disconnecting => _ui[UiStrings.ConnectionStateDisconnecting],
            _ => state.ToString(),
        };
        // Both properties are computed from _tunnel.State and have no backing field, so they need
        // explicit change notifications.
        OnPropertyChanged(nameof(ToggleTunnelButtonText));
        OnPropertyChanged(nameof(IsTunnelToggleEnabled));
    }

    /// <summary>
    /// An async void event handler: any exception that escaped here would reach the dispatcher
    /// unhandled, so everything is caught and logged.
    /// </summary>
    private async void OnPollTimerTick(object? sender, EventArgs e)
    {
        try
        {
            await RefreshConfigQuietlyAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn(StringTable.GetString203() + ex.Message);
        }
    }

    private async Task RefreshConfigQuietlyAsync()
    {
        await RefreshConfigsAsync(false, false, null, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// CommunityToolkit's generated setter calls this hook. It does nothing during a rebuild;
    /// otherwise it persists the choice and, while connected, refreshes the status text with the
    /// new row's label.
    /// </summary>
    partial void OnLocationSelectedIndexChanged(int value)
    {
        if (_suppressLocationSave)
            return;
        SaveSelectedLocationFromUi();
        if (_tunnel.State == TunnelConnectionState.Connected)
            TunnelStateText = BuildConnectedStatusBody();
    }

    private void SaveSelectedLocationFromUi()
    {
        // An index of -1, which a cleared list produces, is ignored, so a rebuild cannot overwrite
        // the stored choice.
        if (LocationSelectedIndex < 0 || LocationSelectedIndex >= Locations.Count)
            return;
        var row = Locations[LocationSelectedIndex];
        // Stored as the lowercase enum name, for example "marzban", which ResolvePrimaryProtocol
        // later receives as the preference.
        _settings.PreferredProtocol = row.Protocol.ToString().ToLowerInvariant();
        // Only the chosen protocol keeps a node index. Picking custom row 3 stores Custom=3 and
        // Marzban=0.
        _settings.SelectedNodeIndexMarzban = row.Protocol == ProtocolType.Marzban ? row.NodeIndex : 0;
        _settings.SelectedNodeIndexCustom = row.Protocol == ProtocolType.Custom ? row.NodeIndex : 0;
        _settings.Save();
    }

    /// <summary>Bottom tunnel bar: toggle the tunnel without switching main tabs.</summary>
    public string ToggleTunnelButtonText => _tunnel.State switch
    {
        TunnelConnectionState.Connected => _ui[UiStrings.ButtonDisconnect],
        TunnelConnectionState.Connecting => _ui[UiStrings.ConnectionStateConnecting],
        _ => _ui[UiStrings.ButtonConnect],
    };

    /// <summary>
    /// The toggle is disabled only while connecting. In every other state, including disconnecting,
    /// it stays enabled.
    /// </summary>
    public bool IsTunnelToggleEnabled =>
        _tunnel.State != TunnelConnectionState.Connecting;

    /// <summary>
    /// Checks the input and stops the startup chain. It fetches a config with Basic-only auth using
    /// the typed credentials and checks the account login. Only then does it persist the login, the
    /// password and the signed-in flag, switch tabs and apply the config. Each failure kind maps to
    /// a dialog text.
    /// </summary>
    [RelayCommand]
    private async Task SignInAsync()
    {
        var login = Login.Trim();
        if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(Password))
        {
            await ShowErrorAsync(StringTable.GetString220(), StringTable.GetString221()).ConfigureAwait(false);
            return;
        }

        try
        {
            _cts.Cancel();

            // RememberLogin is saved before any network call, so it persists even when sign-in
            // fails.
            _settings.RememberLogin = RememberLogin;
            _settings.Save();

            await _api.GetInfoAsync().ConfigureAwait(false);

            var cfg = await _api.GetConfigAsync(new ConfigFetchOptions
            {
                UseBasicAuthOnly = true,
                BasicLoginOverride = login,
                BasicPasswordOverride = Password,
            }).ConfigureAwait(false);

            // The check runs before anything else is persisted, so a mismatched account leaves the
            // stored login, password and flag unchanged.
            ValidateAccountLoginMatchesProfile(cfg, login);

            _settings.SubscriptionSignedInWithPassword = true;
            _sessionLogin = login;
            _sessionPasswordValue = Password;
            _settings.SavedLogin = login;
            // The password goes to the secure store and not to settings. Settings are saved
            // afterwards, so the flag and login are written only after the password is stored.
            await _sessionPassword.SetPasswordAsync(Password).ConfigureAwait(false);
            _settings.Save();
            NotifySignInStateChanged();

            await Application.Current.Dispatcher.InvokeAsync(() => SelectedMainTabIndex = 1);
            await ApplyConfigAsync(cfg, false, true).ConfigureAwait(false);

            await RefreshConfigsAsync(false, true, null).ConfigureAwait(false);
            await Application.Current.Dispatcher.InvokeAsync(() => StatusMessage = StringTable.GetString070());
        }
        catch (SignInAccountValidationException ex)
        {
            _log.Warn("Sign-in rejected (account mismatch): " + ex.Kind);
            // A config without an account login gets its own text. A wrong login gets the generic
            // unauthorized text, so it reads like bad credentials.
            var body = ex.Kind == SignInRejectKind.ConfigMissingAccountLogin
                ? _ui[UiStrings.SignInErrorConfigMissingAccountLogin]
                : _ui[UiStrings.ApiUnauthorizedDefault];
            await ShowErrorAsync(StringTable.GetString220(), body).ConfigureAwait(false);
        }
        catch (SolviTiaApiException ex)
        {
            _log.Error("Sign-in failed: " + ex.StatusCode, ex);
            await ShowErrorAsync(StringTable.GetString224(), BuildApiErrorMessage(ex)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(StringTable.GetString090(), ex);
            var raw = ex.Message;
            // A message that mentions ALPN is replaced by a localized restart hint; any other
            // message is shown as it is.
            var friendly = raw.Contains("ALPN", StringComparison.OrdinalIgnoreCase)
                ? _ui[UiStrings.SignInErrorShimRestart]
                : raw;
            await ShowErrorAsync(StringTable.GetString224(), friendly).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Clears the access token, the stored password, the session fields and the saved settings,
    /// then returns to the sign-in tab. With every credential source now empty, RefreshConfigsAsync
    /// passes null options, so the follow-up fetch is unauthenticated. Failures of that fetch are
    /// logged and shown but do not undo the sign-out.
    /// </summary>
    [RelayCommand]
    private async Task SignOutAsync()
    {
        _cts.Cancel();
        await _tokens.SetAccessTokenAsync(null).ConfigureAwait(false);
        await _sessionPassword.SetPasswordAsync(null).ConfigureAwait(false);

        _sessionLogin = null;
        _sessionPasswordValue = null;
        _settings.SavedLogin = null;
        _settings.SubscriptionSignedInWithPassword = false;
        _settings.Save();
        Login = "";
        Password = "";
        // The PasswordBox is not bound to Password, so the view clears it through this event.
        ClearPasswordBoxRequested?.Invoke();

        NotifySignInStateChanged();
        // The tab is switched before the network call, so the sign-in view appears even if the
        // refresh then fails.
        await Application.Current.Dispatcher.InvokeAsync(() => SelectedMainTabIndex = 0);
        try
        {
            await _api.GetInfoAsync().ConfigureAwait(false);
            await RefreshConfigsAsync(true, true, null).ConfigureAwait(false);
        }
        catch (SolviTiaApiException ex)
        {
            _log.Warn($"After sign-out, unauthenticated /config refresh failed ({ex.StatusCode}): {ex.Message}");
            await ShowErrorAsync(StringTable.GetString227(), BuildApiErrorMessage(ex)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Warn("After sign-out, unauthenticated /config refresh failed: " + ex.Message);
            await ShowErrorAsync(StringTable.GetString227(), ex.Message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Manual refresh: shows the status message after applying and pings afterwards. Errors go to a
    /// dialog instead of propagating to the command.
    /// </summary>
    [RelayCommand]
    private async Task RefreshConfigAsync()
    {
        try
        {
            await RefreshConfigsAsync(true, true, null).ConfigureAwait(false);
        }
        catch (SolviTiaApiException ex)
        {
            _log.Error($"Config fetch returned HTTP {ex.StatusCode}", ex);
            await ShowErrorAsync(StringTable.GetString218(), BuildApiErrorMessage(ex)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error(StringTable.GetString219(), ex);
            await ShowErrorAsync(StringTable.GetString218(), ex.Message).ConfigureAwait(false);
        }
    }

    /// <summary>TCP ping per row (user may not connect).</summary>
    [RelayCommand]
    private async Task RefreshPingAsync()
    {
        // A call from a pool thread (after a config apply) is moved to the UI thread, so the busy
        // flag and the row list are only read and changed there.
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            // InvokeAsync on an async method yields a DispatcherOperation of Task. The first await
            // gets that Task and the second waits for the pings to finish.
            await await Application.Current.Dispatcher.InvokeAsync(RefreshPingAsync);
            return;
        }

        // Returns at once with no rows or while a round is running, so overlapping callers do not
        // start a second round.
        if (Locations.Count == 0 || IsPinging)
            return;
        IsPinging = true;
        Exception? caught = null;
        try
        {
            // All rows are pinged concurrently with a 3500 ms limit each, so a round takes about
            // as long as the slowest row.
            var tasks = Locations.Select(PingLocationAsync).ToArray();
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            caught = ex;
        }

        // Execution may be on a pool thread after ConfigureAwait(false), so the busy flag is
        // cleared through the Dispatcher before rethrowing. ExceptionDispatchInfo keeps the
        // original stack trace.
        await Application.Current.Dispatcher.InvokeAsync(() => IsPinging = false);
        if (caught is not null)
            ExceptionDispatchInfo.Capture(caught).Throw();
    }

    /// <summary>Connects or disconnects the tunnel.</summary>
    [RelayCommand]
    private async Task ToggleTunnelAsync()
    {
        // Errors while stopping are only logged; the tunnel's StateChanged event drives the UI
        // text.
        if (_tunnel.State == TunnelConnectionState.Connected)
        {
            try
            {
                await _tunnel.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error(UiStrings.ButtonDisconnect, ex);
            }

            return;
        }

        if (_tunnel.State == TunnelConnectionState.Connecting)
            return;

        await ConnectTunnelAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the tunnel from the stored last config instead of from the rows. It refuses when no
    /// config is stored, when the config reports configs as unavailable, or when no row is
    /// selected. The selection is saved first, so the node indices read from settings match the
    /// highlighted row.
    /// </summary>
    private async Task ConnectTunnelAsync()
    {
        var cfg = _configStore.LastConfig;
        if (cfg is null)
        {
            await ShowErrorAsync(StringTable.GetString208(), _ui[StringTable.GetString193()]).ConfigureAwait(false);
            return;
        }

        if (cfg.ConfigsUnavailable)
        {
            await ShowErrorAsync(StringTable.GetString208(), _ui[UiStrings.ApiRequestTimedOut]).ConfigureAwait(false);
            return;
        }

        if (LocationSelectedIndex < 0 || LocationSelectedIndex >= Locations.Count)
        {
            await ShowErrorAsync(StringTable.GetString208(), StringTable.GetString209()).ConfigureAwait(false);
            return;
        }

        SaveSelectedLocationFromUi();
        await Application.Current.Dispatcher.InvokeAsync(() => { StatusMessage = StringTable.GetString073(); });
        try
        {
            await _tunnel.StartAsync(new TunnelStartContext
            {
                Config = cfg,
                MarzbanNodeIndex = _settings.SelectedNodeIndexMarzban,
                CustomNodeIndex = _settings.SelectedNodeIndexCustom,
            }).ConfigureAwait(false);
            // The status text is cleared only on success; on failure it stays and a dialog shows
            // the error.
            await Application.Current.Dispatcher.InvokeAsync(() => { StatusMessage = ""; });
        }
        catch (Exception ex)
        {
            _log.Error(UiStrings.ButtonConnect, ex);
            await ShowErrorAsync(StringTable.GetString210(), ex.Message).ConfigureAwait(false);
        }
    }

    /// <summary>Uses the <see cref="VlessUriParser"/> display name or falls back to &quot;Server N&quot;.</summary>
    private static string BuildLocationRowLabel(string link, int index)
    {
        // When the link parses, its trimmed name is used. A blank name or an unparsable link gives
        // a 1-based fallback, so index 0 becomes "Server 1".
        if (VlessUriParser.TryParse(link, out var e, out _) && e is not null)
        {
            if (!string.IsNullOrWhiteSpace(e.Name))
                return e.Name.Trim();
            return "Server " + (index + 1);
        }

        return "Server " + (index + 1);
    }

    /// <summary>Row title: API <c>location</c> (city/country), else location code, else &quot;Server N&quot;.</summary>
    private static string BuildRowLabel(string? locationApi, string? locationCode, int index)
    {
        // The API location wins over the code, and both are trimmed. With the location blank and
        // the code " DE " the label is "DE"; with both blank at index 4 it is "Server 5".
        var loc = !string.IsNullOrWhiteSpace(locationApi) ? locationApi.Trim()
            : !string.IsNullOrWhiteSpace(locationCode) ? locationCode.Trim()
            : null;
        return !string.IsNullOrEmpty(loc) ? loc : "Server " + (index + 1);
    }

    /// <summary>
    /// Returns a completed task when there is no application or dispatcher. Otherwise it shows a
    /// modal dialog owned by the main window on the UI thread, and the task completes when the
    /// dialog closes.
    /// </summary>
    private static Task ShowErrorAsync(string title, string message)
    {
        var app = Application.Current;
        if (app?.Dispatcher == null)
            return Task.CompletedTask;
        return app.Dispatcher.InvokeAsync(() =>
        {
            var dlg = new UserErrorDialog(message) { Title = title, Owner = app.MainWindow };
            dlg.ShowDialog();
        }).Task;
    }

    /// <summary>
    /// Builds the dialog text as the localized message, a blank line, then each non-blank payload
    /// field trimmed behind its prefix, and finally the numeric status. For example, a 403 with
    /// error device_limit_reached gives the device-limit text, the error line and 403. TrimEnd
    /// removes the trailing newline.
    /// </summary>
    private string BuildApiErrorMessage(SolviTiaApiException ex)
    {
        var sb = new StringBuilder();
        sb.AppendLine(ResolveApiUserMessage(ex));
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(ex.Payload?.Detail))
            sb.AppendLine(StringTable.GetString059() + ex.Payload.Detail.Trim());
        if (!string.IsNullOrWhiteSpace(ex.Payload?.Error))
            sb.AppendLine(StringTable.GetString060() + ex.Payload.Error.Trim());
        if (!string.IsNullOrWhiteSpace(ex.Payload?.Hint))
            sb.AppendLine(StringTable.GetString061() + ex.Payload.Hint.Trim());
        sb.AppendLine(StringTable.GetString062() + (int)ex.StatusCode);
        return sb.ToString().TrimEnd();
    }

    private static string MaskLoginForProfile(string? login)
    {
        if (string.IsNullOrEmpty(login))
            return "—";
        if (login.Length <= 2)
            return StringTable.GetString063();
        var at = login.IndexOf('@');
        if (at > 0)
        {
            var local = login[..at];
            var tail = login[(at + 1)..];
            var dom = tail.Length > 0 ? tail[..1] : "";
            return local[..Math.Min(2, local.Length)] + "…@" + dom + StringTable.GetString063();
        }

        return login[..Math.Min(2, login.Length)] + StringTable.GetString063();
    }

    /// <summary>
    /// Has three outcomes. An unavailable config shows dashes and hides the panel. A config with no
    /// account login, while not signed in with a password, shows string-table placeholders plus
    /// devices and expiry. Otherwise it masks the account login, or else the saved login, and fills
    /// in the email and Telegram lines.
    /// </summary>
    private void PopulateProfileInfo(ConfigResponse cfg)
    {
        if (cfg.ConfigsUnavailable)
        {
            ProfileMaskedLogin = "—";
            ProfileEmailLine = "—";
            ProfileTelegramLine = "—";
            ProfileDevicesLine = "—";
            ProfileExpiryLine = "—";
            HasProfileDetails = false;
            return;
        }
        var accountLogin = cfg.Account?.Login?.Trim();
        var hasBasicAccount = !string.IsNullOrEmpty(accountLogin);
        if (!hasBasicAccount && !_settings.SubscriptionSignedInWithPassword)
        {
            ProfileMaskedLogin = StringTable.GetString065();
            ProfileEmailLine = StringTable.GetString066();
            ProfileTelegramLine = "—";
            ApplyPanelDevicesExpiryLines(cfg);
            HasProfileDetails = true;
            return;
        }

        if (hasBasicAccount)
            ProfileMaskedLogin = MaskLoginForProfile(accountLogin);
        else
        {
            var saved = _settings.SavedLogin?.Trim();
            ProfileMaskedLogin = string.IsNullOrEmpty(saved) ? "—" : MaskLoginForProfile(saved);
        }

        ProfileEmailLine = string.IsNullOrWhiteSpace(cfg.Account?.Email) ? StringTable.GetString067() : cfg.Account!.Email!.Trim();

        ProfileTelegramLine = cfg.Account?.TelegramLinked == true ? StringTable.GetString069() : StringTable.GetString068();
        ApplyPanelDevicesExpiryLines(cfg);
        HasProfileDetails = true;
    }

    /// <summary>
    /// When the limit is positive, the devices line is used, a separator, then the limit, with a
    /// missing used count shown as 0: used null and limit 3 give "0", the separator, then "3".
    /// Otherwise it shows the used count alone, or a dash. Expiry is shown in local time when it
    /// parses and as the trimmed raw text when it does not.
    /// </summary>
    private void ApplyPanelDevicesExpiryLines(ConfigResponse cfg)
    {
        if (cfg.DevicesLimit is > 0)
            ProfileDevicesLine = $"{cfg.DevicesUsed ?? 0}{StringTable.GetString074()}{cfg.DevicesLimit}";
        else
            ProfileDevicesLine = cfg.DevicesUsed?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";

        if (!string.IsNullOrWhiteSpace(cfg.ExpiresAt))
        {
            if (TryParseConfigExpiryInstant(cfg.ExpiresAt, out var instant))
                ProfileExpiryLine = instant.ToLocalTime().ToString(StringTable.GetString057(), System.Globalization.CultureInfo.CurrentCulture);
            else
                ProfileExpiryLine = cfg.ExpiresAt.Trim();
        }
        else
            ProfileExpiryLine = "—";
    }

    /// <summary>
    /// Chooses localized text from the status code and the payload error code, all compared
    /// case-insensitively. The payload error is preferred over the exception message as the
    /// fallback line.
    /// </summary>
    private string ResolveApiUserMessage(SolviTiaApiException ex)
    {
        var outerRaw = ex.Payload?.Error ?? "";
        var mainLine = outerRaw.Length > 0 ? outerRaw : ex.Message;

        if (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Bearer-expired text appears only when both the error code and the hint match
            // exactly; any other 401 gets the default text.
            if (string.Equals(outerRaw, "unauthorized", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ex.Payload?.Hint, "Send Authorization: Bearer + X-Device-ID", StringComparison.OrdinalIgnoreCase))
                return _ui[UiStrings.ApiUnauthorizedBearerExpired];
            return _ui[UiStrings.ApiUnauthorizedDefault];
        }

        if (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            if (string.Equals(outerRaw, "device_limit_reached", StringComparison.OrdinalIgnoreCase))
                return _ui[UiStrings.ApiForbiddenDeviceLimit];
            if (string.Equals(outerRaw, "subscription_expired", StringComparison.OrdinalIgnoreCase))
                return _ui[UiStrings.ApiForbiddenSubscriptionExpired];
            if (string.Equals(outerRaw, "account_inactive", StringComparison.OrdinalIgnoreCase))
                return _ui[UiStrings.ApiForbiddenAccountInactive];
            // Matched as a substring, unlike the exact codes above it. An unknown 403 falls back
            // to the payload detail and then to the main line.
            if (outerRaw.Contains("config_panel_unreachable", StringComparison.OrdinalIgnoreCase))
                return _ui[UiStrings.ApiForbiddenConfigPanelUnreachable];

            if (string.IsNullOrWhiteSpace(ex.Payload?.Detail))
                return mainLine ?? _ui[UiStrings.ApiForbiddenGenericFallback];
            return ex.Payload!.Detail!;
        }

        // A 429 status, or a message containing too_many_requests with any status, gives the
        // rate-limit text.
        if (ex.StatusCode == HttpStatusCode.TooManyRequests || mainLine?.Contains("too_many_requests", StringComparison.OrdinalIgnoreCase) == true)
            return _ui[UiStrings.ApiTooManyRequests];

        if (mainLine?.Contains("TaskCanceled", StringComparison.OrdinalIgnoreCase) == true ||
            mainLine?.Contains("canceled", StringComparison.OrdinalIgnoreCase) == true)
            return _ui[UiStrings.ApiRequestTimedOut];

        return mainLine ?? _ui[UiStrings.ApiForbiddenGenericFallback];
    }

    /// <summary>
    /// Every config fetch waits on the gate, so the poll, startup and user actions never fetch
    /// concurrently. When pingAfterApply is set, pinging runs inside the gate, so the next fetch
    /// waits for that round. Release is in finally, so a failed fetch does not block the next poll.
    /// </summary>
    private async Task RefreshConfigsAsync(
        bool showStatusMessage,
        bool pingAfterApply = true,
        ConfigFetchOptions? configOptions = null,
        CancellationToken ct = default)
    {
        // If the wait throws on cancellation the try is not entered, so no Release is made for a
        // slot that was never taken.
        await _configGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            // The session fields are filled from settings and the secure store when they are
            // empty. This lets a poll after a restart use the stored pair.
            if (string.IsNullOrWhiteSpace(_sessionLogin) || _sessionPasswordValue is null)
            {
                var saved = _settings.SavedLogin?.Trim();
                var pw = await _sessionPassword.GetPasswordAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(saved) && !string.IsNullOrEmpty(pw))
                {
                    _sessionLogin = saved;
                    _sessionPasswordValue = pw;
                }
            }

            // Explicit options always win. When signed in, the fetch uses Basic-only auth. When
            // credentials exist without the flag, Basic overrides are sent without
            // UseBasicAuthOnly. With no credentials at all, null options are passed.
            if (configOptions is null && _settings.SubscriptionSignedInWithPassword
                                       && !string.IsNullOrWhiteSpace(_sessionLogin)
                                       && _sessionPasswordValue is not null)
            {
                configOptions = new ConfigFetchOptions
                {
                    UseBasicAuthOnly = true,
                    BasicLoginOverride = _sessionLogin,
                    BasicPasswordOverride = _sessionPasswordValue,
                };
            }
            else if (configOptions is null && !string.IsNullOrWhiteSpace(_sessionLogin)
                                             && _sessionPasswordValue is not null)
            {
                configOptions = new ConfigFetchOptions
                {
                    BasicLoginOverride = _sessionLogin,
                    BasicPasswordOverride = _sessionPasswordValue,
                };
            }

            var cfg = await _api.GetConfigAsync(configOptions, ct).ConfigureAwait(false);
            await ApplyConfigAsync(cfg, showStatusMessage, pingAfterApply, ct).ConfigureAwait(false);
        }
        finally
        {
            _configGate.Release();
        }
    }

    /// <summary>
    /// Stores a returned access token. It then adopts the session when the account login matches
    /// the saved login, ignoring case, and a password is stored. It stores the config, rebuilds the
    /// rows on the UI thread, and optionally shows the status text and pings.
    /// </summary>
    private async Task ApplyConfigAsync(
        ConfigResponse cfg,
        bool showStatusMessage,
        bool pingAfterApply,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!string.IsNullOrEmpty(cfg.AccessToken))
            await _tokens.SetAccessTokenAsync(cfg.AccessToken).ConfigureAwait(false);

        var accountLogin = cfg.Account?.Login?.Trim();
        if (!string.IsNullOrWhiteSpace(accountLogin) && !string.IsNullOrWhiteSpace(_settings.SavedLogin))
        {
            var saved = _settings.SavedLogin.Trim();
            var pw = await _sessionPassword.GetPasswordAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(pw) && string.Equals(saved, accountLogin, StringComparison.OrdinalIgnoreCase))
            {
                _sessionLogin = saved;
                _sessionPasswordValue = pw;
                // Signing in through this path also opens the main tab, just as explicit sign-in
                // does.
                if (!_settings.SubscriptionSignedInWithPassword)
                {
                    _settings.SubscriptionSignedInWithPassword = true;
                    _settings.Save();
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        NotifySignInStateChanged();
                        SelectedMainTabIndex = 1;
                    }, DispatcherPriority.Normal, ct);
                }
            }
        }

        // Stored before the rows are rebuilt, so ConnectTunnelAsync reads the same config whose
        // rows are shown.
        _configStore.SetLastConfig(cfg);
        await Application.Current.Dispatcher.InvokeAsync(() => ApplyConfig(cfg), DispatcherPriority.Normal, ct);
        ct.ThrowIfCancellationRequested();
        if (showStatusMessage)
            await Application.Current.Dispatcher.InvokeAsync(() => StatusMessage = StringTable.GetString206(), DispatcherPriority.Normal, ct);

        _log.Info("Config OK, schema v" + cfg.ConfigSchemaVersion);
        if (pingAfterApply)
            await RefreshPingAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the trimmed account login with the login ignoring case; callers pass an already
    /// trimmed login.
    /// </summary>
    private static void ValidateAccountLoginMatchesProfile(ConfigResponse cfg, string login)
    {
        var accountLogin = cfg.Account?.Login?.Trim();
        if (string.IsNullOrEmpty(accountLogin))
            throw new SignInAccountValidationException(SignInRejectKind.ConfigMissingAccountLogin);
        if (!string.Equals(accountLogin, login, StringComparison.OrdinalIgnoreCase))
            throw new SignInAccountValidationException(SignInRejectKind.WrongLoginForProfile);
    }

    /// <summary>
    /// Called through the Dispatcher because Locations and these properties are bound. After the
    /// rebuild it saves the resolved selection, so settings follow the row actually chosen, for
    /// example row 0 when the stored node no longer exists.
    /// </summary>
    private void ApplyConfig(ConfigResponse cfg)
    {
        ConfigsUnavailable = cfg.ConfigsUnavailable;
        _suppressLocationSave = true;
        Locations.Clear();
        foreach (var row in EnumerateLocationRows(cfg))
            Locations.Add(row);

        // Setting the index triggers the change hook, but the suppress flag keeps it from saving
        // during the rebuild.
        LocationSelectedIndex = ResolveSelectedRowIndex(cfg);

        _suppressLocationSave = false;
        if (LocationSelectedIndex >= 0)
            SaveSelectedLocationFromUi();
        PopulateTariffInfo(cfg);
        PopulateProfileInfo(cfg);

        // Row labels may have changed, so the connected text is rebuilt from the new selection.
        if (_tunnel.State == TunnelConnectionState.Connected)
            TunnelStateText = BuildConnectedStatusBody();
    }

    /// <summary>
    /// Both texts are reset first, so values from an earlier config disappear when the new one
    /// lacks them. The devices text appears only for a positive limit.
    /// </summary>
    private void PopulateTariffInfo(ConfigResponse cfg)
    {
        TariffDevicesText = "";
        TariffExpiryText = "";

        if (cfg.DevicesLimit is > 0)
        {
            var used = cfg.DevicesUsed ?? 0;
            var limit = cfg.DevicesLimit.Value;
            TariffDevicesText = $"{StringTable.GetString054()}{used}{StringTable.GetString055()}{limit}";
        }

        if (!string.IsNullOrWhiteSpace(cfg.ExpiresAt))
        {
            if (TryParseConfigExpiryInstant(cfg.ExpiresAt, out var instant))
            {
                var local = instant.ToLocalTime();
                // The expiry is formatted in local time with the string-table format and the
                // current thread culture.
                TariffExpiryText = StringTable.GetString056() + local.ToString(StringTable.GetString057());
            }
            else
            {
                TariffExpiryText = StringTable.GetString056() + cfg.ExpiresAt.Trim();
            }
        }

        HasTariffInfo = !string.IsNullOrEmpty(TariffDevicesText) || !string.IsNullOrEmpty(TariffExpiryText);
    }

    /// <summary>
    /// Tries a date string first, reading text without an offset as UTC. Failing that, it tries an
    /// integer: above 1e12 it is read as Unix milliseconds, for example 1700000000000, and above
    /// 1e9 as Unix seconds, for example 1700000000. Smaller numbers and other text return false.
    /// </summary>
    private static bool TryParseConfigExpiryInstant(string raw, out DateTimeOffset instant)
    {
        instant = default;
        var t = raw.Trim();
        if (DateTimeOffset.TryParse(
                t,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out instant))
            return true;

        if (!long.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ticks))
            return false;

        if (ticks > 1_000_000_000_000L)
        {
            instant = DateTimeOffset.FromUnixTimeMilliseconds(ticks);
            return true;
        }

        if (ticks > 1_000_000_000L)
        {
            instant = DateTimeOffset.FromUnixTimeSeconds(ticks);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A lazy iterator that ApplyConfig drains while suppressed. NodeIndex counts within each
    /// protocol's own list, so a Marzban row and a custom row can both have NodeIndex 0. A link
    /// that does not parse gives an empty host and port 0.
    /// </summary>
    private IEnumerable<LocationRow> EnumerateLocationRows(ConfigResponse cfg)
    {
        var m = cfg.Configs?.Marzban;
        if (m is not null)
        {
            var links = MarzbanLinkResolver.Resolve(m);
            for (var i = 0; i < links.Count; i++)
            {
                var link = links[i];
                var host = "";
                var port = 0;
                if (VlessUriParser.TryParse(link, out var e, out _) && e is not null)
                {
                    host = e.Host;
                    port = e.Port;
                }

                yield return new LocationRow(
                    BuildLocationRowLabel(link, i),
                    ProtocolType.Marzban,
                    i,
                    host,
                    port);
            }
        }

        var nodes = cfg.Configs?.Custom?.Nodes;
        if (nodes is not null)
        {
            for (var i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                var rowLabel = BuildRowLabel(n.Location, n.LocationCode, i);
                yield return new LocationRow(rowLabel, ProtocolType.Custom, i, n.Host ?? "", n.Port ?? 0);
            }
        }
    }

    /// <summary>
    /// Shows "?" while measuring, then "42 ms" for a 42 ms result, or a dash when MeasureAsync
    /// returns null within its 3500 ms limit.
    /// </summary>
    private async Task PingLocationAsync(LocationRow row)
    {
        await Application.Current.Dispatcher.InvokeAsync(() => row.PingDisplay = "?");
        var ms = await TcpLatency.MeasureAsync(row.Host, row.Port, 3500).ConfigureAwait(false);
        await Application.Current.Dispatcher.InvokeAsync(() =>
            row.PingDisplay = ms is null ? "—" : ms.Value + " ms");
    }

    /// <summary>
    /// Returns -1 with no rows and row 0 when the resolver gives no protocol. Otherwise it returns
    /// the first row matching the protocol and the stored node index for that protocol, falling
    /// back to 0. For example, a stored custom node 2 with only two custom nodes gives row 0.
    /// </summary>
    private int ResolveSelectedRowIndex(ConfigResponse cfg)
    {
        if (Locations.Count == 0)
            return -1;
        var want = ConfigProtocolResolver.ResolvePrimaryProtocol(cfg, _settings.PreferredProtocol);
        if (want is null)
            return 0;
        var wantNodeIndex = want.Value switch
        {
            ProtocolType.Marzban => _settings.SelectedNodeIndexMarzban,
            ProtocolType.Custom => _settings.SelectedNodeIndexCustom,
            _ => 0,
        };
        for (var i = 0; i < Locations.Count; i++)
        {
            if (Locations[i].Protocol == want && Locations[i].NodeIndex == wantNodeIndex)
                return i;
        }

        return 0;
    }
}
