// Stand-in for the browser control (WebView2) that hands on to Chromium through the DevTools protocol.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Has no settings here, while WebView2's options class carries extra browser arguments, the
/// language and more; nothing from it reaches Chromium.
/// </summary>
public class CoreWebView2EnvironmentOptions { }

/// <summary>
/// One Chromium per user-data folder, reached through its DevTools WebSocket. A Chromium that
/// already runs on the folder is shared; one started here is closed when the program exits.
/// </summary>
public class CoreWebView2Environment
{
    static readonly Dictionary<string, Task<CoreWebView2Environment>> started = [];
    internal readonly DevTools DevTools = new();
    internal readonly List<CoreWebView2> Pages = [];

    /// <summary>
    /// The options argument is ignored. With no user-data folder, the folder is WebView2 under the
    /// temporary directory, while WebView2 defaults to one beside the executable. With no
    /// executable folder, chromium is started from /usr/bin instead of an installed WebView2
    /// runtime.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        var folder = Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"));
        lock (started)
        {
            if (!started.TryGetValue(folder, out var task) || task.IsFaulted || task.IsCompleted && task.Result.DevTools.IsClosed)
            {
                started[folder] = task = Start(browserExecutableFolder ?? "/usr/bin", folder);
            }
            return task;
        }
    }

    static async Task<CoreWebView2Environment> Start(string executableFolder, string folder)
    {
        Directory.CreateDirectory(folder);
        var portFile = Path.Combine(folder, "DevToolsActivePort");
        var environment = new CoreWebView2Environment();
        if (File.Exists(portFile) && await environment.TryConnect(portFile).ConfigureAwait(false))
        {
            return environment;
        }
        File.Delete(portFile);
        // Without an X display Chromium runs headless; the page's window is then only virtual.
        var headless = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) ? " --headless=new" : "";
        var process = Process.Start(new ProcessStartInfo(Path.Combine(executableFolder, "chromium"),
            "--no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync"
            + $" --no-startup-window --disable-popup-blocking --remote-debugging-port=0 \"--user-data-dir={folder}\"{headless}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        void Stop(object? sender, EventArgs args)
        {
            try { environment.DevTools.Send("Browser.close").Wait(2000); } catch (AggregateException) { }
            try { if (!process.WaitForExit(3000)) process.Kill(); } catch (InvalidOperationException) { }
        }
        AppDomain.CurrentDomain.ProcessExit += Stop;
        System.Windows.Forms.Application.ApplicationExit += Stop;
        for (var wait = 0; !await environment.TryConnect(portFile).ConfigureAwait(false); wait++)
        {
            if (process.HasExited || wait > 300)
            {
                throw new InvalidOperationException($"Chromium did not open its DevTools port for {folder}.");
            }
            await Task.Delay(100).ConfigureAwait(false);
        }
        return environment;
    }

    async Task<bool> TryConnect(string portFile)
    {
        try
        {
            var lines = File.ReadAllLines(portFile);
            if (lines.Length < 2) return false;
            await DevTools.Connect(new Uri($"ws://localhost:{lines[0]}{lines[1]}")).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or WebSocketException or UnauthorizedAccessException)
        {
            return false;
        }
        DevTools.Event += (method, parameters, session) =>
        {
            CoreWebView2[] pages;
            lock (Pages) pages = [.. Pages];
            foreach (var page in pages)
            {
                if (session is null || session == page.SessionId) page.OnEvent(method, parameters);
            }
        };
        DevTools.Closed += () =>
        {
            CoreWebView2[] pages;
            lock (Pages) pages = [.. Pages];
            foreach (var page in pages) page.Fail(CoreWebView2ProcessFailedKind.BrowserProcessExited);
        };
        // Discovery reports popups (with their opener), crashes and closed pages.
        await DevTools.Send("Target.setDiscoverTargets", new { discover = true }).ConfigureAwait(false);
        return true;
    }
}

/// <summary>
/// A DevTools WebSocket: commands are numbered and sent in call order, replies complete their
/// command, events go to <see cref="Event"/> with their session (null for the browser's own).
/// </summary>
sealed class DevTools
{
    static readonly JsonSerializerOptions options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    ClientWebSocket socket;
    readonly object gate = new();
    readonly Dictionary<int, TaskCompletionSource<JsonElement>> pending = [];
    Task sending = Task.CompletedTask;
    int lastId;
    public bool IsClosed { get; private set; }
    public event Action<string, JsonElement, string?> Event;
    public event Action Closed;

    public async Task Connect(Uri uri)
    {
        socket = new ClientWebSocket();
        await socket.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);
        _ = Task.Run(Receive);
    }

    public Task<JsonElement> Send(string method, object? parameters = null, string? session = null)
    {
        var done = new TaskCompletionSource<JsonElement>();
        lock (gate)
        {
            if (IsClosed)
            {
                done.SetException(new InvalidOperationException("The browser connection is closed."));
                return done.Task;
            }
            var id = ++lastId;
            pending[id] = done;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { }, sessionId = session }, options);
            sending = sending.ContinueWith(_ => socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
        }
        return done.Task;
    }

    async Task Receive()
    {
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                Dispatch(message.ToArray());
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException) { }
        TaskCompletionSource<JsonElement>[] failed;
        lock (gate)
        {
            IsClosed = true;
            failed = [.. pending.Values];
            pending.Clear();
        }
        foreach (var done in failed) done.TrySetException(new InvalidOperationException("The browser connection is closed."));
        Closed?.Invoke();
    }

    void Dispatch(byte[] data)
    {
        using var document = JsonDocument.Parse(data);
        var root = document.RootElement;
        if (root.TryGetProperty("id", out var id))
        {
            TaskCompletionSource<JsonElement>? done;
            lock (gate)
            {
                if (pending.TryGetValue(id.GetInt32(), out done)) pending.Remove(id.GetInt32());
            }
            if (root.TryGetProperty("error", out var error))
                done?.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
            else
                done?.TrySetResult(root.GetProperty("result").Clone());
            return;
        }
        Event?.Invoke(root.GetProperty("method").GetString()!, root.TryGetProperty("params", out var parameters) ? parameters.Clone() : default,
            root.TryGetProperty("sessionId", out var session) ? session.GetString() : null);
    }
}

/// <summary>
/// Nothing in the page reads these flags, so setting them false changes nothing here, while
/// WebView2 then turns off DevTools, the default context menus and host objects.
/// </summary>
public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool IsUserInitiated { get; internal set; }
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
}

/// <summary>
/// Offers only the JSON form; WebView2's arguments also give the sender's Source and
/// TryGetWebMessageAsString.
/// </summary>
public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string WebMessageAsJson { get; internal set; }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
}

public enum CoreWebView2HostResourceAccessKind { DenyCors }
public enum CoreWebView2PermissionState { Deny }
/// <summary>
/// Holds fewer statuses than WebView2 and numbers them differently, so the integer values don't
/// match WebView2's.
/// </summary>
public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, Timeout, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled }
/// <summary>
/// Only two failure kinds exist here; WebView2 also reports unresponsive renderers, frame renderers
/// and other processes.
/// </summary>
public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
