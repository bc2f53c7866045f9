/*
 * Defines the persisted display state, the data shape of one settings control and the records
 * published to a frontend. The only logic is SavedState.Parse. It deserializes JSON through
 * Json.Read and checks each collection and selection field in turn. It hands InputFamily and
 * Layout to their own Validate methods and throws InvalidDataException at the first failure. A
 * state that passes gets schema version 8 and has its Value run through Values.Unbox before it is
 * returned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MinoTo.Core;

/// <summary>Persisted display state.</summary>
public sealed class SavedState
{
    /// <summary>
    /// Parse accepts any version from 0 through 8 and rewrites it to 8, so a state saved as version
    /// 5 comes back reporting 8.
    /// </summary>
    public int SchemaVersion { get; set; } = 8;
    public Layout Layout { get; set; } = new();
    /// <summary>
    /// Parse requires every entry to parse as a Guid and allows at most 10,000 entries.
    /// </summary>
    public HashSet<string> NativeInputs { get; set; } = [];
    public InputFamily? InputFamily { get; set; }
    /// <summary>
    /// Null means no membership set was saved; when present, Parse applies the same Guid and
    /// 10,000-entry rules as NativeInputs.
    /// </summary>
    public HashSet<string>? WidgetIds { get; set; }
    public object? Value { get; set; }
    public bool HasValue { get; set; }
    public string? SelectionKey { get; set; }
    public OutputSelection? OutputSelection { get; set; }
    public List<OutputSelection>? OutputSelectionItems { get; set; }
    public List<string>? SelectionKeys { get; set; }

    /// <summary>Forward-compatible future fields passed through validation.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? FutureFields { get; set; }

    /// <summary>Parses and revalidates an untrusted configuration.</summary>
    public static SavedState Parse(string json)
    {
        var state = Json.Read<SavedState>(json);
        // The null test catches a payload that overrides the empty default with an explicit null.
        if (state.NativeInputs is null || state.NativeInputs.Count > 10_000 || state.NativeInputs.Any(id => !Guid.TryParse(id, out _)))
        {
            throw new InvalidDataException("Invalid native publication mapping.");
        }
        if (state.SchemaVersion > 8 || state.SchemaVersion < 0)
        {
            throw new InvalidDataException("This configuration needs a newer MinoTo version.");
        }
        // A valid key is exactly 64 hex digits in either case, with no repeats. Distinct compares
        // ordinally, so the same key written once in upper case and once in lower case counts as
        // two different keys.
        if (state.SelectionKeys is not null && (state.SelectionKeys.Count > 10_000 || state.SelectionKeys.Any(k => k is null || k.Length != 64 || !k.All(Uri.IsHexDigit)) || state.SelectionKeys.Distinct().Count() != state.SelectionKeys.Count))
        {
            throw new InvalidDataException("Invalid checklist selection.");
        }
        // A single selection needs an Index from 0 through 50,000 and a non-null Path no longer
        // than 32.
        if (state.OutputSelection is OutputSelection selection && (selection.Index < 0 || selection.Index > 50_000 || selection.Path is null || selection.Path.Length > 32))
        {
            throw new InvalidDataException("Invalid output selection.");
        }
        // Each item follows the single-selection rules, and the list holds at most 128 items.
        // Duplicates are found by building a text key from Index, a colon and the Path elements
        // joined with semicolons. Two items with equal Index and equal Path make the distinct
        // count fall below the list count.
        if (state.OutputSelectionItems is not null && (state.OutputSelectionItems.Count > 128 || state.OutputSelectionItems.Any(s => s is null || s.Index < 0 || s.Index > 50_000 || s.Path is null || s.Path.Length > 32) || state.OutputSelectionItems.Select(s => $"{s.Index}:{string.Join(';', s.Path)}").Distinct().Count() != state.OutputSelectionItems.Count))
        {
            throw new InvalidDataException("Invalid chart multi-selection.");
        }
        // InputFamily is optional and is validated only when present. Because this runs before the
        // Layout null check, a bad family is reported before a missing layout.
        state.InputFamily?.Validate();
        if (state.Layout is null)
        {
            throw new InvalidDataException("Invalid saved layout.");
        }
        state.Layout.Validate();
        // Only scalar JSON values are kept. An object or array element is rejected, while strings,
        // numbers, booleans and null go on to Values.Unbox.
        if (state.Value is JsonElement savedValue && (savedValue.ValueKind is JsonValueKind.Object or JsonValueKind.Array))
        {
            throw new InvalidDataException("Invalid saved value.");
        }
        if (state.WidgetIds is not null && (state.WidgetIds.Count > 10_000 || state.WidgetIds.Any(id => !Guid.TryParse(id, out _))))
        {
            throw new InvalidDataException("Invalid widget membership.");
        }
        state.SchemaVersion = 8;
        // Unboxing happens after validation, so Values.Unbox never receives a JsonElement that
        // holds an object or array.
        state.Value = Values.Unbox(state.Value);
        return state;
    }
}

/// <summary>One settings control as protocol data.</summary>
public sealed class Widget
{
    /// <summary>
    /// Property initializers such as Max 100, Step 1, Decimals 2 and Interval 1000 supply the value
    /// for anything a producer leaves unset.
    /// </summary>
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string Group { get; set; } = "";
    public bool Visible { get; set; } = true;
    public string Tooltip { get; set; } = "";
    public object? Value { get; set; }
    public int Index { get; set; }
    public double Min { get; set; }
    public double Max { get; set; } = 100;
    public double Step { get; set; } = 1;
    public int Decimals { get; set; } = 2;
    public bool Multiline { get; set; }
    public ImagePreviewData? Image { get; set; }
    public SankeyGraph? Sankey { get; set; }
    public int GeometryCount { get; set; }
    public int MissingGeometryCount { get; set; }
    public string? JsonText { get; set; }
    public JsonPreviewNode? JsonTree { get; set; }
    public bool Point3D { get; set; }
    public bool Native { get; set; }
    public bool Multiple { get; set; }
    public bool Wrap { get; set; }
    public bool Playing { get; set; }
    public bool CanSelect { get; set; }
    public List<GalleryImage> Gallery { get; set; } = [];
    public string GalleryVersion { get; set; } = "";
    public OutputSelection? SelectedOutput { get; set; }
    public List<AxisControl> Axes { get; set; } = [];
    public List<Choice> Options { get; set; } = [];
    public List<string> SelectedKeys { get; set; } = [];
    public string ImageTitle { get; set; } = "";
    public string ImageSubtitle { get; set; } = "";
    public bool AllowExpandedView { get; set; } = true;
    public string GalleryMode { get; set; } = "large";
    public string OptionMode { get; set; } = "dropdown";
    public string ButtonText { get; set; } = "Select geometry";
    public int Interval { get; set; } = 1000;
    public long EventCount { get; set; }
    public string? Error { get; set; }
    public string? Warning { get; set; }
    public List<string> MetricLabels { get; set; } = [];
    public string PathStatus { get; set; } = "empty";
    public int OriginalItemCount { get; set; }
    public int ExpandDepth { get; set; } = 1;
    public string ExtensionFilter { get; set; } = "";
    public List<OutputSelection> SelectedOutputs { get; set; } = [];
    public string SubmitButtonText { get; set; } = "Submit";
    public string TextCommitMode { get; set; } = "legacy";
    public int MaxLength { get; set; } = 10_000;
    public string Mode { get; set; } = "Separate";
    public bool Horizontal { get; set; }
    public List<Branch> Data { get; set; } = [];
    public List<Branch> Labels { get; set; } = [];
    public List<Branch> X { get; set; } = [];
    public List<string> Colors { get; set; } = [];
    public List<string> SeriesNames { get; set; } = [];
    public bool Legend { get; set; } = true;
    public string XLabel { get; set; } = "";
    public string YLabel { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Format { get; set; } = "G";
    public bool ShowTooltips { get; set; }
    public string BarStyle { get; set; } = "Grouped";
    public string Reduction { get; set; } = "None";
    public List<string> ColumnTypes { get; set; } = [];
    public string StructureVersion { get; set; } = "";
    /// <summary>
    /// Holds nested widgets of this same type, so one widget can contain others.
    /// </summary>
    public List<Widget> Children { get; set; } = [];
    public bool GroupWired { get; set; }
    public string Icon { get; set; } = "";
    public long RenderRevision { get; set; }
}

public sealed record AxisControl(string Name, double Value, double Minimum, double Maximum);

/// <summary>Whole state published to a frontend.</summary>
public sealed record Snapshot(
    string Type, int ProtocolVersion, string SessionId, long Generation, long DocumentRevision,
    string DocumentName, bool SolverEnabled, List<Widget> Widgets, Layout Layout, string DashboardId,
    string? Warning, string DashboardName = "Eldato MinoTo", List<DashboardInfo>? Dashboards = null,
    bool IsDefaultDashboard = true, bool TabsWired = false, bool Preview = false);

/// <summary>
/// Dockable defaults to true, so a dashboard built from only an Id and a Name is dockable.
/// </summary>
public sealed record DashboardInfo(string Id, string Name, bool Dockable = true);
