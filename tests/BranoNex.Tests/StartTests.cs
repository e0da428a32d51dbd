/*
 * Checks which page the app shows first. One case runs in-process with no stored binding; the
 * other starts the example app in its own process with a data folder that already holds a child
 * binding.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Maui;

namespace BranoNex.Tests;

public class StartTests
{
    [Fact]
    public async Task FreshPhoneOpensMainPageOnTheEntryUrlWithItsBuild()
    {
        var activity = Phone.Open();
        await Phone.Until(() => activity.Shown() is MainPage);
        // The page's source is the entry URL with the build marker appended, and the web view ends
        // up loading that same address.
        Assert.Equal(NavigationPolicy.EntryUrl + "&mobileBuild=1", Phone.Main(() => ((UrlWebViewSource)activity.Shown()!.Find<WebView>().Source).Url));
        await Phone.Until(() => activity.Web().Url == NavigationPolicy.EntryUrl + "&mobileBuild=1");
        Phone.Close(activity);
    }

    [Fact]
    public async Task StoredChildBindingOpensTheLocationPage()
    {
        // A phone whose storage already holds a child binding, started by example/ in its own process.
        var data = Directory.CreateTempSubdirectory().FullName;
        var binding = new PhoneBinding(Phone.Home.Origin, "token", "Alex", Child: true);
        // The binding is written under the binding key in the same secure-storage file the started
        // process will read from its data folder.
        await new PhoneSecureStorage(Path.Combine(data, "secure-storage.json")).SetAsync("ixvovik.location-binding-v1", JsonSerializer.Serialize(binding));
        var start = new ProcessStartInfo("dotnet", ["run", "--no-build", "--project", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../example"))]) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["IXVOVIK_PHONE_DATA"] = data;
        using var example = Process.Start(start)!;
        var shown = new List<string>();
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (await example.StandardOutput.ReadLineAsync(cancel.Token) is { } line && !line.StartsWith("PhoneLocationPage")) shown.Add(line);
        example.StandardInput.WriteLine();
        await example.WaitForExitAsync(cancel.Token);
        Assert.DoesNotContain(shown, line => line.StartsWith("MainPage"));
        Assert.Equal(0, example.ExitCode);
    }
}
