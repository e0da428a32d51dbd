/*
 * Shows a placeholder label, then, once initialization finishes, swaps the window's page for a
 * navigation stack chosen by the binding's Child flag, and may start native location.
 */
namespace BranoNex;

public sealed class PhoneBootstrapPage : Microsoft.Maui.Controls.ContentPage
{
    public PhoneBootstrapPage()
    {
        Content = new Microsoft.Maui.Controls.Label
        {
            Text = "Opening IxvoVik...",
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await PhoneLocationClient.Initialize();
        // A null binding counts as not a child, so MainPage is chosen.
        Window.Page = new Microsoft.Maui.Controls.NavigationPage(
            PhoneLocationClient.Binding?.Child == true
                ? new PhoneLocationPage()
                : new MainPage());
        await PhoneLocationClient.Refresh();
        if (PhoneLocationClient.Enabled)
            await NativePhoneLocation.Start();
    }
}
