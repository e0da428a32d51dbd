/*
 * Creates the app window on the bootstrap page and maps its lifecycle events to static events or
 * location work.
 */
namespace BranoNex;

public sealed class App : Microsoft.Maui.Controls.Application
{
    public static event Action? DeviceLockRequested;
    public static event Action? PhotoImportPaused;

    protected override Microsoft.Maui.Controls.Window CreateWindow(
        Microsoft.Maui.IActivationState? activationState)
    {
        var window = new Microsoft.Maui.Controls.Window(new PhoneBootstrapPage());
        window.Stopped += (_, _) => PhotoImportPaused?.Invoke();
        window.Deactivated += (_, _) => DeviceLockRequested?.Invoke();
        // Order matters here: refresh runs before pending items are retried, and Enabled is read
        // only after both awaits finish.
        window.Resumed += async (_, _) =>
        {
            await PhoneLocationClient.Refresh();
            await PhoneLocationClient.RetryPending();
            if (PhoneLocationClient.Enabled)
                await NativePhoneLocation.Start();
        };
        return window;
    }
}
