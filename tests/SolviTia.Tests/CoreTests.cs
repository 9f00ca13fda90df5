/*
 * Unit tests for pure parsing and selection logic: reading VLESS links into their parts, ordering
 * Marzban link lists, and choosing which protocol to try first and in what order. Each test builds
 * its input inline and needs no services or data directory.
 */
using SolviTia.Core;
using SolviTia.Core.Api;
using SolviTia.Core.Services;
using SolviTia.Core.Vless;

namespace SolviTia.Tests;

public sealed class VlessUriParserTests
{
    [Fact]
    public void FullLinkReadsEveryKeyPercentDecoded()
    {
        // Each query key maps to its own property, with %2F, %2C and %20 decoded to '/', ',' and a
        // space; the fragment becomes the entry's name.
        var link = "vless://0b9f-uuid@edge.example.org:8443?type=grpc&security=reality&path=%2Fws&host=cdn.example.org"
            + "&sni=sni.example.org&alpn=h2%2Chttp%2F1.1&flow=xtls-rprx-vision&mode=multi&serviceName=svc&authority=auth.example.org"
            + "&fp=chrome&pbk=PUBKEY&sid=ab12&spx=%2Fspider#Frankfurt%20DE";

        Assert.True(VlessUriParser.TryParse(link, out var e, out var error), error);
        Assert.NotNull(e);
        Assert.Equal(("edge.example.org", 8443, "0b9f-uuid", "Frankfurt DE"), (e.Host, e.Port, e.Uuid, e.Name));
        Assert.Equal(("grpc", "reality", "/ws", "cdn.example.org", "sni.example.org"), (e.Type, e.Security, e.Path, e.HostHeader, e.Sni));
        Assert.Equal(("h2,http/1.1", "xtls-rprx-vision", "multi", "svc", "auth.example.org"), (e.Alpn, e.Flow, e.TransportMode, e.GrpcServiceName, e.GrpcAuthority));
        Assert.Equal(("chrome", "PUBKEY", "ab12", "/spider"), (e.RealityFingerprint, e.RealityPublicKey, e.RealityShortId, e.SpiderX));
    }

    [Fact]
    public void BracketedIpv6HostIsRead()
    {
        // The brackets around an IPv6 literal are stripped, so Host holds the bare address.
        Assert.True(VlessUriParser.TryParse("vless://id@[2001:db8::1]:443?security=tls", out var e, out _));
        Assert.Equal(("2001:db8::1", 443, "tls"), (e!.Host, e.Port, e.Security));
    }

