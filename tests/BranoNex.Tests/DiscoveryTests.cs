/*
 * Checks that the app falls back to a peer node once when its node fails, and which signed
 * discovery lists and peer identities it accepts.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace BranoNex.Tests;

public class DiscoveryTests
{
    [Fact]
    public async Task FailedNodeIsRecoveredThroughAPeerOnlyOnce()
    {
        var node = Phone.Server.AddNode("Lake");
        var main = await Phone.OpenMain();
        await main.Go(node.Origin + "/Mobile", node.Origin + "/Mobile");
        // From here on, the node drops its open connections and refuses new ones.
        node.Unreachable = true;
        await main.Go(node.Origin + "/Mobile");
        await Phone.Until(() => main.Web().Progress == 100 && main.Web().Url is { } url && url.EndsWith("/Mobile") && !url.StartsWith(node.Origin));
        var peer = main.Web().Url;
        // A second failure, now seen from the peer, must not lead to another recovery: the page
        // shows the no-route message and keeps the peer's address.
        await main.Go(node.Origin + "/Mobile");
        await Phone.Until(() => main.Web().Progress == 100 && main.Screen().Contains("No verified route is available yet."));
        Assert.Equal(peer, main.Web().Url);
        Phone.Close(main);
    }

    [Fact]
    public async Task OnlySignedListsFromNodePagesAreSavedAndOnlyVerifiedPeersUsed()
    {
        _ = Phone.Home;
        var discovery = new PeerDiscovery();
        var (forged, skewed) = (Phone.Server.AddNode("Forged"), Phone.Server.AddNode("Skewed"));
        // The forged node's identity is signed with an unrelated key.
        forged.IdentityKey = PolicyTests.Key().Key;
        // The skewed node stamps its identity six minutes ahead, which the asserts below show is
        // rejected, while four minutes is accepted.
        skewed.ClockOffset = TimeSpan.FromMinutes(6);
        var granter = PolicyTests.Key();
        var later = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;
        string List(DiscoveryGrant grant) => JsonSerializer.Serialize(new DiscoveryCache(grant,
            [new(forged.NodeId, forged.PublicKey, [forged.Origin]), new(skewed.NodeId, skewed.PublicKey, [skewed.Origin])]), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The test starts with no saved list, so the first Recover has nothing to use.
        Preferences.Default.Remove("ixvovik.discovery-cache-v1");
        Assert.Null(await discovery.Recover(Phone.Home.Origin));
        await discovery.Save(List(PolicyTests.Grant(granter, later, PolicyTests.Key().Key)), Phone.Home.Origin + "/Mobile");
        await discovery.Save(List(PolicyTests.Grant(granter, DateTimeOffset.UtcNow.ToUnixTimeSeconds())), Phone.Home.Origin + "/Mobile");
        await discovery.Save(List(PolicyTests.Grant(granter, later)), "https://ixvovik.com/Mobile");
        // None of the three lists is kept: the first grant is built with another key, the second
        // expires now, and the third comes from a page that is not the node's.
        Assert.False(Preferences.Default.ContainsKey("ixvovik.discovery-cache-v1"));
        await discovery.Save(List(PolicyTests.Grant(granter, later)), Phone.Home.Origin + "/Mobile");
        // The list is saved, but neither peer passes: the forged one fails its signature and the
        // skewed one fails its clock.
        Assert.Null(await discovery.Recover(Phone.Home.Origin));
        skewed.ClockOffset = TimeSpan.FromMinutes(4);
        Assert.Equal(skewed.Origin + "/Mobile", await discovery.Recover(Phone.Home.Origin));
        // Recovering for the skewed node itself gives nothing, because the forged node, the only
        // other peer, still fails its signature.
        Assert.Null(await discovery.Recover(skewed.Origin));
    }
}
