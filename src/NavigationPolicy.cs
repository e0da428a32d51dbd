/*
 * Decides which URLs the app may open, remember or grant location to, and checks signed discovery
 * data. URL decisions rest on IsAllowed: the URL must be absolute https on the default port with
 * no user info, and its host must be a main host or a node host. NodeOrigin cuts an allowed node
 * URL down to its scheme and host. DiscoveryPolicy binds each node ID to the SHA-256 hex of its
 * public key and verifies ECDSA signatures over pipe-joined strings.
 */
namespace BranoNex;

public static partial class NavigationPolicy
{
    public const string EntryUrl = "https://ixvovik.com/Account/Login?mobile=true";
    /// <summary>
    /// Both URLs must be node URLs with the same origin; a null or non-node value on either side
    /// gives false.
    /// </summary>
    public static bool CanRequestLocation(string? requestingOrigin, string? currentPage) { var origin = NodeOrigin(requestingOrigin); return origin is not null && origin == NodeOrigin(currentPage); }
    public static string? NodeOrigin(string? value) => IsAllowed(value) && Uri.TryCreate(value, UriKind.Absolute, out var uri) && IsNode(uri) ? uri.GetLeftPart(UriPartial.Authority) : null;
    public static string? StartUrl(string? remembered, string? paired) => EntryUrl;
    /// <summary>
    /// The remembered URL wins over the paired one; if neither is a node URL, the result is null.
    /// </summary>
    public static string? FallbackUrl(string? remembered, string? paired) { var origin = NodeOrigin(remembered) ?? NodeOrigin(paired); return origin is null ? null : origin + "/Mobile"; }
    /// <summary>
    /// Keeps only the origin, and only for a node URL whose path is /Mobile in any letter case.
    /// </summary>
    public static string? RememberAfterNavigation(string? value) { var origin = NodeOrigin(value); return origin is null || !new Uri(value!).AbsolutePath.Equals("/Mobile", StringComparison.OrdinalIgnoreCase) ? null : origin; }
    /// <summary>
    /// Node hosts are n- followed by exactly 52 lowercase base32 characters under ixvovik.com; the
    /// anchors reject longer or nested hosts.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^n-[a-z2-7]{52}\\.ixvovik\\.com$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)] private static partial System.Text.RegularExpressions.Regex NodeHost();
    public static bool IsNode(Uri uri) => NodeHost().IsMatch(uri.IdnHost);
    public static bool IsAllowed(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && (uri.IdnHost is "ixvovik.com" or "www.ixvovik.com" || IsNode(uri));
    /// <summary>
    /// Main-host /Nodes maps to the entry URL, a node root maps to that node's /Mobile page, and
    /// any other allowed URL gives null.
    /// </summary>
    public static string? MobileDestination(string? value) => !IsAllowed(value) ? null : (new Uri(value!).IdnHost is "ixvovik.com" or "www.ixvovik.com" && new Uri(value!).AbsolutePath.Equals("/Nodes", StringComparison.OrdinalIgnoreCase) ? EntryUrl : (IsNode(new Uri(value!)) && new Uri(value!).AbsolutePath == "/" ? new Uri(new Uri(value!), "/Mobile").AbsoluteUri : null));
}
public sealed record DiscoveryGrant(string NodeId, string PublicKey, long Expires, string Nonce, string Signature);
public sealed record DiscoveryPeer(string NodeId, string PublicKey, string[] Routes, string[]? Addresses = null);
public sealed record DiscoveryCache(DiscoveryGrant Grant, DiscoveryPeer[] Peers);
public sealed record PublicIdentity(string NodeId, string DisplayName, string PublicKey, string AccountAlias, DateTime TimestampUtc, string Signature);
public static class DiscoveryPolicy
{
    public static bool KeyMatches(string id, string key) { try { return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(key))) == id; } catch { return false; } }
    public static bool Verify(string key, string content, string signature) { try { using var ecdsa = System.Security.Cryptography.ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _); return ecdsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(content), Convert.FromBase64String(signature), System.Security.Cryptography.HashAlgorithmName.SHA256); } catch { return false; } }
    public static bool ValidGrant(DiscoveryGrant g) => KeyMatches(g.NodeId, g.PublicKey) && g.Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() && Verify(g.PublicKey, $"IxvoVik.MobileDiscovery.v1|{g.NodeId}|{g.Expires}|{g.Nonce}", g.Signature);
    /// <summary>
    /// Old peers are kept only while the grant's node ID is unchanged; peers whose ID does not
    /// match their key are dropped, and duplicates keep the last entry's fields with routes and
    /// addresses unioned.
    /// </summary>
    public static DiscoveryCache Merge(DiscoveryCache? old, DiscoveryCache fresh) => new(fresh.Grant, (old?.Grant.NodeId == fresh.Grant.NodeId ? old!.Peers : Array.Empty<DiscoveryPeer>()).Concat(fresh.Peers).Where(p => KeyMatches(p.NodeId, p.PublicKey)).GroupBy(p => p.NodeId).Select(g => g.Last() with { Routes = g.SelectMany(p => p.Routes).Distinct().ToArray(), Addresses = g.SelectMany(p => p.Addresses ?? Array.Empty<string>()).Distinct().ToArray() }).ToArray());
    /// <summary>
    /// The timestamp must lie within five minutes either side of the device clock and is signed in
    /// round-trip format.
    /// </summary>
    public static bool IsExpected(PublicIdentity p, string id, string key) => p.NodeId == id && p.PublicKey == key && KeyMatches(id, key) && Math.Abs((DateTime.UtcNow - p.TimestampUtc).TotalMinutes) < 5 && Verify(key, $"{p.NodeId}|{p.DisplayName}|{p.PublicKey}|{p.AccountAlias}|{p.TimestampUtc:O}", p.Signature);
}
