/*
 * Unit tests of the navigation, discovery and device-identity rules, run without a web view. Node
 * keys are fresh P-256 ECDSA pairs, and a key's id is the lowercase hex SHA-256 of its exported
 * public key info. Grant and the identity helper sign the same pipe-separated text the checks
 * verify, so changing any signed field or the signing key must make validation fail.
 */
using System.Security.Cryptography;
using System.Text;

namespace BranoNex.Tests;

public class PolicyTests
{
    /// <summary>
    /// The host is n- followed by exactly 52 base32 characters, and Node is its origin.
    /// </summary>
    const string Host = "n-abcdefghijklmnopqrstuvwxyz234567abcdefghijklmnopqrst", Node = "https://" + Host + ".ixvovik.com";

    /// <summary>
    /// Rejected cases: 51 and 53 characters, a look-alike letter in the domain, user info, an
    /// explicit port, plain http, extra text after the domain and an added subdomain label. Only
    /// the exact form yields the origin, with the path dropped.
    /// </summary>
    [Theory]
    [InlineData(Node + "/Mobile", true)]
    [InlineData("https://n-abcdefghijklmnopqrstuvwxyz234567abcdefghijklmnopqrs.ixvovik.com/", false)]
    [InlineData("https://" + Host + "u.ixvovik.com/", false)]
    [InlineData("https://" + Host + ".ixvоvik.com/", false)]
    [InlineData("https://user@" + Host + ".ixvovik.com/", false)]
    [InlineData("https://" + Host + ".ixvovik.com:8443/", false)]
    [InlineData("http://" + Host + ".ixvovik.com/", false)]
    [InlineData("https://" + Host + ".ixvovik.com.evil.com/", false)]
    [InlineData("https://a." + Host + ".ixvovik.com/", false)]
    public void NodeHostsAreExactly52Base32UnderIxvovik(string url, bool node) =>
        Assert.Equal(node ? Node : null, NavigationPolicy.NodeOrigin(url));

    [Fact]
    public void NavigationRules()
    {
        // Desktop-site pages map to the entry URL and a node's root maps to its mobile page; other
        // node paths and foreign hosts get no destination.
        Assert.Equal(NavigationPolicy.EntryUrl, NavigationPolicy.MobileDestination("https://www.ixvovik.com/nodes"));
        Assert.Equal(Node + "/Mobile", NavigationPolicy.MobileDestination(Node + "/"));
        Assert.Null(NavigationPolicy.MobileDestination(Node + "/Nodes"));
        Assert.Null(NavigationPolicy.MobileDestination("https://example.com/"));
        // Only a node's mobile page is remembered, matched regardless of case and query; sub-paths
        // and non-node hosts are not remembered.
        Assert.Equal(Node, NavigationPolicy.RememberAfterNavigation(Node + "/mobile?x=1"));
        Assert.Null(NavigationPolicy.RememberAfterNavigation(Node + "/Mobile/Other"));
        Assert.Null(NavigationPolicy.RememberAfterNavigation("https://ixvovik.com/Mobile"));
        // The fallback takes the node origin from the first argument, otherwise from the second,
        // and is null when neither is a node.
        Assert.Equal(Node + "/Mobile", NavigationPolicy.FallbackUrl(Node + "/Folders/View", "https://ixvovik.com/"));
        Assert.Equal(Node + "/Mobile", NavigationPolicy.FallbackUrl(null, Node + "/stale/path"));
        Assert.Null(NavigationPolicy.FallbackUrl("https://ixvovik.com/", null));
        // Location may be requested only when the origin is a node and the page is on that node.
        Assert.True(NavigationPolicy.CanRequestLocation(Node, Node + "/Maps"));
        Assert.False(NavigationPolicy.CanRequestLocation(Node, "https://ixvovik.com/Maps"));
        Assert.False(NavigationPolicy.CanRequestLocation("https://ixvovik.com", "https://ixvovik.com/"));
    }

    public static (ECDsa Key, string Id, string Public) Key()
    {
        // Id is the SHA-256 of the public key info in lowercase hex, and Public is the same bytes
        // in Base64.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = key.ExportSubjectPublicKeyInfo();
        return (key, Convert.ToHexStringLower(SHA256.HashData(spki)), Convert.ToBase64String(spki));
    }

