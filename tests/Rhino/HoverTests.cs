/*
 * Checks that the hover component reports the Rhino object under the mouse. Moving over a point's
 * client position outputs that point's GUID and geometry type, and moving to empty space or
 * leaving the view clears the output. Each check polls with Until instead of reading the output
 * once.
 */
using MinoTo.Grasshopper;
using Rhino.Geometry;
using Xunit;

namespace MinoTo.Tests;

public class HoverTests
{
    [Fact]
    public void HoverObserverOutputsTheObjectUnderTheMouseInTheView()
    {
        var hover = new GeometryHoverComponent();
        using var rhino = new RhinoHost(hover);
        var at = new Point3d(4, 2, 0);
        var id = rhino.Model.Objects.Add(new PointGeometry(at));
        rhino.Model.Objects.Add(new PointGeometry(new Point3d(-4, -2, 0)));
        var view = rhino.Model.ActiveView;

        view.MoveMouse(view.ActiveViewport.WorldToClient(at));
        Assert.True(rhino.Gh.Until(() => Host.Output(hover, "GUID").SequenceEqual([id.ToString()])));
        Assert.Equal(["Rhino.Geometry.PointGeometry"], Host.Output(hover, "Geometry"));

        view.MoveMouse(view.ActiveViewport.WorldToClient(new Point3d(0, 5, 0)));
        Assert.True(rhino.Gh.Until(() => Host.Output(hover, "GUID").Length == 0));
        view.MoveMouse(view.ActiveViewport.WorldToClient(at));
        Assert.True(rhino.Gh.Until(() => Host.Output(hover, "GUID").Length == 1));
        view.LeaveMouse();
        Assert.True(rhino.Gh.Until(() => Host.Output(hover, "GUID").Length == 0));
    }
}
