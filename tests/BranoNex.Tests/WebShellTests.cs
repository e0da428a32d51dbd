/*
 * Drives the web shell around a node. It covers which address is remembered and used as a
 * fallback, how outside and desktop links are handled, and the recovery page for an unreachable
 * node. It also covers the lock screen, orientation signals from game pages, and the phone id and
 * theme passed to node pages. The app stays up across all tests, so process-wide flags changed
 * here are reset in finally blocks.
 */
using Android.Content.PM;
using Microsoft.Maui.Storage;

namespace BranoNex.Tests;

public class WebShellTests
{
    static readonly string Entry = NavigationPolicy.EntryUrl;
    /// <summary>
    /// A property, because the origin is read from the shared node.
    /// </summary>
    static string Mobile => Phone.Home.Origin + "/Mobile";

    [Fact]
    public async Task RemembersANodeMobilePageAndFallsBackToItOnce()
    {
        var main = await Phone.OpenMain();
        await main.Go(Mobile, Mobile);
        // Visiting the node's mobile page stores its origin as the attached node.
        Assert.Equal(Phone.Home.Origin, Preferences.Default.Get("ixvovik.attached-node", ""));
        // With discovery down, the first entry load falls back to the remembered mobile page. The
        // second load stays on the entry URL, and half a second later it is still there, so the
        // fallback happens only once.
        Phone.Server.DiscoveryUnavailable = true;
        try
        {
            await main.Go(Entry, Mobile);
            await main.Go(Entry, Entry);
            await Task.Delay(500);
            Assert.Equal(Entry, main.Web().Url);
        }
        finally { Phone.Server.DiscoveryUnavailable = false; }
        Phone.Close(main);
    }

    [Fact]
    public async Task OutsideLinksAreBlockedAndDesktopPagesRewritten()
    {
        var main = await Phone.OpenMain();
        // An outside address is not loaded: a notice is shown and the web view keeps the entry URL
        // with the build marker.
        await main.Go("https://example.com/");
        Assert.Contains("This link is outside IxvoVik. It was not opened.", main.Screen());
        Assert.Equal(Entry + "&mobileBuild=1", main.Web().Url);
        // A desktop node-list page goes to the entry URL, and a node root is rewritten to its
        // mobile page.
        await main.Go("https://ixvovik.com/Nodes", Entry);
        await main.Go(Phone.Home.Origin + "/", Mobile);
        // As a tablet, the tablet-desktop link lets node roots load unchanged; the layout button
        // added to the page then leads back to the mobile page.
        Environment.SetEnvironmentVariable("IXVOVIK_DEVICE_IDIOM", "Tablet");
        try
        {
            await main.Go("ixvovik://tablet-desktop", Phone.Home.Origin + "/");
            await main.Go(Phone.Home.Origin + "/", Phone.Home.Origin + "/");
            await Phone.Until(() => main.Eval("document.getElementById('ixvovik-tablet-layout') !== null") == "true");
            main.Eval("document.getElementById('ixvovik-tablet-layout').click()");
            await Phone.Until(() => main.Web().Progress == 100 && main.Web().Url == Mobile);
        }
        finally { Environment.SetEnvironmentVariable("IXVOVIK_DEVICE_IDIOM", null); }
        Phone.Close(main);
    }

    [Fact]
    public async Task FailedNodeShowsRecoveryThenRetryConnectAndBack()
    {
        var node = Phone.Server.AddNode("Cabin");
        var main = await Phone.OpenMain();
        // The discovery cache is cleared, so no verified route is left once the node is
        // unreachable.
        Preferences.Default.Remove("ixvovik.discovery-cache-v1");
        await main.Go(node.Origin + "/Account/Login", node.Origin + "/Account/Login");
        node.Unreachable = true;
        await main.Go(node.Origin + "/Photos");
        await Phone.Until(() => main.Screen().Contains("No verified route is available yet. Retry your node or use IxvoVik discovery."));
        // Each recovery button is tried after a fresh failure; both must end on the entry URL with
        // the recovery message gone.
        foreach (var button in new[] { "Try again", "Connect through IxvoVik" })
        {
            await main.Go(node.Origin + "/Photos");
            await Phone.Until(() => main.Screen().Contains("No verified route"));
            Phone.Main(() => ((IButtonController)main.Shown()!.Find<Button>(b => b.Text == button)).SendClicked());
            await Phone.Until(() => main.Web().Progress == 100 && main.Web().Url == Entry && !main.Screen().Contains("No verified route"));
        }
        await main.Go(Mobile, Mobile);
        // Back on the mobile page is handled by the page, which returns true, and leads to the
        // entry URL.
        Assert.True(Phone.Main(() => main.Shown()!.SendBackButtonPressed()));
        await Phone.Until(() => main.Web().Progress == 100 && main.Web().Url == Entry);
        Phone.Close(main);
    }

