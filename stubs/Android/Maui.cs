// Stand-in for MAUI's Android host (MauiApplication, MauiAppCompatActivity, Platform.CurrentActivity) and for the
// phone services that MAUI's portable build leaves unimplemented. Android is not on these machines; see README.md.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.ApplicationModel
{
    public static class Platform
    {
        public static Android.App.Activity? CurrentActivity { get; set; }
    }

    /// <summary>MAUI's Android permission requests: the person's answer to Android's dialog is what Android then reports.</summary>
    public static class Permissions
    {
        /// <summary>Fine and coarse location, as MAUI's Android build asks for them.</summary>
        public class LocationWhenInUse;

        /// <summary>
        /// No dialog is shown: the status is read straight from CheckSelfPermission for fine
        /// location, unlike MAUI, which shows Android's permission dialog.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : LocationWhenInUse =>
            Task.FromResult(AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Android.App.Application.Context, global::Android.Manifest.Permission.AccessFineLocation)
                == global::Android.Content.PM.Permission.Granted ? PermissionStatus.Granted : PermissionStatus.Denied);
    }
}

namespace Microsoft.Maui
{
    using Android.OS;
    using Microsoft.Maui.ApplicationModel;
    using Microsoft.Maui.Devices;
    using Microsoft.Maui.Media;
    using Microsoft.Extensions.DependencyInjection;

    public abstract class MauiApplication(nint handle, Android.Runtime.JniHandleOwnership ownership) : Android.App.Application
    {
        public static MauiApplication Current { get; private set; } = null!;
        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        /// <summary>The phone's part of start-up: its services, its main thread, then the app.</summary>
        public override void OnCreate()
        {
            var data = Environment.GetEnvironmentVariable("IXVOVIK_PHONE_DATA") ?? Path.Combine(Path.GetTempPath(), "ixvovik-phone");
            Install(typeof(Preferences), "SetDefault", new PhonePreferences(Path.Combine(data, "preferences.json")));
            Install(typeof(SecureStorage), "SetDefault", new PhoneSecureStorage(Path.Combine(data, "secure-storage.json")));
            Install(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
            Install(typeof(Connectivity), "SetCurrent", new PhoneConnectivity());
            Install(typeof(DeviceInfo), "SetCurrent", new PhoneDeviceInfo());
            Install(typeof(MediaPicker), "SetDefault", new PhoneMediaPicker());
            var main = new MainDispatcher();
            DispatcherProvider.SetCurrent(main);
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, [(Func<bool>)(() => Looper.MainLooper!.IsCurrentThread), (Action<Action>)(action => main.Dispatch(action))]);
            Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }

