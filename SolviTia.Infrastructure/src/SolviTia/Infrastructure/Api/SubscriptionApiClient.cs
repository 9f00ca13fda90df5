using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using SolviTia.Core.Api;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Api;

/// <summary>
/// SolviTia subscription API: service info and config. A request that cannot reach the API host
/// is sent once more through the reserve-IP client.
/// </summary>
public sealed class SubscriptionApiClient : IApiClient
{
    private const string DefaultConfigPath = "/api/config";

    private readonly HttpClient _direct;
    private readonly HttpClient _reserve;
    private readonly IFingerprintProvider _fingerprint;
    private readonly IUserAgentProvider _userAgent;
    private readonly IUserSettings _settings;
    private readonly ISecureTokenStore _tokens;
    private readonly ISecureSessionPasswordStore _sessionPassword;
    private readonly ApiClientOptions _options;
    private readonly ILogFileWriter _log;

    public SubscriptionApiClient(
        HttpClient direct,
        HttpClient reserve,
        IFingerprintProvider fingerprint,
        IUserAgentProvider userAgent,
        IUserSettings settings,
        ISecureTokenStore tokens,
        ISecureSessionPasswordStore sessionPassword,
        IOptions<ApiClientOptions> options,
        ILogFileWriter log)
    {
        _direct = direct;
        _reserve = reserve;
        _fingerprint = fingerprint;
        _userAgent = userAgent;
        _settings = settings;
        _tokens = tokens;
        _sessionPassword = sessionPassword;
        _options = options.Value;
        _log = log;
    }

    public async Task<InfoResponse> GetInfoAsync(CancellationToken cancellationToken = default)
    {
        var json = await SendAsync("/api/info", null, cancellationToken).ConfigureAwait(false);
        var info = JsonSerializer.Deserialize<InfoResponse>(json) ?? new InfoResponse();
        _userAgent.UpdateFromServer(info.ExpectedUserAgent);
        _settings.CachedConfigPath = info.ConfigPath;
        _settings.CachedAuthNote = info.AuthNote;
        _settings.Save();
        return info;
    }

    public async Task<ConfigResponse> GetConfigAsync(ConfigFetchOptions? options = null, CancellationToken cancellationToken = default)
    {
        var login = options?.BasicLoginOverride ?? _settings.SavedLogin;
        var password = options?.BasicPasswordOverride
            ?? await _sessionPassword.GetPasswordAsync(cancellationToken).ConfigureAwait(false);
        var token = options?.UseBasicAuthOnly == true
            ? null
            : await _tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);

        AuthenticationHeaderValue? auth = null;
        if (!string.IsNullOrEmpty(token))
        {
            auth = new AuthenticationHeaderValue("Bearer", token);
        }
        else if (!string.IsNullOrEmpty(login) && !string.IsNullOrEmpty(password))
        {
            auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)));
        }

        var path = string.IsNullOrWhiteSpace(_settings.CachedConfigPath) ? DefaultConfigPath : _settings.CachedConfigPath.Trim();
        var json = await SendAsync(path, auth, cancellationToken).ConfigureAwait(false);
        var cfg = JsonSerializer.Deserialize<ConfigResponse>(json) ?? new ConfigResponse();
        cfg.RawJson = json;

        if (int.TryParse(cfg.ConfigSchemaVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out var schema)
            && schema > _options.MaxSupportedConfigSchemaVersion)
        {
            throw new InvalidOperationException(
                $"The server sent config schema v{schema}; this app reads up to v{_options.MaxSupportedConfigSchemaVersion}. Please update the app.");
        }

        return cfg;
    }

    private async Task<string> SendAsync(string path, AuthenticationHeaderValue? auth, CancellationToken cancellationToken)
    {
        var baseUrl = string.IsNullOrWhiteSpace(_settings.BaseUrl) ? "https://" + _options.FallbackApiHost : _settings.BaseUrl.Trim();
        var uri = new Uri(new Uri(baseUrl), path);

        HttpResponseMessage response;
        try
        {
            response = await SendOnceAsync(_direct, uri, auth, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // The reserve handler connects to the reserve IP and does TLS for the API host itself;
            // SocketsHttpHandler takes the SslStream it returns as the secured connection.
            var reserveUri = new UriBuilder(uri) { Host = _options.FallbackApiIp }.Uri;
            _log.Warn($"API host {uri.Host} unreachable ({ex.Message}); retrying through the reserve IP {_options.FallbackApiIp}.");
            try
            {
                response = await SendOnceAsync(_reserve, reserveUri, auth, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException timeout) when (!cancellationToken.IsCancellationRequested)
            {
                // The HttpClient timeout elapsed on both tries; the message keeps its cancellation text.
                throw new SolviTiaApiException(HttpStatusCode.RequestTimeout, null, timeout.Message);
            }
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var payload = TryParseError(body);
                throw new SolviTiaApiException(
                    response.StatusCode,
                    payload,
                    $"API request {path} failed with HTTP {(int)response.StatusCode} ({response.ReasonPhrase}){(payload?.Error is { } error ? ": " + error : "")}");
            }

            return body;
        }
    }

    private Task<HttpResponseMessage> SendOnceAsync(HttpClient client, Uri uri, AuthenticationHeaderValue? auth, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.TryAddWithoutValidation("User-Agent", _userAgent.CurrentUserAgent);
        request.Headers.TryAddWithoutValidation("X-Device-ID", _fingerprint.Fingerprint);
        request.Headers.Authorization = auth;
        return client.SendAsync(request, cancellationToken);
    }

    private static ApiErrorPayload? TryParseError(string body)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<ApiErrorPayload>(body);
            return payload is { Error: not null } or { Detail: not null } or { Hint: not null } ? payload : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
