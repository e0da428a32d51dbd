using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace BranoNex;

/// <summary>
/// Keeps the signed discovery list that a node's /Mobile page carries, and recovers a failed node
/// through a peer whose signed public identity checks out.
/// </summary>
public sealed class PeerDiscovery
{
    const string CacheKey = "ixvovik.discovery-cache-v1";
    /// <summary>
    /// Where a node serves its signed public identity.
    /// </summary>
    public const string IdentityPath = "/api/discovery/identity";
    static readonly JsonSerializerOptions web = new(JsonSerializerDefaults.Web);
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public Task Save(string payload, string url)
    {
        // Only a node page's list with a valid grant is merged in; anything else leaves the stored
        // list as it was.
        if (NavigationPolicy.NodeOrigin(url) is null) return Task.CompletedTask;
        DiscoveryCache? fresh;
        try { fresh = JsonSerializer.Deserialize<DiscoveryCache>(payload, web); }
        catch (JsonException) { return Task.CompletedTask; }
        if (fresh?.Grant is null || fresh.Peers is null || !DiscoveryPolicy.ValidGrant(fresh.Grant)) return Task.CompletedTask;
        Preferences.Default.Set(CacheKey, JsonSerializer.Serialize(DiscoveryPolicy.Merge(Stored(), fresh), web));
        return Task.CompletedTask;
    }

    public async Task<string?> Recover(string failedNode)
    {
        var cache = Stored();
        if (cache is null || !DiscoveryPolicy.ValidGrant(cache.Grant)) return null;
        foreach (var peer in cache.Peers)
            foreach (var origin in peer.Routes.Select(NavigationPolicy.NodeOrigin).OfType<string>().Distinct())
            {
                if (origin.Equals(failedNode, StringComparison.OrdinalIgnoreCase)) continue;
                // A route that fails or answers with anything but the peer's own signed identity is
                // skipped.
                try
                {
                    var identity = await http.GetFromJsonAsync<PublicIdentity>(origin + IdentityPath, web);
                    if (identity is not null && DiscoveryPolicy.IsExpected(identity, peer.NodeId, peer.PublicKey))
                        return origin + "/Mobile";
                }
                catch (Exception) { }
            }
        return null;
    }

    static DiscoveryCache? Stored() =>
        Preferences.Default.Get(CacheKey, "") is { Length: > 0 } raw ? JsonSerializer.Deserialize<DiscoveryCache>(raw, web) : null;
}
