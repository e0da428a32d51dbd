// Stand-in for one IxvoVik node: its pages, its phone API, its signed discovery list and identity, and the
// chunked photo upload. The Family Hub calls (ConnectLink, Revoke, what was recorded) are for the start and tests.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace IxvoVik.StandIn;

/// <summary>
/// Routes each request by its lowercased path, so "/Mobile" and "/mobile" reach the same page. A
/// phone redeems a one-time code from ConnectLink, which is removed on its first try even when
/// expired, for a token; each later phone call needs that token in the X-IxvoVik-Phone header and a
/// phone not revoked. The mobile page embeds a discovery list signed with Key that names every
/// other node on the same server as a peer, while the identity is signed with IdentityKey and
/// stamped with ClockOffset added. Chunk calls need the cookie and token pair that the folder page
/// issued. A chunk is taken only at the current offset, and a file is stored in Files only after
/// its length and whole hash match.
/// </summary>
public sealed class Node
{
    static readonly JsonSerializerOptions web = new(JsonSerializerDefaults.Web);
    readonly NodeServer server;
    readonly ConcurrentDictionary<string, (Phone Phone, DateTime Expires)> codes = new();
    readonly ConcurrentDictionary<string, Phone> tokens = new();
    readonly ConcurrentDictionary<string, string> antiforgery = new();
    readonly ConcurrentDictionary<string, Upload> uploads = new();
    bool unreachable;

    public string Name { get; }
    public string Host { get; }
    public string Origin => "https://" + Host;
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string PublicKey => Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    public string NodeId => Convert.ToHexStringLower(SHA256.HashData(Key.ExportSubjectPublicKeyInfo()));
    /// <summary>The key that signs the served identity (another key makes it a forgery).</summary>
    public ECDsa IdentityKey { get; set; }
    /// <summary>How far the node's clock is off when it stamps its identity.</summary>
    public TimeSpan ClockOffset { get; set; }
    /// <summary>The folder page carries its request verification token.</summary>
    public bool FormsCarryToken { get; set; } = true;
    public List<Phone> Phones { get; } = [];
    /// <summary>Files stored by photo import, by folder/name.</summary>
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    /// <summary>How long the node takes to answer a chunk it has taken.</summary>
    public TimeSpan ChunkDelay { get; set; }
    /// <summary>The offsets of every chunk received, in order.</summary>
    public ConcurrentQueue<long> ChunkOffsets { get; } = new();

    /// <summary>A node that the network no longer reaches: its open connections drop and new ones are refused.</summary>
    public bool Unreachable
    {
        get => unreachable;
        set { unreachable = value; if (value) server.Cut(Host); }
    }

    internal Node(NodeServer server, string name)
    {
        this.server = server;
        Name = name;
        Host = "n-" + string.Concat(RandomNumberGenerator.GetItems("abcdefghijklmnopqrstuvwxyz234567".AsSpan(), 52)) + ".ixvovik.com";
        IdentityKey = Key;
    }

    /// <summary>Family Hub's "Connect phone": a one-time link, valid for 10 minutes.</summary>
    public string ConnectLink(string person, bool child, TimeSpan? validFor = null)
    {
        var code = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        codes[code] = (new Phone(person, child), DateTime.UtcNow + (validFor ?? TimeSpan.FromMinutes(10)));
        return $"{Origin}/#phone={code}";
    }

    public void Revoke(Phone phone) => phone.Revoked = true;

