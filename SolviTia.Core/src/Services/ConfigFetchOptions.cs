namespace SolviTia.Core.Services
{
    /// <summary>
    /// How a config request authenticates; the overrides replace the saved login and the stored
    /// session password.
    /// </summary>
    public sealed class ConfigFetchOptions
    {
        public bool UseBasicAuthOnly { get; set; }
        public string? BasicLoginOverride { get; set; }
        public string? BasicPasswordOverride { get; set; }
    }
}
