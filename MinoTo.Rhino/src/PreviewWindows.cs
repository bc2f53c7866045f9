/*
 * Keeps one floating quick-preview window per dashboard id. Each window hosts a StudioPanel fixed
 * to one session and dashboard. Open creates a window or reuses an existing one, Reconcile matches
 * the windows against the latest dashboard list, and CloseAll closes them all. Each window's
 * FormClosed handler removes its dictionary entry, reports the close through
 * HostLink.PreviewClosed, and disposes the form and its icon.
 */
namespace MinoTo.Rhino;

public static class PreviewWindows
{
    /// <summary>
    /// Keyed by dashboard id, with the session stored in each entry, so the same id from another
    /// session replaces the window instead of sitting beside it.
    /// </summary>
    static readonly Dictionary<string, Preview> windows = new();

    public static IReadOnlyList<StudioPanel> Panels => windows.Values.Select(w => w.Panel).ToArray();

    public static void Open(string session, string id, string name)
    {
        if (windows.TryGetValue(id, out var existing))
        {
            // A window for this id and session is restored and focused; one from another session
            // is closed before a new one is built.
            if (existing.Session == session)
            {
                existing.Form.WindowState = System.Windows.Forms.FormWindowState.Normal;
                existing.Form.Show();
                existing.Form.Activate();
                return;
            }
            existing.Form.Close();
        }
        var panel = new StudioPanel(session, id, true) { Dock = System.Windows.Forms.DockStyle.Fill };
        using var iconStream = typeof(Plugin).Assembly.GetManifestResourceStream("MinoTo.Icon.ico");
        var icon = new System.Drawing.Icon(iconStream!);
        var form = new System.Windows.Forms.Form
        {
            Text = name + " · Quick Preview",
            Icon = icon,
            Width = 420,
            Height = 520,
            MinimumSize = new System.Drawing.Size(320, 280),
            ShowInTaskbar = false,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent
        };
        form.Controls.Add(panel);
        var entry = new Preview(session, form, panel);
        windows[id] = entry;
        form.FormClosed += (_, _) =>
        {
            // Removes the entry only if it still belongs to this form, so a replaced window that
            // closes cannot remove its successor.
            if (windows.GetValueOrDefault(id) == entry)
            {
                windows.Remove(id);
            }
            MinoTo.Core.HostLink.PreviewClosed?.Invoke(session, id);
            form.Dispose();
            icon.Dispose();
        };
        // Showing the form with Rhino's main window as owner keeps it tied to Rhino rather than
        // the taskbar.
        form.Show(new RhinoOwner());
    }

    public static void Reconcile(string session, IReadOnlyList<MinoTo.Core.DashboardInfo> sources)
    {
        // Duplicate ids in sources make ToDictionary throw.
        var byId = sources.ToDictionary(s => s.Id);
        // Iterates over a copy because closing a form runs its FormClosed handler, which removes
        // entries from windows during the loop.
        foreach (var item in windows.ToArray())
        {
            // Windows from another session, or whose id is no longer listed, are closed; the rest
            // take the current dashboard name.
            if (item.Value.Session != session || !byId.TryGetValue(item.Key, out var source))
            {
                item.Value.Form.Close();
            }
            else
            {
                item.Value.Form.Text = source.Name + " · Quick Preview";
            }
        }
    }

    public static void CloseAll()
    {
        foreach (var item in windows.Values.ToArray())
        {
            item.Form.Close();
        }
    }

    sealed record Preview(string Session, System.Windows.Forms.Form Form, StudioPanel Panel);
    sealed class RhinoOwner : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle => global::Rhino.RhinoApp.MainWindowHandle();
    }
}
