using System;
using System.Collections.Generic;
using SolviTia.Core.Api;

namespace SolviTia.Core.Services
{
    /// <summary>
    /// The ordered list of Marzban links that location rows and the engine both index.
    /// </summary>
    public static class MarzbanLinkResolver
    {
        public static IReadOnlyList<string> Resolve(MarzbanProtocolConfig? config)
        {
            var result = new List<string>();
            if (config is null)
            {
                return result;
            }

            var primary = config.PrimaryLink?.Trim();
            var hasPrimary = !string.IsNullOrEmpty(primary);
            var primaryLast = config.PrimaryLinkFallback == true;
            if (hasPrimary && !primaryLast)
            {
                result.Add(primary!);
            }

            foreach (var raw in config.Links ?? new List<string>())
            {
                var link = raw?.Trim();
                if (!string.IsNullOrEmpty(link) && !result.Contains(link) && !(hasPrimary && primaryLast && link == primary))
                {
                    result.Add(link);
                }
            }

            if (hasPrimary && primaryLast)
            {
                result.Add(primary!);
            }

            return result;
        }
    }
}