    internal Task Serve(HttpContext context)
    {
        var path = context.Request.Path.Value?.ToLowerInvariant() ?? "/";
        if (path.StartsWith("/api/phone-device/")) return PhoneApi(context, path["/api/phone-device/".Length..]);
        return path switch
        {
            "/" => NodeServer.Page(context, Name, $"<h1>{Name}</h1><p>Desktop layout</p>"),
            "/mobile" => NodeServer.Page(context, Name, $"<h1>{Name}</h1><p id=phoneDetails hidden>This phone: <span data-phone-id></span></p>" +
                $"<script type='application/json' id='mobileDiscovery'>{DiscoveryList()}</script>" +
                "<script>window.addEventListener('ixvovik-tv-results', e => window.tvResults = JSON.stringify(e.detail));</script>"),
            "/account/login" => NodeServer.Page(context, Name, $"<h1>Sign in to {Name}</h1>" +
                (context.Request.Query["locked"] == "true" ? "<p>IxvoVik is locked. Sign in again.</p>" : "") +
                "<form method=post><input name=username><input name=password type=password></form>"),
            "/account/centralhandoff" => NodeServer.Page(context, Name, "<h1>Signing you in</h1>"),
            "/api/discovery/identity" => context.Response.WriteAsJsonAsync(Identity(), web),
            "/folders/view" => context.Request.Query["handler"].ToString() is { Length: > 0 } handler ? Chunks(context, handler) : FolderPage(context),
            _ => NodeServer.NotFound(context),
        };
    }

    string DiscoveryList()
    {
        var expires = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
        var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var signature = Sign(Key, $"IxvoVik.MobileDiscovery.v1|{NodeId}|{expires}|{nonce}");
        var peers = server.Nodes.Values.Where(n => n != this).Select(n => new { n.NodeId, n.PublicKey, Routes = new[] { n.Origin } });
        return JsonSerializer.Serialize(new { Grant = new { NodeId, PublicKey, Expires = expires, Nonce = nonce, Signature = signature }, Peers = peers }, web);
    }

    object Identity()
    {
        var stamp = DateTime.UtcNow + ClockOffset;
        var alias = "family";
        return new { NodeId, DisplayName = Name, PublicKey, AccountAlias = alias, TimestampUtc = stamp, Signature = Sign(IdentityKey, $"{NodeId}|{Name}|{PublicKey}|{alias}|{stamp:O}") };
    }

