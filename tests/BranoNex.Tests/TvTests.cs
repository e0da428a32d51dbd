/*
 * Checks TV search on the phone's network. Two announcers on loopback addresses exist only during
 * the first search, so the next search finds none. A cancelled search must never publish its
 * request id.
 */
using System.Net;
using IxvoVik.StandIn;

namespace BranoNex.Tests;

public class TvTests
{
    [Fact]
    public async Task FindsTheTvsThatAnnounceThemselvesOnThePhonesNetwork()
    {
        var main = await Phone.OpenMain();
        var mobile = Phone.Home.Origin + "/Mobile";
        await main.Go(mobile, mobile);
        string Results() => main.Eval("window.tvResults") ?? "";
        var (found, none, cancelled) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Disposing the announcers when the first result arrives ends their announcements before
        // the next search.
        using (new StandInTv(IPAddress.Parse("127.0.0.2"), "Living room"))
        using (new StandInTv(IPAddress.Parse("127.0.0.3"), "Kitchen"))
        {
            // A request id that is not a GUID starts nothing, so the next search runs.
            await main.Go("ixvovik://find-tvs/not-a-guid");
            await main.Go("ixvovik://find-tvs/" + found);
            await Phone.Until(() => Results().Contains(found.ToString()));
        }
        foreach (var expected in new[] { "\"name\":\"Living room\",\"address\":\"127.0.0.2\"", "\"name\":\"Kitchen\",\"address\":\"127.0.0.3\"", "Found from this phone’s network" })
            Assert.Contains(expected, Results());
        await main.Go("ixvovik://find-tvs/" + none);
        await Phone.Until(() => Results().Contains(none.ToString()));
        Assert.Contains("No TV announcements received", Results());
        // After the cancel, four seconds pass and the results still hold the earlier id, so the
        // cancelled search published nothing.
        await main.Go("ixvovik://find-tvs/" + cancelled);
        await main.Go("ixvovik://cancel-find-tvs");
        await Task.Delay(4000);
        Assert.Contains(none.ToString(), Results());
        Phone.Close(main);
    }
}