        static void Install(Type service, string setter, object implementation) =>
            service.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);
    }

    /// <summary>Hosts the application's window as MAUI does on Android and raises its lifecycle.</summary>
    public class MauiAppCompatActivity : Android.App.Activity
    {
        IWindow? window;

        public Controls.Window? Window => window as Controls.Window;

        protected internal override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            ApplicationModel.Platform.CurrentActivity = this;
            var context = new MauiContext(MauiApplication.Current.Services);
            window = MauiApplication.Current.Application.CreateWindow(new ActivationState(context));
            if (window is Controls.Window controls)
            {
                // Each MAUI WebView on a shown page gets the stand-in web view as its platform view, and each
                // NavigationPage is followed as it pushes and pops.
                controls.DescendantAdded += (_, e) => Show(e.Element, context);
                foreach (var element in ((IVisualTreeElement)controls).GetVisualTreeDescendants()) Show(element, context);
            }
            window.Created();
            window.Activated();
            if (window is Controls.Window { Page: { } page }) ((IPageController)page).SendAppearing();
        }

        /// <summary>As Android's navigation view does, a page pushed or popped disappears and the one shown appears.</summary>
        static void Follow(object element)
        {
            if (element is not Controls.NavigationPage navigation) return;
            navigation.PropertyChanging += (_, e) =>
            {
                if (e.PropertyName == nameof(Controls.NavigationPage.CurrentPage)) ((IPageController?)navigation.CurrentPage)?.SendDisappearing();
            };
            navigation.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Controls.NavigationPage.CurrentPage)) ((IPageController?)navigation.CurrentPage)?.SendAppearing();
            };
        }

        void Show(object element, IMauiContext context)
        {
            Follow(element);
            if (element is not Controls.WebView { Handler: null } web) return;
            var handler = new Android.Webkit.StandInWebViewHandler(this);
            handler.SetMauiContext(context);
            web.Handler = handler;
        }

        protected internal override void OnResume()
        {
            base.OnResume();
            window?.Resumed();
            if (window is Controls.Window { IsActivated: false }) window.Activated();
        }
        protected internal override void OnPause() { window?.Deactivated(); base.OnPause(); }
        protected internal override void OnStop() { window?.Stopped(); base.OnStop(); }

        protected internal override void OnDestroy()
        {
            // The shown page goes away with its activity.
            if (window is Controls.Window { Page: { } page }) ((IPageController)page).SendDisappearing();
            window?.Destroying();
            if (ApplicationModel.Platform.CurrentActivity == this) ApplicationModel.Platform.CurrentActivity = null;
            base.OnDestroy();
        }
    }

    /// <summary>The main looper as MAUI's dispatcher.</summary>
    sealed class MainDispatcher : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => !Looper.MainLooper!.IsCurrentThread;
        public IDispatcher? GetForCurrentThread() => this;
        public bool Dispatch(Action action) { Looper.MainLooper!.Post(_ => action(), null); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
        public IDispatcherTimer CreateTimer() => new Timer(this);

        sealed class Timer(MainDispatcher main) : IDispatcherTimer
        {
            System.Threading.Timer? timer;
            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => timer is not null;
            public event EventHandler? Tick;

            public void Start()
            {
                Stop();
                timer = new System.Threading.Timer(_ => main.Dispatch(() =>
                {
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop() { timer?.Dispose(); timer = null; }
        }
    }

    /// <summary>Values kept in one JSON file, so a second start sees what the first stored.</summary>
    class PhoneStore(string file)
    {
        protected readonly object gate = new();

        protected Dictionary<string, string> Read() =>
            File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))! : [];

        protected void Write(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(values));
        }

        protected void Update(Action<Dictionary<string, string>> change)
        {
            lock (gate) { var values = Read(); change(values); Write(values); }
        }
    }

    sealed class PhonePreferences(string file) : PhoneStore(file), IPreferences
    {
        static string Key(string key, string? sharedName) => (sharedName ?? "") + "/" + key;
        public bool ContainsKey(string key, string? sharedName = null) { lock (gate) return Read().ContainsKey(Key(key, sharedName)); }
        public void Remove(string key, string? sharedName = null) => Update(values => values.Remove(Key(key, sharedName)));
        /// <summary>
        /// The shared name is ignored, so every stored key is removed, unlike MAUI, which clears
        /// only that shared container.
        /// </summary>
        public void Clear(string? sharedName = null) => Update(values => values.Clear());
        /// <summary>
        /// Any value is stored as JSON, null included, unlike MAUI, which throws
        /// NotSupportedException for unsupported types and removes the key for null.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null) => Update(values => values[Key(key, sharedName)] = JsonSerializer.Serialize(value));

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (gate) return Read().TryGetValue(Key(key, sharedName), out var raw) ? JsonSerializer.Deserialize<T>(raw)! : defaultValue;
        }
    }

    sealed class PhoneSecureStorage(string file) : PhoneStore(file), ISecureStorage
    {
        public Task<string?> GetAsync(string key) { lock (gate) return Task.FromResult(Read().GetValueOrDefault(key)); }
        /// <summary>
        /// Neither the key nor the value is checked, unlike MAUI, which throws
        /// ArgumentNullException for a null value.
        /// </summary>
        public Task SetAsync(string key, string value) { Update(values => values[key] = value); return Task.CompletedTask; }

        public bool Remove(string key)
        {
            var removed = false;
            Update(values => removed = values.Remove(key));
            return removed;
        }

        public void RemoveAll() => Update(values => values.Clear());
    }

    sealed class PhoneAppInfo : IAppInfo
    {
        public string PackageName => "com.ixvovik.app";
        public string Name => "IxvoVik";
        public string VersionString => "1.0";
        public Version Version => new(1, 0);
        public string BuildString => "1";
        /// <summary>
        /// This does nothing here, unlike MAUI, which opens the app's page in the system settings.
        /// </summary>
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    sealed class PhoneConnectivity : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        /// <summary>
        /// Handlers are dropped, so ConnectivityChanged never fires, unlike MAUI, which raises it
        /// when the network changes.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    /// <summary>An Android phone; IXVOVIK_DEVICE_IDIOM=Tablet makes it a tablet.</summary>
    sealed class PhoneDeviceInfo : IDeviceInfo
    {
        public string Model => "Stand-in";
        public string Manufacturer => "IxvoVik";
        public string Name => "Stand-in phone";
        public string VersionString => "15";
        public Version Version => new(15, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => Environment.GetEnvironmentVariable("IXVOVIK_DEVICE_IDIOM") is { Length: > 0 } idiom ? DeviceIdiom.Create(idiom) : DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    /// <summary>The phone's photo library: the files of the folder that IXVOVIK_PHONE_PHOTOS names.</summary>
    sealed class PhoneMediaPicker : IMediaPicker
    {
        public bool IsCaptureSupported => false;

        /// <summary>
        /// Options are ignored and the whole folder comes back with no picker shown, unlike MAUI,
        /// which lets the person choose.
        /// </summary>
        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) =>
            Task.FromResult(Environment.GetEnvironmentVariable("IXVOVIK_PHONE_PHOTOS") is { Length: > 0 } folder && Directory.Exists(folder)
                ? Directory.GetFiles(folder).Order().Select(path => new FileResult(path)).ToList()
                : []);

        /// <summary>
        /// These throw here, while MAUI's Android picker supports picking single photos and videos
        /// and capturing them.
        /// </summary>
        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
        public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
    }
}