    static string Sign(ECDsa key, string content) => Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(content), HashAlgorithmName.SHA256));

    async Task PhoneApi(HttpContext context, string call)
    {
        if (call == "redeem" && context.Request.Method == "POST")
        {
            var code = (await context.Request.ReadFromJsonAsync<JsonObject>())?["code"]?.GetValue<string>() ?? "";
            // A code works once, within its time.
            if (!codes.TryRemove(code, out var offer) || offer.Expires < DateTime.UtcNow) { context.Response.StatusCode = 410; return; }
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            tokens[token] = offer.Phone;
            lock (Phones) Phones.Add(offer.Phone);
            await context.Response.WriteAsJsonAsync(new { token, name = offer.Phone.Name, child = offer.Phone.Child });
            return;
        }
        if (!tokens.TryGetValue(context.Request.Headers["X-IxvoVik-Phone"].ToString(), out var phone) || phone.Revoked) { context.Response.StatusCode = 401; return; }
        switch (call, context.Request.Method)
        {
            case ("state", "GET"):
                await context.Response.WriteAsJsonAsync(new { enabled = phone.Enabled, name = phone.Name, receivedUtc = phone.ReceivedUtc });
                break;
            case ("sharing", "PUT"):
                phone.Enabled = (await context.Request.ReadFromJsonAsync<JsonObject>())?["enabled"]?.GetValue<bool>() ?? false;
                break;
            case ("position", "POST"):
                phone.Positions.Enqueue((await context.Request.ReadFromJsonAsync<JsonObject>())!);
                phone.ReceivedUtc = DateTime.UtcNow;
                break;
            case ("health", "POST"):
                phone.Health.Enqueue((await context.Request.ReadFromJsonAsync<JsonObject>())?["status"]?.GetValue<string>() ?? "");
                break;
            default:
                context.Response.StatusCode = 404;
                break;
        }
    }

    Task FolderPage(HttpContext context)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var cookie = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        antiforgery[cookie] = token;
        context.Response.Cookies.Append("ixvovik-antiforgery", cookie, new CookieOptions { Secure = true, HttpOnly = true });
        return NodeServer.Page(context, "Folder", $"<h1>{context.Request.Query["folder"]}</h1>" +
            (FormsCarryToken ? $"<form><input name=__RequestVerificationToken type=hidden value='{token}'></form>" : "") +
            "<script>window.addEventListener('ixvovik-photo-import', e => window.photoImport = JSON.stringify(e.detail));</script>");
    }

    async Task Chunks(HttpContext context, string handler)
    {
        // Every chunk call needs the page's token with the cookie it was issued with.
        if (!antiforgery.TryGetValue(context.Request.Cookies["ixvovik-antiforgery"] ?? "", out var token) || context.Request.Headers["RequestVerificationToken"] != token)
        {
            context.Response.StatusCode = 400;
            return;
        }
        var query = context.Request.Query;
        var json = context.Request.HasJsonContentType() ? await context.Request.ReadFromJsonAsync<JsonObject>() : null;
        Upload? upload;
        switch (handler)
        {
            case "BeginChunkUpload":
                upload = new Upload(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)), json!["folder"]!.GetValue<string>() + "/" + json["name"]!.GetValue<string>(),
                    json["length"]!.GetValue<long>(), json["sha256"]!.GetValue<string>());
                uploads[upload.Id] = upload;
                break;
            case "UploadChunk" when uploads.TryGetValue(query["sessionId"].ToString(), out upload):
                using (var body = new MemoryStream())
                {
                    await context.Request.Body.CopyToAsync(body);
                    var chunk = body.ToArray();
                    lock (upload)
                    {
                        // A chunk is taken only at the acknowledged offset, with its own hash, and within the file.
                        if (query["offset"] != upload.Data.Length.ToString() || query["sha256"] != Convert.ToHexStringLower(SHA256.HashData(chunk)) || upload.Data.Length + chunk.Length > upload.Length)
                        {
                            context.Response.StatusCode = 409;
                            return;
                        }
                        ChunkOffsets.Enqueue(upload.Data.Length);
                        upload.Data.Write(chunk);
                    }
                }
                await Task.Delay(ChunkDelay);
                break;
            case "CompleteChunkUpload" when uploads.TryGetValue(json?["id"]?.GetValue<string>() ?? "", out upload):
                lock (upload)
                {
                    // The whole file's hash is checked before the file is stored.
                    upload.State = upload.Data.Length == upload.Length && Convert.ToHexStringLower(SHA256.HashData(upload.Data.ToArray())) == upload.Sha256 ? "complete" : "failed";
                    if (upload.State == "complete") Files[upload.Path] = upload.Data.ToArray();
                }
                break;
            case "ChunkUploadStatus" when uploads.TryGetValue(query["sessionId"].ToString(), out upload):
                break;
            default:
                context.Response.StatusCode = 404;
                return;
        }
        await context.Response.WriteAsJsonAsync(new { id = upload.Id, state = upload.State, offset = upload.Data.Length, result = upload.State == "complete" ? upload.Path : null });
    }

    sealed class Upload(string id, string path, long length, string sha256)
    {
        public string Id { get; } = id;
        public string Path { get; } = path;
        public long Length { get; } = length;
        public string Sha256 { get; } = sha256;
        public MemoryStream Data { get; } = new();
        public string State { get; set; } = "receiving";
    }
}

/// <summary>A phone connected to a node, and what the node recorded of it.</summary>
public sealed class Phone(string name, bool child)
{
    public string Name { get; } = name;
    public bool Child { get; } = child;
    public bool Enabled { get; set; }
    public bool Revoked { get; set; }
    public DateTime? ReceivedUtc { get; set; }
    public ConcurrentQueue<JsonObject> Positions { get; } = new();
    public ConcurrentQueue<string> Health { get; } = new();
}
