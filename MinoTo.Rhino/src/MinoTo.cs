/*
 * The Rhino plug-in entry. Loaded at startup, it registers the StudioPanel and fills the HostLink
 * delegates with the Rhino-side picking, media and window handlers. On shutdown it stops hover
 * tracking, closes windows and clears those delegates again. OpenCommand only opens the panel.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using MinoTo.Core;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.UI;
using WinForms = System.Windows.Forms;

namespace MinoTo.Rhino;

[Guid("c47ccddb-b71c-4776-8eea-04d0b511cc01")]
public sealed class Plugin : PlugIn
{
    private System.Drawing.Icon? panelIcon;

    /// <summary>
    /// Loading at startup registers the panel and delegates before any command runs.
    /// </summary>
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        using var iconStream = typeof(Plugin).Assembly
            .GetManifestResourceStream("MinoTo.Icon.ico")!;
        // The icon is held in a field so OnShutdown can dispose it.
        panelIcon = new System.Drawing.Icon(iconStream);
        Panels.RegisterPanel(this, typeof(StudioPanel), "MinoTo", panelIcon,
            PanelType.System);
        HostLink.WatchGeometryHover = GeometryHoverTracking.Instance.Watch;
        HostLink.HoveredGeometry = GeometryHoverTracking.Instance.Current;
        HostLink.PickGeometry = GeometryPicking.Pick;
        HostLink.PickPath = LocalMedia.Pick;
        HostLink.LoadImage = LocalMedia.Load;
        HostLink.LoadGalleryImage = LocalMedia.Load;
        // Gallery assets load on the thread pool: expanded ones allow 786,432 bytes and 1920 as
        // the last argument, others 98,304 and 384.
        HostLink.RequestGalleryAsset = (path, expanded) => Task.Run(() =>
            LocalMedia.Load(
                path,
                expanded ? 786_432 : 98_304,
                expanded ? 1920 : 384));
        HostLink.OpenPanel = () => Panels.OpenPanel(typeof(StudioPanel));
        HostLink.OpenDashboard = DashboardWindows.Open;
        HostLink.DashboardRegistry = DashboardWindows.Reconcile;
        HostLink.OpenPreview = PreviewWindows.Open;
        HostLink.PreviewRegistry = PreviewWindows.Reconcile;
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        // Hover tracking is disabled before its delegates are cleared.
        GeometryHoverTracking.Instance.Watch(false);
        HostLink.WatchGeometryHover = null;
        HostLink.HoveredGeometry = null;
        HostLink.PickGeometry = null;
        HostLink.PickPath = null;
        HostLink.LoadImage = null;
        HostLink.LoadGalleryImage = null;
        HostLink.RequestGalleryAsset = null;
        LocalMedia.Clear();
        // Windows are closed while their open and registry delegates are still set, and
        // HostLink.Shutdown runs before OpenPanel is cleared.
        PreviewWindows.CloseAll();
        HostLink.OpenPreview = null;
        HostLink.PreviewRegistry = null;
        DashboardWindows.CloseAll();
        HostLink.OpenDashboard = null;
        HostLink.DashboardRegistry = null;
        HostLink.Shutdown?.Invoke();
        HostLink.OpenPanel = null;
        panelIcon?.Dispose();
        base.OnShutdown();
    }
}

public sealed class OpenCommand : global::Rhino.Commands.Command
{
    /// <summary>
    /// The command name typed in Rhino to open the panel.
    /// </summary>
    public override string EnglishName => "EldatoMinoTo";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Panels.OpenPanel(typeof(StudioPanel));
        return Result.Success;
    }
}
