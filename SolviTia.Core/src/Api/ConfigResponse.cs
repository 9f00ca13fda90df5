/*
 * Plain data contracts for the config response, filled by System.Text.Json. Each property is bound
 * to a snake_case JSON key by its attribute, and the nested blocks split the payload into account,
 * protocol selection and per-protocol configs. Nearly every property is nullable, so a key missing
 * from the payload leaves null instead of failing. The one plain bool reads as false when its key
 * is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolviTia.Core.Api
{
    public sealed class ConfigResponse
    {
        [JsonPropertyName("config_schema_version")]
        public string? ConfigSchemaVersion { get; set; }

        /// <summary>
        /// A plain bool, so a response without this key cannot be told apart from an explicit
        /// false.
        /// </summary>
        [JsonPropertyName("configs_unavailable")]
        public bool ConfigsUnavailable { get; set; }

        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }

        /// <summary>
        /// Both counts are nullable, so an absent key stays null rather than becoming 0.
        /// </summary>
        [JsonPropertyName("devices_used")]
        public int? DevicesUsed { get; set; }

        [JsonPropertyName("devices_limit")]
        public int? DevicesLimit { get; set; }

        [JsonPropertyName("account")]
        public AccountBlock? Account { get; set; }

        /// <summary>
        /// Default and available protocols can come both nested here and at top level below; they
        /// are separate properties and nothing in these types reconciles the two.
        /// </summary>
        [JsonPropertyName("protocol_selection")]
        public ProtocolSelectionBlock? ProtocolSelection { get; set; }

        [JsonPropertyName("default_protocol")]
        public string? DefaultProtocol { get; set; }

        [JsonPropertyName("available_protocols")]
        public List<string>? AvailableProtocols { get; set; }

        [JsonPropertyName("configs")]
        public ConfigsBlock? Configs { get; set; }

        /// <summary>
        /// JsonIgnore keeps this out of serialization in both directions, so it stays null after
        /// deserializing unless code assigns the raw text itself.
        /// </summary>
        [JsonIgnore]
        public string? RawJson { get; set; }
    }

    public sealed class AccountBlock
    {
        [JsonPropertyName("login")]
        public string? Login { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("telegram_linked")]
        public bool? TelegramLinked { get; set; }
    }

    public sealed class ProtocolSelectionBlock
    {
        [JsonPropertyName("default_protocol")]
        public string? DefaultProtocol { get; set; }

        [JsonPropertyName("available_protocols")]
        public List<string>? AvailableProtocols { get; set; }

        [JsonPropertyName("selection_mode")]
        public string? SelectionMode { get; set; }
    }

    public sealed class ConfigsBlock
    {
        [JsonPropertyName("marzban")]
        public MarzbanProtocolConfig? Marzban { get; set; }

        [JsonPropertyName("custom")]
        public CustomProtocolConfig? Custom { get; set; }
    }

    public sealed class MarzbanProtocolConfig
    {
        /// <summary>
        /// Metadata is kept as untyped JsonElement values keyed by name, so any shape of _meta
        /// deserializes without a model; readers have to check each element's ValueKind.
        /// </summary>
        [JsonPropertyName("_meta")]
        public Dictionary<string, System.Text.Json.JsonElement>? Meta { get; set; }

        [JsonPropertyName("primary_link")]
        public string? PrimaryLink { get; set; }

        [JsonPropertyName("primary_link_fallback")]
        public bool? PrimaryLinkFallback { get; set; }

        [JsonPropertyName("links")]
        public List<string>? Links { get; set; }
    }

    public sealed class CustomNode
    {
        [JsonPropertyName("host")]
        public string? Host { get; set; }

        /// <summary>
        /// Nullable, so a node with no port key can be told apart from port 0.
        /// </summary>
        [JsonPropertyName("port")]
        public int? Port { get; set; }

        [JsonPropertyName("location")]
        public string? Location { get; set; }

        [JsonPropertyName("location_code")]
        public string? LocationCode { get; set; }

        [JsonPropertyName("pin_sha256")]
        public string? PinSha256 { get; set; }
    }

    public sealed class CustomProtocolConfig
    {
        [JsonPropertyName("_meta")]
        public Dictionary<string, System.Text.Json.JsonElement>? Meta { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("ssh_style")]
        public bool? SshStyle { get; set; }

        [JsonPropertyName("nodes")]
        public List<CustomNode>? Nodes { get; set; }
    }
}
