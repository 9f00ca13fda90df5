using System.Text.Json;
using App.Matching;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Platform;

/// <summary>User settings kept as <c>settings.json</c> in the local data directory.</summary>
public sealed class JsonUserSettings : IUserSettings
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly IAppPaths _paths;
    private Values _values = new();

    public JsonUserSettings(IAppPaths paths)
    {
        _paths = paths;
    }

    private string FilePath => Path.Combine(_paths.LocalDataDirectory, "settings.json");

    public string? BaseUrl { get => _values.BaseUrl; set => _values.BaseUrl = value; }
    public string? CachedServerUserAgent { get => _values.CachedServerUserAgent; set => _values.CachedServerUserAgent = value; }
    public string? CachedConfigPath { get => _values.CachedConfigPath; set => _values.CachedConfigPath = value; }
    public string? SavedLogin { get => _values.SavedLogin; set => _values.SavedLogin = value; }
    public bool RememberLogin { get => _values.RememberLogin; set => _values.RememberLogin = value; }
    public bool SubscriptionSignedInWithPassword { get => _values.SubscriptionSignedInWithPassword; set => _values.SubscriptionSignedInWithPassword = value; }
    public string? CachedAuthNote { get => _values.CachedAuthNote; set => _values.CachedAuthNote = value; }
    public int SelectedNodeIndexMarzban { get => _values.SelectedNodeIndexMarzban; set => _values.SelectedNodeIndexMarzban = value; }
    public int SelectedNodeIndexCustom { get => _values.SelectedNodeIndexCustom; set => _values.SelectedNodeIndexCustom = value; }
    public string? UiCulture { get => _values.UiCulture; set => _values.UiCulture = value; }
    public bool StartWithWindows { get => _values.StartWithWindows; set => _values.StartWithWindows = value; }
    public int ConfigPollMinutes { get => _values.ConfigPollMinutes; set => _values.ConfigPollMinutes = value; }
    public string? XrayExecutablePathOverride { get => _values.XrayExecutablePathOverride; set => _values.XrayExecutablePathOverride = value; }
    public string PreferredProtocol { get => _values.PreferredProtocol; set => _values.PreferredProtocol = value; }
    public string VpnTrafficMode { get => _values.VpnTrafficMode; set => _values.VpnTrafficMode = value; }
    public List<string> VpnAppExePaths => _values.VpnAppExePaths;

    public void Load()
    {
        Values? loaded = null;
        try
        {
            if (File.Exists(FilePath))
            {
                loaded = JsonSerializer.Deserialize<Values>(File.ReadAllText(FilePath));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file gives the defaults, as a missing one does.
        }

        _values = loaded ?? new Values();
        _values.VpnAppExePaths ??= [];
    }

    public void Save()
    {
        Directory.CreateDirectory(_paths.LocalDataDirectory);
        Utf8FileWriter.WriteFile(FilePath, JsonSerializer.Serialize(_values, WriteOptions));
    }

    private sealed class Values
    {
        public string? BaseUrl { get; set; }
        public string? CachedServerUserAgent { get; set; }
        public string? CachedConfigPath { get; set; }
        public string? SavedLogin { get; set; }
        public bool RememberLogin { get; set; } = true;
        public bool SubscriptionSignedInWithPassword { get; set; }
        public string? CachedAuthNote { get; set; }
        public int SelectedNodeIndexMarzban { get; set; }
        public int SelectedNodeIndexCustom { get; set; }
        public string? UiCulture { get; set; }
        public bool StartWithWindows { get; set; }
        public int ConfigPollMinutes { get; set; } = 30;
        public string? XrayExecutablePathOverride { get; set; }
        public string PreferredProtocol { get; set; } = "";
        public string VpnTrafficMode { get; set; } = "SystemProxy";
        public List<string> VpnAppExePaths { get; set; } = [];
    }
}
