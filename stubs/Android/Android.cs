// Stand-in for Android (Mono.Android and AndroidX.Core): these machines have no Android SDK and no phone.
// Only the members that the app calls, plus Android's own test calls (Instrumentation, the test location
// provider) that play the system's part. See README.md.
using System.Collections.Concurrent;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }

    public sealed class RaiseThrowableEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception { get; } = exception;
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>Raised for an exception that escapes the app's code on the main thread; unhandled, it ends the app.</summary>
        public static event EventHandler<RaiseThrowableEventArgs>? UnhandledExceptionRaiser;

        internal static void Raise(Exception exception)
        {
            var args = new RaiseThrowableEventArgs(exception);
            UnhandledExceptionRaiser?.Invoke(null, args);
            if (args.Handled) return;
            Console.Error.WriteLine("FATAL EXCEPTION: main: " + exception.Message);
            Environment.Exit(1);
        }
    }
}

namespace Java.Lang
{
    public class SecurityException(string? message = null) : Exception(message);
}

namespace Android.OS
{
    public interface IBinder;

    public sealed class Bundle;

    /// <summary>The main thread: one thread that runs what is posted to it, in order, with itself as SynchronizationContext.</summary>
    public sealed class Looper : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();
        readonly Thread thread;

        /// <summary>
        /// The main looper here is a background thread that this class starts itself, not the
        /// process's own main thread as on Android, so the process can exit while it still waits
        /// for work.
        /// </summary>
        public static Looper? MainLooper { get; } = new();

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception error) { Android.Runtime.AndroidEnvironment.Raise(error); }
            }
        }

        public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (IsCurrentThread) { d(state); return; }
            var done = new TaskCompletionSource();
            Post(_ => { try { d(state); done.SetResult(); } catch (Exception error) { done.SetException(error); } }, null);
            done.Task.GetAwaiter().GetResult();
        }
    }
}

namespace Android.Content
{
    using Android.App;

    public class Context
    {
        public const string NotificationService = "notification", LocationService = "location";
        static readonly NotificationManager notifications = new();
        static readonly Android.Locations.LocationManager locations = new();
        static readonly Dictionary<Type, Service> running = [];

        public object? GetSystemService(string name) => name switch
        {
            NotificationService => notifications,
            LocationService => locations,
            _ => null,
        };

        /// <summary>Creates the intent's service once and hands it each start command.</summary>
        public void StartForegroundService(Intent intent)
        {
            Service service;
            lock (running)
                if (!running.TryGetValue(intent.Component!, out service!))
                    running[intent.Component!] = service = (Service)Activator.CreateInstance(intent.Component!)!;
            // The start command runs at once on the caller's thread, always with start id 1,
            // unlike Android, which delivers it later on the main thread with a new start id for
            // each start.
            service.OnStartCommand(intent, 0, 1);
        }

        public bool StopService(Intent intent)
        {
            Service? service;
            lock (running)
                if (!running.Remove(intent.Component!, out service)) return false;
            // OnDestroy runs at once on the caller's thread, unlike Android, which calls it later
            // on the main thread.
            service.OnDestroy();
            return true;
        }
    }

    public class Intent(Context context, Type type)
    {
        public Context Context { get; } = context;
        public Type? Component { get; } = type;
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, SensorLandscape = 6 }

    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ForegroundService { TypeLocation = 8 }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }

    public static class Resource
    {
        public static class Drawable
        {
            public const int IcMenuMyLocation = 17301575;
        }
    }
}

namespace Android.App
{
    using Android.Content;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public Android.Content.PM.ForegroundService ForegroundServiceType { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; private set; } = new();

        public virtual void OnCreate() => Context = this;
    }

    public class Activity : Context
    {
        public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; } = Android.Content.PM.ScreenOrientation.Unspecified;

        /// <summary>
        /// These bodies are empty, so an override that skips the base call goes unnoticed, unlike
        /// Android, which throws SuperNotCalledException.
        /// </summary>
        protected internal virtual void OnCreate(Android.OS.Bundle? savedInstanceState) { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnDestroy() { }
    }

    /// <summary>Android's test hook for driving an app: what the system does to start and stop it.</summary>
    public class Instrumentation
    {
        /// <summary>
        /// An exception from the runner comes back to the caller through Send, while on Android it
        /// escapes on the main thread and ends the app.
        /// </summary>
        public void RunOnMainSync(Action runner) => Android.OS.Looper.MainLooper!.Send(_ => runner(), null);
        public void CallApplicationOnCreate(Application app) => app.OnCreate();
        public void CallActivityOnCreate(Activity activity, Android.OS.Bundle? icicle) => activity.OnCreate(icicle);
        public void CallActivityOnResume(Activity activity) => activity.OnResume();
        public void CallActivityOnPause(Activity activity) => activity.OnPause();
        public void CallActivityOnStop(Activity activity) => activity.OnStop();
        public void CallActivityOnDestroy(Activity activity) => activity.OnDestroy();
    }

    public enum StartCommandResult { NotSticky = 2 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : Context
    {
        public abstract Android.OS.IBinder? OnBind(Intent? intent);
        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;
        public virtual void OnDestroy() { }
        public void StartForeground(int id, Notification notification) => ((NotificationManager)GetSystemService(NotificationService)!).Notify(id, notification);
        public void StopSelf() => Application.Context.StopService(new Intent(this, GetType()));
    }

    public enum NotificationImportance { Low = 2 }

    public sealed class NotificationChannel(string id, string name, NotificationImportance importance)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public NotificationImportance Importance { get; } = importance;
    }

    public sealed class Notification(string channelId, string? title, string? text, bool ongoing)
    {
        public string ChannelId { get; } = channelId;
        public string? Title { get; } = title;
        public string? Text { get; } = text;
        public bool Ongoing { get; } = ongoing;
    }

    /// <summary>A posted notification, as the status bar holds it.</summary>
    public sealed record StatusBarNotification(int Id, Notification Notification);

    public sealed class NotificationManager
    {
        readonly ConcurrentDictionary<string, NotificationChannel> channels = new();
        readonly ConcurrentDictionary<int, Notification> posted = new();

        public void CreateNotificationChannel(NotificationChannel channel) => channels[channel.Id] = channel;

        public void Notify(int id, Notification notification)
        {
            // A missing channel throws here, unlike Android's notify, which logs the error and
            // posts nothing.
            if (!channels.ContainsKey(notification.ChannelId))
                throw new InvalidOperationException("No channel " + notification.ChannelId);
            posted[id] = notification;
        }

        public StatusBarNotification[] GetActiveNotifications() => posted.Select(p => new StatusBarNotification(p.Key, p.Value)).ToArray();
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 0x8000000, Immutable = 0x4000000 }

    public sealed class PendingIntent(Intent intent)
    {
        public Intent Intent { get; } = intent;

        /// <summary>
        /// The request code and flags are ignored, unlike Android, which tells pending intents
        /// apart by the code and requires a mutability flag from Android 12 on.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(intent);
    }
}

