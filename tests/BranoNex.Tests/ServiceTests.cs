/*
 * Checks the foreground location service against the real Android managers, and the web view's
 * geolocation prompt. The service test starts the service twice and expects one notification and
 * one listener per provider, then stops it and restarts it. The map test answers the prompt
 * through its own callback and compares the decision with the expected one.
 */
using Android.App;
using Android.Content;
using Android.Locations;

namespace BranoNex.Tests;

public class ServiceTests
{
    [Fact]
    public void LocationServiceRegistersOnceAndAgainAfterDestroy()
    {
        var context = Phone.Main(() => Android.App.Application.Context);
        var locations = (LocationManager)context.GetSystemService(Context.LocationService)!;
        var intent = new Intent(context, typeof(PhoneLocationService));
        // Two starts in a row must still leave only one listener per provider.
        Phone.Main(() => { context.StartForegroundService(intent); context.StartForegroundService(intent); });
        // The foreground notice has id 6421, is ongoing and uses the family-location channel.
        var shown = ((NotificationManager)context.GetSystemService(Context.NotificationService)!).GetActiveNotifications().Single(n => n.Id == 6421);
        Assert.Equal("family-location", shown.Notification.ChannelId);
        Assert.True(shown.Notification.Ongoing);
        Assert.Single(locations.GetListeners(LocationManager.GpsProvider));
        Assert.Single(locations.GetListeners(LocationManager.NetworkProvider));
        // After Stop no GPS listener remains; a new start registers one again, and the final Stop
        // leaves none for later tests.
        Phone.Main(() => NativePhoneLocation.Stop());
        Assert.Empty(locations.GetListeners(LocationManager.GpsProvider));
        Phone.Main(() => context.StartForegroundService(intent));
        Assert.Single(locations.GetListeners(LocationManager.GpsProvider));
        Phone.Main(() => NativePhoneLocation.Stop());
    }
}

public class NodeMapTests : Android.Webkit.GeolocationPermissions.ICallback
{
    readonly TaskCompletionSource<bool> answer = new();
    /// <summary>
    /// TrySetResult keeps only the first decision.
    /// </summary>
    public void Invoke(string? origin, bool allow, bool retain) => answer.TrySetResult(allow);

    /// <summary>
    /// Allowed only for the node's own origin with precise or approximate permission; no
    /// permission, or another origin, is refused.
    /// </summary>
    [Theory]
    [InlineData(null, "precise", true)]
    [InlineData(null, "approximate", true)]
    [InlineData(null, null, false)]
    [InlineData("https://ixvovik.com", "precise", false)]
    public async Task MapLocationPromptsAllowOnlyTheNodeWithLocationGranted(string? origin, string? granted, bool allowed)
    {
        var main = await Phone.OpenMain();
        var mobile = Phone.Home.Origin + "/Mobile";
        await main.Go(mobile, mobile);
        var web = main.Web();
        Assert.True(web.Settings.GeolocationEnabled);
        // The permission answer is set after opening, because Open resets it to precise.
        Phone.Location(granted);
        Phone.Main(() => web.WebChromeClient!.OnGeolocationPermissionsShowPrompt(origin ?? Phone.Home.Origin, this));
        Assert.Equal(allowed, await answer.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Phone.Close(main);
    }
}
