/*
 * Drives the family-location page end to end. Each test opens the main activity and follows the
 * location deep link in the web view. It pastes a connect link made by the in-process node, then
 * watches the page's visible labels, secure storage, the node's record of the phone and the
 * listeners of the Android location manager's test providers. Fixes are injected with fixed
 * coordinates, so uploads are checked against latitude 47.1. Tests that pair a phone end with
 * Done, because the client keeps its binding for the whole process; a later connect would
 * otherwise be refused as already connected.
 */
using Android.Content;
using Android.Locations;
using NodePhone = IxvoVik.StandIn.Phone;
using Microsoft.Maui.Storage;

namespace BranoNex.Tests;

public class FamilyLocationTests
{
    /// <summary>
    /// Secure-storage key holding the paired binding as JSON; tests read it to confirm it is
    /// written on connect and removed after a revoke.
    /// </summary>
    const string BindingKey = "ixvovik.location-binding-v1";
    /// <summary>
    /// The application context is read through Phone.Main, which runs the read on the main thread
    /// and hands back its result.
    /// </summary>
    static readonly Context Android = Phone.Main(() => global::Android.App.Application.Context);
    static readonly LocationManager Locations = (LocationManager)Android.GetSystemService(Context.LocationService)!;

    /// <summary>
    /// The custom-scheme address replaces the shown page, so the wait polls until the navigation
    /// page's current page is the location page, then returns that page for Find lookups.
    /// </summary>
    static async Task<(MainActivity Main, Page Page)> OpenLocationPage()
    {
        var main = await Phone.OpenMain();
        await main.Go("ixvovik://family-location");
        await Phone.Until(() => main.Shown() is PhoneLocationPage);
        return (main, main.Shown()!);
    }

    static async Task Connect(MainActivity main, Page page, string link, string shows)
    {
        // Setting the entry text and clicking happen in one main-thread step, so the click reads
        // the new link. The outcome is judged only by whether the visible label text contains the
        // expected message.
        Phone.Main(() => { page.Find<Entry>().Text = link; ((IButtonController)page.Find<Button>()).SendClicked(); });
        await Phone.Until(() => main.Screen().Contains(shows));
    }

    static async Task<NodePhone> Connected(MainActivity main, Page page, bool sharing)
    {
        // A fresh link for a non-child phone; accepting it is expected to show sharing off first.
        await Connect(main, page, Phone.Home.ConnectLink("Sam", child: false), "Location sharing off.");
        // The newly paired phone is the node's last record. Its Enabled flag is set directly, and
        // Refresh makes the client read that state before the test goes on.
        var phone = Phone.Home.Phones.Last();
        phone.Enabled = sharing;
        await Phone.Main(() => PhoneLocationClient.Refresh());
        return phone;
    }

    /// <summary>
    /// Injects one fix at fixed coordinates with 12 m accuracy, stamped with the given UTC time in
    /// Unix milliseconds so a test can make a fix look old.
    /// </summary>
    static void Locate(string provider, DateTime at) => Locations.SetTestProviderLocation(provider,
        new global::Android.Locations.Location(provider) { Latitude = 47.1, Longitude = 8.5, Accuracy = 12, Time = new DateTimeOffset(at).ToUnixTimeMilliseconds() });

    static void StartService() => Phone.Main(() => Android.StartForegroundService(new Intent(Android, typeof(PhoneLocationService))));

    static async Task Done(MainActivity main)
    {
        // Disconnect runs before Close, so the binding is gone before Close asserts that no crash
        // escaped on the main thread.
        await Phone.Disconnect();
        Phone.Close(main);
    }

    [Fact]
    public async Task ConnectsWithALinkFromTheNode()
    {
        var (main, page) = await OpenLocationPage();
        await Connected(main, page, sharing: false);
        Assert.False(Phone.Main(() => page.Find<Entry>().IsVisible));
        // The stored binding JSON must record the node's origin.
        Assert.Contains("\"Origin\":\"" + Phone.Home.Origin, await SecureStorage.Default.GetAsync(BindingKey));
        await Done(main);
    }

    [Fact]
    public async Task ConnectErrorsAreShownOnThePage()
    {
        var (main, page) = await OpenLocationPage();
        // Cases in order: a link from a foreign host, a code that is too short, a code with zero
        // lifetime, a valid link, a second link while already bound, and then the first link
        // reused after disconnecting, which must be refused as used.
        await Connect(main, page, "https://example.com/#phone=" + new string('a', 48), "Paste the phone connection link from Family Hub.");
        await Connect(main, page, Phone.Home.Origin + "/#phone=1234", "Invalid phone connection code.");
        await Connect(main, page, Phone.Home.ConnectLink("Sam", false, TimeSpan.Zero), "Connection code expired or was already used.");
        var link = Phone.Home.ConnectLink("Sam", false);
        await Connect(main, page, link, "Location sharing off.");
        await Connect(main, page, Phone.Home.ConnectLink("Kim", false), "This phone is already connected.");
        await Phone.Disconnect();
        await Connect(main, page, link, "Connection code expired or was already used.");
        await Done(main);
    }

