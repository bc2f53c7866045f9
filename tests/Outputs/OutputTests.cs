/*
 * Tests each MinoTo output component: metric, text, the five chart kinds, table, JSON, image
 * preview and gallery, and Sankey. Inputs are set with Host.Set, either before the Host is built
 * or followed by host.Pump to re-solve. Assertions read each component's widget JSON from the
 * snapshot, or its outputs through Host.Output. Selection and gallery requests go through
 * host.Send with a message type and payload. Replies carry a status, accepted or rejected, and an
 * error text on rejection.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using Grasshopper.Kernel;
using MinoTo.Core;
using MinoTo.Grasshopper;
using Xunit;

namespace MinoTo.Tests;

public class OutputTests
{
    /// <summary>
    /// Serialises each array element to its JSON text, so strings keep their quotes in the
    /// comparison.
    /// </summary>
    static string[] Strings(JsonNode? node) => node!.AsArray().Select(v => v!.ToJsonString()).ToArray();

    /// <summary>The values of several outputs, each joined by commas, the outputs by " | ".</summary>
    internal static string Outputs(GH_Component c, params string[] names) =>
        string.Join(" | ", names.Select(n => string.Join(",", Host.Output(c, n))));

    [Fact]
    public void MetricReductionAndFormatReachTheSnapshotAndTextIsAnError()
    {
        var metric = new MetricComponent();
        var text = new TextOutputComponent();
        // There are two branches, {2, 3.5} and {4}. The widget keeps them as separate data
        // branches rather than sending a reduced value.
        Host.Set(metric, "Data", [2.0, 3.5], [4.0]);
        Host.Set(metric, "Reduction", ["Sum"]);
        Host.Set(metric, "Format", ["F2"]);
        Host.Set(metric, "Unit", ["m"]);
        Host.Set(text, "Data", ["a", "b"]);
        using var host = new Host(metric, text);
        var widget = host.Widget(metric);
        Assert.Equal(("Sum", "F2", "m"), ((string?)widget["reduction"], (string?)widget["format"], (string?)widget["unit"]));
        Assert.Equal(["[2,3.5]", "[4]"], widget["data"]!.AsArray().Select(b => b!["values"]!.ToJsonString()));
        // No error while the data is all numeric.
        Assert.Null(widget["error"]);
        Assert.Equal("[\"a\",\"b\"]", host.Widget(text)["data"]![0]!["values"]!.ToJsonString());

        // A string among the numbers makes the metric report an error in its widget.
        Host.Set(metric, "Data", [2.0, "many"]);
        host.Pump();
        Assert.Equal("Finite numeric data required.", (string?)host.Widget(metric)["error"]);
        Host.Set(metric, "Data", [2.0]);
        // X3 is not a format the metric accepts. Only the start of the message is checked.
        Host.Set(metric, "Format", ["X3"]);
        host.Pump();
        Assert.StartsWith("Use G, F0", (string?)host.Widget(metric)["error"]);
    }

    [Fact]
    public void ChartsPutTheirDataIntoTheSnapshotInEveryMode()
    {
        OutputComponent[] charts = [new BarComponent(), new LineComponent(), new DonutComponent(), new ScatterComponent(), new RadarComponent()];
        foreach (var chart in charts)
        {
            Host.Set(chart, "Data", [1.0, 2.0, 3.0], [4.0, 5.0, 6.0]);
            Host.Set(chart, "Series names", ["A", "B"]);
            // One colour for two series. The snapshot keeps just that one entry and does not
            // repeat it.
            Host.Set(chart, "Colors", [Color.Red]);
        }
        // Only the scatter chart, index 3, gets X values, one branch per data branch.
        Host.Set(charts[3], "X values", [0.0, 1.0, 2.0], [0.0, 1.0, 2.0]);
        using var host = new Host(charts);
        // Mode codes 0, 1 and 2 map to the names Separate, Series and Flatten that the widget
        // reports.
        foreach (var (code, mode) in new[] { (0, "Separate"), (1, "Series"), (2, "Flatten") })
        {
            foreach (var chart in charts) Host.Set(chart, "Mode", [code]);
            host.Pump();
            foreach (var chart in charts)
            {
                var widget = host.Widget(chart);
                Assert.Equal((chart.View.Kind, mode, (string?)null), ((string?)widget["kind"], (string?)widget["mode"], (string?)widget["error"]));
                // The data sent is the same raw branches in every mode; only the mode field
                // changes.
                Assert.Equal(["[1,2,3]", "[4,5,6]"], widget["data"]!.AsArray().Select(b => b!["values"]!.ToJsonString()));
                Assert.Equal(["\"A\"", "\"B\""], Strings(widget["seriesNames"]));
                Assert.Equal(["\"#FF0000FF\""], Strings(widget["colors"]));
            }
        }
        // Scatter X branches arrive in their own field, parallel to data, one values array per
        // branch.
        Assert.Equal("[[0,1,2],[0,1,2]]", new JsonArray(host.Widget(charts[3])["x"]!.AsArray().Select(b => b!["values"]!.DeepClone()).ToArray()).ToJsonString());
        // Radar branches of unequal length pass on their own and flattened, but Series pads them with gaps.
        Host.Set(charts[4], "Data", [1.0, 2.0, 3.0], [4.0, 5.0, 6.0, 7.0]);
        // The expected error flag for each mode code.
        foreach (var (code, error) in new[] { (0, false), (1, true), (2, false) })
        {
            Host.Set(charts[4], "Mode", [code]);
            host.Pump();
            Assert.Equal(error, host.Widget(charts[4])["error"] is not null);
        }
    }

    [Fact]
    public void SelectOutputSetsTheSelectedIndexAndPathOutputs()
    {
        var bar = new BarComponent();
        // Both selection outputs are made visible so Host.Output can read them.
        bar.SetOutputVisible("Selected index", true);
        bar.SetOutputVisible("Selected path", true);
        Host.Set(bar, "Data", [1.0, 2.0, 3.0], [4.0, 5.0, 6.0]);
        using var host = new Host(bar);
        // -1 stands for nothing selected before any message.
        Assert.Equal(["-1"], Host.Output(bar, "Selected index"));
        // Unless a revision is given, the helper reads the current renderRevision from the widget,
        // so a plain call targets the latest render.
        JsonNode? Select(int index, int[] path, string mode, long? revision = null) =>
            host.Send("selectOutput", bar, new { index, path, renderRevision = revision ?? (long)host.Widget(bar)["renderRevision"]!, selectionMode = mode });

        // Replace starts a new selection. Toggle then adds item 2 of branch {1}, and remove drops
        // item 1, leaving only index 2 at path {1}.
        Assert.Equal("accepted", Host.Status(Select(1, [0], "replace")));
        Assert.Equal("1 | {0}", Outputs(bar, "Selected index", "Selected path"));
        Assert.Equal("accepted", Host.Status(Select(2, [1], "toggle")));
        Assert.Equal("1,2 | {0},{1}", Outputs(bar, "Selected index", "Selected path"));
        Assert.Equal("accepted", Host.Status(Select(1, [0], "remove")));
        Assert.Equal("2 | {1}", Outputs(bar, "Selected index", "Selected path"));
        Assert.Equal("[{\"index\":2,\"path\":[1]}]", host.Widget(bar)["selectedOutputs"]!.ToJsonString());

        // A revision one below the current one mimics a page selecting from an older render. It is
        // rejected and the selection stays at 2.
        var stale = Select(0, [0], "replace", (long)host.Widget(bar)["renderRevision"]! - 1);
        Assert.Equal(("rejected", "Chart data changed. Select an item in the current preview."), (Host.Status(stale), (string?)stale!["error"]));
        // Index 7 is past the three items of a branch, so it is rejected as well.
        Assert.Equal("rejected", Host.Status(Select(7, [0], "replace")));
        Assert.Equal(["2"], Host.Output(bar, "Selected index"));
    }

    [Fact]
    public void TableSendsColumnsHeadersAndColumnTypes()
    {
        var table = new TableComponent();
        // Each branch is a column: first the text names, then the numbers.
        Host.Set(table, "Data", ["north", "south"], [12.5, 7.0]);
        Host.Set(table, "Headers", ["Side", "Area"]);
        Host.Set(table, "Column types", ["text", "number"]);
        using var host = new Host(table);
        var widget = host.Widget(table);
        // The table reports Series mode even though no Mode input was set.
        Assert.Equal("Series", (string?)widget["mode"]);
        Assert.Equal(["[\"north\",\"south\"]", "[12.5,7]"], widget["data"]!.AsArray().Select(b => b!["values"]!.ToJsonString()));
        // Headers arrive as one label branch at path {0}, not one per column.
        Assert.Equal("[{\"path\":[0],\"values\":[\"Side\",\"Area\"],\"name\":\"{0}\"}]", widget["labels"]!.ToJsonString());
        Assert.Equal(["\"text\"", "\"number\""], Strings(widget["columnTypes"]));
        // date is not an allowed column type, and the error text lists the ones that are.
        Host.Set(table, "Column types", ["date"]);
        host.Pump();
        Assert.Equal("Column types must be auto, text, number or boolean.", (string?)host.Widget(table)["error"]);
    }

    [Fact]
    public void JsonPreviewGivesKeysValuesAndValidity()
    {
        var json = new JsonComponent();
        Host.Set(json, "Data", ["{\"a\": 1, \"b\": [2, 3]}"]);
        using var host = new Host(json);
        // Values keep nested JSON as text, so the array appears as [2, 3] with its own comma among
        // the comma-joined values.
        Assert.Equal("a,b | 1,[2, 3] | True", Outputs(json, "Keys", "Values", "Valid"));
        var widget = host.Widget(json);
        Assert.Equal(["a", "b"], widget["jsonTree"]!["children"]!.AsArray().Select(n => (string?)n!["name"]));
        Assert.Null(widget["error"]);

        // For truncated JSON, Valid becomes False, Keys is empty, the tree is dropped, and the
        // error starts with Invalid JSON.
        Host.Set(json, "Data", ["{\"a\": "]);
        host.Pump();
        Assert.Equal("False | ", Outputs(json, "Valid", "Keys"));
        Assert.StartsWith("Invalid JSON", (string?)host.Widget(json)["error"]);
        Assert.Null(host.Widget(json)["jsonTree"]);
    }

    [Fact]
    public void ImageWidgetsCarryTheirGalleryVersionAndOnlyCurrentAssetsLoad()
    {
        // The image files are never created. Images are deferred, and the loader installed below
        // never opens a path.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "minoto-images")).FullName;
        string a = Path.Combine(dir, "a.png"), b = Path.Combine(dir, "b.png");
        var preview = new ImagePreviewComponent();
        var gallery = new ImageGalleryComponent();
        Host.Set(preview, "Path", [a]);
        Host.Set(gallery, "Paths", [a, b]);
        // One title for two paths, so the second entry falls back to its file name, b.png.
        Host.Set(gallery, "Titles", ["First"]);
        using var host = new Host(preview, gallery);
        var image = host.Widget(preview);
        var entries = host.Widget(gallery);
        Assert.Equal("deferred", (string?)image["image"]!["status"]);
        Assert.Equal(["First", "b.png"], entries["gallery"]!.AsArray().Select(e => (string?)e!["label"]));
        Assert.Equal(["deferred", "deferred"], entries["gallery"]!.AsArray().Select(e => (string?)e!["image"]!["status"]));
        string version = (string)entries["galleryVersion"]!, previewVersion = (string)image["galleryVersion"]!;
        // The version is 64 uppercase hex digits, and the preview's version differs from the
        // gallery's.
        Assert.Matches("^[0-9A-F]{64}$", version);
        Assert.NotEqual(version, previewVersion);
        JsonNode? Request(WidgetComponent target, int index, string v) =>
            host.Send("requestGalleryAsset", target, new { index, version = v, expanded = false, requestId = Guid.NewGuid().ToString() });

        // Without the Rhino plug-in's loader a valid request still gets its asset reply, as an error.
        var reply = Request(gallery, 1, version);
        Assert.Equal(("galleryAsset", "error", "Image host is unavailable."), ((string?)reply!["type"], (string?)reply["data"]!["status"], (string?)reply["data"]!["message"]));
        var loaded = new List<string>();
        // The loader is replaced with one that records each requested path and answers ready at
        // once, so loads can be counted.
        HostLink.RequestGalleryAsset = (path, expanded) => { loaded.Add(path); return Task.FromResult(new ImagePreviewData("ready", "", "data:image/png;base64,AA==")); };
        try
        {
            reply = Request(gallery, 1, version);
            Assert.Equal(("ready", 1, version), ((string?)reply!["data"]!["status"], (int)reply["index"]!, (string?)reply["version"]));
            Assert.Equal("ready", (string?)Request(preview, 0, previewVersion)!["data"]!["status"]);
            // Loads follow request order: gallery index 1 is b, and preview index 0 is a.
            Assert.Equal([b, a], loaded);

            // Index 2 is past the gallery's two paths.
            Assert.Equal("rejected", Host.Status(Request(gallery, 2, version)));
            // Once the paths change, the old version no longer matches. The request is refused
            // before the loader runs, so the count stays at two.
            Host.Set(gallery, "Paths", [b]);
            host.Pump();
            var stale = Request(gallery, 0, version);
            Assert.Equal(("rejected", "Gallery paths changed. Use a current image."), (Host.Status(stale), (string?)stale!["error"]));
            Assert.Equal(2, loaded.Count);
        }
        finally { HostLink.RequestGalleryAsset = null; }
    }

    [Fact]
    public void SankeyDrawsNodesAndLinksAndSelectsANode()
    {
        var sankey = new SankeyComponent();
        sankey.SetOutputVisible("Selected index", true);
        sankey.SetOutputVisible("Selected path", true);
        Host.Set(sankey, "Nodes", ["in", "mid", "out"]);
        Host.Set(sankey, "Sources", ["in", "mid"]);
        Host.Set(sankey, "Targets", ["mid", "out"]);
        Host.Set(sankey, "Weights", [5.0, 3.0]);
        using var host = new Host(sankey);
        var graph = host.Widget(sankey)["sankey"]!;
        Assert.Equal(["in", "mid", "out"], graph["nodes"]!.AsArray().Select(n => (string?)n!["id"]));
        // Links carry source, target and weight in input order, one per pair of Sources and
        // Targets.
        Assert.Equal("[{\"source\":\"in\",\"target\":\"mid\",\"value\":5},{\"source\":\"mid\",\"target\":\"out\",\"value\":3}]", graph["links"]!.ToJsonString());
        // Sankey selection sends an empty path; the index alone picks a node.
        JsonNode? Select(int index) => host.Send("selectOutput", sankey, new { index, path = Array.Empty<int>(), renderRevision = (long)host.Widget(sankey)["renderRevision"]! });
        Assert.Equal("accepted", Host.Status(Select(2)));
        Assert.Equal("2 | ", Outputs(sankey, "Selected index", "Selected path"));
        // 3 is past the three nodes. After this, -1 is accepted and clears the selection.
        Assert.Equal("rejected", Host.Status(Select(3)));
        Assert.Equal("accepted", Host.Status(Select(-1)));
        Assert.Equal("-1 | ", Outputs(sankey, "Selected index", "Selected path"));
    }
}
