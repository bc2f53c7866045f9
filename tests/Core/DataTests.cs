/*
 * Pins down the data rules behind chart widgets: mapping branches to series or one flat list,
 * reducing values to a metric, per-kind validation, Sankey graphs, stepped numeric values, output
 * selection and two request parsers. Branches are built with B, one value list under a
 * single-level path. Most cases assert a result and a refusal side by side, checking refusals by
 * the start of their message, so the exact boundaries (finite doubles, counts such as 128
 * selections, 10,000 nodes or 256 KiB) are fixed here.
 */
using System.Text.Json;
using Xunit;
using static MinoTo.Core.Tests.Check;

namespace MinoTo.Core.Tests;

public class DataTests
{
    /// <summary>
    /// Values are boxed as given, so a string or null in a branch reaches the code unchanged.
    /// </summary>
    static Branch B(int path, params object?[] values) => new([path], [.. values]);

    [Fact]
    public void MapPadsSeriesAndFlattensInOrder()
    {
        List<Branch> data = [B(0, 1.0, 2.0), B(1, 3.0, 4.0, 5.0)];
        // Series keeps one branch per path, padding shorter ones with null up to the longest
        // length, here three.
        var series = Projection.Map(data, "Series");
        Assert.Equal(new object?[] { 1.0, 2.0, null }, series[0].Values);
        Assert.Equal(3, series[1].Values.Count);
        // Flatten joins all values in branch order into one branch with an empty path.
        var flat = Assert.Single(Projection.Map(data, "Flatten"));
        Assert.Empty(flat.Path);
        Assert.Equal(new object?[] { 1.0, 2.0, 3.0, 4.0, 5.0 }, flat.Values);
        Assert.Empty(Projection.Map([], "Series"));
        // Mode names are case-sensitive.
        Throws("Mode must be", () => Projection.Map(data, "series"));
    }

    [Fact]
    public void ReduceSkipsNullsCountsEmptyAndRejectsOverflow()
    {
        // Count over nothing is 0, while Sum over only nulls is null rather than 0.
        Assert.Equal(0.0, Projection.Reduce([], "Count"));
        Assert.Null(Projection.Reduce([null], "Sum"));
        // Nulls are skipped, so the mean is (1 + 3) / 2 = 2.
        Assert.Equal(2.0, Projection.Reduce([1.0, null, 3.0], "Mean"));
        // "None" passes a single value through; two values are refused.
        Assert.Equal(4.0, Projection.Reduce([4.0], "None"));
        Throws("Choose an explicit reduction", () => Projection.Reduce([1.0, 2.0], "None"));
        // MaxValue + MaxValue overflows to infinity, which is refused.
        Throws("Metric result is outside", () => Projection.Reduce([double.MaxValue, double.MaxValue], "Sum"));
        Throws("Unknown metric reduction", () => Projection.Reduce([1.0], "Median"));
        // The string "1" is not turned into a number.
        Throws("A finite number is required", () => Projection.Reduce(["1"], "Sum"));
    }

