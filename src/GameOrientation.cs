/*
 * Maps a mode to the current Android activity's requested orientation; without a current activity,
 * nothing changes.
 */
using Android.Content.PM;

namespace BranoNex;

internal static class GameOrientation
{
    internal static void Apply(GameOrientationMode mode)
    {
        // Landscape maps to the sensor variant, which allows either landscape direction.
        if (Microsoft.Maui.ApplicationModel.Platform.CurrentActivity is { } activity)
            activity.RequestedOrientation = mode switch
            {
                GameOrientationMode.Portrait => ScreenOrientation.Portrait,
                GameOrientationMode.Landscape => ScreenOrientation.SensorLandscape,
                _ => ScreenOrientation.Unspecified,
            };
    }
}
