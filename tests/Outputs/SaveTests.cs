/*
 * Saves a document to a temporary .gh file, reopens it with GH_Document.Open, and shows it on the
 * host's canvas to check what survives the round trip. The first test builds one of each concrete,
 * parameterless component type in the MinoTo assembly plus a native slider. It changes values,
 * membership, layout and port visibility, then compares the reopened objects. The second test
 * edits the saved file so its MinoTo item holds a newer configuration, and checks that this text
 * is kept as is and refuses edits. Each reopened document is removed from the document server in
 * finally.
 */
using System.Text.Json.Nodes;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_IO.Serialization;
using MinoTo.Core;
using MinoTo.Grasshopper;
using Xunit;

namespace MinoTo.Tests;

public class SaveTests
{
    static string Id(IGH_DocumentObject obj) => obj.InstanceGuid.ToString();

    /// <summary>Shows a document on the host's canvas, as opening a file does, and solves it.</summary>
    static void Show(Host host, GH_Document doc)
    {
        host.Canvas.Document = doc;
        Instances.ActiveCanvas = host.Canvas;
        host.Pump();
    }

    [Fact]
    public void ADefinitionOfEveryKindKeepsValuesLayoutMembershipAndHiddenPorts()
    {
        // Every non-abstract GH_Component type in the MinoTo Grasshopper assembly that has a
        // parameterless constructor.
        var kinds = typeof(WidgetComponent).Assembly.GetTypes()
            .Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToArray();
        var objects = kinds.Select(t => (IGH_DocumentObject)Activator.CreateInstance(t)).Append(new GH_NumberSlider()).ToArray();
        // Matches the exact type, so subclasses of T are not picked.
        T One<T>(IEnumerable<IGH_DocumentObject> all) => all.OfType<T>().Single(o => o!.GetType() == typeof(T));
        // Non-default port visibility, set so the round trip can be seen to keep it.
        One<BarComponent>(objects).SetOutputVisible("Selected index", true);
        One<MetricComponent>(objects).SetInputVisible("Unit", true);
        var path = Path.Combine(Path.GetTempPath(), "minoto-every-kind.gh");
        var panel = One<DashboardComponent>(objects);
        using var host = new Host(objects);
        var number = One<NumberComponent>(objects);
        var slider = One<GH_NumberSlider>(objects);
        var toggle = One<ToggleComponent>(objects);
        Assert.Equal("accepted", Host.Status(host.Send("setInput", number, new { value = 42 })));
        // Publishes the native slider to the panel under the panel's current name.
        host.Click(host.RightClick(slider), "Publish to " + panel.DashboardName);
        Assert.Equal("accepted", Host.Status(host.Send("unpublish", toggle, new { })));
        var layout = host.Snapshot()["layout"]!.DeepClone();
        layout["theme"] = "dark";
        // Span 4 is read back from the reopened document's snapshot.
        layout["widgets"]![Id(number)] = new JsonObject { ["group"] = "", ["span"] = 4, ["sectionId"] = "", ["tabId"] = "" };
        Assert.Equal("accepted", Host.Status(host.Send("setLayout", panel, layout)));
        host.Doc.Save(path);

        var reopened = GH_Document.Open(path);
        try
        {
            Show(host, reopened);
            var again = reopened.Objects;
            // The reopened document has the same types in the same order.
            Assert.Equal(objects.Select(o => o.GetType()), again.Select(o => o.GetType()));
            Assert.All(again.OfType<WidgetComponent>(), w => Assert.True(w.ConfigurationAvailable, w.Name));
            Assert.Equal(["42"], Host.Output(One<NumberComponent>(again), "Value"));
            var board = One<DashboardComponent>(again);
            // The panel's whole state must serialise to identical JSON after reopening.
            Assert.Equal((panel.DashboardName, Json.Write(panel.State)), (board.DashboardName, Json.Write(board.State)));
            Assert.Contains(Id(slider), board.State.NativeInputs);
            Assert.DoesNotContain(Id(toggle), board.State.WidgetIds!);
            // Only the visibility that was changed is on; the other optional port stays hidden.
            Assert.Equal((true, false), (One<BarComponent>(again).IsOutputVisible("Selected index"), One<BarComponent>(again).IsOutputVisible("Selected path")));
            Assert.Equal((true, false), (One<MetricComponent>(again).IsInputVisible("Unit"), One<MetricComponent>(again).IsInputVisible("Format")));

            var snapshot = host.Snapshot();
            // Widgets and dashboardId are looked up by the original objects' guids, so instance
            // ids survive the save.
            Assert.Equal(("dark", 4, Id(board)), ((string?)snapshot["layout"]!["theme"], (int)snapshot["layout"]!["widgets"]![Id(number)]!["span"]!, (string?)snapshot["dashboardId"]));
            Assert.Equal(42, (double)host.Widget(number)["value"]!);
            Assert.Equal("number", (string?)host.Widget(slider)["kind"]);
            Assert.DoesNotContain(snapshot["widgets"]!.AsArray(), w => (string?)w!["id"] == Id(toggle));
        }
        finally { Instances.DocumentServer.RemoveDocument(reopened); }
    }

    [Fact]
    public void ANewerConfigurationIsKeptVerbatimAndReadOnly()
    {
        var number = new NumberComponent();
        var path = Path.Combine(Path.GetTempPath(), "minoto-newer.gh");
        using var host = new Host(number);
        host.Doc.Save(path);
        // A later version wrote a configuration this one cannot read.
        const string newer = "{\"schemaVersion\":9,\"value\":3,\"hologram\":{\"depth\":2}}";
        var file = JsonNode.Parse(File.ReadAllText(path))!;
        // The saved file is edited as JSON, and its MinoTo item in the first chunk gets the newer
        // text.
        file["Chunks"]![0]!["Items"]!.AsArray().Single(i => (string?)i!["Name"] == "MinoTo")!["Value"] = newer;
        File.WriteAllText(path, file.ToJsonString());

        var reopened = GH_Document.Open(path);
        try
        {
            Show(host, reopened);
            var kept = (NumberComponent)reopened.Objects.Single();
            // The reopened component reports its configuration as unavailable, shows an error,
            // rejects input, and disables the Secondary inputs menu.
            Assert.False(kept.ConfigurationAvailable);
            Assert.Equal("Configuration requires a newer MinoTo version; preserved on save.", (string?)host.Widget(kept)["error"]);
            var ack = host.Send("setInput", kept, new { value = 5 });
            Assert.Equal(("rejected", "Configuration is from an unsupported version and is preserved read-only."), (Host.Status(ack), (string?)ack!["error"]));
            Assert.False(host.RightClick(kept).Items.Cast<System.Windows.Forms.ToolStripItem>().Single(i => i.Text == "Secondary inputs").Enabled);
            var chunk = new GH_LooseChunk("Object");
            kept.Write(chunk);
            // Writing the object again puts back the exact text it read.
            Assert.Equal(newer, chunk.GetString("MinoTo"));
        }
        finally { Instances.DocumentServer.RemoveDocument(reopened); }
    }
}
