using System.Net;
using SolviTia.Core.Api;

namespace SolviTia.Infrastructure.Api;

/// <summary>
/// Ошибка HTTP-уровня SolviTia API: код ответа и, по возможности, тело ошибки.
/// </summary>
public sealed class SolviTiaApiException : Exception
{
    /// <summary>
    /// The status is kept even when no payload could be parsed, so callers can branch on it alone.
    /// </summary>
    private readonly HttpStatusCode _status;

    /// <summary>
    /// Null when the error body was absent or did not match the contract.
    /// </summary>
    private readonly ApiErrorPayload? _payload;

    /// <summary>Код ответа HTTP.</summary>
    public HttpStatusCode StatusCode => _status;

    /// <summary>Распарсенное тело ошибки, если оно соответствовало контракту.</summary>
    public ApiErrorPayload? Payload => _payload;

    /// <summary>Создаёт исключение.</summary>
    public SolviTiaApiException(HttpStatusCode status, ApiErrorPayload? payload, string message)
        : base(message)
    {
        _status = status;
        _payload = payload;
    }
}
