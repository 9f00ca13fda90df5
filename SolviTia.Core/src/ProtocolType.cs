/*
 * Names the two protocol configurations, Marzban and Custom, that the config response can carry.
 */
namespace SolviTia.Core
{
    public enum ProtocolType
    {
        Marzban,
        Custom
    }
}
