using System;
using System.Globalization;

namespace SolviTia.Core.Vless
{
    /// <summary>
    /// Reads a share link of the form <c>vless://uuid@host:port?query#name</c>.
    /// </summary>
    public static class VlessUriParser
    {
        private const string Scheme = "vless://";

        public static bool TryParse(string link, out VlessEndpoint? endpoint, out string? error)
        {
            endpoint = null;
            error = null;
            var text = link?.Trim() ?? "";
            if (!text.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                error = "Not a vless:// link.";
                return false;
            }

            text = text.Substring(Scheme.Length);
            string? name = null;
            var hash = text.IndexOf('#');
            if (hash >= 0)
            {
                name = Decode(text.Substring(hash + 1));
                text = text.Substring(0, hash);
            }

            string query = "";
            var question = text.IndexOf('?');
            if (question >= 0)
            {
                query = text.Substring(question + 1);
                text = text.Substring(0, question);
            }

            text = text.TrimEnd('/');
            var at = text.LastIndexOf('@');
            var uuid = at > 0 ? Decode(text.Substring(0, at)).Trim() : "";
            if (uuid.Length == 0)
            {
                error = "The link has no user id.";
                return false;
            }

            var hostPort = text.Substring(at + 1);
            string host;
            string portText;
            if (hostPort.StartsWith("[", StringComparison.Ordinal))
            {
                var close = hostPort.IndexOf(']');
                host = close > 0 ? hostPort.Substring(1, close - 1) : "";
                portText = close > 0 && close + 1 < hostPort.Length && hostPort[close + 1] == ':' ? hostPort.Substring(close + 2) : "";
            }
            else
            {
                var colon = hostPort.LastIndexOf(':');
                host = colon >= 0 ? hostPort.Substring(0, colon) : hostPort;
                portText = colon >= 0 ? hostPort.Substring(colon + 1) : "";
            }

            if (host.Length == 0)
            {
                error = "The link has no host.";
                return false;
            }

            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port < 1 || port > 65535)
            {
                error = "The link's port is missing or outside 1-65535.";
                return false;
            }

            var e = new VlessEndpoint { Host = host, Port = port, Uuid = uuid, Name = name };
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = eq >= 0 ? pair.Substring(0, eq) : pair;
                var value = eq >= 0 ? Decode(pair.Substring(eq + 1)) : "";
                switch (key)
                {
                    case "type": e.Type = value; break;
                    case "security": e.Security = value; break;
                    case "path": e.Path = value; break;
                    case "host": e.HostHeader = value; break;
                    case "sni": e.Sni = value; break;
                    case "alpn": e.Alpn = value; break;
                    case "flow": e.Flow = value; break;
                    case "mode": e.TransportMode = value; break;
                    case "serviceName": e.GrpcServiceName = value; break;
                    case "authority": e.GrpcAuthority = value; break;
                    case "fp": e.RealityFingerprint = value; break;
                    case "pbk": e.RealityPublicKey = value; break;
                    case "sid": e.RealityShortId = value; break;
                    case "spx": e.SpiderX = value; break;
                }
            }

            endpoint = e;
            return true;
        }

        private static string Decode(string value) => Uri.UnescapeDataString(value);
    }
}
