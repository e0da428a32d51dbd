// The start: plays the Android system's part and no more. It creates the application and its activity,
// drives them through the calls Android makes on the (stand-in) main thread, and prints what the screen shows.
using Android.App;
using BranoNex;
using Microsoft.Maui.Controls;

var android = new Instrumentation();
var app = new MainApplication(0, Android.Runtime.JniHandleOwnership.DoNotTransfer);
var activity = new MainActivity();
android.RunOnMainSync(() =>
{
    android.CallApplicationOnCreate(app);
    android.CallActivityOnCreate(activity, null);
    android.CallActivityOnResume(activity);
});

var shown = "";
using var screen = new Timer(_ => android.RunOnMainSync(() =>
{
    var now = Describe(activity.Window?.Page);
    if (now != shown) Console.WriteLine(shown = now);
}), null, 0, 250);
Console.ReadLine();
screen.Change(Timeout.Infinite, Timeout.Infinite);
android.RunOnMainSync(() =>
{
    android.CallActivityOnPause(activity);
    android.CallActivityOnStop(activity);
    android.CallActivityOnDestroy(activity);
});

// The page on top, the text that is visible on it, and the web view's address.
static string Describe(Page? page)
{
    if (page is NavigationPage navigation) page = navigation.CurrentPage;
    if (page is null) return "(no page)";
    var parts = new List<string> { page.GetType().Name };
    void Visit(IVisualTreeElement element)
    {
        if (element is VisualElement { IsVisible: false }) return;
        if (element is Label { Text: { Length: > 0 } text }) parts.Add(text);
        if (element is Microsoft.Maui.Controls.WebView { Handler.PlatformView: Android.Webkit.WebView { Url: { } url } }) parts.Add("web: " + url);
        foreach (var child in element.GetVisualChildren()) Visit(child);
    }
    Visit(page);
    return string.Join(" | ", parts);
}
