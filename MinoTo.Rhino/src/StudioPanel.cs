/*
 * Hosts the MinoTo web UI in a WebView2 control, in one of two modes. As Rhino's docked directory
 * panel it follows the session's default or chosen dashboard; as a preview it is bound to one
 * session and dashboard. The constructor builds the native status, retry and footer controls and
 * subscribes Publish to HostLink.Outgoing. Initialize runs on Load, or again from Retry: it
 * prepares the packaged UI, locks the browser to the minoto.local origin and navigates. Publish
 * decides which outgoing JSON messages belong to this panel and posts them, or holds the latest
 * until the page is ready.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MinoTo.Core;
using Rhino.UI;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MinoTo.Rhino;

[Guid("7cc03063-8d30-4b41-a32d-06b069651b01")]
public sealed partial class StudioPanel : System.Windows.Forms.UserControl
{
    /// <summary>
    /// Navigation and new-window checks compare a URI's scheme-and-authority with this value, so
    /// pages from any other host are refused.
    /// </summary>
    public const string Origin = "https://minoto.local";
    WebView2 browser;
    readonly LoadingStatus status;
    readonly System.Windows.Forms.Label nativeFooter;
    /// <summary>
    /// Holds the latest accepted message that arrived while the page was not ready;
    /// NavigationCompleted posts it and then clears it.
    /// </summary>
    string? pendingSnapshot;
    /// <summary>
    /// Set only for preview panels; when non-null, Publish accepts snapshots for exactly this
    /// dashboard and session.
    /// </summary>
    readonly string? fixedDashboard, fixedSession;
    readonly bool preview;
    /// <summary>
    /// State for the directory panel: the session being listed and the chosen dashboard; a null
    /// selection means follow the snapshot marked as the default.
    /// </summary>
    string? selectedDashboard, directorySession;
    /// <summary>
    /// Dashboard ids from the last snapshot's list, used to drop a selection that no longer exists.
    /// </summary>
    readonly HashSet<string> panelIds = [];
    /// <summary>
    /// Copied from the last delivered snapshot; gallery assets from another generation are
    /// discarded.
    /// </summary>
    long currentGeneration, currentRevision;
    /// <summary>
    /// Publish forwards a non-snapshot message only if its messageId is in this set.
    /// </summary>
    readonly HashSet<string> sent = [];
    readonly Queue<string> sentOrder = [];
    /// <summary>
    /// Stops Initialize and the Retry handler from overlapping across awaits.
    /// </summary>
    bool initializing;
    readonly System.Windows.Forms.Button retry;

    public static StudioPanel? Current { get; private set; }
    public bool Ready { get; private set; }
    public int ReceivedMessages { get; private set; }
    public string? Error { get; private set; }
    public string? DashboardId { get; private set; }
    public string? SessionId { get; private set; }

    /// <summary>
    /// Builds the directory panel, with no fixed session or dashboard.
    /// </summary>
    public StudioPanel() : this(null, null) { }
    public StudioPanel(string? sessionId, string? dashboardId, bool preview = false)
    {
        browser = new() { Dock = System.Windows.Forms.DockStyle.Fill };
        status = new LoadingStatus { Dock = System.Windows.Forms.DockStyle.Fill, Text = "Starting MinoTo…", TextAlign = ContentAlignment.MiddleCenter };
        nativeFooter = new System.Windows.Forms.Label { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 24, Text = "eldato.tech",
            Padding = new System.Windows.Forms.Padding(12, 0, 0, 0), ForeColor = System.Drawing.Color.Gray, TextAlign = ContentAlignment.MiddleLeft };
        this.preview = preview; fixedSession = sessionId; fixedDashboard = dashboardId;
        // Only a panel without a fixed dashboard becomes Current, which ShowDocked targets;
        // previews never replace it.
        if (dashboardId is null)
        {
            Current = this;
        }
        MinimumSize = new(280, 200); Size = new(380, 600);
        retry = new System.Windows.Forms.Button { Text = "Retry display", Dock = System.Windows.Forms.DockStyle.Bottom, Height = 36, Visible = false };
        Controls.Add(browser); Controls.Add(status); Controls.Add(retry); Controls.Add(nativeFooter);
        status.VisibleChanged += (_, _) => nativeFooter.Visible = status.Visible;
        retry.BringToFront();
        browser.SendToBack();
        // Retry swaps in a brand-new WebView2 control and calls Initialize directly, since the
        // Load handler is already removed; clicks during initialization are ignored.
        retry.Click += (_, _) => { if (!initializing) { Controls.Remove(browser); browser.Dispose(); browser = new() { Dock = System.Windows.Forms.DockStyle.Fill }; Controls.Add(browser); browser.SendToBack(); Initialize(null, EventArgs.Empty); } };
        Load += Initialize;
        HostLink.Outgoing += Publish;
    }

    async void Initialize(object? sender, EventArgs args)
    {
        // Unhooked at once so Load triggers this only once; later runs come from Retry.
        Load -= Initialize;
        if (initializing || IsDisposed)
        {
            return;
        }
        initializing = true;
        Ready = false; Error = null; retry.Visible = false;
        status.IsLoading = true;
        status.Text = "Starting MinoTo…"; status.Visible = true;
        try
        {
            var bundle = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(StudioPanel).Assembly.Location)!, "ui");
            if (!System.IO.File.Exists(System.IO.Path.Combine(bundle, "index.html")))
            {
                throw new System.IO.FileNotFoundException("Packaged UI is missing. Reinstall MinoTo.");
            }
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dataRoot = System.IO.Path.Combine(localAppData, "Eldato", "MinoTo");
            // The ui folder next to the assembly is prepared under the per-user MinoTo data
            // folder; its Revision becomes the first path segment of the start URL.
            var prepared = UiBundle.Prepare(bundle, System.IO.Path.Combine(dataRoot, "UiBundles"));
            var userData = System.IO.Path.Combine(dataRoot, "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await browser.EnsureCoreWebView2Async(environment);
            var core = browser.CoreWebView2;
            // Dev tools, default context menus and host objects are turned off, and every
            // permission request is denied below.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.SetVirtualHostNameToFolderMapping("minoto.local", prepared.Path, CoreWebView2HostResourceAccessKind.DenyCors);
            core.NavigationStarting += (_, e) =>
            {
                // Cancels any navigation whose scheme-and-authority is not Origin; an allowed
                // navigation marks the page not ready until NavigationCompleted.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.GetLeftPart(UriPartial.Authority) != Origin)
                {
                    e.Cancel = true;
                    return;
                }
                Ready = false;
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Every new-window request is suppressed. Only a user-initiated request for the
                // exact site URL, made from a page on Origin, opens in the default browser.
                e.Handled = true;
                if (!e.IsUserInitiated || e.Uri != "https://eldato.tech/" || browser.Source?.GetLeftPart(UriPartial.Authority) != Origin)
                {
                    return;
                }
                try
                {
                    Process.Start(new ProcessStartInfo("https://eldato.tech/") { UseShellExecute = true });
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    // If the shell cannot start a browser, the page gets a rejected ack carrying
                    // the reason.
                    core.PostWebMessageAsJson(Json.Write(new
                    {
                        type = "ack",
                        status = "rejected",
                        reason = "Could not open your default browser. Visit https://eldato.tech/ separately."
                    }));
                }
            };
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += (_, e) => ReceiveWebMessage(core, e);
            core.NavigationCompleted += (_, e) =>
            {
                Ready = e.IsSuccess;
                if (Ready)
                {
                    status.Visible = false; retry.Visible = false;
                    // Sends the one message held back during loading.
                    if (pendingSnapshot is not null)
                    {
                        core.PostWebMessageAsJson(pendingSnapshot);
                        pendingSnapshot = null;
                    }
                }
                else
                {
                    // The WebView2 error status is kept in Error and the retry screen is shown.
                    status.IsLoading = false; Error = e.WebErrorStatus.ToString();
                    status.Text = "MinoTo could not load. Use Retry display.";
                    status.Visible = true; retry.Visible = true;
                }
            };
            core.ProcessFailed += (_, e) =>
            {
                Ready = false;
                status.IsLoading = false; Error = e.ProcessFailedKind.ToString();
                status.Text = "The display stopped. Use Retry display to reconnect.";
                status.Visible = true; retry.Visible = true;
            };
            core.Navigate($"https://minoto.local/{prepared.Revision}/index.html");
        }
        catch (Exception ex)
        {
            // Setup failures, such as a missing bundle or a WebView2 error, land here, and the
            // exception message is added to the status text.
            status.IsLoading = false; Error = ex.ToString();
            status.Text = "MinoTo could not start. Check the Microsoft Edge WebView2 Runtime, then retry.\n"
                + ex.Message;
            retry.Visible = true;
        }
        finally
        {
            // Cleared in every case so Retry can run Initialize again.
            initializing = false;
        }
    }

    /// <summary>
    /// Handles HostLink.Outgoing. Every panel receives every message and decides whether it
    /// applies: snapshots are filtered by preview flag, session and dashboard, and other messages
    /// must carry a message id this panel has sent.
    /// </summary>
    void Publish(string json)
    {
        if (IsDisposed) return;
        try
        {
            // Filtering and delivery both run on the UI thread, which owns the selection and the
            // sets.
            if (InvokeRequired)
            {
                BeginInvoke(() => Publish(json));
                return;
            }
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.GetProperty("type").GetString() == "snapshot")
            {
                // A missing preview property counts as false, so snapshots without it reach only
                // non-preview panels.
                if ((root.TryGetProperty("preview", out var previewValue) && previewValue.GetBoolean()) != preview)
                {
                    return;
                }
                var dashboard = root.GetProperty("dashboardId").GetString()!;
                var sessionName = root.GetProperty("sessionId").GetString()!;
                if (fixedDashboard is not null)
                {
                    if (dashboard != fixedDashboard || sessionName != fixedSession)
                    {
                        return;
                    }
                }
                else
                {
                    // A change of session clears the selection.
                    if (directorySession != sessionName)
                    {
                        directorySession = sessionName;
                        selectedDashboard = null;
                    }
                    panelIds.Clear();
                    foreach (var entry in root.GetProperty("dashboards").EnumerateArray())
                    {
                        panelIds.Add(entry.GetProperty("id").GetString()!);
                    }
                    if (selectedDashboard is not null && !panelIds.Contains(selectedDashboard))
                    {
                        selectedDashboard = null;
                    }
                    // With no selection, only the snapshot flagged as default is accepted, and its
                    // dashboard becomes the selection; with a selection, only that dashboard is
                    // accepted. Example: selection null, then snapshots for A (default) and B
                    // arrive; A is shown and selected, B is dropped.
                    if (selectedDashboard is null
                        ? !root.GetProperty("isDefaultDashboard").GetBoolean()
                        : dashboard != selectedDashboard)
                    {
                        return;
                    }
                    selectedDashboard = dashboard;
                }
                DashboardId = dashboard;
                SessionId = sessionName;
                // Later gallery assets are checked against this generation.
                currentGeneration = root.GetProperty("generation").GetInt64();
                currentRevision = root.GetProperty("documentRevision").GetInt64();
                var augmented = JsonNode.Parse(json)!;
                // Tells the page whether it may switch dashboards: true for the directory panel,
                // false for previews.
                augmented["canSwitchPanel"] = fixedDashboard is null;
                json = augmented.ToJsonString();
            }
            else if (root.GetProperty("type").GetString() == "galleryAsset")
            {
                // A gallery asset must arrive while the page is ready, match the current session
                // and generation, and carry a sent message id.
                if (!Ready
                    || root.GetProperty("sessionId").GetString() != SessionId
                    || root.GetProperty("generation").GetInt64() != currentGeneration
                    || !sent.Contains(root.GetProperty("messageId").GetString()!))
                {
                    return;
                }
            }
            else if (!root.TryGetProperty("messageId", out var messageId)
                || messageId.ValueKind != JsonValueKind.String
                || !sent.Contains(messageId.GetString()!))
            {
                return;
            }
            // While not ready, only the latest accepted message is kept, overwriting any earlier
            // pending one.
            if (Ready)
            {
                browser.CoreWebView2.PostWebMessageAsJson(json);
            }
            else
            {
                pendingSnapshot = json;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            Ready = false;
            status.IsLoading = false; Error = ex.Message;
            status.Text = "Display connection lost. Use Retry display.";
            status.Visible = true; retry.Visible = true;
        }
    }

    /// <summary>
    /// Opens Rhino's docked panel, then points Current at the given session and dashboard. The next
    /// snapshot for that dashboard is then accepted instead of the default, as long as its list
    /// still contains the id.
    /// </summary>
    public static void ShowDocked(string session, string id)
    {
        Panels.OpenPanel(typeof(StudioPanel), true);
        if (Current is { } panel)
        {
            panel.directorySession = session;
            panel.selectedDashboard = id;
        }
    }

    /// <summary>
    /// Runs a script in the page and returns ExecuteScriptAsync's JSON-encoded result; usable only
    /// once Initialize has created the browser core.
    /// </summary>
    public Task<string> EvaluateForVerification(string script) => browser.CoreWebView2.ExecuteScriptAsync(script);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribes from the static event, which would otherwise keep holding this panel.
            HostLink.Outgoing -= Publish;
            browser.Dispose();
            // Clears Current only if it still points to this panel.
            if (Current == this)
            {
                Current = null;
            }
        }
        base.Dispose(disposing);
    }
}
