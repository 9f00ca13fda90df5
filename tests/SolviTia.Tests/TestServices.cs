/*
 * Wires up service providers that point the reserve API IP at this machine and turn runtime
 * downloads off, all over a per-process temp data directory. Fresh wipes that directory first;
 * Build keeps it, so a test can simulate a restart. Because every test shares the directory,
 * parallel test runs are disabled.
 */
using System.Runtime.CompilerServices;
using Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SolviTia.Infrastructure.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviTia.Tests;

/// <summary>The program's own service registration over a temp data directory.</summary>
internal static class TestServices
{
    public const string FallbackApiHost = "api.solvitia.test";

    [ModuleInitializer]
    internal static void PointDataDirectoryAtTemp()
    {
        // A module initializer runs before any test code. On Unix, .NET resolves
        // LocalApplicationData from XDG_DATA_HOME, so DataDirectory lands under this temp root,
        // one per process id.
        var root = Path.Combine(Path.GetTempPath(), "solvitia-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }

    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolviTia");

    /// <summary>A fresh data directory and a provider whose reserve IP is this machine.</summary>
    public static ServiceProvider Fresh(Dictionary<string, string?>? extra = null, Action<IServiceCollection>? services = null)
    {
        if (Directory.Exists(DataDirectory))
        {
            Directory.Delete(DataDirectory, true);
        }

        return Build(extra, services);
    }

    /// <summary>A new provider over the same data directory, as a restarted program sees it.</summary>
    public static ServiceProvider Build(Dictionary<string, string?>? extra = null, Action<IServiceCollection>? services = null)
    {
        var values = new Dictionary<string, string?>
        {
            [StringTable.Text134() + ":FallbackApiIp"] = "127.0.0.1",
            [StringTable.Text134() + ":FallbackApiHost"] = FallbackApiHost,
            [StringTable.Text135() + ":AllowRuntimeDownload"] = "false",
        };
        // Extra entries replace the defaults by key, which lets a test turn downloads back on.
        foreach (var pair in extra ?? [])
        {
            values[pair.Key] = pair.Value;
        }

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var collection = new ServiceCollection().AddSolviTiaInfrastructure(configuration);
        // The callback runs after the program's registrations, so anything it adds is applied on
        // top of them.
        services?.Invoke(collection);
        return collection.BuildServiceProvider();
    }
}
