// Stand-in for Android's WebView (Android.Webkit) and MAUI's Android WebView handler: these machines have no Android.
// It fetches pages with HttpClient (proxy and certificate from the process's settings), parses them with AngleSharp
// (with AngleSharp.Css for element style) and runs their scripts with AngleSharp.Js, with localStorage. As on Android,
// each navigation a page starts comes to the app. It decides nothing for the app. See README.md.
using System.Collections.Concurrent;
using System.Net;
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Dom;
using AngleSharp.Io;
using AngleSharp.Scripting;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;

namespace Android.Webkit
{
    public interface IValueCallback
    {
        void OnReceiveValue(object? value);
    }

    public static class GeolocationPermissions
    {
        public interface ICallback
        {
            void Invoke(string? origin, bool allow, bool retain);
        }
    }

    public class WebChromeClient
    {
        public virtual void OnGeolocationPermissionsShowPrompt(string? origin, GeolocationPermissions.ICallback? callback) => callback?.Invoke(origin, false, false);
    }

    public class WebViewClient
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url, bool back) => false;
        public virtual void OnPageFinished(WebView view, string url, bool back, bool failed) { }
    }

    public sealed class WebSettings
    {
        public bool GeolocationEnabled { get; private set; }
        public void SetGeolocationEnabled(bool flag) => GeolocationEnabled = flag;
    }

    /// <summary>The web view's cookie jar.</summary>
    public sealed class CookieManager
    {
        public static CookieManager? Instance { get; } = new();
        internal CookieContainer Jar { get; } = new();

        public string? GetCookie(string url) => Jar.GetCookieHeader(new Uri(url)) is { Length: > 0 } header ? header : null;

        public void RemoveAllCookies(IValueCallback? callback)
        {
            foreach (Cookie cookie in Jar.GetAllCookies()) cookie.Expired = true;
            callback?.OnReceiveValue(true);
        }

        public void Flush() { }
    }

    public class WebView
    {
        static readonly HttpClient http = new(new SocketsHttpHandler { CookieContainer = CookieManager.Instance!.Jar }) { Timeout = TimeSpan.FromSeconds(15) };
        readonly IBrowsingContext browser;
        readonly List<string> history = [];
        IDocument? document;
        WebViewClient client = new();
        int loads;

        public WebView(Android.Content.Context context)
        {
            Context = context;
            browser = BrowsingContext.New(Configuration.Default.WithJs().WithCss().With<INavigationHandler>(_ => new PageNavigation(this)));
        }

        public Android.Content.Context? Context { get; }
        public WebSettings Settings { get; } = new();
        public WebChromeClient? WebChromeClient { get; private set; }
        public string? Url { get; private set; }
        public int Progress { get; private set; } = 100;

        public void SetWebChromeClient(WebChromeClient? chrome) => WebChromeClient = chrome;
        public void SetWebViewClient(WebViewClient value) => client = value;
        public bool CanGoBack() => history.Count > 1;

        public void LoadUrl(string url) => _ = Load(url, false);

        public void GoBack()
        {
            if (CanGoBack()) _ = Load(history[^2], true);
        }

        async Task Load(string url, bool back)
        {
            if (client.ShouldOverrideUrlLoading(this, url, back)) return;
            var load = ++loads;
            Progress = 10;
            string? html = null;
            try
            {
                using var response = await http.GetAsync(url);
                if (response.IsSuccessStatusCode) html = await response.Content.ReadAsStringAsync();
            }
            catch (Exception) { }
            // A later load replaces this one, as on a phone.
            if (load != loads) return;
            if (html is not null)
            {
                // The page's scripts get its origin's localStorage.
                browser.GetService<JsScriptingService>()!.External["localStorage"] = Storage.For(new Uri(url).GetLeftPart(UriPartial.Authority));
                document = await browser.OpenAsync(response => response.Content(html).Address(url));
                Url = url;
                if (back) history.RemoveAt(history.Count - 1);
                else history.Add(url);
            }
            Progress = 100;
            client.OnPageFinished(this, url, back, html is null);
        }

        /// <summary>Runs a script on the current document; its result as text, "null" for null, undefined or an error.</summary>
        public string Evaluate(string script)
        {
            if (document is null) return "null";
            try
            {
                var engine = browser.GetService<JsScriptingService>()!.GetOrCreateJint(document);
                var value = engine.Evaluate(script);
                return value switch
                {
                    Jint.Native.JsString or Jint.Native.JsBoolean or Jint.Native.JsNumber => value.ToString(),
                    Jint.Native.JsObject or Jint.Native.JsArray => new Jint.Native.Json.JsonSerializer(engine).Serialize(value).ToString(),
                    // null, undefined, and a host object such as a DOM node have no text form.
                    _ => "null",
                };
            }
            catch (Exception) { return "null"; }
        }

        /// <summary>What the screen shows of the current page: its document's text.</summary>
        public string? Text => document?.Body?.TextContent;

        /// <summary>
        /// A navigation that the page starts (a link, location.href, assign or replace) goes to the web view's own load, as
        /// Android hands it to shouldOverrideUrlLoading; the page keeps its address until a new page replaces it.
        /// </summary>
        sealed class PageNavigation(WebView web) : INavigationHandler
        {
            public bool SupportsProtocol(string protocol) => protocol != "javascript";

            public Task<IDocument> NavigateAsync(DocumentRequest request, CancellationToken token)
            {
                // location.href and the like have already given the page the target as its address.
                if (request.Source is Document page && page == web.document && web.Url is { } url) page.DocumentUrl.Href = url;
                var target = request.Target.Href;
                Android.OS.Looper.MainLooper!.Post(_ => web.LoadUrl(target), null);
                return Task.FromResult(web.document!);
            }
        }
    }

    /// <summary>An origin's localStorage, kept for the app's process.</summary>
    public sealed class Storage
    {
        static readonly ConcurrentDictionary<string, Storage> origins = new();
        readonly ConcurrentDictionary<string, string> items = new();

        public static Storage For(string origin) => origins.GetOrAdd(origin, _ => new());

        public string? GetItem(string key) => items.GetValueOrDefault(key);
        public void SetItem(string key, Jint.Native.JsValue value) => items[key] = Jint.Runtime.TypeConverter.ToString(value);
        public void RemoveItem(string key) => items.TryRemove(key, out _);
        public void Clear() => items.Clear();
    }

    /// <summary>MAUI's Android WebView handler: the MAUI WebView's requests go to the stand-in web view and its loads come back as Navigating/Navigated.</summary>
    public sealed class StandInWebViewHandler(Android.Content.Context context) : WebViewHandler(StandInMapper, StandInCommands)
    {
        static readonly PropertyMapper<IWebView, IWebViewHandler> StandInMapper = new(Mapper)
        {
            [nameof(IWebView.Source)] = (handler, view) =>
            {
                if (view.Source is Microsoft.Maui.Controls.UrlWebViewSource { Url: { } url }) ((WebView)handler.PlatformView).LoadUrl(url);
            },
        };

        static readonly CommandMapper<IWebView, IWebViewHandler> StandInCommands = new(CommandMapper)
        {
            [nameof(IWebView.GoBack)] = (handler, view, _) => ((WebView)handler.PlatformView).GoBack(),
            [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, view, request) =>
                ((EvaluateJavaScriptAsyncRequest)request!).TrySetResult(((WebView)handler.PlatformView).Evaluate(((EvaluateJavaScriptAsyncRequest)request!).Script)),
        };

        protected override object CreatePlatformView()
        {
            var web = new WebView(context);
            web.SetWebViewClient(new Client(this));
            return web;
        }

        sealed class Client(StandInWebViewHandler handler) : WebViewClient
        {
            static WebNavigationEvent Event(bool back) => back ? WebNavigationEvent.Back : WebNavigationEvent.NewPage;

            public override bool ShouldOverrideUrlLoading(WebView view, string url, bool back) => handler.VirtualView.Navigating(Event(back), url);

            public override void OnPageFinished(WebView view, string url, bool back, bool failed)
            {
                handler.VirtualView.CanGoBack = view.CanGoBack();
                handler.VirtualView.Navigated(Event(back), url, failed ? WebNavigationResult.Failure : WebNavigationResult.Success);
            }
        }
    }
}

namespace Microsoft.Maui.Platform
{
    public class MauiWebChromeClient(IWebViewHandler handler) : Android.Webkit.WebChromeClient
    {
        protected IWebViewHandler Handler { get; } = handler;
    }
}
