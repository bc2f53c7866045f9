// Stand-in for the browser control (WebView2) that hands on to Chromium through the DevTools protocol.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The control holds one Chromium page whose window is laid over the control's screen rectangle;
/// a timer keeps it there while the control or its form moves, resizes or hides. When the control
/// is shown again or its form activated, the page's window is raised back above the form.
/// </summary>
public class WebView2 : System.Windows.Forms.Control
{
    readonly System.Windows.Forms.Timer follow = new() { Interval = 200 };
    System.Drawing.Rectangle? placed;
    bool placedOnce;
    System.Windows.Forms.Form? activating;

    public CoreWebView2 CoreWebView2 { get; private set; }
    public Uri? Source => CoreWebView2?.Url is { } url ? new Uri(url) : null;

    public WebView2() => follow.Tick += (_, _) => Follow();

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        if (CoreWebView2 is not null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        var core = await CoreWebView2.Open(environment);
        if (IsDisposed)
        {
            core.Close();
            throw new ObjectDisposedException(nameof(WebView2));
        }
        CoreWebView2 = core;
        Raise(this, EventArgs.Empty);
        follow.Start();
        VisibleChanged += Raise;
        activating = FindForm();
        if (activating is not null) activating.Activated += Raise;
    }

    void Raise(object? sender, EventArgs e)
    {
        Follow();
        if (placed is not null) CoreWebView2.BringToFront();
    }

    void Follow()
    {
        var form = FindForm();
        System.Drawing.Rectangle? bounds = Visible && IsHandleCreated && Width > 0 && Height > 0 && form is { WindowState: not System.Windows.Forms.FormWindowState.Minimized }
            ? RectangleToScreen(ClientRectangle) : null;
        if (placedOnce && bounds == placed) return;
        placedOnce = true; placed = bounds;
        CoreWebView2.Place(bounds);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            follow.Dispose();
            if (activating is not null) activating.Activated -= Raise;
            CoreWebView2?.Close();
        }
        base.Dispose(disposing);
    }
}
