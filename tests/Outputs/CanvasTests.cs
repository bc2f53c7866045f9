/*
 * Tests two Rhino-side effects: CanvasStyleComponent repainting the Grasshopper canvas skin, and
 * GeometrySelectorComponent following the Rhino selection. Skin reads the three compared skin
 * values, and Eldato gives the values expected from CanvasStyleDefaults for a dark and schematic
 * choice.
 */
using System.Drawing;
using Grasshopper.GUI.Canvas;
using MinoTo.Core;
using MinoTo.Grasshopper;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace MinoTo.Tests;

public class CanvasTests
{
    static (int Back, bool Mono, int Fill) Skin => (GH_Skin.canvas_back.ToArgb(), GH_Skin.canvas_mono, GH_Skin.palette_normal_standard.Fill.ToArgb());

    static (int, bool, int) Eldato(bool dark, bool schematic) =>
        (CanvasStyleDefaults.Color("Canvas_Background_Color", dark), schematic, CanvasStyleDefaults.Color("Component_Normal_Deselected_Fill_Color", dark));

    [Fact]
    public void CanvasStyleColoursTheCanvasUntilItIsTurnedOffOrThePlugInShutsDown()
    {
        // The skin is saved before the style runs so it can be compared once the style is disabled
        // and after Session.Shutdown.
        var own = Skin;
        var style = new CanvasStyleComponent();
        using var host = new Host(style);
        style.ExpireSolution(true);
        host.Pump();
        Assert.Equal(Eldato(false, false), Skin);
        host.Click(host.RightClick(style), "Dark Mode");
        Assert.Equal(Eldato(true, false), Skin);
        Host.Set(style, "Schematic View", [true]);
        host.Pump();
        Assert.Equal(Eldato(true, true), Skin);
        Assert.Equal("Dark · Schematic", style.Message);

        Host.Set(style, "Enable Eldato Style", [false]);
        host.Pump();
        Assert.Equal(own, Skin);
        Host.Set(style, "Enable Eldato Style", [true]);
        host.Pump();
        Assert.Equal(Eldato(true, true), Skin);
        // Shutdown puts back the saved skin even though the style is still enabled.
        Session.Shutdown();
        Assert.Equal(own, Skin);
    }

    [Fact]
    public void SelectionObserverFollowsTheRhinoSelectionOnIdle()
    {
        // A point and a line carrying user text room=kitchen are added, and only the point starts
        // selected.
        var rhino = RhinoDoc.Create();
        var point = rhino.Objects.Add(new PointGeometry(new Point3d(1, 2, 0)));
        var attributes = new ObjectAttributes();
        attributes.SetUserString("room", "kitchen");
        var line = rhino.Objects.Add(new LineCurve(new Line(new Point3d(0, 0, 0), new Point3d(4, 0, 0))), attributes);
        rhino.Objects.FindId(point)!.IsSelected = true;
        RhinoDoc.ActiveDoc = rhino;
        var observer = new GeometrySelectorComponent();
        // The optional user text outputs are turned on before the host is created.
        observer.SetOutputVisible("User text keys", true);
        observer.SetOutputVisible("User text values", true);
        try
        {
            using var host = new Host(observer);
            // Until polls because the observer follows the selection on idle rather than in
            // response to a command.
            Assert.True(host.Until(() => Host.Output(observer, "GUID").Length == 1));
            Assert.Equal([point.ToString()], Host.Output(observer, "GUID"));
            Assert.Single(Host.Output(observer, "Geometry"));

            rhino.Objects.FindId(line)!.IsSelected = true;
            Assert.True(host.Until(() => Host.Output(observer, "GUID").Length == 2));
            // GUIDs come out sorted by ID, not in selection order.
            Assert.Equal(new[] { point, line }.OrderBy(id => id).Select(id => id.ToString()), Host.Output(observer, "GUID"));
            // Only the line has user text, so the joined keys and values show a single pair.
            Assert.Equal("room | kitchen", OutputTests.Outputs(observer, "User text keys", "User text values"));

            foreach (var id in new[] { point, line }) rhino.Objects.FindId(id)!.IsSelected = false;
            Assert.True(host.Until(() => Host.Output(observer, "GUID").Length == 0));
        }
        finally { RhinoDoc.ActiveDoc = null; }
    }
}
