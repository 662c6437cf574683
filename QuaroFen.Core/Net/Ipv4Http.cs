/*
 * Builds an HttpClient that connects only over IPv4: it resolves the host, takes the first IPv4
 * address in DNS order and opens a TCP socket to it. A request fails when DNS returns no IPv4
 * address.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace QuaroFen.Core.Net;

public static class Ipv4Http
{
    public static HttpClient Create(TimeSpan timeout)
    {
        // Connect over IPv4 only.
        // ConnectCallback owns the socket so a failed connect does not leak it.
        // SocketsHttpHandler is disposed when the client is disposed.
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (context, cancellationToken) =>
            {
                var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken);
                // Only the first IPv4 address is tried; other IPv4 addresses are not attempted if
                // that connect fails.
                var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                           ?? throw new HttpRequestException("IPv4 is required for download.");
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await socket.ConnectAsync(ipv4, context.DnsEndPoint.Port, cancellationToken);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // The NetworkStream takes ownership only once it exists, so a failed or
                    // cancelled connect must dispose the socket here.
                    socket.Dispose();
                    throw;
                }
            }
        };

        return new HttpClient(handler) { Timeout = timeout };
    }
}
