/*
 * Times a TCP connect to a host and port and returns the elapsed milliseconds. It returns null for
 * a blank host, a non-positive port, a timeout, caller cancellation or any connect failure.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace SolviTia.App.Services;

public static class TcpLatency
{
    public static async Task<int?> MeasureAsync(string host, int port, int timeoutMs = 3500, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(host) || port <= 0)
        {
            return null;
        }

        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source ends the connect after timeoutMs even if the caller's token never
            // fires; the default is 3500 ms.
            cts.CancelAfter(timeoutMs);
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return (int)sw.ElapsedMilliseconds;
        }
        catch
        {
            return null;
        }
    }
}
