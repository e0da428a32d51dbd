using Android.App;
using IxvoVik.StandIn;
using Microsoft.Maui.Controls;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BranoNex.Tests;

/// <summary>
/// The app started once per test process as example/ starts it, with the stand-in node in-process on the proxy
/// port that tests/run's HTTPS_PROXY names. PhoneLocationClient keeps its state for the process, so tests that
/// connect a phone disconnect it again.
/// </summary>
static class Phone
{
    public static readonly Instrumentation Android = new();
    public static readonly NodeServer Server;
    public static readonly Node Home;
    public static readonly List<Exception> Crashes = [];
    public static readonly string Photos = Directory.CreateTempSubdirectory().FullName;

    static Phone()
    {
        Environment.SetEnvironmentVariable("IXVOVIK_PHONE_DATA", Directory.CreateTempSubdirectory().FullName);
        Environment.SetEnvironmentVariable("IXVOVIK_PHONE_PHOTOS", Photos);
        Location("precise");
        global::Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += (_, e) => { lock (Crashes) Crashes.Add(e.Exception); e.Handled = true; };
        Server = NodeServer.StartAsync(proxyPort: new Uri(Environment.GetEnvironmentVariable("HTTPS_PROXY")!).Port).GetAwaiter().GetResult();
        Home = Server.AddNode();
        var app = new MainApplication(0, global::Android.Runtime.JniHandleOwnership.DoNotTransfer);
        // The main thread must not touch this class while its static constructor runs.
        var android = Android;
        android.RunOnMainSync(() => android.CallApplicationOnCreate(app));
    }

    public static T Main<T>(Func<T> read)
    {
        T value = default!;
        Android.RunOnMainSync(() => value = read());
        return value;
    }

    public static void Main(Action act) => Android.RunOnMainSync(act);

    public static Task Main(Func<Task> act)
    {
        var done = new TaskCompletionSource();
        Android.RunOnMainSync(() => act().ContinueWith(t => { if (t.Exception is { } e) done.SetException(e.InnerExceptions); else done.SetResult(); }));
        return done.Task;
    }

    /// <summary>Waits, reading on the main thread, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !Main(condition);)
        {
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for the screen");
            await Task.Delay(50);
        }
    }

    /// <summary>A new MainActivity, created and resumed as Android does; location is granted.</summary>
    public static MainActivity Open()
    {
        Location("precise");
        var activity = new MainActivity();
        Main(() => { Android.CallActivityOnCreate(activity, null); Android.CallActivityOnResume(activity); });
        return activity;
    }

    /// <summary>Closes the activity as Android does; nothing may have escaped the app on the main thread.</summary>
    public static void Close(MainActivity activity)
    {
        Main(() => { Android.CallActivityOnPause(activity); Android.CallActivityOnStop(activity); Android.CallActivityOnDestroy(activity); });
        lock (Crashes) try { Assert.Empty(Crashes); } finally { Crashes.Clear(); }
    }

    /// <summary>The person's answer to Android's location dialog.</summary>
    public static void Location(string? answer) => Environment.SetEnvironmentVariable("IXVOVIK_PHONE_LOCATION", answer);

    public static Page? Shown(this MainActivity activity) => activity.Window?.Page is NavigationPage navigation ? navigation.CurrentPage : activity.Window?.Page;

    public static T Find<T>(this Element root, Func<T, bool>? match = null) where T : Element =>
        ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<T>().First(e => match?.Invoke(e) ?? true);

    public static global::Android.Webkit.WebView Web(this MainActivity activity) =>
        (global::Android.Webkit.WebView)activity.Shown()!.Find<Microsoft.Maui.Controls.WebView>().Handler!.PlatformView!;

    /// <summary>A MainPage whose web view has loaded the entry page.</summary>
    public static async Task<MainActivity> OpenMain()
    {
        var activity = Open();
        await Until(() => activity.Shown() is MainPage && activity.Web().Url is not null);
        return activity;
    }

    /// <summary>A tap on a link: the web view navigates there; waits until it shows the given address.</summary>
    public static async Task Go(this MainActivity activity, string url, string? arrive = null)
    {
        Main(() => activity.Web().LoadUrl(url));
        if (arrive is not null) await Until(() => activity.Web().Progress == 100 && activity.Web().Url == arrive);
    }

    public static string? Eval(this MainActivity activity, string script) => Main(() => activity.Web().Evaluate(script));

    /// <summary>The text of the visible labels on the shown page.</summary>
    public static string Screen(this MainActivity activity) => Main(() => string.Join(" | ",
        ((IVisualTreeElement)activity.Shown()!).GetVisualTreeDescendants().OfType<Label>()
            .Where(l => Ancestry(l).All(v => v.IsVisible)).Select(l => l.Text)));

    static IEnumerable<VisualElement> Ancestry(Element element)
    {
        for (var e = element; e is not null; e = e.Parent)
            if (e is VisualElement visual) yield return visual;
    }

    /// <summary>Disconnects the phone: the node revokes it and the app's next call wipes the binding.</summary>
    public static async Task Disconnect()
    {
        foreach (var node in Server.Nodes.Values)
            lock (node.Phones) node.Phones.ForEach(node.Revoke);
        await Main(() => PhoneLocationClient.Refresh());
    }
}
