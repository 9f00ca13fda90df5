/*
 * Turns a VlessEndpoint or a bare port into an indented JSON config string by nesting string-keyed
 * dictionaries whose keys and fixed values all come from StringTable. Each public builder
 * assembles an inbound list and an outbound list and hands them to Serialize, which adds the log
 * level and one routing rule joining the given inbound tag to the given outbound tag. The two
 * endpoint-based builders share BuildStreamSettings and BuildOutbound, so transport and security
 * handling is the same whether the inbound is a port listener or the TUN inbound from
 * BuildTunInbound. Nothing is cached, and every call builds fresh objects.
 */
using Localization;

namespace App.Matching;

/// <summary>Builds the proxy engine's JSON config for a VLESS endpoint.</summary>
internal static class XrayConfigBuilder
{
    /// <summary>
    /// BuildStreamSettings runs first and throws InvalidOperationException for a Text049 endpoint
    /// without a public key, so no config string is produced in that case; port is written as
    /// given, with no range check.
    /// </summary>
    public static string BuildConfigWithPort(SolviTia.Core.Vless.VlessEndpoint e, int port, string logLevel = "warning")
    {
        var streamSettings = BuildStreamSettings(e);
        var outbound = BuildOutbound(e, streamSettings);
        var inbounds = new object[]
        {
            new Dictionary<string, object?>
            {
                // The routing rule built by Serialize lists Text007 as its only inbound tag, so
                // this Text006 value and the tag argument below must stay in step.
                [StringTable.Text006()] = StringTable.Text007(),
                [StringTable.Text008()] = StringTable.Text009(),
                [StringTable.Text010()] = port,
                [StringTable.Text011()] = StringTable.Text012(),
                [StringTable.Text013()] = new Dictionary<string, object?>
                {
                    [StringTable.Text014()] = true,
                },
            },
        };
        var outbounds = new object[] { outbound };
        // Text015 is passed as the outbound tag, matching the Text006 value that BuildOutbound
        // puts on the outbound.
        return Serialize(logLevel, inbounds, outbounds, StringTable.Text007(), StringTable.Text015());
    }

    /// <summary>
    /// Same outbound as BuildConfigWithPort, but the inbound is the dictionary from
    /// BuildTunInbound, whose Text006 value Text016 is passed as the rule's inbound tag.
    /// </summary>
    public static string BuildConfig(SolviTia.Core.Vless.VlessEndpoint e, string logLevel = "warning")
    {
        var streamSettings = BuildStreamSettings(e);
        var outbound = BuildOutbound(e, streamSettings);
        var outbounds = new object[] { outbound };
        return Serialize(logLevel, new object[] { BuildTunInbound() }, outbounds, StringTable.Text016(), StringTable.Text015());
    }

    /// <summary>
    /// Needs no endpoint: the outbound, still tagged Text015, forwards to one server entry whose
    /// Text018 is Text009 and whose Text010 is the given port, the same Text009 value and port key
    /// that BuildConfigWithPort writes into its listening inbound.
    /// </summary>
    public static string BuildLocalConfig(int port, string logLevel = "warning")
    {
        var outbound = new Dictionary<string, object?>
        {
            [StringTable.Text006()] = StringTable.Text015(),
            [StringTable.Text011()] = StringTable.Text012(),
            [StringTable.Text013()] = new Dictionary<string, object?>
            {
                [StringTable.Text017()] = new object[]
                {
                    new Dictionary<string, object?>
                    {
                        [StringTable.Text018()] = StringTable.Text009(),
                        [StringTable.Text010()] = port,
                    },
                },
            },
        };
        var outbounds = new object[] { outbound };
        return Serialize(logLevel, new object[] { BuildTunInbound() }, outbounds, StringTable.Text016(), StringTable.Text015());
    }

    /// <summary>
    /// Returns a new dictionary on each call; its Text010 port is 0 and its nested settings hold
    /// Text021 and the number 1500, all fixed.
    /// </summary>
    private static Dictionary<string, object?> BuildTunInbound()
    {
        return new Dictionary<string, object?>
        {
            [StringTable.Text006()] = StringTable.Text016(),
            [StringTable.Text010()] = 0,
            [StringTable.Text011()] = StringTable.Text019(),
            [StringTable.Text013()] = new Dictionary<string, object?>
            {
                [StringTable.Text020()] = StringTable.Text021(),
                [StringTable.Text022()] = 1500,
            },
        };
    }

