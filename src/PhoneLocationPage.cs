/*
 * Shows the settings screen where a phone is paired with a node by pasting a connection link, and
 * where location sharing is switched on or off. The Switch, link entry and status label mirror
 * PhoneLocationClient's state. Refresh re-reads that state when the page appears and every 20
 * seconds while it stays visible. Pairing calls PhoneLocationClient.Pair, then either rebuilds the
 * window for a child binding or refreshes in place, and starts the native location service when
 * sharing is enabled. The updating flag stops programmatic Switch changes from being sent back as
 * user toggles.
 */
namespace BranoNex;

public sealed class PhoneLocationPage : ContentPage
{
    private readonly Label status = new() { LineBreakMode = LineBreakMode.WordWrap };
    private readonly Label permission = new() { LineBreakMode = LineBreakMode.WordWrap };
    private readonly Switch sharing = new();
    /// <summary>
    /// True only while Refresh writes IsToggled, so the Toggled handler ignores that change.
    /// </summary>
    private bool updating;
    private readonly Entry link = new() { Placeholder = "Paste phone connection link", Keyboard = Keyboard.Url };
    private readonly Button connect = new() { Text = "Connect this phone" };
    private readonly IDispatcherTimer timer;
    public PhoneLocationPage()
    {
        Title = "Settings";
        Content = new ScrollView { Content = new VerticalStackLayout { Padding = 24, Spacing = 18, Children = {
            new Label { Text = "Settings", FontSize = 26, FontAttributes = FontAttributes.Bold },
            new Label { Text = "Family location", FontSize = 20, FontAttributes = FontAttributes.Bold },
            new Label { Text = "Share your phone location with your family through your own node, including while the screen is locked. Your phone displays its location indicator while sharing. You can turn sharing off here; a child's guardian is notified.", LineBreakMode = LineBreakMode.WordWrap },
            new Label { Text = "In Family Hub on your node, choose Connect phone for yourself or a child you supervise. Paste the connection link here within 10 minutes." },
            link, connect, new Label { Text = "Share my location with family" }, sharing, status,
            new Label { Text = "If the app is force-closed, location permissions are removed, or the phone is offline, updates may stop. Family Hub shows when the last update arrived. Open the app again after restarting your phone.", FontSize = 13 }
        } } };
        this.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#f3f6fa"), Color.FromArgb("#111c28"));
        // Walks the stack's direct children once to apply light and dark colours and word wrapping
        // to labels and buttons. The Switch and Entry keep their defaults.
        foreach (var child in ((VerticalStackLayout)((ScrollView)Content).Content).Children)
        {
            if (child is Label label)
            {
                label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#203347"), Color.FromArgb("#edf3f9"));
                label.LineBreakMode = LineBreakMode.WordWrap;
            }
            if (child is Button button)
            {
                button.LineBreakMode = LineBreakMode.WordWrap;
                button.MinimumHeightRequest = 48;
                button.CornerRadius = 12; button.BorderWidth = 1;
                button.SetAppThemeColor(Button.TextColorProperty, Color.FromArgb("#203347"), Color.FromArgb("#edf3f9"));
                button.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1b2a39"));
                button.SetAppThemeColor(Button.BorderColorProperty, Color.FromArgb("#dce4ed"), Color.FromArgb("#33475a"));
            }
        }
        // A failure from SetSharing shows only in the status label. The Switch keeps its new
        // position until the next Refresh sets it back to PhoneLocationClient.Enabled.
        sharing.Toggled += async (_, e) => { if (updating) return; try { await PhoneLocationClient.SetSharing(e.Value); } catch (Exception ex) { status.Text = ex.Message; } };
        connect.Clicked += async (_, _) => {
            connect.IsEnabled = false;
            // A null link is sent as an empty string. For a child binding, cookies are cleared and
            // the first window gets a fresh settings page, whose OnAppearing then does the
            // refresh. Otherwise this page refreshes in place. The button is re-enabled in
            // finally, even after an error.
            try { await PhoneLocationClient.Pair(link.Text ?? ""); link.Text = ""; if (PhoneLocationClient.Binding?.Child == true) { await ClearBrowser(); Application.Current!.Windows[0].Page = new NavigationPage(new PhoneLocationPage()); } else await Refresh(); if (PhoneLocationClient.Enabled) await NativePhoneLocation.Start(); } catch (Exception ex) { status.Text = ex.Message; }
            finally { connect.IsEnabled = true; }
        };
        // The timer is created here but runs only between OnAppearing and OnDisappearing.
        timer = Dispatcher.CreateTimer(); timer.Interval = TimeSpan.FromSeconds(20); timer.Tick += async (_, _) => await Refresh();
    }
    /// <summary>
    /// Removes every WebView cookie and flushes the cookie store.
    /// </summary>
    private static async Task ClearBrowser() { Android.Webkit.CookieManager.Instance?.RemoveAllCookies(null); Android.Webkit.CookieManager.Instance?.Flush(); }
    private async Task Refresh()
    {
        // Both client calls finish before Enabled, Binding and Status are read, so the controls
        // reflect their combined result.
        await PhoneLocationClient.Refresh(); await PhoneLocationClient.RetryPending();
        // The Switch stays disabled until a binding exists. The link entry and Connect button show
        // only while there is none.
        updating = true; sharing.IsToggled = PhoneLocationClient.Enabled; sharing.IsEnabled = PhoneLocationClient.Binding is not null;
        updating = false;
        link.IsVisible = connect.IsVisible = PhoneLocationClient.Binding is null;
        status.Text = PhoneLocationClient.Status;
    }
    /// <summary>
    /// Refresh runs before the timer starts, so the first tick comes 20 seconds after the page
    /// appears.
    /// </summary>
    protected override async void OnAppearing() { base.OnAppearing(); await Refresh(); timer.Start(); }
    protected override void OnDisappearing() { timer.Stop(); base.OnDisappearing(); }
}
