/*
 * Holds the User-Agent in memory, seeded from the persisted server value at construction. It is
 * replaced and saved whenever the server supplies a non-blank one, and the configured fallback is
 * returned until either exists.
 */
using Microsoft.Extensions.Options;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Api;

/// <summary>
/// Provides the User-Agent string.
/// Uses the server-cached UA if available, otherwise falls back to a sensible default.
/// </summary>
public sealed class UserAgentProvider : IUserAgentProvider
{
    private readonly ApiClientOptions _options;
    private readonly IUserSettings _settings;
    private string? _current;

    public UserAgentProvider(
        IOptions<ApiClientOptions> options,
        IUserSettings settings)
    {
        _options = options.Value;
        _settings = settings;
        // Settings are loaded before CachedServerUserAgent is read, so the seed comes from
        // persisted values.
        settings.Load();

        if (!string.IsNullOrWhiteSpace(settings.CachedServerUserAgent))
        {
            _current = settings.CachedServerUserAgent.Trim();
        }
    }

    /// <summary>
    /// A null _current means no server value was ever accepted.
    /// </summary>
    public string CurrentUserAgent => _current ?? _options.FallbackUserAgent;

    public void UpdateFromServer(string? expectedUserAgent)
    {
        // Null or whitespace input leaves both the current value and the saved setting unchanged.
        if (string.IsNullOrWhiteSpace(expectedUserAgent))
            return;

        _current = expectedUserAgent.Trim();
        _settings.CachedServerUserAgent = _current;
        _settings.Save();
    }
}
