/*
 * Builds the MAUI app and, for each WebView handler, turns on Android geolocation and installs a
 * NodeMapChromeClient created from that handler.
 */
using Android.Webkit;
using Microsoft.Maui.Handlers;

namespace BranoNex;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var app = MauiApp.CreateBuilder().UseMauiApp<App>();
        WebViewHandler.Mapper.AppendToMapping("NodeMaps", (handler, view) =>
        {
            ((Android.Webkit.WebView)handler.PlatformView).Settings.SetGeolocationEnabled(true);
            ((Android.Webkit.WebView)handler.PlatformView).SetWebChromeClient(new NodeMapChromeClient(handler));
        });
        return app.Build();
    }
}
