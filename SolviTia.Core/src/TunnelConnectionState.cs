/*
 * Tunnel lifecycle states, including transitional Connecting and Disconnecting and a separate
 * Error state.
 */
namespace SolviTia.Core
{
    public enum TunnelConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error
    }
}
