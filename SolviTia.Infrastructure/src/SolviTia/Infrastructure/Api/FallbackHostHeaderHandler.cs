/*
 * Delegating handler that adds a header carrying the fallback host name when a request's URI host
 * equals the configured fallback IP. Every request, with or without the header, is then passed to
 * the inner handler.
 */
namespace SolviTia.Infrastructure.Api;

using Localization;
using Microsoft.Extensions.Options;

/// <summary>
/// Добавляет заголовок с резервным именем хоста, когда запрос уходит на резервный IP API.
/// </summary>
public sealed class FallbackHostHeaderHandler : DelegatingHandler
{
    private readonly string _fallbackIp;

    private readonly string _fallbackHostname;

    /// <summary>Инициализирует обработчик делегирования.</summary>
    public FallbackHostHeaderHandler(HttpMessageHandler inner, IOptions<ApiClientOptions> options)
        : base(inner)
    {
        _fallbackIp = options.Value.FallbackApiIp;
        _fallbackHostname = options.Value.FallbackApiHost;
    }

    /// <inheritdoc />
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // This is an exact string comparison, so a null URI or any other host skips the header.
        if (request.RequestUri?.Host == _fallbackIp)
        {
            // The header is added without format checks. The boolean result is ignored, so a
            // rejected add is silent.
            request.Headers.TryAddWithoutValidation(StringTable.Text055(), _fallbackHostname);
        }

        return base.SendAsync(request, cancellationToken);
    }
}