    [Fact]
    public async Task LockGoesThroughUnlockUnavailableToThePasswordSignIn()
    {
        // With no attached node remembered, the lock link leaves the web view on the entry URL.
        Phone.Main(() => Preferences.Default.Remove("ixvovik.attached-node"));
        var main = await Phone.OpenMain();
        await main.Go("ixvovik://lock", Entry);
        await main.Go(Mobile, Mobile);
        // Pausing shows the locked screen, and after resume the web view stays hidden until
        // unlock.
        Phone.Main(() => Phone.Android.CallActivityOnPause(main));
        await Phone.Until(() => main.Screen().Contains("IxvoVik is locked"));
        Phone.Main(() => Phone.Android.CallActivityOnResume(main));
        Assert.False(Phone.Main(() => main.Shown()!.Find<WebView>().IsVisible));
        // Unlock leads to the node's password sign-in with a locked flag and a return path to the
        // mobile page. The node's cookies are gone and a hint label explains the sign-in.
        Phone.Main(() => ((IButtonController)main.Shown()!.Find<Button>(b => b.Text == "Unlock IxvoVik")).SendClicked());
        var signIn = Phone.Home.Origin + "/Account/Login?ReturnUrl=%2FMobile&locked=true";
        await Phone.Until(() => main.Web().Url == signIn);
        Assert.NotNull(Phone.Main(() => main.Shown()!.Find<Label>(l => l.Text == "Use your IxvoVik username and password to unlock this app.")));
        Assert.Null(Android.Webkit.CookieManager.Instance!.GetCookie(Phone.Home.Origin));
        await main.Go(Phone.Home.Origin + "/Account/Login", Phone.Home.Origin + "/Account/Login");
        // Locking again from the sign-in page returns to the locked sign-in page, which asks to
        // sign in again.
        await main.Go("ixvovik://lock", signIn);
        Assert.Contains("Sign in again", main.Web().Text);
        Phone.Close(main);
    }

    [Fact]
    public async Task OrientationSignalsApplyOnlyOnNodePagesAndFollowTheirGame()
    {
        var main = await Phone.OpenMain();
        // The portrait controller signal leaves orientation unspecified, while the landscape
        // controller signal locks it to sensor landscape.
        await main.Go("ixvovik://game-orientation-landscape");
        await main.Go("ixvovik://game-controller-portrait");
        Assert.Equal(ScreenOrientation.Unspecified, main.RequestedOrientation);
        await main.Go("ixvovik://game-controller-landscape");
        await Phone.Until(() => main.RequestedOrientation == ScreenOrientation.SensorLandscape);
        // Loading the mobile page resets orientation; from then on the body's game-controller-open
        // class alone switches it.
        await main.Go(Mobile, Mobile);
        await Phone.Until(() => main.RequestedOrientation == ScreenOrientation.Unspecified);
        main.Eval("document.body.classList.add('game-controller-open')");
        await Phone.Until(() => main.RequestedOrientation == ScreenOrientation.SensorLandscape);
        main.Eval("document.body.classList.remove('game-controller-open')");
        await Phone.Until(() => main.RequestedOrientation == ScreenOrientation.Unspecified);
        Phone.Close(main);
    }

    [Fact]
    public async Task PhoneIdAndThemeReachTheNodePageUnlessItMatchesTheNode()
    {
        var main = await Phone.OpenMain();
        await main.Go(Mobile, Mobile);
        // The phone id stored in preferences appears on the node page, with the details shown and
        // the light theme applied.
        var id = Preferences.Default.Get("ixvovik.phone-id", "");
        await Phone.Until(() => main.Eval("document.querySelector('[data-phone-id]').textContent") == id);
        Assert.Equal("false", main.Eval("String(document.getElementById('phoneDetails').hidden)"));
        Assert.Equal("light", main.Eval("document.documentElement.dataset.theme"));
        // With the page set to match the node theme, changing the app theme to dark leaves the
        // page theme as node.
        main.Eval("localStorage.setItem('ixvovik-phone-match-node-theme-v1', true); document.documentElement.dataset.theme = 'node'");
        Phone.Main(() => Application.Current!.UserAppTheme = AppTheme.Dark);
        await Task.Delay(500);
        Assert.Equal("node", main.Eval("document.documentElement.dataset.theme"));
        // Clearing local storage and resetting the app theme makes the page follow the app again,
        // back to light.
        main.Eval("localStorage.clear()");
        Phone.Main(() => Application.Current!.UserAppTheme = AppTheme.Unspecified);
        await Phone.Until(() => main.Eval("document.documentElement.dataset.theme") == "light");
        Phone.Close(main);
    }
}
