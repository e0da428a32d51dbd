using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace BranoNex;

/// <summary>
/// A TV that announced itself on the phone's network: its name, its address and where its device
/// description is.
/// </summary>
public sealed record PhoneTv(string Name, string Address, string Location);

/// <summary>
/// Searches the phone's local network for TVs that announce DIAL over SSDP.
/// </summary>
public static class PhoneTvDiscovery
{
    const string SearchTarget = "urn:dial-multiscreen-org:service:dial:1";
    static readonly IPEndPoint ssdp = new(IPAddress.Parse("239.255.255.250"), 1900);
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(3) };

    public static async Task<PhoneTv[]> Scan(CancellationToken cancellation)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var search = $"M-SEARCH * HTTP/1.1\r\nHOST: {ssdp}\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: {SearchTarget}\r\n\r\n";
        await udp.SendAsync(Encoding.ASCII.GetBytes(search), ssdp, cancellation);
        // Answers are collected for a few seconds, one per device (by USN).
        var answers = new Dictionary<string, (string Location, string Address)>();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        window.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            while (true)
            {
                var answer = await udp.ReceiveAsync(window.Token);
                var headers = Encoding.ASCII.GetString(answer.Buffer).Split("\r\n")
                    .Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2)
                    .ToLookup(pair => pair[0].Trim().ToUpperInvariant(), pair => pair[1].Trim());
                if (headers["ST"].FirstOrDefault() == SearchTarget && headers["USN"].FirstOrDefault() is { } usn && headers["LOCATION"].FirstOrDefault() is { } location)
                    answers.TryAdd(usn, (location, answer.RemoteEndPoint.Address.ToString()));
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
        var tvs = new List<PhoneTv>();
        foreach (var (location, address) in answers.Values)
        {
            // The name is the description's friendlyName; without one, the address stands in.
            var name = address;
            try
            {
                var description = XDocument.Parse(await http.GetStringAsync(location, cancellation));
                if (description.Descendants().FirstOrDefault(element => element.Name.LocalName == "friendlyName")?.Value is { Length: > 0 } friendly)
                    name = friendly;
            }
            catch (Exception) when (!cancellation.IsCancellationRequested) { }
            tvs.Add(new(name, address, location));
        }
        return tvs.ToArray();
    }
}
