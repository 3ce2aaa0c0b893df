// Shared by the stand-ins for the RenbeTo, MNB and NAV Online Számla servers: an HttpListener on 127.0.0.1 (linked into each project).
using System.Net;
using System.Net.Sockets;

internal static class Loopback
{
    /// <summary>
    /// Port 0 picks a free port. Requests are handed to <paramref name="handle"/> one at a time; returns the base address.
    /// </summary>
    internal static string Serve(HttpListener listener, int port, Action<HttpListenerContext> handle)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var address = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(address);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                handle(context);
            }
        });
        return address;
    }
}
