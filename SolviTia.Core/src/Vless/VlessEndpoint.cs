namespace SolviTia.Core.Vless
{
    /// <summary>
    /// One VLESS server as a share link describes it.
    /// </summary>
    public sealed class VlessEndpoint
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public string Uuid { get; set; } = "";
        public string? Name { get; set; }
        public string? Flow { get; set; }
        public string? Security { get; set; }
        public string? Type { get; set; }
        public string? Path { get; set; }
        public string? HostHeader { get; set; }
        public string? Sni { get; set; }
        public string? Alpn { get; set; }
        public string? TransportMode { get; set; }
        public string? GrpcServiceName { get; set; }
        public string? GrpcAuthority { get; set; }
        public string? RealityFingerprint { get; set; }
        public string? RealityPublicKey { get; set; }
        public string? RealityShortId { get; set; }
        public string? SpiderX { get; set; }
    }
}
