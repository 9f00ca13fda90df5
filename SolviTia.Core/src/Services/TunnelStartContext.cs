using SolviTia.Core.Api;

namespace SolviTia.Core.Services
{
    /// <summary>
    /// The config to connect with and the node chosen for each protocol.
    /// </summary>
    public sealed class TunnelStartContext
    {
        public ConfigResponse Config { get; set; } = new ConfigResponse();
        public int MarzbanNodeIndex { get; set; }
        public int CustomNodeIndex { get; set; }
    }
}
