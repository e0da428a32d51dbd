namespace BranoNex;

using Android.Webkit;
using Microsoft.Maui.Storage;
using System.Reflection;
using System.Text.Json;

public sealed partial class MainPage : ContentPage
{
    /// <summary>
    /// Preference key for the node origin remembered after a successful navigation; the constructor
    /// reads it to build both the start URL and the fallback URL.
    /// </summary>
    const string NodePreference = "ixvovik.attached-node";
    /// <summary>
    /// Preference key for a bool that only matters on tablets: when true, mobile redirects are
    /// skipped and a button to switch back is injected into node pages.
    /// </summary>
    const string TabletDesktopPreference = "ixvovik.tablet-desktop";
    readonly string deviceId;
    readonly PeerDiscovery discovery = new();
    /// <summary>
    /// True while discovery.Recover is awaited, so a second failed navigation does not start a
    /// recovery in parallel.
    /// </summary>
    bool recovering;
    /// <summary>
    /// Node origins already handed to recovery, compared case-insensitively; each origin gets one
    /// attempt until "Try again" clears the set.
    /// </summary>
    readonly HashSet<string> recoveryAttempts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembered node origin plus "/Mobile", loaded at most once per round (triedRemembered) when
    /// a non-node page fails or reports discovery unavailable.
    /// </summary>
    string? rememberedFallback;
    bool triedRemembered;
    readonly Microsoft.Maui.Controls.WebView web = new();
    /// <summary>
    /// The anonymous object serializes to a JSON literal such as {"message":"Import
    /// paused…","running":false}, which is used both as a window global and as the event detail.
    /// Dispatch queues the script on the page's dispatcher, so it can be called from upload
    /// progress callbacks.
    /// </summary>
    private void PublishPhotoProgress(string message, bool running)
    {
        var json = JsonSerializer.Serialize(new { message, running });
        Dispatcher.Dispatch(async () => await EvaluateDocumentScriptAsync($"window.IxvoVikPhotoImportState={json};window.dispatchEvent(new CustomEvent('ixvovik-photo-import',{{detail:{json}}}));"));
    }

    /// <summary>
    /// Pairs or re-enables location sharing for the node that is currently loaded. With no binding,
    /// it pairs using "&lt;origin&gt;/#phone=&lt;code&gt;". With a binding to the same origin, it
    /// only turns sharing on. A binding to another origin throws, and the message is shown in an
    /// alert. It returns quietly when locked or when no origin can be remembered from the loaded
    /// page.
    /// </summary>
    async Task ConnectLocation(string url)
    {
        string? origin;
        if (locking || deviceLock.IsVisible)
            return;
        if ((origin = NavigationPolicy.RememberAfterNavigation(loadedNodePage)) is null)
            return;
        try
        {
            // Takes everything after the first "code=" and unescapes it, e.g. "…?code=AB%2BC"
            // gives "AB+C".
            var code = Uri.UnescapeDataString(url[(url.IndexOf("code=", StringComparison.Ordinal) + 5)..]);
            if (PhoneLocationClient.Binding is null)
                await PhoneLocationClient.Pair($"{origin}/#phone={code}");
            else if (PhoneLocationClient.Binding.Origin != origin)
                throw new InvalidOperationException("This phone is connected to another node. Review Family location settings first.");
            // After pairing, sharing is switched on and the page is told native location is active
            // before the location page opens.
            await PhoneLocationClient.SetSharing(true);
            await EvaluateDocumentScriptAsync("window.IxvoVikNativeLocation=true;window.dispatchEvent(new Event('ixvovik-native-location'));");
            await Navigation.PushAsync(new PhoneLocationPage());
        }
        catch (Exception error)
        {
            await DisplayAlertAsync("Family location", error.Message, "OK");
        }
    }

