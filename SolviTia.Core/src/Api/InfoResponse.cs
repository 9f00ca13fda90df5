/*
 * Model for the server info response, bound by System.Text.Json; every property is a nullable
 * string, so absent keys leave null.
 */
using System.Text.Json.Serialization;

namespace SolviTia.Core.Api
{
    public sealed class InfoResponse
    {
        /// <summary>
        /// The version may arrive as api_version or as version; both are bound separately and
        /// nothing here picks one.
        /// </summary>
        [JsonPropertyName("api_version")]
        public string? ApiVersion { get; set; }

        /// <summary>В относительном <c>/api/info</c> исторически также приходит <c>version</c>.</summary>
        [JsonPropertyName("version")]
        public string? VersionAlias { get; set; }

        [JsonPropertyName("config_schema_version")]
        public string? ConfigSchemaVersion { get; set; }

        [JsonPropertyName("config_path")]
        public string? ConfigPath { get; set; }

        [JsonPropertyName("expected_user_agent")]
        public string? ExpectedUserAgent { get; set; }

        [JsonPropertyName("user_agent")]
        public string? UserAgent { get; set; }

        [JsonPropertyName("auth_hint")]
        public string? AuthHint { get; set; }

        [JsonPropertyName("auth_note")]
        public string? AuthNote { get; set; }
    }
}