    [Fact]
    public void ValidateEnforcesEachChartKindsDataRules()
    {
        void Bad(string start, Widget w) => Throws(start, () => Projection.Validate(w));
        Widget W(string kind, params Branch[] data) => new() { Kind = kind, Data = [.. data] };
        // One branch of three values is a valid radar.
        Projection.Validate(W("radar", B(0, 1.0, 2.0, 3.0)));
        // Radar series of three and four values are refused.
        Bad("Radar needs", new Widget { Kind = "radar", Mode = "Series", Data = [B(0, 1.0, 2.0, 3.0), B(1, 1.0, 2.0, 3.0, 4.0)] });
        Bad("Bar style must be", new Widget { Kind = "bar", BarStyle = "Side" });
        // Scatter without X data is refused.
        Bad("Connect matching numeric X", W("scatter", B(0, 1.0)));
        Bad("Finite numeric data required", W("line", B(0, 1.0, "2")));
        Bad("Choose an explicit reduction", W("metric", B(0, 1.0, 2.0)));
        // F13 is outside the accepted format list.
        Bad("Use G, F0", new Widget { Kind = "metric", Format = "F13" });
        // Seven branches are too many for a donut series.
        Bad("Donut Series supports", new Widget { Kind = "donut", Mode = "Series", Data = [.. Enumerable.Range(0, 7).Select(i => B(i, 1.0))] });
        Bad("Donut values cannot be negative", W("donut", B(0, -1.0)));
        // Two MaxValue slices push the ring total past the largest finite double.
        Bad("Donut ring total exceeds", W("donut", B(0, double.MaxValue, double.MaxValue)));
        // Series padding does not hide X and Y lengths that differ per branch; Flatten compares one branch.
        Bad("X and Y must have matching", new Widget { Kind = "line", Mode = "Series", Data = [B(0, 1.0), B(1, 1.0, 2.0)], X = [B(0, 1.0, 2.0), B(1, 1.0, 2.0)] });
        // Flatten compares two Y values with the two X values, so X's path 5 need not match Y's
        // paths.
        Projection.Validate(new Widget { Kind = "line", Mode = "Flatten", Data = [B(0, 1.0), B(1, 2.0)], X = [B(5, 1.0, 2.0)] });
        Bad("Column types", new Widget { Kind = "table", ColumnTypes = ["date"] });
        var labelled = new Widget { Kind = "bar", Data = [B(0, 1.0)], Labels = [B(0, "a", "b")] };
        // Two labels for one value still validate, and the warning is stored on the widget.
        Projection.Validate(labelled);
        Assert.Equal("Excess labels are ignored.", labelled.Warning);
    }

    [Fact]
    public void SankeyGraphNeedsKnownNodesAndAcyclicPositiveLinks()
    {
        // Ids are case-sensitive, so "a" and "A" differ; the empty and blank labels fall back to
        // the ids "a" and "c", and the two colors repeat over four nodes.
        var g = SankeyGraph.Create(["a", "b", "c", "A"], ["a", "b", "a"], ["b", "c", "A"], [1, 2, 3], ["", "Bee", " ", "Big A"], ["#111111", "#22222280"]);
        Assert.Equal(new[] { "a", "Bee", "c", "Big A" }, g.Nodes.Select(n => n.Label));
        Assert.Equal(new[] { "#111111", "#22222280", "#111111", "#22222280" }, g.Nodes.Select(n => n.Color));
        void Links(string start, params (string From, string To, double Weight)[] links) =>
            Throws(start, () => new SankeyGraph([new("a", "A"), new("b", "B"), new("c", "C")], [.. links.Select(l => new SankeyLink(l.From, l.To, l.Weight))]).Validate());
        // b to c and c to b form a cycle.
        Links("Sankey cycles are not supported", ("a", "b", 1), ("b", "c", 1), ("c", "b", 1));
        Links("Sankey self-links", ("a", "a", 1));
        Links("Every link endpoint", ("a", "x", 1));
        Links("Link weights and their total", ("a", "b", 0));
        // Each weight is finite, but their total is not.
        Links("Link weights and their total", ("a", "b", double.MaxValue), ("b", "c", double.MaxValue));
        Throws("Supply nonempty, unique node IDs", () => SankeyGraph.Create(["a", "a"], [], [], [], [], []));
        // One node with the color "#abc" is refused under the same message start as duplicate ids.
        Throws("Supply nonempty, unique node IDs", () => SankeyGraph.Create(["a"], [], [], [], [], ["#abc"]));
        Throws("Sources, Targets and Weights", () => SankeyGraph.Create(["a", "b"], ["a"], ["b"], [], [], []));
        Throws("Supply one label per node", () => SankeyGraph.Create(["a", "b"], [], [], [], ["A"], []));
    }

