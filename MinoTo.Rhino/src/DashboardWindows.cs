/*
 * Keeps the floating dashboard windows, one per dashboard id, and hands dockable dashboards to the
 * docked StudioPanel. Open either docks a dashboard or reuses, replaces or creates a sized,
 * Rhino-owned form whose panel fills it. Each form removes its own entry from the shared
 * dictionary when it closes. Reconcile takes the dashboard list the host publishes for a session,
 * remembers it for the next call, and closes, docks or retitles open windows to match. CloseAll
 * empties that state.
 */
using System.Reflection;
using MinoTo.Core;
using Rhino.UI;
using WinForms = System.Windows.Forms;

namespace MinoTo.Rhino;

public static class DashboardWindows
{
    /// <summary>
    /// Keyed by dashboard id, so at most one floating window exists per dashboard; entries are
    /// removed only by each form's FormClosed handler.
    /// </summary>
    private static readonly Dictionary<string, Window> windows = [];
    /// <summary>
    /// The dashboard list from the last Reconcile, used to spot dashboards that just stopped being
    /// dockable.
    /// </summary>
    private static Dictionary<string, DashboardInfo> previous = [];
    private static string? registrySession;

    /// <summary>
    /// Returns a snapshot copy, so windows closing while a caller enumerates it do not disturb the
    /// list.
    /// </summary>
    public static IReadOnlyList<StudioPanel> Panels => [.. windows.Values.Select(w => w.Panel)];

    public static void Open(string session, string id, string name, bool dockable = true)
    {
        if (dockable)
        {
            // A dock request always wins over an older floating window.
            if (windows.TryGetValue(id, out var docked)) docked.Form.Close();
            StudioPanel.ShowDocked(session, id);
            return;
        }

        // A window of the same session is only restored and brought forward; one left over from
        // another session is closed and replaced.
        if (windows.TryGetValue(id, out var existing))
        {
            if (existing.Session == session)
            {
                if (existing.Form.WindowState == WinForms.FormWindowState.Minimized)
                    existing.Form.WindowState = WinForms.FormWindowState.Normal;
                existing.Form.Show();
                existing.Form.Activate();
                return;
            }
            existing.Form.Close();
        }

        var panel = new StudioPanel(session, id, false) { Dock = WinForms.DockStyle.Fill };
        var form = new WinForms.Form
        {
            Text = name,
            Width = 480,
            Height = 760,
            MinimumSize = new System.Drawing.Size(320, 280),
            StartPosition = WinForms.FormStartPosition.CenterParent,
            ShowInTaskbar = false,
            MaximizeBox = true,
            MinimizeBox = true,
            FormBorderStyle = WinForms.FormBorderStyle.Sizable,
            KeyPreview = true,
        };
        using var iconStream = typeof(Plugin).Assembly
            .GetManifestResourceStream("MinoTo.Icon.ico")!;
        var windowIcon = new System.Drawing.Icon(iconStream);
        form.Icon = windowIcon;
        form.Controls.Add(panel);

        var window = new Window(session, id, form, panel);
        windows[id] = window;
        // The reference check stops a stale form from removing a newer window that has since been
        // stored under the same id.
        form.FormClosed += (_, _) =>
        {
            if (windows.TryGetValue(id, out var current) && ReferenceEquals(current, window))
                windows.Remove(id);
            form.Dispose();
            windowIcon.Dispose();
        };

        var normalBounds = form.Bounds;
        var normalState = WinForms.FormWindowState.Normal;
        var fullScreen = false;
        // F11 toggles full screen and Escape only leaves it. Entering saves bounds and state and
        // sets Normal first so the screen-sized bounds take effect; e.g. a maximized window comes
        // back on the second F11 with its border, its old bounds and then Maximized again.
        form.KeyDown += (_, e) =>
        {
            if (e.KeyCode != WinForms.Keys.F11 && !(e.KeyCode == WinForms.Keys.Escape && fullScreen))
                return;
            e.Handled = e.SuppressKeyPress = true;
            if (!fullScreen)
            {
                normalBounds = form.Bounds;
                normalState = form.WindowState;
                form.WindowState = WinForms.FormWindowState.Normal;
                form.FormBorderStyle = WinForms.FormBorderStyle.None;
                form.Bounds = WinForms.Screen.FromControl(form).Bounds;
            }
            else
            {
                form.FormBorderStyle = WinForms.FormBorderStyle.Sizable;
                form.Bounds = normalBounds;
                form.WindowState = normalState;
            }
            fullScreen = !fullScreen;
        };
        form.Show(new RhinoOwner());
    }

    public static void Reconcile(
        string session,
        IReadOnlyList<DashboardInfo> dashboards)
    {
        // ToDictionary throws on a repeated dashboard id.
        var current = dashboards.ToDictionary(d => d.Id);

        // A dashboard that stops being dockable while it is shown in the docked panel
        // moves into a floating window.
        if (registrySession == session)
        {
            foreach (var dashboard in dashboards)
            {
                if (!dashboard.Dockable &&
                    previous.TryGetValue(dashboard.Id, out var old) &&
                    old.Dockable &&
                    StudioPanel.Current?.DashboardId == dashboard.Id)
                    Open(session, dashboard.Id, dashboard.Name, dockable: false);
            }
        }
        registrySession = session;
        previous = current;

        // Iterates a copy because closing a form removes its entry from the dictionary. Windows of
        // another session or of a vanished dashboard close, newly dockable ones move to the dock,
        // and the rest take the latest name.
        foreach (var window in windows.Values.ToArray())
        {
            if (window.Session != session ||
                !current.TryGetValue(window.Id, out var dashboard))
            {
                window.Form.Close();
            }
            else if (dashboard.Dockable)
            {
                // The current session has re-established this as dockable.
                window.Form.Close();
                StudioPanel.ShowDocked(session, dashboard.Id);
            }
            else
            {
                window.Form.Text = dashboard.Name;
            }
        }
    }

    public static void CloseAll()
    {
        // With the remembered list cleared, the next Reconcile moves no docked dashboard into a
        // window.
        previous.Clear();
        registrySession = null;
        foreach (var window in windows.Values.ToArray()) window.Form.Close();
    }

    private sealed record Window(
        string Session, string Id, WinForms.Form Form, StudioPanel Panel);

    private sealed class RhinoOwner : WinForms.IWin32Window
    {
        // Spawn directly over Rhino so rearranging desktop windows cannot cover it.
        public IntPtr Handle => global::Rhino.RhinoApp.MainWindowHandle();
    }
}