    /// <summary>
    /// Each case breaks one rule: the scheme must be vless, user id and host must be non-empty, and
    /// the port must be present and no larger than 65535. The expected reason is matched as a
    /// case-insensitive substring of the error.
    /// </summary>
    [Theory]
    [InlineData("vmess://id@host:443", "vless")]
    [InlineData("vless://@host:443", "user id")]
    [InlineData("vless://id@:443", "host")]
    [InlineData("vless://id@host:70000", "port")]
    [InlineData("vless://id@host", "port")]
    public void BadLinkGivesItsReason(string link, string reason)
    {
        Assert.False(VlessUriParser.TryParse(link, out var e, out var error));
        Assert.Null(e);
        Assert.Contains(reason, error, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class MarzbanLinkResolverTests
{
    [Fact]
    public void PrimaryComesFirstAndLinksAreTrimmedWithoutBlanksOrRepeats()
    {
        // Trace: the primary is trimmed and put first and the blank entry is dropped. The trimmed
        // repeats of the primary and of h:2 are skipped, leaving p, a, b in first-seen order.
        var links = MarzbanLinkResolver.Resolve(new MarzbanProtocolConfig
        {
            PrimaryLink = " vless://p@h:1 ",
            Links = ["vless://a@h:2", " ", "vless://p@h:1", " vless://a@h:2", "vless://b@h:3"],
        });

        Assert.Equal(["vless://p@h:1", "vless://a@h:2", "vless://b@h:3"], links);
    }

    [Fact]
    public void FallbackFlagPutsPrimaryLastOnlyOnce()
    {
        // With the fallback flag set, the primary moves to the end, and its copy in Links is not
        // added a second time.
        var links = MarzbanLinkResolver.Resolve(new MarzbanProtocolConfig
        {
            PrimaryLink = "vless://p@h:1",
            PrimaryLinkFallback = true,
            Links = ["vless://p@h:1", "vless://a@h:2"],
        });

        Assert.Equal(["vless://a@h:2", "vless://p@h:1"], links);
    }
}

public sealed class ConfigProtocolResolverTests
{
    /// <summary>
    /// Holds one usable link and one usable node, so both protocols qualify unless a test changes
    /// that.
    /// </summary>
    private static ConfigResponse Both(string? defaultProtocol = null, List<string>? available = null) => new()
    {
        DefaultProtocol = defaultProtocol,
        AvailableProtocols = available,
        Configs = new ConfigsBlock
        {
            Marzban = new MarzbanProtocolConfig { Links = ["vless://id@h:443"] },
            Custom = new CustomProtocolConfig { Nodes = [new CustomNode { Host = "n", Port = 1 }] },
        },
    };

    [Fact]
    public void UsablePreferenceWinsIgnoringCaseAndLeadsTheTrySequence()
    {
        // The preference custom beats the config default marzban, and the try sequence starts with
        // the chosen protocol and then adds the other.
        var cfg = Both("marzban");
        var primary = ConfigProtocolResolver.ResolvePrimaryProtocol(cfg, "custom");

        Assert.Equal(ProtocolType.Custom, primary);
        Assert.Equal([ProtocolType.Custom, ProtocolType.Marzban], ConfigProtocolResolver.BuildTrySequence(cfg, primary));
    }

    [Fact]
    public void DefaultFromProtocolSelectionAppliesWhenPreferenceIsUnusable()
    {
        var cfg = Both();
        // A Links list with only a blank entry makes Marzban unusable, so the preference is
        // skipped and ProtocolSelection's default applies, matched regardless of case.
        cfg.Configs!.Marzban = new MarzbanProtocolConfig { Links = [" "] };
        cfg.ProtocolSelection = new ProtocolSelectionBlock { DefaultProtocol = "Custom" };
        Assert.Equal(ProtocolType.Custom, ConfigProtocolResolver.ResolvePrimaryProtocol(cfg, "marzban"));

        cfg = Both();
        cfg.ProtocolSelection = new ProtocolSelectionBlock { DefaultProtocol = "Custom" };
        Assert.Equal(ProtocolType.Custom, ConfigProtocolResolver.ResolvePrimaryProtocol(cfg, null));
    }

    [Fact]
    public void ProtocolMissingFromAvailableProtocolsIsNotUsed()
    {
        // AvailableProtocols acts as a filter: custom is dropped even though it is both preferred
        // and the default, and BuildTrySequence drops it even when passed as the primary.
        var cfg = Both("custom", ["marzban"]);

        Assert.Equal(ProtocolType.Marzban, ConfigProtocolResolver.ResolvePrimaryProtocol(cfg, "custom"));
        Assert.Equal([ProtocolType.Marzban], ConfigProtocolResolver.BuildTrySequence(cfg, ProtocolType.Custom));
    }

    [Fact]
    public void NothingUsableGivesNullAndAnEmptySequence()
    {
        // An empty node list makes Custom unusable, and Marzban is absent, so neither protocol
        // qualifies.
        var cfg = new ConfigResponse { Configs = new ConfigsBlock { Custom = new CustomProtocolConfig { Nodes = [] } } };

        Assert.Null(ConfigProtocolResolver.ResolvePrimaryProtocol(cfg, "custom"));
        Assert.Empty(ConfigProtocolResolver.BuildTrySequence(cfg, null));
    }
}