    public static string Sign(ECDsa key, string text) => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

    /// <summary>
    /// Signs the versioned discovery text built from node id, expiry and nonce n1. Passing another
    /// signer gives a grant whose signature does not match the key it carries.
    /// </summary>
    public static DiscoveryGrant Grant((ECDsa Key, string Id, string Public) node, long expires, ECDsa? signer = null) =>
        new(node.Id, node.Public, expires, "n1", Sign(signer ?? node.Key, $"IxvoVik.MobileDiscovery.v1|{node.Id}|{expires}|n1"));

    [Fact]
    public void GrantsNeedTheirNodesSignatureAndATimeAhead()
    {
        var node = Key();
        var later = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;
        // Rejected: a signature by another key, an expiry equal to now, and a node id swapped in
        // after signing.
        Assert.True(DiscoveryPolicy.ValidGrant(Grant(node, later)));
        Assert.False(DiscoveryPolicy.ValidGrant(Grant(node, later, Key().Key)));
        Assert.False(DiscoveryPolicy.ValidGrant(Grant(node, DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
        Assert.False(DiscoveryPolicy.ValidGrant(Grant(node, later) with { NodeId = Key().Id }));
    }

    [Fact]
    public void MergeKeepsOldPeersOnlyForTheSameGrantingNode()
    {
        var (a, b, p, q) = (Key(), Key(), Key(), Key());
        var later = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;
        // Cache of grants from node a, holding peers p and q.
        var old = new DiscoveryCache(Grant(a, later), [new(p.Id, p.Public, ["https://p1"]), new(q.Id, q.Public, ["https://q1"])]);
        // The new list for the same node adds route p2 for p and an entry whose id does not belong
        // to q's key.
        var merged = DiscoveryPolicy.Merge(old, new(Grant(a, later), [new(p.Id, p.Public, ["https://p2"]), new(Key().Id, q.Public, ["https://forged"])]));
        // p keeps old route p1 and gains p2. q survives from the old cache and the mismatched
        // entry is dropped, leaving two peers; a grant from node b keeps only its own peers.
        Assert.Equal(["https://p1", "https://p2"], merged.Peers.Single(x => x.NodeId == p.Id).Routes);
        Assert.Equal(2, merged.Peers.Length);
        Assert.Equal([p.Id], DiscoveryPolicy.Merge(old, new(Grant(b, later), [new(p.Id, p.Public, ["https://p2"])])).Peers.Select(x => x.NodeId));
    }

    [Fact]
    public void IdentityIsExpectedOnlyForItsNodeWithinFiveMinutesOfSkew()
    {
        var node = Key();
        // The identity signature covers id, name, key, role and the timestamp in round-trip
        // format.
        PublicIdentity At(DateTime stamp) => new(node.Id, "Home", node.Public, "family", stamp, Sign(node.Key, $"{node.Id}|Home|{node.Public}|family|{stamp:O}"));
        // Four minutes old passes and six minutes fails; a valid signature still fails when a
        // different node id is expected.
        Assert.True(DiscoveryPolicy.IsExpected(At(DateTime.UtcNow.AddMinutes(-4)), node.Id, node.Public));
        Assert.False(DiscoveryPolicy.IsExpected(At(DateTime.UtcNow.AddMinutes(-6)), node.Id, node.Public));
        Assert.False(DiscoveryPolicy.IsExpected(At(DateTime.UtcNow), Key().Id, node.Public));
    }

    [Fact]
    public void DeviceIdentityReusesOnlyAValidStoredId()
    {
        var valid = "phone-" + Guid.NewGuid().ToString("N");
        string? written = null;
        Assert.Equal(valid, DeviceIdentity.GetOrCreate(() => valid, v => written = v));
        Assert.Null(written);
        // A stored id is reused only in the form phone- followed by 32 lowercase hex digits. Null,
        // a short id, another prefix or a hyphenated GUID each cause a new id to be made and
        // written.
        foreach (var stored in new[] { null, "phone-123", "tablet-" + Guid.NewGuid().ToString("N"), "phone-" + Guid.NewGuid() })
        {
            var made = DeviceIdentity.GetOrCreate(() => stored, v => written = v);
            Assert.Matches("^phone-[0-9a-f]{32}$", made);
            Assert.Equal(made, written);
        }
    }
}