    [Fact]
    public void ClampStepAndSampleLandOnStepsInsideTheRange()
    {
        // The steps from 1 by 2 are 1, 3, 5, 7, 9, so 7.4 lands on 7.
        Assert.Equal(7.0, Values.ClampStep(7.4, 1, 10, 2));
        // (2 - 1) / 2 = 0.5 rounds to step 1, giving 3.
        Assert.Equal(3.0, Values.ClampStep(2, 1, 10, 2)); // a midpoint rounds away from zero
        // (10 - 1) / 2 = 4.5 rounds to 5, giving 11, above the maximum, so 10 is returned.
        Assert.Equal(10.0, Values.ClampStep(10, 1, 10, 2)); // the rounded step would overshoot
        // Values below the range land on the minimum.
        Assert.Equal(1.0, Values.ClampStep(-50, 1, 10, 2));
        // A plain 0 + 3 × 0.1 would give 0.30000000000000004, so the result must come back as
        // exactly 0.3.
        Assert.Equal(0.3, Values.ClampStep(0.3, 0, 10, 0.1)); // a value on the grid comes back exactly
        Assert.Equal(7.3, Values.ClampStep(7.3, 0, 10, 0.1));
        // Refused: a NaN value, an infinite maximum, a minimum above the maximum and a zero step.
        foreach (var (v, min, max, step) in new[] { (double.NaN, 0.0, 1.0, 1.0), (0.0, 0.0, double.PositiveInfinity, 1.0), (0.0, 2.0, 1.0, 1.0), (0.0, 0.0, 1.0, 0.0) })
            Throws("Use finite numbers", () => Values.ClampStep(v, min, max, step));

        // (0.3 - 0) / 0.1 gives 2.9999999999999996, which would lose the top tick; with four ticks
        // 0.99 picks the last, 0.3.
        Assert.Equal(0.3, NumericInitialization.Sample(0, 0.3, 0.1, 1, 0.99)); // the tick lost to float error counts
        // Ten ticks from 1 to 10: 0.5 × 10 picks index 5, the value 6.
        Assert.Equal(6.0, NumericInitialization.Sample(1, 10, 1, 0, 0.5));
        // 0.999999 × 10 picks index 9, the value 10.
        Assert.Equal(10.0, NumericInitialization.Sample(1, 10, 1, 0, 0.999999));
        // A random input of 1 is refused, so it must stay below 1.
        Throws("Invalid numeric initialization", () => NumericInitialization.Sample(0, 1, 1, 0, 1));
        Throws("Randomize requires Minimum and Step", () => NumericInitialization.Sample(0, 1, 0.25, 1, 0));
        // 1e13 steps by 1 exceed the limit.
        Throws("Randomize supports at most one trillion", () => NumericInitialization.Sample(0, 1e13, 1, 0, 0.5));
        Throws("Use finite numbers", () => NumericInitialization.Sample(2, 1, 1, 0, 0));
    }

    [Fact]
    public void UpdateReplacesTogglesAndRemovesValidItemsOnly()
    {
        // Branch 0 holds 130 numbers; branch 1 holds a number and a text.
        var w = new Widget { Kind = "bar", Data = [B(0, [.. Enumerable.Range(0, 130).Select(i => (object?)(double)i)]), B(1, 1.0, "text")] };
        static OutputSelection At(int index, params int[] path) => new(index, path);
        string[] Update(List<OutputSelection> current, OutputSelection item, string mode) =>
            OutputSelections.Update(w, current, item, mode).Select(x => $"{x.Index}@{string.Join(",", x.Path)}").ToArray();
        // Replace leaves only the new item.
        Assert.Equal(new[] { "2@0" }, Update([At(1, 0)], At(2, 0), "replace"));
        // Toggle appends an item that is absent.
        Assert.Equal(new[] { "1@0", "0@1" }, Update([At(1, 0)], At(0, 1), "toggle"));
        // Toggle removes an item that is present.
        Assert.Equal(new[] { "0@1" }, Update([At(1, 0), At(0, 1)], At(1, 0), "toggle"));
        Assert.Equal(new[] { "0@1" }, Update([At(1, 0), At(0, 1)], At(1, 0), "remove"));
        // At(1, 1) is the text, path 7 has no branch, and index 500 is past 130 values, so all
        // three are dropped without an error.
        Assert.Equal(new[] { "3@0" }, Update([At(1, 1), At(0, 7), At(500, 0)], At(3, 0), "toggle")); // stale items drop silently
        // Index -1 with no path clears the selection.
        Assert.Empty(Update([At(1, 0)], At(-1), "toggle"));
        // A stale item is refused when it is the one being changed.
        Throws("The selected item is unavailable", () => Update([], At(1, 1), "toggle"));
        Throws("Unknown selection mode", () => Update([], At(0, 0), "add"));
        var full = Enumerable.Range(0, 128).Select(i => At(i, 0)).ToList();
        // With 128 selected, adding another is refused, while removing one still works.
        Throws("Select at most 128", () => Update(full, At(128, 0), "toggle"));
        Assert.Equal(127, Update(full, At(0, 0), "toggle").Length);

        // Metric widgets offer no selectable items.
        Assert.False(OutputSelections.Valid(new Widget { Kind = "metric", Data = w.Data }, At(0, 0)));
        var sankey = new Widget { Kind = "sankey", Sankey = new SankeyGraph([new("a", "A"), new("b", "B")], []) };
        // Sankey items are nodes addressed by index with no path: index 1 exists among two nodes,
        // index 2 does not, and a path is refused.
        Assert.Equal((true, false, false), (OutputSelections.Valid(sankey, At(1)), OutputSelections.Valid(sankey, At(2)), OutputSelections.Valid(sankey, At(0, 0))));
        var gallery = new Widget { Kind = "imageGallery", Gallery = [new("a", new("ready", "")), new("b", new("deferred", "")), new("c", new("error", "x"))] };
        // Ready and deferred images can be selected; an image with an error cannot.
        Assert.Equal((true, true, false), (OutputSelections.Valid(gallery, At(0)), OutputSelections.Valid(gallery, At(1)), OutputSelections.Valid(gallery, At(2))));
    }

