/*
 * Tests dashboard panels: their default names, which widgets each one holds, and publishing and
 * unpublishing from the canvas menu and from page messages. It also covers tabs taken from wired
 * inputs, and layout and style changes with their undo records. Members reads a panel's widget ids
 * from a snapshot scoped to that panel's id. HostLink.OpenDashboard is replaced in one test to
 * record which panels get opened, and is set back to null in finally.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using MinoTo.Core;
using MinoTo.Grasshopper;
using Xunit;

namespace MinoTo.Tests;

public class PanelTests
{
    static string Id(IGH_DocumentObject obj) => obj.InstanceGuid.ToString();

    /// <summary>
    /// With a dashboard id given, the snapshot's widgets list holds only that panel's members.
    /// </summary>
    static string[] Members(Host host, DashboardComponent panel) =>
        host.Snapshot(Id(panel))["widgets"]!.AsArray().Select(w => (string)w!["id"]!).ToArray();

    [Fact]
    public void PanelsAreNamedAndWidgetsArePublishedFromTheCanvasAndThePage()
    {
        var number = new NumberComponent();
        var toggle = new ToggleComponent();
        var first = new DashboardComponent();
        var second = new DashboardComponent();
        var opened = new List<string>();
        // Records each title the host opens. A panel may be opened more than once, so the first
        // check uses Distinct.
        HostLink.OpenDashboard = (_, id, title, _) => opened.Add(title);
        try
        {
            using var host = new Host(number, toggle, first, second);
            // Freshly placed panels open on the next idle pass.
            Assert.Equal(["Panel 1", "Panel 2"], opened.Distinct().OrderBy(t => t));
            opened.Clear();
            Assert.Equal(("Panel 1", "Panel 2"), (first.DashboardName, second.DashboardName));
            Assert.Equal(["Panel 1", "Panel 2"], host.Snapshot()["dashboards"]!.AsArray().Select(d => (string?)d!["name"]));
            // Existing widgets start in Panel 1 only, and Panel 2 starts empty.
            Assert.Equal([Id(number), Id(toggle)], Members(host, first));
            Assert.Empty(Members(host, second));

            var menu = host.RightClick(number);
            // There is one Publish to item per panel, and for the number only Panel 1 is checked.
            Assert.Equal([true, false], menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().Where(i => i.Text.StartsWith("Publish to")).Select(i => i.Checked));
            // Publishing to Panel 2 adds the number there while Panel 1 keeps it. Clicking the
            // checked Panel 1 item then removes it from Panel 1.
            host.Click(menu, "Publish to Panel 2");
            Assert.Equal([Id(number)], Members(host, second));
            host.Click(host.RightClick(number), "Publish to Panel 1");
            Assert.Equal([Id(toggle)], Members(host, first));
            // Only the publish opened a panel; removing the number from Panel 1 opened nothing.
            Assert.Equal(["Panel 2"], opened);

            Assert.Equal("accepted", Host.Status(host.Send("unpublish", number, new { }, Id(second))));
            Assert.Empty(Members(host, second));
            // The number is no longer in Panel 2, so a second unpublish is rejected.
            Assert.Equal("rejected", Host.Status(host.Send("unpublish", number, new { }, Id(second))));

            number.Attributes.Selected = toggle.Attributes.Selected = true;
            // The menu offers to publish both selected inputs. The number, already in Panel 2, is
            // listed there once.
            host.Click(host.RightClick(number), "Publish 2 selected inputs to Panel 2");
            Assert.Equal([Id(number), Id(toggle)], Members(host, second));
            Assert.Equal([Id(toggle)], Members(host, first));

            // openDashboard gets no reply, but the host opens the panel.
            Assert.Null(host.Send("openDashboard", second, new { }));
            Assert.Equal("Panel 2", opened.Last());
        }
        finally { HostLink.OpenDashboard = null; }
    }

    [Fact]
    public void TabsFollowWiredNamesAndKeys()
    {
        var panel = new DashboardComponent();
        var names = new Param_String();
        var keys = new Param_String();
        // Two tab names and two keys, paired by position.
        foreach (var (param, value) in new[] { (names, "Main"), (names, "Extra"), (keys, "m"), (keys, "e") }) param.PersistentData.Append(new GH_String(value));
        // An older definition still shows the Tabs and Tab keys ports; wired, they stay.
        var ports = (IGH_Param[])typeof(WidgetComponent).GetField("allInputs", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(panel);
        panel.Params.RegisterInputParam(ports[6]);
        panel.Params.RegisterInputParam(ports[7]);
        ports[6].AddSource(names);
        ports[7].AddSource(keys);
        using var host = new Host(names, keys, panel);
        var snapshot = host.Snapshot();
        var tabs = snapshot["layout"]!["tabs"]!.AsObject();
        Assert.True((bool)snapshot["tabsWired"]!);
        Assert.Equal(["Main|key:m", "Extra|key:e"], tabs.Select(t => $"{t.Value!["title"]}|{t.Value!["binding"]}"));
        // Tab ids are object keys. The one titled Extra is found so the later rename can be
        // checked on the same id.
        string extra = tabs.Single(t => (string?)t.Value!["title"] == "Extra").Key;

        var layout = snapshot["layout"]!.DeepClone();
        layout["tabs"]![extra]!["title"] = "Renamed";
        var ack = host.Send("setLayout", panel, layout);
        Assert.Equal(("rejected", "Tabs are defined by Grasshopper. Edit their names/keys there."), (Host.Status(ack), (string?)ack!["error"]));

        // Replacing the second wired name keeps that tab's id and changes only its title to More.
        names.PersistentData.Clear();
        names.PersistentData.Append(new GH_String("Main"));
        names.PersistentData.Append(new GH_String("More"));
        names.ExpireSolution(true);
        host.Pump();
        Assert.Equal("More", (string?)host.Snapshot()["layout"]!["tabs"]![extra]!["title"]);
    }

    [Fact]
    public void SetLayoutIsSavedWithOneUndoRecordAndARejectedLayoutChangesNothing()
    {
        var number = new NumberComponent();
        var panel = new DashboardComponent();
        using var host = new Host(number, panel);
        var layout = host.Snapshot()["layout"]!.DeepClone();
        var section = Guid.NewGuid().ToString();
        layout["sections"]![section] = new JsonObject { ["title"] = "Inputs", ["collapsed"] = true, ["tabId"] = "" };
        // The section id ties the widget to the new collapsed section, and span 6 is read back
        // from the snapshot.
        layout["widgets"]![Id(number)] = new JsonObject { ["group"] = "", ["order"] = 2, ["hidden"] = true, ["sectionId"] = section, ["span"] = 6, ["tabId"] = "" };
        var records = host.Doc.UndoUtil.Records.Count;
        Assert.Equal("accepted", Host.Status(host.Send("setLayout", panel, layout)));
        // Exactly one undo record is added for the whole layout change.
        Assert.Equal(records + 1, host.Doc.UndoUtil.Records.Count);
        Assert.Equal(new Placement("", 2, true, section, 6), panel.State.Layout.Widgets[Id(number)]);
        Assert.True(panel.State.Layout.Sections[section].Collapsed);
        Assert.Equal(6, (int)host.Snapshot()["layout"]!["widgets"]![Id(number)]!["span"]!);

        // The layout's JSON is saved here to prove the rejected sends below leave it unchanged.
        var saved = Json.Write(panel.State.Layout);
        // An empty colour palette and a preset of grid are each rejected.
        foreach (var (key, value) in new (string, JsonNode)[] { ("colorPalette", new JsonArray()), ("preset", "grid") })
        {
            var bad = host.Snapshot()["layout"]!.DeepClone();
            bad[key] = value;
            Assert.Equal("rejected", Host.Status(host.Send("setLayout", panel, bad)));
        }
        Assert.Equal(saved, Json.Write(panel.State.Layout));
        Assert.Equal(records + 1, host.Doc.UndoUtil.Records.Count);
    }

    [Fact]
    public void ApplyStyleReachesEveryTargetInOneUndoRecordOrNone()
    {
        var source = new DashboardComponent();
        var second = new DashboardComponent();
        var window = new WindowComponent();
        using var host = new Host(source, second, window);
        var style = new { theme = "dark", accentColor = "#112233", density = "compact", corners = "sharp", textSize = "large", cardStyle = "soft", logoDataUrl = (string?)null, colorPalette = new[] { "#112233", "#445566" } };
        var records = host.Doc.UndoUtil.Records.Count;
        Assert.Equal("accepted", Host.Status(host.Send("applyStyle", source, new { style, targets = new[] { Id(second), Id(window) }, includeLogo = false })));
        // Both the second panel and the window take the style, while the source panel stays light.
        Assert.Equal(["dark|#112233|compact|soft", "dark|#112233|compact|soft"], new[] { second, window }.Select(p => $"{p.State.Layout.Theme}|{p.State.Layout.AccentColor}|{p.State.Layout.Density}|{p.State.Layout.CardStyle}"));
        Assert.Equal("light", source.State.Layout.Theme);
        var record = host.Doc.UndoUtil.Records.Skip(records).Single();
        // The one record holds one action per target.
        Assert.Equal(2, record.Actions.Count);

        // One target id is a fresh guid, so the whole apply is refused. Even the existing second
        // panel keeps dark, and no undo record is added.
        var ack = host.Send("applyStyle", source, new { style = style with { theme = "light" }, targets = new[] { Id(second), Guid.NewGuid().ToString() }, includeLogo = false });
        Assert.Equal(("rejected", "A selected Panel or Window was removed."), (Host.Status(ack), (string?)ack!["error"]));
        Assert.Equal("dark", second.State.Layout.Theme);
        Assert.Equal(records + 1, host.Doc.UndoUtil.Records.Count);
    }
}
