using System.Text.Json.Serialization;

namespace SolviTia.Core.Api
{
    /// <summary>
    /// Error body of a failed API reply.
    /// </summary>
    public sealed class ApiErrorPayload
    {
        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("detail")]
        public string? Detail { get; set; }

        [JsonPropertyName("hint")]
        public string? Hint { get; set; }
    }
}
