/*
 * Runs the Android side of the app. The activity and application entry hand startup to
 * MauiProgram. A WebView chrome client answers a page's geolocation prompt, and a foreground
 * service streams device location. NativePhoneLocation starts that service only when
 * PhoneLocationClient.Enabled is true and location permission is granted, and otherwise reports a
 * health code. The service passes each fix to PhoneLocationClient.Capture and reports lost
 * permission or a disabled provider through PhoneLocationClient.Health. OnDestroy removes the
 * listener, so a later start registers again.
 */
using Android.App;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using Microsoft.Maui.ApplicationModel;

namespace BranoNex;

/// <summary>
/// Replaces the default geolocation prompt, so a page gets location only when NavigationPolicy
/// accepts both the requesting origin and the WebView's current URL.
/// </summary>
public sealed class NodeMapChromeClient : Microsoft.Maui.Platform.MauiWebChromeClient
{
    /// <summary>
    /// Kept so the prompt can read the platform WebView's current URL and context.
    /// </summary>
    private readonly Microsoft.Maui.Handlers.IWebViewHandler handler;
    public NodeMapChromeClient(Microsoft.Maui.Handlers.IWebViewHandler handler) : base(handler) => this.handler = handler;

    /// <summary>
    /// This is async void because the Android callback returns void. After the null check, every
    /// path reaches callback.Invoke, because a thrown exception falls through with allowed still
    /// false.
    /// </summary>
    public override async void OnGeolocationPermissionsShowPrompt(string? origin, Android.Webkit.GeolocationPermissions.ICallback? callback)
    {
        if (callback is null) return;
        var allowed = false;
        try
        {
            if (NavigationPolicy.CanRequestLocation(origin, ((Android.Webkit.WebView)handler.PlatformView).Url))
            {
                var permission = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                // Coarse location held on its own is enough: if the runtime request reports
                // anything but Granted but coarse permission is granted, allowed can still become
                // true.
                var coarse = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(((Android.Webkit.WebView)handler.PlatformView).Context!, Android.Manifest.Permission.AccessCoarseLocation) == Android.Content.PM.Permission.Granted;
                // Policy is checked again after the await because the WebView may have navigated
                // while the permission dialog was open, and a page that changed in between gets
                // false.
                allowed = (permission == PermissionStatus.Granted || coarse) && NavigationPolicy.CanRequestLocation(origin, ((Android.Webkit.WebView)handler.PlatformView).Url);
            }
        }
        catch (Exception)
        {
            allowed = false;
        }
        // The final false means the decision is not retained, so each prompt is decided anew.
        callback.Invoke(origin, allowed, false);
    }
}

/// <summary>
/// ConfigurationChanges keeps the activity alive across rotation, theme, density and screen-size
/// changes instead of recreating it.
/// </summary>
[Activity(Theme="@style/Maui.SplashTheme",MainLauncher=true,ConfigurationChanges=ConfigChanges.ScreenSize|ConfigChanges.Orientation|ConfigChanges.UiMode|ConfigChanges.ScreenLayout|ConfigChanges.SmallestScreenSize|ConfigChanges.Density)]
public class MainActivity:MauiAppCompatActivity{}

[Application]
public class MainApplication(nint handle,JniHandleOwnership ownership):MauiApplication(handle,ownership){protected override MauiApp CreateMauiApp()=>MauiProgram.CreateMauiApp();}

public static class NativePhoneLocation
{
  /// <summary>
  /// Does nothing when sharing is off. A denied request reports permission-denied and never starts
  /// the service.
  /// </summary>
  public static async Task Start()
  {
    if(!PhoneLocationClient.Enabled)return;
    if(await Permissions.RequestAsync<Permissions.LocationWhenInUse>()!=PermissionStatus.Granted){await PhoneLocationClient.Health("permission-denied");return;}
    // StartForegroundService requires the service to call StartForeground promptly, which
    // OnStartCommand does before anything else.
    var context=global::Android.App.Application.Context;context.StartForegroundService(new global::Android.Content.Intent(context,typeof(PhoneLocationService)));
  }
  public static void Stop()
  {
    var context=global::Android.App.Application.Context;context.StopService(new global::Android.Content.Intent(context,typeof(PhoneLocationService)));
  }
}
[Service(Exported=false,ForegroundServiceType=global::Android.Content.PM.ForegroundService.TypeLocation)]
public sealed class PhoneLocationService:Service,ILocationListener
{
  LocationManager? manager;
  public override global::Android.OS.IBinder? OnBind(global::Android.Content.Intent? intent)=>null;
  /// <summary>
  /// Every start command posts the ongoing notification again. Location updates are registered only
  /// once, because a non-null manager means they are already active.
  /// </summary>
  public override StartCommandResult OnStartCommand(global::Android.Content.Intent? intent,StartCommandFlags flags,int startId)
  {
    var notifications=(NotificationManager)GetSystemService(NotificationService)!;
    notifications.CreateNotificationChannel(new NotificationChannel("family-location","Family location sharing",NotificationImportance.Low));
    var open=PendingIntent.GetActivity(this,0,new global::Android.Content.Intent(this,typeof(MainActivity)),PendingIntentFlags.Immutable|PendingIntentFlags.UpdateCurrent);
    var notification=new NotificationCompat.Builder(this,"family-location").SetContentTitle("IxvoVik location sharing").SetContentText("Sharing your location with your family. Open IxvoVik to turn it off.").SetSmallIcon(Android.Resource.Drawable.IcMenuMyLocation).SetContentIntent(open).SetOngoing(true).Build();
    // Reusing the same notification ID on later starts replaces the existing notification rather
    // than adding another.
    StartForeground(6421,notification);
    if(this.manager is not null)return StartCommandResult.NotSticky;
    this.manager=(LocationManager)GetSystemService(LocationService)!;
    try
    {
      // Registers for updates from whichever of the GPS and network providers are currently
      // enabled, every 30 000 ms with no minimum distance, on the main looper. If neither provider
      // is enabled, nothing is registered. A SecurityException reports permission-denied and stops
      // the service.
      foreach(var provider in new[]{LocationManager.GpsProvider,LocationManager.NetworkProvider})if(this.manager.IsProviderEnabled(provider))this.manager.RequestLocationUpdates(provider,30_000,0,this,Looper.MainLooper!);
    }
    catch(Java.Lang.SecurityException){PhoneLocationClient.Health("permission-denied");StopSelf();}
    return StartCommandResult.NotSticky;
  }
  public async void OnLocationChanged(Location location)
  {
    // Location.Time is milliseconds since the Unix epoch and becomes a UTC DateTime, so 60 000
    // maps to one minute past the epoch.
    await PhoneLocationClient.Capture(new(location.Latitude,location.Longitude,location.Accuracy,DateTimeOffset.FromUnixTimeMilliseconds(location.Time).UtcDateTime),CancellationToken.None);
  }
  /// <summary>
  /// Any one provider turning off reports location-unavailable, even if the other is still
  /// delivering.
  /// </summary>
  public void OnProviderDisabled(string provider)=>PhoneLocationClient.Health("location-unavailable");
  public void OnProviderEnabled(string provider){}
  public void OnStatusChanged(string? provider,Availability status,Bundle? extras){}
  /// <summary>
  /// Clearing manager lets the next OnStartCommand register updates again.
  /// </summary>
  public override void OnDestroy(){manager?.RemoveUpdates(this);manager=null;base.OnDestroy();}
}
