/*
 * Checks that infrastructure services keep their state across a restart by writing through one
 * provider and reading through a second one built over the same data directory. It covers user
 * settings, the protected token and password stores, the device fingerprint, the config cache and
 * the locator for the core executable.
 */
using Microsoft.Extensions.DependencyInjection;
using SolviTia.Core.Api;
using SolviTia.Core.Services;
using SolviTia.Infrastructure.Tunnel;

namespace SolviTia.Tests;

public sealed class InfrastructureServiceTests
{
    [Fact]
    public void SettingsSurviveSaveAndANewLoad()
    {
        using (var sp = TestServices.Fresh())
        {
            var settings = sp.GetRequiredService<IUserSettings>();
            // Pins the defaults that a fresh data directory yields before anything is saved.
            Assert.Equal((true, 30, "", "SystemProxy"), (settings.RememberLogin, settings.ConfigPollMinutes, settings.PreferredProtocol, settings.VpnTrafficMode));
            settings.SavedLogin = "alice";
            settings.RememberLogin = false;
            settings.SelectedNodeIndexCustom = 2;
            settings.VpnAppExePaths.Add(@"C:\apps\a.exe");
            settings.Save();
        }

        // Save wrote to disk, so a provider built afterwards over the same directory sees every
        // change, including the added list entry.
        using var again = TestServices.Build();
        var loaded = again.GetRequiredService<IUserSettings>();
        Assert.Equal(("alice", false, 2), (loaded.SavedLogin, loaded.RememberLogin, loaded.SelectedNodeIndexCustom));
        Assert.Equal([@"C:\apps\a.exe"], loaded.VpnAppExePaths);
    }

    [Fact]
    public async Task SecureStoresKeepAValueAndClearItOnNull()
    {
        using var sp = TestServices.Fresh();
        var tokens = sp.GetRequiredService<ISecureTokenStore>();
        var passwords = sp.GetRequiredService<ISecureSessionPasswordStore>();

        await tokens.SetAccessTokenAsync("token-1");
        await passwords.SetPasswordAsync("pa55");
        // A second provider reads both values back, so they are persisted and not only held in
        // memory.
        using (var again = TestServices.Build())
        {
            Assert.Equal("token-1", await again.GetRequiredService<ISecureTokenStore>().GetAccessTokenAsync());
            Assert.Equal("pa55", await again.GetRequiredService<ISecureSessionPasswordStore>().GetPasswordAsync());
        }

        // Nothing readable is left on disk.
        Assert.DoesNotContain(Directory.GetFiles(TestServices.DataDirectory), f => File.ReadAllText(f).Contains("pa55"));

        // Null clears the stored value, after which both getters return null.
        await tokens.SetAccessTokenAsync(null);
        await passwords.SetPasswordAsync(null);
        Assert.Null(await tokens.GetAccessTokenAsync());
        Assert.Null(await passwords.GetPasswordAsync());
    }

    [Fact]
    public void FingerprintIsTheSameFromANewProvider()
    {
        string first;
        using (var sp = TestServices.Fresh())
        {
            first = sp.GetRequiredService<IFingerprintProvider>().Fingerprint;
        }

        using var again = TestServices.Build();
        // The fingerprint is 64 lowercase hex characters, and a restarted provider reads back the
        // same value.
        Assert.Matches("^[0-9a-f]{64}$", first);
        Assert.Equal(first, again.GetRequiredService<IFingerprintProvider>().Fingerprint);
    }

    [Fact]
    public void ConfigCacheGivesTheLastReplyToANewStoreAndForgetsItAfterNull()
    {
        using (var sp = TestServices.Fresh())
        {
            // Only RawJson is set; the new store's parsed port 7 shows the cache keeps the raw
            // reply and rebuilds the typed config from it.
            sp.GetRequiredService<IConfigStore>().SetLastConfig(new ConfigResponse
            {
                RawJson = """{"config_schema_version":"2","configs":{"custom":{"token":"t","nodes":[{"host":"n","port":7}]}}}""",
            });
        }

        using (var again = TestServices.Build())
        {
            var store = again.GetRequiredService<IConfigStore>();
            Assert.Equal(7, store.LastConfig?.Configs?.Custom?.Nodes?[0].Port);
            store.SetLastConfig(null);
            Assert.Null(store.LastConfig);
        }

        // A third provider also sees null, so clearing removed the cached reply from disk as well.
        using var third = TestServices.Build();
        Assert.Null(third.GetRequiredService<IConfigStore>().LastConfig);
    }

    [Fact]
    public void LocatorTakesTheOverrideAndThrowsWhenTheFileIsMissing()
    {
        using var sp = TestServices.Fresh();
        var settings = sp.GetRequiredService<IUserSettings>();
        var locator = sp.GetRequiredService<ITunnelBinaryLocator>();
        // A fresh directory holds no core and TestServices turns downloads off, so resolution
        // fails.
        Assert.Throws<FileNotFoundException>(() => locator.ResolveXrayExecutablePath());

        var xray = Path.Combine(TestServices.DataDirectory, "custom", "xray.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(xray)!);
        File.WriteAllText(xray, "");
        settings.XrayExecutablePathOverride = xray;
        Assert.Equal(xray, locator.ResolveXrayExecutablePath());
        // The DLL is looked for beside the given core path, and the new custom folder has none.
        Assert.Throws<FileNotFoundException>(() => locator.ResolveWintunDllPath(xray));

        // An override naming a missing file throws rather than falling back to another location.
        settings.XrayExecutablePathOverride = xray + ".gone";
        Assert.Throws<FileNotFoundException>(() => locator.ResolveXrayExecutablePath());
    }
}