    /// <summary>
    /// Wraps the endpoint in one server entry under Text024: host and port come straight from the
    /// endpoint, with one user from BuildVnextUser, and the prebuilt streamSettings go in under
    /// Text026.
    /// </summary>
    private static Dictionary<string, object?> BuildOutbound(SolviTia.Core.Vless.VlessEndpoint e, Dictionary<string, object?> streamSettings)
    {
        return new Dictionary<string, object?>
        {
            [StringTable.Text006()] = StringTable.Text015(),
            [StringTable.Text011()] = StringTable.Text023(),
            [StringTable.Text013()] = new Dictionary<string, object?>
            {
                [StringTable.Text024()] = new object[]
                {
                    new Dictionary<string, object?>
                    {
                        [StringTable.Text018()] = e.Host,
                        [StringTable.Text010()] = e.Port,
                        [StringTable.Text025()] = new object[] { BuildVnextUser(e) },
                    },
                },
            },
            [StringTable.Text026()] = streamSettings,
        };
    }

    /// <summary>
    /// Dictionary keys are written as given and object-typed values by their runtime type, so
    /// nested dictionaries and arrays become JSON objects and arrays. The routing section holds
    /// exactly one rule, mapping the single inboundTag to outboundTag.
    /// </summary>
    private static string Serialize(string logLevel, object[] inbounds, object[] outbounds, string inboundTag, string outboundTag)
    {
        var root = new Dictionary<string, object?>
        {
            [StringTable.Text027()] = new Dictionary<string, object?>
            {
                [StringTable.Text028()] = logLevel,
            },
            [StringTable.Text029()] = inbounds,
            [StringTable.Text030()] = outbounds,
            [StringTable.Text031()] = new Dictionary<string, object?>
            {
                [StringTable.Text032()] = StringTable.Text033(),
                [StringTable.Text034()] = new object[]
                {
                    new Dictionary<string, object?>
                    {
                        [StringTable.Text035()] = StringTable.Text036(),
                        [StringTable.Text037()] = new[] { inboundTag },
                        [StringTable.Text038()] = outboundTag,
                    },
                },
            },
        };
        return System.Text.Json.JsonSerializer.Serialize(root, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    private static Dictionary<string, object?> BuildVnextUser(SolviTia.Core.Vless.VlessEndpoint e)
    {
        var vnextUser = new Dictionary<string, object?>
        {
            [StringTable.Text039()] = e.Uuid,
            [StringTable.Text040()] = StringTable.Text041(),
        };
        // Text042 is added only when Flow has non-blank text, and then trimmed; a null, empty or
        // all-space Flow leaves the key out rather than writing an empty value.
        if (!string.IsNullOrWhiteSpace(e.Flow))
        {
            vnextUser[StringTable.Text042()] = e.Flow.Trim();
        }

        return vnextUser;
    }

    private static Dictionary<string, object?> BuildStreamSettings(SolviTia.Core.Vless.VlessEndpoint e)
    {
        // Null Security or Type fall back to Text041 and Text043 before lowercasing, so the
        // comparisons below ignore case; a Type equal to Text044 is rewritten to Text045 and then
        // takes the Text045 branch.
        var security = (e.Security ?? StringTable.Text041()).ToLowerInvariant();
        var rawType = (e.Type ?? StringTable.Text043()).ToLowerInvariant();
        var network = rawType == StringTable.Text044() ? StringTable.Text045() : rawType;
        // Any security other than Text048 or Text049 is written as Text041 and gets no security
        // block below. network is written as computed, so an unrecognised transport passes through
        // with no per-transport block.
        var streamSettings = new Dictionary<string, object?>
        {
            [StringTable.Text046()] = network,
            [StringTable.Text047()] = security == StringTable.Text048() || security == StringTable.Text049() ? security : StringTable.Text041(),
        };

        // The header uses HostHeader, else Host; ?? only replaces null, so an empty HostHeader is
        // kept as an empty string.
        if (network == StringTable.Text050())
        {
            streamSettings[StringTable.Text051()] = new Dictionary<string, object?>
            {
                [StringTable.Text052()] = e.Path ?? StringTable.Text053(),
                [StringTable.Text054()] = new Dictionary<string, object?> { [StringTable.Text055()] = e.HostHeader ?? e.Host },
            };
        }

        if (network == StringTable.Text056())
        {
            // grpcMulti is true only when TransportMode equals Text057 ignoring case; null or any
            // other mode gives false. A null GrpcServiceName falls back to Text059, and Text061 is
            // fixed at 60.
            var grpcMulti = string.Equals(e.TransportMode, StringTable.Text057(), StringComparison.OrdinalIgnoreCase);
            var grpcSettings = new Dictionary<string, object?>
            {
                [StringTable.Text058()] = e.GrpcServiceName ?? StringTable.Text059(),
                [StringTable.Text060()] = grpcMulti,
                [StringTable.Text061()] = 60,
            };
            if (!string.IsNullOrWhiteSpace(e.GrpcAuthority))
            {
                grpcSettings[StringTable.Text062()] = e.GrpcAuthority.Trim();
            }

            streamSettings[StringTable.Text063()] = grpcSettings;
        }

        // This branch and the Text045 branch pick the host from HostHeader, then Sni, then Host,
        // taking the first that is not null.
        if (network == StringTable.Text064())
        {
            streamSettings[StringTable.Text065()] = new Dictionary<string, object?>
            {
                [StringTable.Text066()] = e.HostHeader ?? e.Sni ?? e.Host,
                [StringTable.Text052()] = e.Path ?? StringTable.Text053(),
            };
        }

        if (network == StringTable.Text045())
        {
            // A null or blank TransportMode becomes Text067; any other value is trimmed and passed
            // on unchecked, so " m1 " becomes "m1".
            var xhttpMode = string.IsNullOrWhiteSpace(e.TransportMode) ? StringTable.Text067() : e.TransportMode.Trim();
            streamSettings[StringTable.Text068()] = new Dictionary<string, object?>
            {
                [StringTable.Text066()] = e.HostHeader ?? e.Sni ?? e.Host,
                [StringTable.Text052()] = e.Path ?? StringTable.Text053(),
                [StringTable.Text069()] = xhttpMode,
            };
        }

        if (security == StringTable.Text048())
        {
            // The TLS block uses Sni, falling back to Host, and takes Text072 from
            // RealityFingerprint only when that is non-blank.
            var tlsSettings = new Dictionary<string, object?>
            {
                [StringTable.Text070()] = e.Sni ?? e.Host,
                [StringTable.Text071()] = false,
            };
            if (!string.IsNullOrWhiteSpace(e.RealityFingerprint))
            {
                tlsSettings[StringTable.Text072()] = e.RealityFingerprint.Trim();
            }

            if (!string.IsNullOrWhiteSpace(e.Alpn))
            {
                // Alpn is a comma list: " h2 , ,x " splits with trimming and empty removal into
                // ["h2", "x"]; a value like " , " is not blank yet yields no entries, so the
                // Text073 key is left out.
                var alpnList = e.Alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (alpnList.Length > 0)
                {
                    tlsSettings[StringTable.Text073()] = alpnList;
                }
            }

            streamSettings[StringTable.Text074()] = tlsSettings;
        }

        if (security == StringTable.Text049())
        {
            var publicKey = e.RealityPublicKey?.Trim();
            // Null, empty or whitespace-only keys throw before any Text077 block is added, so the
            // caller gets an exception instead of a partial config.
            if (string.IsNullOrEmpty(publicKey))
            {
                throw new InvalidOperationException(StringTable.Text075());
            }

            // A null shortId becomes Text059, but an empty or all-space value stays as an empty
            // string after Trim; a blank fingerprint becomes Text076.
            var shortId = e.RealityShortId?.Trim() ?? StringTable.Text059();
            var fingerprint = string.IsNullOrWhiteSpace(e.RealityFingerprint) ? StringTable.Text076() : e.RealityFingerprint.Trim();
            var spiderX = string.IsNullOrWhiteSpace(e.SpiderX) ? StringTable.Text053() : e.SpiderX.Trim();
            // spiderX defaults to Text053 when blank; any other value not starting with '/' gets
            // Text053 prepended, so " abc " becomes Text053 followed by "abc", while "/abc" is
            // kept as is.
            if (spiderX.Length > 0 && spiderX[0] != '/')
            {
                spiderX = StringTable.Text053() + spiderX;
            }

            streamSettings[StringTable.Text077()] = new Dictionary<string, object?>
            {
                [StringTable.Text078()] = false,
                [StringTable.Text072()] = fingerprint,
                [StringTable.Text070()] = e.Sni ?? e.Host,
                [StringTable.Text079()] = publicKey,
                [StringTable.Text080()] = shortId,
                [StringTable.Text081()] = spiderX,
            };
        }

        return streamSettings;
    }
}