namespace Android.Locations
{
    public enum Availability { OutOfService, TemporarilyUnavailable, Available }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string? provider, Availability status, Android.OS.Bundle? extras);
    }

    public class Location(string provider)
    {
        public string Provider { get; } = provider;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public float Accuracy { get; set; }
        /// <summary>Unix time in milliseconds.</summary>
        public long Time { get; set; }
    }

    /// <summary>Keeps the registered listeners per provider; Android's test provider calls feed them on their looper.</summary>
    public sealed class LocationManager
    {
        public const string GpsProvider = "gps", NetworkProvider = "network";
        readonly Dictionary<string, bool> enabled = new() { [GpsProvider] = true, [NetworkProvider] = true };
        readonly List<(string Provider, ILocationListener Listener, Android.OS.Looper Looper)> listeners = [];

        public bool IsProviderEnabled(string provider) { lock (listeners) return enabled.GetValueOrDefault(provider); }

        /// <summary>As on Android, GPS needs fine location and the other providers coarse location.</summary>
        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener, Android.OS.Looper looper)
        {
            var needed = provider == GpsProvider ? Manifest.Permission.AccessFineLocation : Manifest.Permission.AccessCoarseLocation;
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Android.App.Application.Context, needed) != Android.Content.PM.Permission.Granted)
                throw new Java.Lang.SecurityException(provider + " location requires " + needed);
            // Any provider name is accepted and the minimum time and distance are ignored, unlike
            // Android, which throws for an unknown provider and throttles updates by those limits.
            lock (listeners) listeners.Add((provider, listener, looper));
        }

        public void RemoveUpdates(ILocationListener listener) { lock (listeners) listeners.RemoveAll(l => l.Listener == listener); }

        /// <summary>The listeners registered for a provider now (what a test reads back).</summary>
        public ILocationListener[] GetListeners(string provider) { lock (listeners) return listeners.Where(l => l.Provider == provider).Select(l => l.Listener).ToArray(); }

        /// <summary>
        /// No AddTestProvider call is needed first, unlike Android, which throws for a provider not
        /// added as a test provider.
        /// </summary>
        public void SetTestProviderLocation(string provider, Location location) =>
            ForEach(provider, listener => listener.OnLocationChanged(location));

        public void SetTestProviderEnabled(string provider, bool on)
        {
            lock (listeners) enabled[provider] = on;
            ForEach(provider, listener => { if (on) listener.OnProviderEnabled(provider); else listener.OnProviderDisabled(provider); });
        }

        void ForEach(string provider, Action<ILocationListener> call)
        {
            (string Provider, ILocationListener Listener, Android.OS.Looper Looper)[] current;
            lock (listeners) current = listeners.Where(l => l.Provider == provider).ToArray();
            foreach (var (_, listener, looper) in current) looper.Post(_ => call(listener), null);
        }
    }
}

namespace AndroidX.Core.App
{
    using Android.App;

    public static class NotificationCompat
    {
        public sealed class Builder(Android.Content.Context context, string channelId)
        {
            string? title, text;
            bool ongoing;

            public Builder SetContentTitle(string? value) { title = value; return this; }
            public Builder SetContentText(string? value) { text = value; return this; }
            /// <summary>
            /// The icon is ignored, so a notification without one still posts, unlike Android,
            /// which rejects one with no valid small icon.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            /// <summary>
            /// The intent is dropped, unlike Android, where tapping the notification sends it.
            /// </summary>
            public Builder SetContentIntent(PendingIntent? intent) => this;
            public Builder SetOngoing(bool value) { ongoing = value; return this; }
            public Notification Build() => new(channelId, title, text, ongoing);
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// What the person answered to Android's location dialog, from IXVOVIK_PHONE_LOCATION, read when asked: precise grants
        /// fine and coarse location, approximate coarse location only; unset or anything else grants nothing.
        /// </summary>
        public static Android.Content.PM.Permission CheckSelfPermission(Android.Content.Context context, string permission) =>
            (Environment.GetEnvironmentVariable("IXVOVIK_PHONE_LOCATION"), permission) switch
            {
                ("precise", Android.Manifest.Permission.AccessFineLocation or Android.Manifest.Permission.AccessCoarseLocation)
                    or ("approximate", Android.Manifest.Permission.AccessCoarseLocation) => Android.Content.PM.Permission.Granted,
                _ => Android.Content.PM.Permission.Denied,
            };
    }
}
