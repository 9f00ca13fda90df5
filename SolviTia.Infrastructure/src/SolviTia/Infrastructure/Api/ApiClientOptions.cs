using Localization;

namespace SolviTia.Infrastructure.Api;

/// <summary>
/// Настройки HTTP-клиента SolviTia API.
/// </summary>
public sealed class ApiClientOptions
{
    /// <summary>
    /// Defaults apply when the configuration section omits a key, for example a schema version of
    /// 2.
    /// </summary>
    private int _maxSupportedConfigSchemaVersion = 2;

    private string _fallbackUserAgent = StringTable.Text139();

    /// <summary>
    /// Must parse with IPAddress.Parse, since the socket connect callback parses it on every
    /// connection and throws otherwise.
    /// </summary>
    private string _fallbackApiIp = StringTable.Text140();

    /// <summary>
    /// Used both as the TLS target host, so the certificate is checked against it, and as the value
    /// of the added header.
    /// </summary>
    private string _fallbackApiHost = StringTable.Text141();

    /// <summary>
    /// Максимальная версия схемы конфига, которую клиент умеет обрабатывать (по умолчанию 2).
    /// </summary>
    public int MaxSupportedConfigSchemaVersion
    {
        get => _maxSupportedConfigSchemaVersion;
        set => _maxSupportedConfigSchemaVersion = value;
    }

    /// <summary>Значение <c>User-Agent</c>, если не задано иное.</summary>
    public string FallbackUserAgent
    {
        get => _fallbackUserAgent;
        set => _fallbackUserAgent = value;
    }

    /// <summary>IP резервного API.</summary>
    public string FallbackApiIp
    {
        get => _fallbackApiIp;
        set => _fallbackApiIp = value;
    }

    /// <summary>Hostname для TLS-сертификата при подключении по резервному IP.</summary>
    public string FallbackApiHost
    {
        get => _fallbackApiHost;
        set => _fallbackApiHost = value;
    }
}
