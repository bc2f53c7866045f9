// Stand-in for the browser control (WebView2) that hands on to Chromium through the DevTools protocol.
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// One Chromium page in its own window. Events come from the DevTools connection's thread and are
/// raised on the UI thread that opened the page.
/// </summary>
public class CoreWebView2
{
    /// <summary>
    /// The script injected under this binding gives window.chrome.webview only postMessage,
    /// addEventListener and removeEventListener; WebView2's object also has hostObjects and more,
    /// which page code here finds undefined.
    /// </summary>
    const string Binding = "__webviewPostMessage";
    // window.chrome.webview for every new document: postMessage through the binding, 'message'
    // events dispatched by __deliver.
    const string Script = """
        (() => {
          const send = globalThis.__webviewPostMessage, target = new EventTarget();
          const webview = {
            postMessage: message => send(JSON.stringify(message)),
            addEventListener: (type, listener, options) => target.addEventListener(type, listener, options),
            removeEventListener: (type, listener, options) => target.removeEventListener(type, listener, options)
          };
          Object.defineProperty(webview, '__deliver', { value: data => target.dispatchEvent(new MessageEvent('message', { data })) });
          window.chrome = window.chrome || {};
          window.chrome.webview = webview;
        })();
        """;
    static readonly Dictionary<string, string> contentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html", [".htm"] = "text/html", [".js"] = "text/javascript", [".mjs"] = "text/javascript",
        [".css"] = "text/css", [".json"] = "application/json", [".svg"] = "image/svg+xml", [".png"] = "image/png",
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".webp"] = "image/webp",
        [".ico"] = "image/x-icon", [".woff"] = "font/woff", [".woff2"] = "font/woff2", [".ttf"] = "font/ttf",
        [".txt"] = "text/plain", [".wasm"] = "application/wasm",
    };
    readonly CoreWebView2Environment environment;
    readonly SynchronizationContext? ui;
    readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
    readonly Queue<CoreWebView2NewWindowRequestedEventArgs> popupDecisions = [];
    readonly Queue<string> popups = [];
    internal string TargetId, SessionId;
    internal string? Url;
    int windowId, insetWidth, insetHeight;
    string? announced;
    bool navigated, documentFailed, errorPage, closed, failed;
    CoreWebView2WebErrorStatus? failure;

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    /// <summary>Chromium here grants nothing and asks nothing, so this is never raised.</summary>
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }

    CoreWebView2(CoreWebView2Environment environment)
    {
        this.environment = environment;
        ui = SynchronizationContext.Current;
    }

    internal static async Task<CoreWebView2> Open(CoreWebView2Environment environment)
    {
        var page = new CoreWebView2(environment);
        // The page is a popup window, opened from a short-lived tab: a tabbed window cannot be
        // narrower than its tab strip, a popup has only a slim address bar.
        var devTools = environment.DevTools;
        var opener = (await devTools.Send("Target.createTarget", new { url = "about:blank", newWindow = true }).ConfigureAwait(false)).GetProperty("targetId").GetString();
        var session = (await devTools.Send("Target.attachToTarget", new { targetId = opener, flatten = true }).ConfigureAwait(false)).GetProperty("sessionId").GetString();
        var popup = new TaskCompletionSource<string>();
        void Opened(string method, JsonElement e, string? _)
        {
            if (method == "Target.targetCreated" && e.GetProperty("targetInfo").TryGetProperty("openerId", out var id) && id.GetString() == opener)
                popup.TrySetResult(e.GetProperty("targetInfo").GetProperty("targetId").GetString()!);
        }
        devTools.Event += Opened;
        await devTools.Send("Runtime.evaluate", new { expression = "window.open('about:blank', '', 'popup,noopener,width=400,height=300')" }, session).ConfigureAwait(false);
        page.TargetId = await popup.Task.ConfigureAwait(false);
        devTools.Event -= Opened;
        _ = devTools.Send("Target.closeTarget", new { targetId = opener });
        lock (environment.Pages) environment.Pages.Add(page);
        var attached = await devTools.Send("Target.attachToTarget", new { targetId = page.TargetId, flatten = true }).ConfigureAwait(false);
        page.SessionId = attached.GetProperty("sessionId").GetString()!;
        await Task.WhenAll(page.Send("Page.enable"), page.Send("Runtime.enable"), page.Send("Runtime.addBinding", new { name = Binding }),
            page.Send("Page.addScriptToEvaluateOnNewDocument", new { source = Script }), page.EnableFetch()).ConfigureAwait(false);
        var window = await devTools.Send("Browser.getWindowForTarget", new { targetId = page.TargetId }).ConfigureAwait(false);
        page.windowId = window.GetProperty("windowId").GetInt32();
        // The window's frame (tab strip, toolbar, borders) is kept off the control, so that only
        // the page lies over it.
        var insets = await page.Send("Runtime.evaluate", new { expression = "[outerWidth - innerWidth, outerHeight - innerHeight]", returnByValue = true }).ConfigureAwait(false);
        var value = insets.GetProperty("result").GetProperty("value");
        page.insetWidth = value[0].GetInt32(); page.insetHeight = value[1].GetInt32();
        return page;
    }

    Task<JsonElement> Send(string method, object? parameters = null) => environment.DevTools.Send(method, parameters, SessionId);

    void Raise(Action action)
    {
        // A page opened without a synchronization context raises its events on the DevTools
        // receive thread, and no member checks the calling thread; WebView2 ties a page to its UI
        // thread and throws when called from another.
        if (ui is null) action();
        else ui.Post(_ => { if (!closed) action(); }, null);
    }

    // Main-frame documents are paused to raise NavigationStarting; mapped hosts are served.
    Task EnableFetch()
    {
        lock (folders)
        {
            return Send("Fetch.enable", new
            {
                patterns = folders.Keys.Select(host => (object)new { urlPattern = $"https://{host}/*" })
                    .Prepend(new { urlPattern = "*", resourceType = "Document" }).ToArray()
            });
        }
    }

    /// <summary>
    /// The access kind is ignored here, where WebView2 applies it, and only https addresses on the
    /// host are served from the folder; requests with other schemes go on to the network.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        lock (folders) folders[hostName] = Path.GetFullPath(folderPath);
        _ = EnableFetch();
    }

    /// <summary>
    /// NavigationStarting is raised synchronously inside this call, before any request is sent; in
    /// WebView2 it comes later, from the message loop, after Navigate has returned.
    /// </summary>
    public void Navigate(string uri)
    {
        var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, args);
        if (args.Cancel) return;
        announced = Uri.TryCreate(uri, UriKind.Absolute, out var absolute) ? absolute.AbsoluteUri : uri;
        navigated = true;
        Send("Page.navigate", new { url = uri }).ContinueWith(reply =>
        {
            if (reply.Status == TaskStatus.RanToCompletion && reply.Result.TryGetProperty("errorText", out var error)) failure = Status(error.GetString()!);
        }, TaskContinuationOptions.ExecuteSynchronously);
    }

    static CoreWebView2WebErrorStatus Status(string error) => error switch
    {
        "net::ERR_NAME_NOT_RESOLVED" => CoreWebView2WebErrorStatus.HostNameNotResolved,
        "net::ERR_CONNECTION_REFUSED" or "net::ERR_ADDRESS_UNREACHABLE" => CoreWebView2WebErrorStatus.CannotConnect,
        "net::ERR_CONNECTION_RESET" => CoreWebView2WebErrorStatus.ConnectionReset,
        "net::ERR_CONNECTION_ABORTED" or "net::ERR_CONNECTION_CLOSED" => CoreWebView2WebErrorStatus.ConnectionAborted,
        "net::ERR_TIMED_OUT" or "net::ERR_CONNECTION_TIMED_OUT" => CoreWebView2WebErrorStatus.Timeout,
        "net::ERR_INTERNET_DISCONNECTED" => CoreWebView2WebErrorStatus.Disconnected,
        "net::ERR_ABORTED" => CoreWebView2WebErrorStatus.OperationCanceled,
        _ when error.StartsWith("net::ERR_CERT_") => CoreWebView2WebErrorStatus.CertificateIsInvalid,
        _ => CoreWebView2WebErrorStatus.Unknown,
    };

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        if (closed || environment.DevTools.IsClosed) throw new InvalidOperationException("The page is closed.");
        _ = Send("Runtime.evaluate", new { expression = $"window.chrome.webview.__deliver(JSON.parse({JsonSerializer.Serialize(webMessageAsJson)}))" });
    }

    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var reply = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true }).ConfigureAwait(false);
        return !reply.TryGetProperty("exceptionDetails", out _) && reply.GetProperty("result").TryGetProperty("value", out var value) ? value.GetRawText() : "null";
    }

    /// <summary>
    /// Lays the page's window over a screen rectangle; for null, or once the page's process has
    /// failed, it is moved off the screen (an X display without a window manager ignores
    /// minimizing) and minimized.
    /// </summary>
    internal void Place(System.Drawing.Rectangle? bounds)
    {
        if (failed) bounds = null;
        _ = environment.DevTools.Send("Browser.setWindowBounds", new { windowId, bounds = new { windowState = "normal" } });
        _ = environment.DevTools.Send("Browser.setWindowBounds", new
        {
            windowId,
            bounds = bounds is { } r
                ? new { left = r.X - insetWidth / 2, top = r.Y - insetHeight + insetWidth / 2, width = r.Width + insetWidth, height = r.Height + insetHeight }
                : new { left = -30000, top = -30000, width = 400, height = 300 }
        });
        if (bounds is null) _ = environment.DevTools.Send("Browser.setWindowBounds", new { windowId, bounds = new { windowState = "minimized" } });
    }

    /// <summary>Raises the page's window above the others; setting its bounds does not restack it.</summary>
    internal void BringToFront() => _ = Send("Page.bringToFront");

    internal void Close()
    {
        closed = true;
        lock (environment.Pages) environment.Pages.Remove(this);
        _ = environment.DevTools.Send("Target.closeTarget", new { targetId = TargetId });
    }

    internal void Fail(CoreWebView2ProcessFailedKind kind)
    {
        if (closed || failed) return;
        failed = true;
        Place(null);
        Raise(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind }));
    }

    /// <summary>Runs on the DevTools connection's thread.</summary>
    internal void OnEvent(string method, JsonElement e)
    {
        switch (method)
        {
            case "Fetch.requestPaused":
                Paused(e);
                break;
            case "Page.frameNavigated" when !e.GetProperty("frame").TryGetProperty("parentId", out _):
                // An error page keeps the address that failed, as WebView2's Source does.
                errorPage = e.GetProperty("frame").TryGetProperty("unreachableUrl", out var unreachable);
                Url = (errorPage ? unreachable : e.GetProperty("frame").GetProperty("url")).GetString();
                break;
            case "Page.navigatedWithinDocument" when e.GetProperty("frameId").GetString() == TargetId:
                Url = e.GetProperty("url").GetString();
                break;
            // navigated is set only by Navigate and never cleared, so until the first Navigate
            // call no NavigationCompleted is raised, even for loads the page starts; WebView2
            // raises it for every top-level navigation.
            case "Page.loadEventFired" when navigated:
                var args = new CoreWebView2NavigationCompletedEventArgs
                {
                    IsSuccess = !documentFailed && !errorPage,
                    WebErrorStatus = failure ?? CoreWebView2WebErrorStatus.Unknown
                };
                Raise(() => NavigationCompleted?.Invoke(this, args));
                break;
            case "Runtime.bindingCalled" when e.GetProperty("name").GetString() == Binding:
                var message = new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = e.GetProperty("payload").GetString()! };
                Raise(() => WebMessageReceived?.Invoke(this, message));
                break;
            case "Page.windowOpen":
                var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = e.GetProperty("url").GetString()!, IsUserInitiated = e.GetProperty("userGesture").GetBoolean() };
                // The page's window.open still gets a real window, which ClosePopups then closes;
                // an unhandled request reopens the address in a new window with no opener, while
                // WebView2 returns null for a handled request and keeps the opener for its own
                // popup.
                Raise(() =>
                {
                    NewWindowRequested?.Invoke(this, request);
                    lock (popups) popupDecisions.Enqueue(request);
                    ClosePopups();
                });
                break;
            case "Target.targetCreated" when e.GetProperty("targetInfo").TryGetProperty("openerId", out var opener) && opener.GetString() == TargetId:
                lock (popups) popups.Enqueue(e.GetProperty("targetInfo").GetProperty("targetId").GetString()!);
                ClosePopups();
                break;
            case "Target.targetCrashed" when e.GetProperty("targetId").GetString() == TargetId:
            // A page that closes itself with window.close is reported here as a failed render
            // process; WebView2 raises WindowCloseRequested for that, an event this class lacks.
            case "Target.targetDestroyed" when e.GetProperty("targetId").GetString() == TargetId:
                Fail(CoreWebView2ProcessFailedKind.RenderProcessExited);
                break;
        }
    }

    /// <summary>
    /// Pairs each window the page opened (Chromium opens it as a tab) with its request: a handled
    /// one is closed, another is moved to a window of its own, as WebView2 opens one.
    /// </summary>
    void ClosePopups()
    {
        lock (popups)
        {
            while (popups.Count > 0 && popupDecisions.Count > 0)
            {
                var popup = popups.Dequeue();
                var request = popupDecisions.Dequeue();
                _ = environment.DevTools.Send("Target.closeTarget", new { targetId = popup });
                if (!request.Handled) _ = environment.DevTools.Send("Target.createTarget", new { url = request.Uri, newWindow = true });
            }
        }
    }

    void Paused(JsonElement e)
    {
        var id = e.GetProperty("requestId").GetString();
        var url = e.GetProperty("request").GetProperty("url").GetString()!;
        var document = e.GetProperty("resourceType").GetString() == "Document" && e.GetProperty("frameId").GetString() == TargetId;
        if (document)
        {
            documentFailed = false; failure = null;
        }
        // A navigation the page starts itself is announced here; one from Navigate already was.
        if (!document || url == announced)
        {
            announced = null;
            Serve(id, url, document);
            return;
        }
        var args = new CoreWebView2NavigationStartingEventArgs { Uri = url };
        Raise(() =>
        {
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) _ = Send("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" });
            else Serve(id, url, true);
        });
    }

    void Serve(string id, string url, bool document)
    {
        var uri = new Uri(url);
        string? folder;
        lock (folders) folders.TryGetValue(uri.Host, out folder);
        if (uri.Scheme != "https" || folder is null)
        {
            _ = Send("Fetch.continueRequest", new { requestId = id });
            return;
        }
        var file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
        if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            documentFailed |= document;
            _ = Send("Fetch.fulfillRequest", new { requestId = id, responseCode = 404, body = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Not found")) });
            return;
        }
        var type = contentTypes.TryGetValue(Path.GetExtension(file), out var known) ? known : "application/octet-stream";
        _ = Send("Fetch.fulfillRequest", new
        {
            requestId = id, responseCode = 200,
            responseHeaders = new[] { new { name = "Content-Type", value = type } },
            body = Convert.ToBase64String(File.ReadAllBytes(file))
        });
    }
}
