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
        Phone.Main(() => { context.StartForegroundService(intent); context.StartForegroundService(intent); });
        var shown = ((NotificationManager)context.GetSystemService(Context.NotificationService)!).GetActiveNotifications().Single(n => n.Id == 6421);
        Assert.Equal("family-location", shown.Notification.ChannelId);
        Assert.True(shown.Notification.Ongoing);
        Assert.Single(locations.GetListeners(LocationManager.GpsProvider));
        Assert.Single(locations.GetListeners(LocationManager.NetworkProvider));
        Phone.Main(() => NativePhoneLocation.Stop());
        Assert.Empty(locations.GetListeners(LocationManager.GpsProvider));
        Phone.Main(() => context.StartForegroundService(intent));
        Assert.Single(locations.GetListeners(LocationManager.GpsProvider));
        Phone.Main(() => NativePhoneLocation.Stop());
    }
}