    async Task ImportPhonePhotos()
    {
        // Only one import runs at a time, and only while a node page is shown and unlocked; the
        // target folder comes from that page's /Folders/View query.
        if (photoImport is not null || locking || deviceLock.IsVisible || NavigationPolicy.NodeOrigin(loadedNodePage) is not { } origin)
            return;
        // For example, "…/Folders/View?folder=Trips&storage=2" yields folder "Trips" and storage
        // "2"; a missing key becomes "" in the upload call below.
        var target = System.Web.HttpUtility.ParseQueryString(new Uri(loadedNodePage!).Query);
        // The field is set before the first await, so a second import request that arrives
        // meanwhile sees a running import and returns.
        var cancellation = photoImport = new CancellationTokenSource();
        try
        {
            // Reads the antiforgery token from the page's hidden input; a null script result
            // becomes an empty string.
            var csrf = await EvaluateDocumentScriptAsync("document.querySelector('input[name=__RequestVerificationToken]')?.value") ?? "";
            var photos = await MediaPicker.Default.PickPhotosAsync();
            // Nothing picked ends the import quietly.
            if (photos is not { Count: > 0 })
                return;
            // The uploader signs in with the web view's cookies for the node, and keeps its resume
            // sessions in Preferences, where an empty value means none.
            using var http = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { BaseAddress = new Uri(origin) };
            // UseCookies is false, so the handler keeps no cookie jar of its own; the node's
            // cookies are copied from the Android WebView cookie store as a raw header.
            if (CookieManager.Instance?.GetCookie(origin) is { } cookies)
                http.DefaultRequestHeaders.Add("Cookie", cookies);
            var uploader = new PhotoChunkUploader(http, csrf, key => Preferences.Default.Get(key, ""), (key, value) => Preferences.Default.Set(key, value));
            // Photos upload one after another; a cancellation stops the current upload and skips
            // the remaining photos.
            foreach (var photo in photos)
                await uploader.Upload(photo.FullPath, photo.FileName, target["folder"] ?? "", target["storage"] ?? "", message => PublishPhotoProgress(message, true), cancellation.Token);
            PublishPhotoProgress($"Import finished: {photos.Count} photos are on your node.", false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported to the page as a pause, with running set to false.
            PublishPhotoProgress("Import paused. Start it again to resume where it stopped.", false);
        }
        catch (Exception error)
        {
            PublishPhotoProgress(error.Message, false);
        }
        finally
        {
            // Clears the field only if it still holds this import's token source, then disposes
            // that source either way.
            if (ReferenceEquals(photoImport, cancellation))
                photoImport = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Called for the stop-photo-import URL, for the app's PhotoImportPaused event and at the start
    /// of every allowed navigation.
    /// </summary>
    void PausePhotoImport() => photoImport?.Cancel();

    /// <summary>
    /// Spinner on the recovery overlay; navigation events switch it on and off along with the
    /// status text.
    /// </summary>
    readonly Microsoft.Maui.Controls.ActivityIndicator busy = new()
    {
        IsRunning = true,
        Color = Color.FromArgb("#d9b66f"),
        HorizontalOptions = LayoutOptions.Center
    };
    readonly Microsoft.Maui.Controls.Label status = new()
    {
        Text = "Connecting to IxvoVik…",
        TextColor = Colors.White,
        HorizontalTextAlignment = TextAlignment.Center
    };
    /// <summary>
    /// Overlay placed over the web view for connection errors, blocked links and the password-lock
    /// message.
    /// </summary>
    readonly ScrollView recovery;
    /// <summary>
    /// Full-screen lock layer, drawn above everything else while the device lock is shown.
    /// </summary>
    readonly Grid deviceLock;
    readonly ScrollView lockScroll;
    readonly VerticalStackLayout lockContent;
    readonly Microsoft.Maui.Controls.Label lockStatus;

    readonly Button unlock;
    /// <summary>
    /// Last allowed navigation target, except that a central handoff resets it to the entry URL;
    /// tablet switching and password lock derive the node origin from it.
    /// </summary>
    string retryUrl = NavigationPolicy.EntryUrl;
    /// <summary>
    /// True while PasswordLockAsync runs; blocks location, photo and TV actions during that time.
    /// </summary>
    bool locking;
    /// <summary>
    /// Non-null while a TV scan runs, which also limits scanning to one at a time.
    /// </summary>
    CancellationTokenSource? tvScan;
    /// <summary>
    /// URL of the current successfully loaded node page. It is null for non-node pages, from the
    /// start of each allowed navigation until Navigated confirms a node page, and after a password
    /// lock.
    /// </summary>
    string? loadedNodePage;
    CancellationTokenSource? photoImport;
    /// <summary>
    /// Scans the phone's network for TVs and posts the result to the page with the given request
    /// id, so the page can match the reply to its request. Without a Wi-Fi or Ethernet profile, it
    /// throws into the generic failure payload. A scan that was cancelled posts nothing.
    /// </summary>
    async Task ScanPhoneTvs(string id)
    {
        if (tvScan is not null || locking || deviceLock.IsVisible || NavigationPolicy.NodeOrigin(loadedNodePage) is null)
            return;
        // Captures the page this scan was started for, so results can be dropped if the page
        // changed.
        var page = loadedNodePage;
        var cancellation = new CancellationTokenSource();
        object payload;
        try
        {
            tvScan = cancellation;
            try
            {
                // Both profiles must be missing to fail, e.g. Ethernet alone is enough to scan.
                if (!Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.WiFi)
                    && !Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.Ethernet))
                    throw new InvalidOperationException();
                var devices = await PhoneTvDiscovery.Scan(cancellation.Token);
                payload = new
                {
                    requestId = id,
                    devices,
                    message = devices.Length == 0
                        ? "No TV announcements received from this phone’s network. Turn the TV on, check Wi-Fi, and allow IxvoVik Local Network access in phone settings. You can search again after allowing access."
                        : "Found from this phone’s network. The node’s connection to these TVs has not been verified."
                };
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                payload = new
                {
                    requestId = id,
                    devices = Array.Empty<PhoneTv>(),
                    message = "Phone search could not finish. Check Wi-Fi and allow Local Network access for IxvoVik in phone settings, then try again."
                };
            }
            finally
            {
                // The field is cleared before results are posted, so a new scan can start while
                // this one finishes.
                if (ReferenceEquals(tvScan, cancellation))
                    tvScan = null;
            }
            // Drops results if a cancel arrived late, the page changed or a lock appeared during
            // the scan.
            if (cancellation.IsCancellationRequested || loadedNodePage != page || locking || deviceLock.IsVisible)
                return;
            // Web defaults give camelCase property names, so PhoneTv members arrive in the event
            // detail in camelCase.
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            try { await EvaluateDocumentScriptAsync($"window.dispatchEvent(new CustomEvent('ixvovik-tv-results',{{detail:{json}}}));"); }
            catch { }
        }
        finally { cancellation.Dispose(); }
    }
    /// <summary>
    /// Builds three stacked layers (web view, recovery overlay, device lock), wires the custom-URL
    /// and navigation handlers, and only then sets the first Source, so the handlers see the
    /// initial navigation.
    /// </summary>
    public MainPage()
    {
        // The phone id is created once through DeviceIdentity and kept under "ixvovik.phone-id";
        // it is later written into node pages that have a [data-phone-id] label.
        deviceId = DeviceIdentity.GetOrCreate(() => Preferences.Default.Get("ixvovik.phone-id", ""), value => Preferences.Default.Set("ixvovik.phone-id", value));
        this.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#f4f2eb"), Color.FromArgb("#12191b"));
        status.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Color.FromArgb("#242a2d"), Color.FromArgb("#f2f0e9"));
        var tryAgain = new Button { Text = "Try again" };
        tryAgain.Clicked += (_, _) =>
        {
            // Resets recovery history and the one-shot fallback flag, so the next failure can
            // again try the remembered node and peer recovery. The second button reloads the entry
            // URL without this reset.
            recoveryAttempts.Clear();
            triedRemembered = false;
            web.Source = NavigationPolicy.EntryUrl;
        };
        var connectCentral = new Button { Text = "Connect through IxvoVik", LineBreakMode = LineBreakMode.WordWrap };
        connectCentral.Clicked += (_, _) => web.Source = NavigationPolicy.EntryUrl;
        recovery = new()
        {
            Content = new VerticalStackLayout
            {
                Padding = 24,
                Spacing = 16,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    busy,
                    status,
                    tryAgain,
                    connectCentral
                }
            }
        };
        lockStatus = new()
        {
            Text = "Use Face ID, Touch ID, or your iPhone passcode to continue.",
            FontSize = 22,
            FontAutoScalingEnabled = true,
            TextColor = Colors.White,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        unlock = new()
        {
            Text = "Unlock IxvoVik",
            LineBreakMode = LineBreakMode.WordWrap,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            FontAutoScalingEnabled = true,
            MinimumHeightRequest = 64,
            Padding = new Thickness(24, 16),
            BackgroundColor = Color.FromArgb("#d9b66f"),
            TextColor = Color.FromArgb("#12191b"),
            HorizontalOptions = LayoutOptions.Fill
        };
        // The lock button runs the device unlock; a failure that reports no device lock leads on
        // to the password lock.
        unlock.Clicked += async (_, _) =>
        {
            await UnlockAsync();
        };
        lockContent = new()
        {
            Padding = 24,
            Spacing = 18,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Microsoft.Maui.Controls.Label
                {
                    Text = "IxvoVik is locked",
                    FontSize = 30,
                    FontAttributes = FontAttributes.Bold,
                    FontAutoScalingEnabled = true,
                    TextColor = Colors.White,
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.WordWrap
                },
                lockStatus,
                unlock
            }
        };
        lockScroll = new(){ Orientation = ScrollOrientation.Vertical, Content = lockContent };
        lockScroll.HandlerChanged += (_, _) => ResetLockScale();
        deviceLock = new()
        {
            RowDefinitions = { new RowDefinition(GridLength.Star) },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
            BackgroundColor = Color.FromArgb("#12191b"),
            IsVisible = false,
            Children = { lockScroll }
        };
        // All three children share one cell, and later children draw over earlier ones, so the
        // lock covers the recovery overlay, which covers the web view.
        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star) },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
            Children = { web, recovery, deviceLock }
        };
        NavigationPage.SetHasNavigationBar(this, false);
        web.Navigating += (_, e) =>
        {
            if (e.Url.Equals("ixvovik://family-location", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                _ = Navigation.PushAsync(new PhoneLocationPage());
                return;
            }
            if (e.Url.StartsWith("ixvovik://connect-location?code=", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                _ = ConnectLocation(e.Url);
                return;
            }
            if (e.Url.Equals("ixvovik://import-photos", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                _ = ImportPhonePhotos();
                return;
            }
            if (e.Url.Equals("ixvovik://stop-photo-import", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                PausePhotoImport();
                return;
            }
            if (Uri.TryCreate(e.Url, UriKind.Absolute, out var phoneTv) && phoneTv.Scheme == "ixvovik" && phoneTv.Host is "find-tvs" or "cancel-find-tvs")
            {
                e.Cancel = true;
                if (phoneTv.Host == "cancel-find-tvs") tvScan?.Cancel();
                else if (Guid.TryParse(phoneTv.AbsolutePath.Trim('/'), out var requestId)) _ = ScanPhoneTvs(requestId.ToString());
                return;
            }
            if (e.Url.Equals("ixvovik://tablet-desktop", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                OpenTabletLayout(true);
                return;
            }
            if (e.Url.Equals("ixvovik://tablet-mobile", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                OpenTabletLayout(false);
                return;
            }
            if (e.Url.Equals("ixvovik://lock", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                _ = PasswordLockAsync();
                return;
            }
            if (e.Url.Equals("ixvovik://game-controller-landscape", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                GameOrientation.Apply(GameOrientationMode.Landscape);
                return;
            }
            if (e.Url.Equals("ixvovik://game-controller-portrait", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                GameOrientation.Apply(GameOrientationMode.Automatic);
                return;
            }
            // These signals come from the injected orientation script. They apply only while a
            // node page is loaded, and any other suffix maps to automatic.
            if (Uri.TryCreate(e.Url, UriKind.Absolute, out var signal) && signal.Scheme == "ixvovik" && signal.Host.StartsWith("game-orientation-", StringComparison.Ordinal))
            {
                e.Cancel = true;
                if (loadedNodePage is not null)
                {
                    var mode = signal.Host switch
                    {
                        "game-orientation-portrait" => GameOrientationMode.Portrait,
                        "game-orientation-landscape" => GameOrientationMode.Landscape,
                        _ => GameOrientationMode.Automatic
                    };
                    GameOrientation.Apply(mode);
                }
                return;
            }
            // A blocked link keeps the current page and shows the overlay with the spinner
            // stopped.
            if (!NavigationPolicy.IsAllowed(e.Url))
            {
                e.Cancel = true;
                status.Text = "This link is outside IxvoVik. It was not opened.";
                busy.IsRunning = false;
                recovery.IsVisible = true;
                return;
            }
            // Leaving the page resets orientation, stops scan and import, and forgets the loaded
            // node page until Navigated succeeds again.
            GameOrientation.Apply(GameOrientationMode.Automatic);
            tvScan?.Cancel();
            PausePhotoImport();
            loadedNodePage = null;
            var mobile = NavigationPolicy.MobileDestination(e.Url);
            // Redirects to the mobile equivalent unless this is a tablet with the desktop
            // preference on. The new Source is queued on the dispatcher instead of being set
            // inside the handler that is cancelling this navigation.
            if (mobile is not null && (!IsTablet || !Preferences.Default.Get(TabletDesktopPreference, false)))
            {
                e.Cancel = true;
                Dispatcher.Dispatch(() => web.Source = mobile);
                return;
            }
            // A retry never replays the handoff URL itself; it starts again from the entry URL.
            retryUrl = new Uri(e.Url).AbsolutePath.Equals("/Account/CentralHandoff", StringComparison.OrdinalIgnoreCase)
                ? NavigationPolicy.EntryUrl
                : e.Url;
            // The login page is what brings the web view back after PasswordLockAsync hid it.
            if (new Uri(e.Url).AbsolutePath.Equals("/Account/Login", StringComparison.OrdinalIgnoreCase))
                web.IsVisible = true;
            busy.IsRunning = true;
            status.Text = "Connecting…";
            recovery.IsVisible = false;
        };
        // On failure: first the remembered node (once), then peer recovery for a failed node
        // origin, else a final message. On success: record the node page, inject page scripts,
        // remember the node and save discovery data.
        web.Navigated += async (_, e) =>
        {
            busy.IsRunning = false;
            recovery.IsVisible = e.Result != WebNavigationResult.Success;
            if (recovery.IsVisible)
            {
                // A failed non-node page that is allowed, such as the central entry, falls back to
                // the remembered node once.
                if (NavigationPolicy.IsAllowed(e.Url) && NavigationPolicy.NodeOrigin(e.Url) is null && !triedRemembered && rememberedFallback is not null)
                {
                    triedRemembered = true;
                    web.Source = rememberedFallback;
                    return;
                }
                status.Text = "Could not reach your node. Checking remembered peers…";
                // Recovery runs only for node origins, once per origin and never twice at the same
                // time. An exception or a null route falls through to the final status text.
                if (!recovering && NavigationPolicy.NodeOrigin(e.Url) is { } failedNode && recoveryAttempts.Add(failedNode))
                {
                    recovering = true;
                    try
                    {
                        if (await discovery.Recover(failedNode) is { } route)
                        {
                            web.Source = route;
                            return;
                        }
                    }
                    catch { }
                    finally { recovering = false; }
                }
                status.Text = "No verified route is available yet. Retry your node or use IxvoVik discovery.";
            }
            else
            {
                loadedNodePage = NavigationPolicy.NodeOrigin(e.Url) is null ? null : e.Url;
                if (loadedNodePage is not null) await EvaluateDocumentScriptAsync("window.IxvoVikNativeLocationSetup=true;window.IxvoVikNativeTvDiscovery=true;window.dispatchEvent(new Event('ixvovik-tv-discovery-ready'));");
                // A rememberable origin O is stored, and the fallback becomes "O/Mobile".
                var node = NavigationPolicy.RememberAfterNavigation(e.Url);
                if (node is not null)
                {
                    Preferences.Default.Set(NodePreference, node);
                    rememberedFallback = node + "/Mobile";
                }
                await ApplyPhoneTheme();
                // Runs once per document (guarded by a window flag). While a game is active, it
                // locks viewport zoom, blocks gestures, double-tap and multi-touch or
                // control-element touches in the page and its same-origin frames. It restores them
                // when the game ends and posts the state to a controllerZoom handler if one
                // exists.
                if (loadedNodePage is not null)
                    await EvaluateDocumentScriptAsync("(() => {\n    if (window.ixvoVikControllerGestures) return;\n    window.ixvoVikControllerGestures = true;\n    const documents = new Map(), frames = new WeakSet();\n    let queued = false, nativeActive = false;\n    const controls = '[data-button],[data-game-button],[data-stick],canvas,.tv-controller-pad,.remote-game-controls,.ejs_virtualGamepad';\n    const schedule = () => {\n        if (queued) return;\n        queued = true;\n        queueMicrotask(() => { queued = false; update(); });\n    };\n    const protect = doc => {\n        if (documents.has(doc) || !doc.head || !doc.body) return;\n        let viewport = doc.querySelector('meta[name=\"viewport\"]');\n        const created = !viewport;\n        if (!viewport) { viewport = doc.createElement('meta'); viewport.name = 'viewport'; doc.head.append(viewport); }\n        const previous = viewport.getAttribute('content');\n        viewport.setAttribute('content', 'width=device-width,initial-scale=1,minimum-scale=1,maximum-scale=1,user-scalable=no,viewport-fit=cover');\n        const style = doc.createElement('style');\n        style.textContent = 'html,body{touch-action:pan-x pan-y!important} ' + controls + '{touch-action:none!important;-webkit-user-select:none!important;user-select:none!important;-webkit-touch-callout:none!important}';\n        doc.head.append(style);\n        const prevent = e => e.preventDefault();\n        const touch = e => {\n            if (e.touches?.length > 1 || e.target.closest?.(controls)) e.preventDefault();\n        };\n        const listeners = [['gesturestart',prevent],['gesturechange',prevent],['gestureend',prevent],['dblclick',prevent],['touchmove',touch],['touchend',touch]];\n        for (const [type,fn] of listeners) doc.addEventListener(type,fn,{passive:false,capture:true});\n        // Do not cancel pointerdown/up: games still need simultaneous held buttons.\n        const observer = new MutationObserver(schedule);\n        observer.observe(doc.body,{subtree:true,childList:true,attributes:true,attributeFilter:['class','src']});\n        documents.set(doc, () => {\n            observer.disconnect();\n            for (const [type,fn] of listeners) doc.removeEventListener(type,fn,true);\n            style.remove();\n            if (created) viewport.remove();\n            else if (previous === null) viewport.removeAttribute('content');\n            else viewport.setAttribute('content',previous);\n        });\n    };\n    const notify = active => {\n        nativeActive = active;\n        window.webkit?.messageHandlers?.controllerZoom?.postMessage(active);\n    };\n    const update = () => {\n        const gameFrames = [...document.querySelectorAll('iframe.mobile-game-frame')];\n        const directGame = /^\\/(NesPlayer|Games)\\/?$/i.test(location.pathname);\n        const active = directGame || gameFrames.length > 0 || document.body.classList.contains('game-controller-open');\n        const wanted = new Set();\n        const visit = doc => {\n            if (wanted.has(doc)) return;\n            wanted.add(doc); protect(doc);\n            for (const frame of doc.querySelectorAll(doc === document && !directGame ? 'iframe.mobile-game-frame' : 'iframe')) {\n                if (!frames.has(frame)) { frames.add(frame); frame.addEventListener('load',schedule); }\n                try { if (frame.contentDocument) visit(frame.contentDocument); } catch { /* Cross-origin frames cannot be modified. */ }\n            }\n        };\n        if (active) visit(document);\n        for (const [doc,restore] of documents) if (!wanted.has(doc)) { restore(); documents.delete(doc); }\n        if (active !== nativeActive) notify(active);\n    };\n    new MutationObserver(schedule).observe(document.body,{subtree:true,childList:true,attributes:true,attributeFilter:['class','src']});\n    const reassert = () => { update(); if (nativeActive) notify(true); };\n    window.addEventListener('resize',reassert);\n    window.addEventListener('pageshow',reassert);\n    window.visualViewport?.addEventListener('resize', () => {\n        if (nativeActive && window.visualViewport.scale > 1.01) notify(true);\n    });\n    window.addEventListener('pagehide', () => notify(false));\n    update();\n})()");
                if (loadedNodePage is not null)
                    await EvaluateDocumentScriptAsync("(() => {\n    if (window.ixvoVikGameOrientation) { window.ixvoVikGameOrientation(); return; }\n    let previous;\n    const frames = new WeakSet();\n    const isNes = value => {\n        try { const url = new URL(value, location.href); return url.origin === location.origin && /^\\/NesPlayer\\/?$/i.test(url.pathname); }\n        catch { return false; }\n    };\n    const update = () => {\n        let nes = isNes(location.href);\n        for (const frame of document.querySelectorAll('iframe.mobile-game-frame')) {\n            if (!frames.has(frame)) { frames.add(frame); frame.addEventListener('load', update); }\n            // load handles navigation inside the frame as well as initial loading.\n            let url = frame.src;\n            try { const current = frame.contentWindow.location.href; if (current !== 'about:blank') url = current; } catch {}\n            nes ||= isNes(url);\n        }\n        const mode = document.body.classList.contains('game-controller-open') ? 'landscape' : nes ? 'portrait' : 'automatic';\n        if (mode === previous) return;\n        previous = mode;\n        location.href = 'ixvovik://game-orientation-' + mode;\n    };\n    window.ixvoVikGameOrientation = () => { previous = undefined; update(); };\n    new MutationObserver(update).observe(document.body, { subtree: true, childList: true, attributes: true, attributeFilter: ['class', 'src'] });\n    window.addEventListener('pageshow', window.ixvoVikGameOrientation);\n    update();\n})()");
                if (PhoneLocationClient.Binding is not null && NavigationPolicy.RememberAfterNavigation(e.Url) is not null)
                {
                    await EvaluateDocumentScriptAsync("window.IxvoVikNativeLocation=true;window.dispatchEvent(new Event('ixvovik-native-location')); ");
                }
                if (NavigationPolicy.NodeOrigin(e.Url) is not null)
                    await ApplyTabletControls();
                if (NavigationPolicy.RememberAfterNavigation(e.Url) is not null)
                {
                    // Writes platform, tablet flag and device id into the page, and unhides
                    // phoneDetails if a [data-phone-id] label exists.
                    var platform = DeviceInfo.Current.Platform == DevicePlatform.iOS ? "ios" : "android";
                    await EvaluateDocumentScriptAsync($"(() => {{window.IxvoVikPhonePlatform='{platform}';window.IxvoVikTablet={IsTablet.ToString().ToLowerInvariant()};window.dispatchEvent(new Event('ixvovik-phone-platform'));window.dispatchEvent(new Event('ixvovik-tablet'));const label=document.querySelector('[data-phone-id]');if(label){{label.textContent='{deviceId}';document.getElementById('phoneDetails').hidden=false;}}}})()");
                }
                // A non-node page that marks discovery as unavailable also hands over to the
                // remembered node once; the script result is compared as the string "true".
                if (NavigationPolicy.IsAllowed(e.Url) && NavigationPolicy.NodeOrigin(e.Url) is null && !triedRemembered && rememberedFallback is not null)
                {
                    var unavailable = await EvaluateDocumentScriptAsync("document.querySelector('[data-mobile-discovery-unavailable]') !== null");
                    if (unavailable == "true")
                    {
                        triedRemembered = true;
                        web.Source = rememberedFallback;
                        return;
                    }
                }
                if (NavigationPolicy.RememberAfterNavigation(e.Url) is not null)
                {
                    try
                    {
                        // The element text may come back JSON-encoded as a string, so a string
                        // root is unwrapped; otherwise the raw text is saved. Parse or save errors
                        // are ignored.
                        var raw = await EvaluateDocumentScriptAsync("document.getElementById('mobileDiscovery')?.textContent || 'null'");
                        using var parsed = JsonDocument.Parse(raw);
                        var payload = parsed.RootElement.ValueKind == JsonValueKind.String ? parsed.RootElement.GetString()! : raw;
                        await discovery.Save(payload, e.Url);
                    }
                    catch { }
                }
            }
        };
        // The PairedNodeUrl assembly metadata, if present, joins the stored node preference in
        // choosing start and fallback URLs.
        var configuredNode = typeof(App).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).OfType<AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == "PairedNodeUrl")?.Value;
        retryUrl = NavigationPolicy.StartUrl(Preferences.Default.Get(NodePreference, ""), configuredNode);
        rememberedFallback = NavigationPolicy.FallbackUrl(Preferences.Default.Get(NodePreference, ""), configuredNode);
        // Appends mobileBuild with "&" when the URL already has a query, e.g. "…?a=1" becomes
        // "…?a=1&mobileBuild=…".
        var buildSeparator = retryUrl.Contains('?') ? "&" : "?";
        web.Source = retryUrl + buildSeparator + "mobileBuild=" + Uri.EscapeDataString(AppInfo.Current.BuildString);
    }

    /// <summary>
    /// Subscriptions here pair with removals in OnDisappearing. On return to a loaded node page,
    /// the orientation script runs again; if its hook exists, it resends the current mode.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (Application.Current is not null) Application.Current.RequestedThemeChanged += PhoneThemeChanged;
        App.DeviceLockRequested += RequestDeviceLock;
        App.PhotoImportPaused += PausePhotoImport;
        if (loadedNodePage is not null) _ = EvaluateDocumentScriptAsync("(() => {\n    if (window.ixvoVikGameOrientation) { window.ixvoVikGameOrientation(); return; }\n    let previous;\n    const frames = new WeakSet();\n    const isNes = value => {\n        try { const url = new URL(value, location.href); return url.origin === location.origin && /^\\/NesPlayer\\/?$/i.test(url.pathname); }\n        catch { return false; }\n    };\n    const update = () => {\n        let nes = isNes(location.href);\n        for (const frame of document.querySelectorAll('iframe.mobile-game-frame')) {\n            if (!frames.has(frame)) { frames.add(frame); frame.addEventListener('load', update); }\n            // load handles navigation inside the frame as well as initial loading.\n            let url = frame.src;\n            try { const current = frame.contentWindow.location.href; if (current !== 'about:blank') url = current; } catch {}\n            nes ||= isNes(url);\n        }\n        const mode = document.body.classList.contains('game-controller-open') ? 'landscape' : nes ? 'portrait' : 'automatic';\n        if (mode === previous) return;\n        previous = mode;\n        location.href = 'ixvovik://game-orientation-' + mode;\n    };\n    window.ixvoVikGameOrientation = () => { previous = undefined; update(); };\n    new MutationObserver(update).observe(document.body, { subtree: true, childList: true, attributes: true, attributeFilter: ['class', 'src'] });\n    window.addEventListener('pageshow', window.ixvoVikGameOrientation);\n    update();\n})()");
    }

    /// <summary>
    /// Only a TV scan is cancelled here; a photo import continues until PhotoImportPaused or a
    /// navigation pauses it.
    /// </summary>
    protected override void OnDisappearing()
    {
        GameOrientation.Apply(GameOrientationMode.Automatic);
        tvScan?.Cancel();
        if (Application.Current is not null) Application.Current.RequestedThemeChanged -= PhoneThemeChanged;
        App.DeviceLockRequested -= RequestDeviceLock;
        App.PhotoImportPaused -= PausePhotoImport;
        base.OnDisappearing();
    }

    /// <summary>
    /// The request is dispatched, so ShowDeviceLock runs on the page's dispatcher whichever thread
    /// raised the event.
    /// </summary>
    void RequestDeviceLock() => Dispatcher.Dispatch(ShowDeviceLock);
    bool IsTablet => DeviceInfo.Current.Idiom == DeviceIdiom.Tablet;
    /// <summary>
    /// Phones ignore the request. On tablets, the choice is stored and the node's root or /Mobile
    /// is loaded, using the origin from retryUrl or else from the fallback.
    /// </summary>
    void OpenTabletLayout(bool desktop)
    {
        if (!IsTablet)
            return;
        Preferences.Default.Set(TabletDesktopPreference, desktop);
        if ((NavigationPolicy.NodeOrigin(retryUrl) ?? NavigationPolicy.NodeOrigin(rememberedFallback)) is { } origin)
            web.Source = desktop ? origin + "/" : origin + "/Mobile";
    }
    async Task ApplyTabletControls()
    {
        if (!IsTablet || !Preferences.Default.Get(TabletDesktopPreference, false))
            return;
        try
        {
            await EvaluateDocumentScriptAsync("(() => { if (document.getElementById('ixvovik-tablet-layout')) return; const button=document.createElement('button'); button.id='ixvovik-tablet-layout'; button.type='button'; button.textContent='Use tablet layout'; button.setAttribute('aria-label','Switch to the easier tablet layout'); button.style.cssText='position:fixed;right:16px;bottom:16px;z-index:2147483647;padding:10px 14px;border:0;border-radius:999px;background:#12191b;color:#fff;font:600 14px system-ui;box-shadow:0 3px 14px #0006'; button.onclick=()=>location.assign('ixvovik://tablet-mobile'); document.body.append(button); })()");
        }
        catch { }
    }
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        if (lockContent is not null && width > 0 && height > 0)
        {
            // Lock content is at most 420 units wide, or the page width if that is smaller.
            lockContent.WidthRequest = Math.Min(420, width);
            deviceLock.MaximumWidthRequest = width;
            deviceLock.MaximumHeightRequest = height;
            if (deviceLock.IsVisible)
                ResetLockScale();
        }
    }
    void ResetLockScale() { }
    void ShowDeviceLock()
    {
        // The scan is cancelled even when the lock is already showing or a password lock is in
        // progress.
        tvScan?.Cancel();
        if (deviceLock.IsVisible || locking)
            return;
        lockStatus.Text = "Use Face ID, Touch ID, or your iPhone passcode to continue.";
        unlock.IsEnabled = true;
        GameOrientation.Apply(GameOrientationMode.Automatic);
        web.IsVisible = false;
        deviceLock.IsVisible = true;
        ResetLockScale();
    }
    /// <summary>
    /// Success hides the lock and shows the web view. Otherwise, the message is shown and the
    /// button is re-enabled; if no device lock is available, it moves on to the password lock.
    /// </summary>
    async Task UnlockAsync()
    {
        unlock.IsEnabled = false;
        lockStatus.Text = "Checking your device…";
        var result = await DeviceLock.UnlockAsync();
        if (result.Success)
        {
            deviceLock.IsVisible = false;
            web.IsVisible = true;
            return;
        }
        lockStatus.Text = result.Message;
        unlock.IsEnabled = true;
        if (!result.Available) await PasswordLockAsync();
    }
    /// <summary>
    /// Clears all WebView cookies, then loads the node's login page with ReturnUrl=/Mobile and
    /// locked=true, or the entry URL if no node origin is known. The web view stays hidden until
    /// Navigating reaches /Account/Login.
    /// </summary>
    async Task PasswordLockAsync()
    {
        tvScan?.Cancel();
        loadedNodePage = null;
        if (locking) return;
        locking = true;
        deviceLock.IsVisible = false;
        web.IsVisible = false;
        busy.IsRunning = true;
        status.Text = "IxvoVik is locked. Sign in with your username and password to continue.";
        recovery.IsVisible = true;
        try
        {
            CookieManager.Instance?.RemoveAllCookies(null);
            CookieManager.Instance?.Flush();
            string? origin = NavigationPolicy.RememberAfterNavigation(retryUrl) ?? NavigationPolicy.NodeOrigin(rememberedFallback);
            web.Source = origin is null ? NavigationPolicy.EntryUrl : origin.TrimEnd('/') + "/Account/Login?ReturnUrl=%2FMobile&locked=true";
        }
        finally { locking = false; }
    }
    /// <summary>
    /// Returns null instead of throwing and logs only the exception type, so callers treat null as
    /// "no result".
    /// </summary>
    async Task<string?> EvaluateDocumentScriptAsync(string script)
    {
        try
        {
            return await web.EvaluateJavaScriptAsync(script);
        }
        catch (Exception error)
        {
            System.Diagnostics.Debug.WriteLine("Document setup failed: " + error.GetType().Name);
            return null;
        }
    }
    async void PhoneThemeChanged(object? sender, AppThemeChangedEventArgs e) => await ApplyPhoneTheme();
    async Task ApplyPhoneTheme()
    {
        // Theme is applied only when the current source is a URL that NavigationPolicy allows.
        if (web.Source is not UrlWebViewSource { Url: var url } || !NavigationPolicy.IsAllowed(url))
            return;
        string? preference;
        // The page can opt into the node's own theme with a localStorage flag; the result may
        // arrive quoted, hence the trim.
        try { preference = await EvaluateDocumentScriptAsync("localStorage.getItem('ixvovik-phone-match-node-theme-v1') === 'true'"); }
        catch (Exception) { preference = null; }
        if (string.Equals(preference?.Trim('"'), "true", StringComparison.OrdinalIgnoreCase))
            return;
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark ? "true" : "false";
        try
        {
            // Sets data-theme, data-bs-theme and color-scheme from the phone theme, then calls the
            // page's BranoNexTheme hook if it is defined.
            await EvaluateDocumentScriptAsync($"(() => {{ const dark={dark}; const root=document.documentElement; root.dataset.theme=dark?'dark':'light'; root.dataset.bsTheme=root.dataset.theme; root.style.colorScheme=root.dataset.theme; window.BranoNexTheme?.(dark); }})()");
        }
        catch (Exception) { }
    }
    protected override bool OnBackButtonPressed()
    {
        // Back first walks the web view's history and only then falls back to the default
        // behaviour.
        if (web.CanGoBack)
        {
            web.GoBack();
            return true;
        }
        return base.OnBackButtonPressed();
    }
}
