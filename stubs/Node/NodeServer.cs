// Stand-in for the IxvoVik central site and the person's IxvoVik nodes (servers that cannot be had here).
// HTTPS on 127.0.0.1 only with the committed self-signed certificate, and a CONNECT proxy on 127.0.0.1 that
// tunnels every host:443 to it, so the app's fixed https addresses reach it through HTTPS_PROXY and SSL_CERT_FILE.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace IxvoVik.StandIn;

public sealed class NodeServer : IAsyncDisposable
{
    public const string Central = "ixvovik.com";
    readonly WebApplication web;
    readonly TcpListener proxy;
    readonly CancellationTokenSource stop = new();
    readonly ConcurrentDictionary<TcpClient, string> tunnels = new();

    public ConcurrentDictionary<string, Node> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int HttpsPort { get; private set; }
    public int ProxyPort => ((IPEndPoint)proxy.LocalEndpoint).Port;
    /// <summary>The central sign-in page says that discovery is unavailable.</summary>
    public bool DiscoveryUnavailable { get; set; }

    NodeServer(int httpsPort, int proxyPort)
    {
        var folder = AppContext.BaseDirectory;
        using var pem = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "cert.pem"), Path.Combine(folder, "key.pem"));
        var certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pfx), null);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate)));
        web = builder.Build();
        web.Run(Serve);
        proxy = new TcpListener(IPAddress.Loopback, proxyPort);
    }

    public static async Task<NodeServer> StartAsync(int httpsPort = 0, int proxyPort = 0)
    {
        var server = new NodeServer(httpsPort, proxyPort);
        await server.web.StartAsync();
        server.HttpsPort = new Uri(server.web.Urls.First()).Port;
        server.proxy.Start();
        _ = server.Accept();
        return server;
    }

    /// <summary>A new node with its own host and key; it lists the server's other nodes as its peers.</summary>
    public Node AddNode(string name = "Home node")
    {
        var node = new Node(this, name);
        Nodes[node.Host] = node;
        return node;
    }

    Task Serve(HttpContext context)
    {
        var host = context.Request.Host.Host;
        if (Nodes.TryGetValue(host, out var node)) return node.Serve(context);
        if (host is Central or "www." + Central) return ServeCentral(context);
        context.Response.StatusCode = 404;
        return Task.CompletedTask;
    }

    Task ServeCentral(HttpContext context) => context.Request.Path.Value?.ToLowerInvariant() switch
    {
        "/account/login" => Page(context, "IxvoVik sign-in",
            "<h1>Sign in to IxvoVik</h1><form method=post><input name=username><input name=password type=password></form>" +
            (DiscoveryUnavailable ? "<p data-mobile-discovery-unavailable>Node discovery is unavailable right now.</p>" : "")),
        "/nodes" => Page(context, "Your nodes", "<h1>Your nodes</h1>" + string.Concat(Nodes.Values.Select(n => $"<a href='{n.Origin}/'>{n.Name}</a>"))),
        "/account/centralhandoff" => Page(context, "Handoff", "<h1>Handing off to your node</h1>"),
        _ => NotFound(context),
    };

    internal static Task Page(HttpContext context, string title, string body)
    {
        context.Response.ContentType = "text/html; charset=utf-8";
        return context.Response.WriteAsync($"<!doctype html><html><head><title>{title}</title></head><body>{body}</body></html>");
    }

    internal static Task NotFound(HttpContext context)
    {
        context.Response.StatusCode = 404;
        return Task.CompletedTask;
    }

    /// <summary>The CONNECT proxy: a tunnel from any IxvoVik host:443 to the HTTPS port; an unreachable node gets nothing.</summary>
    async Task Accept()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await proxy.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            _ = Tunnel(client);
        }
    }

    async Task Tunnel(TcpClient client)
    {
        using var accepted = client;
        var stream = client.GetStream();
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 8192 && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
        var request = head.ToString().Split(' ');
        var host = request.Length > 1 && request[0] == "CONNECT" ? request[1].Split(':')[0] : "";
        var known = host is Central or "www." + Central || Nodes.TryGetValue(host, out var node) && !node.Unreachable;
        // A refused CONNECT gets no status line in this stub; the connection is simply closed.
        // That covers a request that is not CONNECT, a host that is neither the central site nor a
        // known node, a node marked unreachable, and a port other than 443. An HTTP proxy normally
        // answers such a request with an error status.
        if (!known || !request[1].EndsWith(":443")) return;
        tunnels[client] = host;
        using var upstream = new TcpClient();
        await upstream.ConnectAsync(IPAddress.Loopback, HttpsPort);
        await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
        var there = upstream.GetStream();
        await Task.WhenAny(stream.CopyToAsync(there), there.CopyToAsync(stream));
        tunnels.TryRemove(client, out _);
    }

    /// <summary>Closes the open tunnels to a host, as a network that drops it would.</summary>
    internal void Cut(string host)
    {
        foreach (var (client, to) in tunnels)
            if (to == host) client.Close();
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        proxy.Stop();
        await web.DisposeAsync();
    }
}
