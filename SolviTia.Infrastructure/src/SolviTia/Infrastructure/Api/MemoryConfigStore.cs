using System.Text.Json;
using App.Matching;
using SolviTia.Core.Api;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Api;

/// <summary>
/// Keeps the last config reply in memory and its raw JSON in the cache directory, so the next
/// start shows the same locations before the first refresh.
/// </summary>
public sealed class MemoryConfigStore : IConfigStore
{
    private readonly object _sync = new();
    private readonly string _filePath;
    private ConfigResponse? _last;

    public MemoryConfigStore(IAppPaths paths)
    {
        _filePath = Path.Combine(paths.CacheDirectory, "last-config.json");
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                _last = JsonSerializer.Deserialize<ConfigResponse>(json);
                if (_last is not null)
                {
                    _last.RawJson = json;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _last = null;
        }
    }

    public ConfigResponse? LastConfig
    {
        get { lock (_sync) { return _last; } }
    }

    public void SetLastConfig(ConfigResponse? config)
    {
        lock (_sync)
        {
            _last = config;
            if (config is null)
            {
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }

                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            Utf8FileWriter.WriteFile(_filePath, config.RawJson ?? JsonSerializer.Serialize(config));
        }
    }
}
