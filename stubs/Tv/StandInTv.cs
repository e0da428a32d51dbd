// Stand-in for a TV that announces itself with SSDP (DIAL): it answers M-SEARCH on the multicast group with a
// unicast answer from its own address and serves its device description over HTTP there. It sends multicast
// replies to the searcher only; run it only inside tests/run's network namespace, never on this machine's interfaces.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxvoVik.StandIn;

public sealed class StandInTv : IDisposable
{
    const string Dial = "urn:dial-multiscreen-org:service:dial:1";
    static readonly IPAddress group = IPAddress.Parse("239.255.255.250");
    readonly UdpClient ssdp = new();
    readonly TcpListener description;
    readonly CancellationTokenSource stop = new();
    readonly string usn = "uuid:" + Guid.NewGuid() + "::" + Dial;

    public IPAddress Address { get; }
    public string Name { get; }
    public string Location => $"http://{Address}:{((IPEndPoint)description.LocalEndpoint).Port}/dd.xml";

    public StandInTv(IPAddress address, string name)
    {
        Address = address;
        Name = name;
        description = new TcpListener(address, 0);
        description.Start();
        ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
        ssdp.JoinMulticastGroup(group, IPAddress.Loopback);
        _ = Answer();
        _ = Describe();
    }

    async Task Answer()
    {
        using var reply = new UdpClient(new IPEndPoint(Address, 0));
        while (!stop.IsCancellationRequested)
        {
            var search = await ssdp.ReceiveAsync(stop.Token);
            var text = Encoding.ASCII.GetString(search.Buffer);
            if (!text.StartsWith("M-SEARCH", StringComparison.Ordinal) || !text.Contains(Dial, StringComparison.Ordinal)) continue;
            var answer = $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: {Location}\r\nST: {Dial}\r\nUSN: {usn}\r\n\r\n";
            // Twice, as SSDP devices do over UDP; the searcher keeps one per USN.
            for (var i = 0; i < 2; i++) await reply.SendAsync(Encoding.ASCII.GetBytes(answer), search.RemoteEndPoint);
        }
    }

    async Task Describe()
    {
        while (!stop.IsCancellationRequested)
        {
            using var client = await description.AcceptTcpClientAsync(stop.Token);
            var stream = client.GetStream();
            var request = new byte[4096];
            await stream.ReadAsync(request, stop.Token);
            var xml = $"<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:dial-multiscreen-org:device:dial:1</deviceType><friendlyName>{Name}</friendlyName></device></root>";
            var body = Encoding.UTF8.GetBytes(xml);
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"), stop.Token);
            await stream.WriteAsync(body, stop.Token);
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        ssdp.Dispose();
        description.Stop();
    }
}
