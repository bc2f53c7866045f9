/*
 * Checks the lifetime of dashboard containers. A window component opens its own floating form, a
 * dashboard component shows in the docked panel, and the Quick Preview menu item opens a
 * one-widget preview. Each container is disposed once its component is removed from the document.
 */
using MinoTo.Grasshopper;
using MinoTo.Rhino;
using Xunit;

namespace MinoTo.Tests;

public class WindowTests
{
    [Fact]
    public void WindowOpensFloatingPanelShowsDockedAndRemovedWindowsClose()
    {
        var window = new WindowComponent();
        var panel = new DashboardComponent();
        using var rhino = new RhinoHost(new NumberComponent(), window, panel);
        // Each new container opens on the next idle pass.
        Assert.True(rhino.Gh.Until(() => DashboardWindows.Panels.Count == 1 && StudioPanel.Current?.DashboardId == panel.InstanceGuid.ToString()));
        var floating = DashboardWindows.Panels[0];
        Assert.Equal(window.InstanceGuid.ToString(), floating.DashboardId);
        Assert.True(floating.FindForm()!.Visible);
        Assert.Equal("Window 1", floating.FindForm()!.Text);
        // The floating panel lives in a different form from the docked one.
        Assert.NotSame(floating.FindForm(), StudioPanel.Current!.FindForm());
        Assert.True(StudioPanel.Current.FindForm()!.Visible);

        rhino.Gh.Doc.RemoveObject(window, true);
        // Pumping lets the removal take effect, after which the panel list is empty and the
        // control is disposed.
        rhino.Gh.Pump();
        Assert.Empty(DashboardWindows.Panels);
        Assert.True(floating.IsDisposed);
    }

    [Fact]
    public void QuickPreviewFromTheCanvasMenuOpensOneWidgetAndClosesWithItsComponent()
    {
        var metric = new MetricComponent();
        using var rhino = new RhinoHost(new NumberComponent(), metric);
        rhino.Gh.Click(rhino.Gh.RightClick(metric), "Quick Preview");
        var preview = Assert.Single(PreviewWindows.Panels);
        Assert.Equal(metric.InstanceGuid.ToString(), preview.DashboardId);
        // The snapshot flagged as preview lists only the metric's widget, although the document
        // also holds a number component.
        var snapshot = rhino.Gh.Messages.Last(m => (bool?)m["preview"] == true);
        Assert.Equal([metric.InstanceGuid.ToString()], snapshot["widgets"]!.AsArray().Select(w => (string?)w!["id"]));

        rhino.Gh.Doc.RemoveObject(metric, true);
        rhino.Gh.Pump();
        Assert.Empty(PreviewWindows.Panels);
        Assert.True(preview.IsDisposed);
    }
}
