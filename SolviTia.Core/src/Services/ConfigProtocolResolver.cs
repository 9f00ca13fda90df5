using System;
using System.Collections.Generic;
using System.Linq;
using SolviTia.Core.Api;

namespace SolviTia.Core.Services
{
    /// <summary>
    /// Picks the protocol to connect with and the order to try the others in.
    /// </summary>
    public static class ConfigProtocolResolver
    {
        public static ProtocolType? ResolvePrimaryProtocol(ConfigResponse cfg, string? preferred)
        {
            var usable = UsableProtocols(cfg);
            if (TryParse(preferred, out var p) && usable.Contains(p))
            {
                return p;
            }

            var fallback = cfg.DefaultProtocol ?? cfg.ProtocolSelection?.DefaultProtocol;
            if (TryParse(fallback, out var d) && usable.Contains(d))
            {
                return d;
            }

            return usable.Count > 0 ? usable[0] : null;
        }

        public static IReadOnlyList<ProtocolType> BuildTrySequence(ConfigResponse cfg, ProtocolType? primary)
        {
            var usable = UsableProtocols(cfg);
            var sequence = new List<ProtocolType>();
            if (primary is ProtocolType first && usable.Contains(first))
            {
                sequence.Add(first);
            }

            sequence.AddRange(usable.Where(u => !sequence.Contains(u)));
            return sequence;
        }

        private static List<ProtocolType> UsableProtocols(ConfigResponse cfg)
        {
            var listed = cfg.AvailableProtocols ?? cfg.ProtocolSelection?.AvailableProtocols;
            var usable = new List<ProtocolType>();
            foreach (ProtocolType protocol in Enum.GetValues(typeof(ProtocolType)))
            {
                var hasBlock = protocol switch
                {
                    ProtocolType.Marzban => MarzbanLinkResolver.Resolve(cfg.Configs?.Marzban).Count > 0,
                    ProtocolType.Custom => cfg.Configs?.Custom?.Nodes?.Count > 0,
                    _ => false,
                };
                var isListed = listed is null || listed.Any(name => TryParse(name, out var l) && l == protocol);
                if (hasBlock && isListed)
                {
                    usable.Add(protocol);
                }
            }

            return usable;
        }

        private static bool TryParse(string? name, out ProtocolType protocol)
        {
            protocol = default;
            return !string.IsNullOrWhiteSpace(name)
                && !int.TryParse(name, out _)
                && Enum.TryParse(name.Trim(), true, out protocol);
        }
    }
}