    [Fact]
    public async Task BackgroundSharingStopsWhenTheNodeTurnsItOffAndTheSwitchStartsItAgain()
    {
        var (main, page) = await OpenLocationPage();
        var phone = await Connected(main, page, sharing: true);
        StartService();
        // A fix stamped six minutes in the past is expected to be dropped; one second later the
        // node has still received nothing.
        Locate(LocationManager.GpsProvider, DateTime.UtcNow.AddMinutes(-6));
        await Task.Delay(1000);
        Assert.Empty(phone.Positions);
        // Once the node turns sharing off, the next fix leads the service to drop its GPS
        // listener, leave nothing in the pending store and upload nothing.
        phone.Enabled = false;
        Locate(LocationManager.GpsProvider, DateTime.UtcNow);
        await Phone.Until(() => Locations.GetListeners(LocationManager.GpsProvider).Length == 0);
        Assert.Null(await SecureStorage.Default.GetAsync("ixvovik.location-pending-v1"));
        Assert.Empty(phone.Positions);
        // Turning the switch on registers exactly one GPS listener again, and a fix from the
        // network provider becomes the only uploaded position.
        Phone.Main(() => page.Find<Switch>().IsToggled = true);
        await Phone.Until(() => Locations.GetListeners(LocationManager.GpsProvider).Length == 1);
        Locate(LocationManager.NetworkProvider, DateTime.UtcNow);
        await Phone.Until(() => phone.Positions.Count == 1);
        Assert.Equal(47.1, phone.Positions.Single()["latitude"]!.GetValue<double>());
        // Turning the switch off also turns sharing off on the node and removes the listener.
        Phone.Main(() => page.Find<Switch>().IsToggled = false);
        await Phone.Until(() => !phone.Enabled && Locations.GetListeners(LocationManager.GpsProvider).Length == 0);
        // A null answer means the location dialog grants nothing, so switching sharing on must
        // report permission-denied health to the node.
        Phone.Location(null);
        Phone.Main(() => page.Find<Switch>().IsToggled = true);
        await Phone.Until(() => phone.Health.Contains("permission-denied"));
        await Done(main);
    }

    [Fact]
    public async Task HealthReportsWaitForAnUnreachableNodeUntilTheAppStartsWithSharingOn()
    {
        var (main, page) = await OpenLocationPage();
        var phone = await Connected(main, page, sharing: true);
        StartService();
        // Disabling GPS alone produces the first health report.
        Locations.SetTestProviderEnabled(LocationManager.GpsProvider, false);
        await Phone.Until(() => phone.Health.Count == 1);
        // With the node unreachable and both providers off, the latest status waits in secure
        // storage instead of reaching the node.
        Phone.Home.Unreachable = true;
        Locations.SetTestProviderEnabled(LocationManager.NetworkProvider, false);
        await Phone.Until(() => SecureStorage.Default.GetAsync("ixvovik.location-health-v1").Result == "location-unavailable");
        Phone.Home.Unreachable = false;
        // A new activity opened with sharing still on sends the stored status; every report the
        // node holds must be location-unavailable.
        Phone.Close(main);
        main = Phone.Open();
        await Phone.Until(() => phone.Health.Count >= 2);
        Assert.All(phone.Health, status => Assert.Equal("location-unavailable", status));
        // Providers are re-enabled and native tracking is stopped, so later tests start with no
        // listeners.
        Locations.SetTestProviderEnabled(LocationManager.GpsProvider, true);
        Locations.SetTestProviderEnabled(LocationManager.NetworkProvider, true);
        Phone.Main(NativePhoneLocation.Stop);
        await Done(main);
    }

    [Fact]
    public async Task RevokedOnTheNodeWipesTheBinding()
    {
        var (main, page) = await OpenLocationPage();
        // The phone is revoked on the node while the page is closed. Reopening the page must
        // surface the revocation, show the entry field again and delete the stored binding.
        Phone.Home.Revoke(await Connected(main, page, sharing: false));
        Phone.Close(main);
        (main, page) = await OpenLocationPage();
        await Phone.Until(() => main.Screen().Contains("Phone connection revoked. Connect this phone again."));
        Assert.True(Phone.Main(() => page.Find<Entry>().IsVisible));
        Assert.Null(await SecureStorage.Default.GetAsync(BindingKey));
        Phone.Close(main);
    }

    [Fact]
    public async Task ConnectLocationFromANodePagePairsAndTurnsSharingOn()
    {
        var main = await Phone.OpenMain();
        var mobile = Phone.Home.Origin + "/Mobile";
        // The node's mobile page is loaded first, so the connect-location link is followed from a
        // node page.
        await main.Go(mobile, mobile);
        // Only the code after the phone fragment marker goes into the deep link's query.
        var code = Phone.Home.ConnectLink("Sam", child: false).Split("#phone=")[1];
        var before = Phone.Home.Phones.Count;
        // The platform web view is captured beforehand because Web() searches the shown page,
        // which becomes the location page.
        var web = main.Web();
        await main.Go("ixvovik://connect-location?code=" + code);
        await Phone.Until(() => main.Shown() is PhoneLocationPage);
        // Pairing from a node page adds a phone with sharing already on, sets a flag on the web
        // page's window and stores a binding for this node.
        Assert.True(Phone.Home.Phones.Count > before && Phone.Home.Phones.Last().Enabled);
        Assert.Equal("true", Phone.Main(() => web.Evaluate("window.IxvoVikNativeLocation")));
        Assert.Equal(Phone.Home.Origin, Phone.Main(() => PhoneLocationClient.Binding?.Origin));
        await Done(main);
    }
}
