// Runs the stand-in IxvoVik node alone, for the start (see ../../README.md). Ports: IXVOVIK_NODE_HTTPS_PORT and
// IXVOVIK_NODE_PROXY_PORT (0 picks a free one).
using IxvoVik.StandIn;

static int Port(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out var port) ? port : fallback;
await using var server = await NodeServer.StartAsync(Port("IXVOVIK_NODE_HTTPS_PORT", 0), Port("IXVOVIK_NODE_PROXY_PORT", 8888));
var node = server.AddNode();
Console.WriteLine($"HTTPS on 127.0.0.1:{server.HttpsPort}, CONNECT proxy on 127.0.0.1:{server.ProxyPort}");
Console.WriteLine($"Node: {node.Origin}");
Console.WriteLine($"Phone connection link for Alex (child): {node.ConnectLink("Alex", child: true)}");
Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
