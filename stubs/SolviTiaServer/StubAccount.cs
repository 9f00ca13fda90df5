// Stand-in server: one subscription account as the accounts file describes it.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolviTiaServer;

public sealed class StubAccount
{
    [JsonPropertyName("login")] public string Login { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("telegram_linked")] public bool TelegramLinked { get; set; }
    [JsonPropertyName("active")] public bool Active { get; set; } = true;
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }
    [JsonPropertyName("devices_limit")] public int DevicesLimit { get; set; }
    [JsonPropertyName("marzban")] public StubMarzban? Marzban { get; set; }
    [JsonPropertyName("custom_nodes")] public List<StubCustomNode>? CustomNodes { get; set; }

    /// <summary>The bearer token the custom node accepts for this account, made at start.</summary>
    [JsonIgnore] public string CustomToken { get; } = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    public static List<StubAccount> LoadFile(string path) =>
        JsonSerializer.Deserialize<List<StubAccount>>(File.ReadAllText(path)) ?? [];
}

public sealed class StubMarzban
{
    [JsonPropertyName("primary_link")] public string? PrimaryLink { get; set; }
    [JsonPropertyName("links")] public List<string>? Links { get; set; }
}

public sealed class StubCustomNode
{
    [JsonPropertyName("location")] public string? Location { get; set; }
    [JsonPropertyName("location_code")] public string? LocationCode { get; set; }
}

public sealed class StubOptions
{
    public List<StubAccount> Accounts { get; set; } = [];
    public string ExpectedUserAgent { get; set; } = "SolviTiaStub/1.0";
    public string AuthNote { get; set; } = "Sign in with the login and password of a stub account.";
}
