using SolviTia.Core.Api;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Tunnel;

/// <summary>
/// The Marzban link and custom node a start context selects; a saved index outside a shorter
/// list takes the first entry.
/// </summary>
internal static class TunnelSelection
{
    public static string? MarzbanLink(TunnelStartContext ctx)
    {
        var links = MarzbanLinkResolver.Resolve(ctx.Config.Configs?.Marzban);
        return links.Count == 0 ? null : links[InRange(ctx.MarzbanNodeIndex, links.Count)];
    }

    public static CustomNode? CustomNode(TunnelStartContext ctx)
    {
        var nodes = ctx.Config.Configs?.Custom?.Nodes;
        return nodes is null || nodes.Count == 0 ? null : nodes[InRange(ctx.CustomNodeIndex, nodes.Count)];
    }

    private static int InRange(int index, int count) => index >= 0 && index < count ? index : 0;
}