    [Fact]
    public void JsonPreviewListsTopLevelEntriesAndBoundsSizeDepthAndNodes()
    {
        var obj = JsonPreview.Parse("""{"a":[1,true],"b":"x"}""");
        Assert.Equal(new[] { "a", "b" }, obj.Keys);
        // Values are the entries' compact JSON text.
        Assert.Equal(new[] { "[1,true]", "\"x\"" }, obj.Values);
        Assert.Equal(("object", (string?)null), (obj.Tree.Kind, obj.Tree.Value));
        var a = obj.Tree.Children[0];
        Assert.Equal(("a", "array", 2), (a.Name, a.Kind, a.Children.Count));
        Assert.Equal(("1", "true", "true"), (a.Children[1].Name, a.Children[1].Kind, a.Children[1].Value));
        // Array keys are the element indices.
        Assert.Equal(new[] { "0", "1" }, JsonPreview.Parse("[3, 4]").Keys);
        var scalar = JsonPreview.Parse(" 5 ");
        // A scalar becomes one entry named "Root".
        Assert.Equal(("Root", "5"), (scalar.Keys.Single(), scalar.Values.Single()));
        JsonPreview.Parse(new string('[', 32) + new string(']', 32));
        // Depth 33 fails with a JsonException, not InvalidDataException.
        Assert.ThrowsAny<JsonException>(() => JsonPreview.Parse(new string('[', 33) + new string(']', 33)));
        string Zeros(int n) => "[" + string.Join(",", Enumerable.Repeat("0", n)) + "]";
        // 9,999 zeros plus their array make 10,000 nodes, which passes; one more element fails.
        JsonPreview.Parse(Zeros(9_999));
        Throws("JSON exceeds 10,000 preview nodes", () => JsonPreview.Parse(Zeros(10_000)));
        // 131,072 'é' take two UTF-8 bytes each, exactly 256 KiB, and the quotes push the text
        // past the limit.
        Throws("JSON exceeds 256 KiB", () => JsonPreview.Parse("\"" + new string('é', 131_072) + "\"")); // counted in UTF-8 bytes
    }

    [Fact]
    public void ImageAssetRequestAcceptsExactlyIdentityAndIndex()
    {
        // A version of 64 'a' characters is accepted; 64 'g' characters are refused.
        string version = new('a', 64), id = Id();
        ImageAssetRequest Parse(string json) => ImageAssetRequest.Parse(Json.Read<JsonElement>(json));
        // extra is spliced in before the closing brace to add a property.
        string Body(int index = 3, string? v = null, string? rid = null, string extra = "") => $$"""{"index":{{index}},"version":"{{v ?? version}}","expanded":true,"requestId":"{{rid ?? id}}"{{extra}}}""";
        Assert.Equal(new ImageAssetRequest(3, version, true, id), Parse(Body()));
        // Any property beyond the four is refused.
        Throws("Image requests accept identity and index", () => Parse(Body(extra: ",\"path\":\"/srv/a.png\"")));
        Throws("Invalid image resource identity", () => Parse(Body(index: 256)));
        Throws("Invalid image resource identity", () => Parse(Body(v: new string('g', 64))));
        // "r1" is refused as a request id where a Guid string is accepted.
        Throws("Invalid image resource identity", () => Parse(Body(rid: "r1")));
    }
}
