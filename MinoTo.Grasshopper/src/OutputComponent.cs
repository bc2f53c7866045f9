/*
 * Converts Grasshopper data trees into plain branches of doubles, booleans, strings or nulls and
 * fills the shared view for metric, text, bar, line, donut, table, scatter and radar displays.
 * Each subclass only passes a kind string, which SolveInstance branches on; BarComponent adds two
 * inputs at indexes 16 and 17. SolveInstance reads inputs by index, so registration order must
 * match those reads. Oversized input is cut to fixed limits with a warning, and on any failure the
 * view data is emptied. Selection outputs are emitted on every return path.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using MinoTo.Core;

namespace MinoTo.Grasshopper;

public abstract class OutputComponent : WidgetComponent {
  protected OutputComponent(string name, string nick, string kind) : base(name, nick, kind, "Outputs") { }

  protected override void RegisterInputParams(GH_InputParamManager p) {
    Common(p);
    p.AddGenericParameter("Data", "D", "Grasshopper values to display. Lists and trees can form rows, series or separate views depending on Mode.", GH_ParamAccess.tree);
    // Index 3 is Data because Common registers three inputs first; each p[n] below relies on this
    // order.
    p[3].Optional = true;
    // Chart and table kinds default to Series (1); Metric and Text Output default to Separate (0).
    p.AddIntegerParameter("Mode", "M", "0 = Separate (one view per branch), 1 = Series (align branches by item index), 2 = Flatten (combine branches in order). Other codes are invalid.", GH_ParamAccess.item, this is TableComponent or BarComponent or LineComponent or DonutComponent or ScatterComponent or RadarComponent ? 1 : 0);
    p.AddTextParameter(this is TableComponent ? "Headers" : "Labels", "N", this is TableComponent ? "Column headings in order. In column mode, each Data branch becomes one column." : "Optional text for data items, following the same tree structure as Data.", GH_ParamAccess.tree);
    p[5].Optional = true;
    // Tables take headers as a flat list, while other kinds take labels as a tree shaped like
    // Data.
    if (this is TableComponent) { p[5].Access = GH_ParamAccess.list; p[5].NickName = "Headers"; }
    p.AddColourParameter("Colors", "C", "Optional colors for the displayed values or series.", GH_ParamAccess.list);
    p[6].Optional = true;
    p.AddTextParameter("Series names", "S", "Optional name for each Data branch, in branch order.", GH_ParamAccess.list);
    p[7].Optional = true;
    p.AddBooleanParameter("Legend", "K", "Show or hide the chart legend.", GH_ParamAccess.item, true);
    p.AddTextParameter("X label", "Xl", "Text below the horizontal axis.", GH_ParamAccess.item, "");
    p.AddTextParameter("Y label", "Yl", "Text beside the vertical axis.", GH_ParamAccess.item, "");
    p.AddNumberParameter("X values", "X", "Optional numeric X values for line or scatter charts, matching the Data tree.", GH_ParamAccess.tree);
    p[11].Optional = true;
    p.AddTextParameter("Unit", "U", "Optional unit shown with a metric value, such as m² or kg.", GH_ParamAccess.item, "");
    p.AddTextParameter("Format", "F", "How to display metric numbers: G (general), F0–F12 (fixed), N0–N12 (grouped) or P0–P12 (percent).", GH_ParamAccess.item, "G");
    p.AddTextParameter("Reduction", "R", "How to turn multiple metric values into one: None, Sum, Mean, Min, Max or Count.", GH_ParamAccess.item, "None");
    p.AddTextParameter("Column types", "T", "Optional table column types, in column order: auto, number, text or boolean.", GH_ParamAccess.list);
    p[15].Optional = true;
  }

  protected override void RegisterOutputParams(GH_OutputParamManager p) => RegisterSelectionOutputs(p);

  protected override void SolveInstance(IGH_DataAccess da) {
    // Selection outputs are still set when Begin stops the solve.
    if (!Begin(da)) { EmitSelection(da); return; }
    // An invalid mode clears data, X and labels so the view shows nothing from a previous solve.
    try { View.Mode = ReadOutputMode(da); } catch (System.Exception ex) { Fail(ex.Message); View.Data = new(); View.X = new(); View.Labels = new(); EmitSelection(da); return; }
    ReadTree<IGH_Goo>(da, 3, out var data);
    View.Data = Convert(data);
    // For numeric kinds, text that parses as a finite invariant-culture number becomes a double:
    // "3.5" becomes 3.5, but "1,5" and "NaN" stay strings.
    if (View.Kind is "bar" or "line" or "donut" or "metric" or "scatter" or "radar") View.Data = View.Data.Select(b => new Branch(b.Path, b.Values.Select(v => v is string s && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p) && double.IsFinite(p) ? p : v).ToList())).ToList();
    // Table headers become one branch with path {0}.
    if (View.Kind == "table") { var headers = new List<string>(); ReadList(da, 5, headers); View.Labels = new List<Branch> { new(new[] { 0 }, headers.Cast<object>().ToList()) }; }
    else { ReadTree<GH_String>(da, 5, out var labels); View.Labels = Convert(labels); }
    var colors = new List<Color>(); ReadList(da, 6, colors);
    // Colors are encoded as #RRGGBBAA, so opaque red becomes "#FF0000FF".
    View.Colors = colors.Select(c => $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}").ToList();
    var series = new List<string>(); ReadList(da, 7, series);
    View.SeriesNames = series;
    var legend = true; ReadData(da, 8, ref legend); View.Legend = legend;
    var xLabel = ""; var yLabel = ""; var unit = ""; var numberFormat = "G"; var reduction = "None";
    ReadData(da, 9, ref xLabel); ReadData(da, 10, ref yLabel); ReadData(da, 12, ref unit); ReadData(da, 13, ref numberFormat); ReadData(da, 14, ref reduction);
    View.XLabel = xLabel; View.YLabel = yLabel; View.Unit = unit; View.Format = numberFormat; View.Reduction = reduction;
    ReadTree(da, 11, out GH_Structure<GH_Number>? xValues); View.X = Convert(xValues);
    var columnTypes = new List<string>(); ReadList(da, 15, columnTypes); View.ColumnTypes = columnTypes;
    // Counted before any truncation so the warning can report the original total.
    View.OriginalItemCount = View.Data.Sum(b => b.Values.Count);
    // Inputs 16 and 17 exist only on BarComponent, so they are read only for the bar kind.
    if (View.Kind == "bar") { var horizontal = false; var barStyle = "Grouped"; ReadData(da, 16, ref horizontal); ReadData(da, 17, ref barStyle); View.Horizontal = horizontal; View.BarStyle = barStyle; }
    try {
      Projection.Validate(View);
      // Limits are 128 branches, 10,000 items per branch and 50,000 items in total; going over any
      // one of them triggers truncation.
      if (View.Data.Count > 128 || View.Data.Any(b => b.Values.Count > 10000) || View.OriginalItemCount > 50000) {
        // Metric and donut results would be wrong if computed from a subset, so they fail instead
        // of truncating.
        if (View.Kind is "metric" or "donut") throw new InvalidDataException("This metric/distribution exceeds the display limit. Reduce data upstream to avoid a partial result.");
        var remaining = 50000; var counts = new Dictionary<string, int>();
        // remaining is shared across branches in order. For example, with six branches of 10,000
        // items, the first five keep 10,000 each and the sixth is kept as an empty branch. counts
        // records the kept length for each branch name.
        View.Data = View.Data.Take(128).Select(b => { var n = System.Math.Min(System.Math.Min(b.Values.Count, 10000), remaining); remaining -= n; counts[b.Name] = n; return new Branch(b.Path, b.Values.Take(n).ToList()); }).ToList();
        // X branches are cut to the same names and lengths as Data so points stay paired; X
        // branches with no matching Data branch are dropped.
        View.X = View.X.Where(b => counts.ContainsKey(b.Name)).Select(b => new Branch(b.Path, b.Values.Take(counts[b.Name]).ToList())).ToList();
        // Table labels are column headers rather than per-item labels, so they are left whole.
        if (View.Kind != "table") View.Labels = View.Labels.Where(b => counts.ContainsKey(b.Name)).Select(b => new Branch(b.Path, b.Values.Take(counts[b.Name]).ToList())).ToList();
        View.Warning = $"Showing {View.Data.Sum(b => b.Values.Count):N0} of {View.OriginalItemCount:N0} items (128 branches, 10,000 items per branch, 50,000 total limit).";
      }
      // Any warning on the view, including the truncation message, is raised on the component.
      if (View.Warning is not null) Warn(View.Warning);
    } catch (System.Exception ex) { Fail(ex.Message); View.Data = new(); View.X = new(); View.Labels = new(); }
    EmitSelection(da);
  }

  /// <summary>
  /// Each path is paired with the branch at the same position. A null tree yields an empty list.
  /// </summary>
  static List<Branch> Convert<T>(GH_Structure<T>? tree) where T : IGH_Goo => tree is null ? new() : tree.Paths.Select((p, i) => new Branch(p.Indices, tree.Branches[i].Select(v => Primitive(v)).ToList())).ToList();

  public static object? Primitive(IGH_Goo? goo) => PrimitiveValue(goo, 0);
  /// <summary>
  /// Object wrappers are unwrapped at most 8 levels deep; a deeper wrapper falls through to
  /// ToString. Integers widen to double (GH_Integer 7 becomes 7.0), non-finite numbers become null,
  /// and any other goo becomes its ToString text.
  /// </summary>
  static object? PrimitiveValue(object? value, int depth) => value switch {
    null => null, GH_ObjectWrapper w when depth < 8 => PrimitiveValue(w.Value, depth + 1),
    GH_Number n => double.IsFinite(n.Value) ? n.Value : null, GH_Integer i => (double)i.Value,
    GH_Boolean b => b.Value, GH_String t => t.Value,
    byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => double.IsFinite(System.Convert.ToDouble(value)) ? System.Convert.ToDouble(value) : null,
    bool or string => value, _ => value.ToString()
  };
}

public sealed class MetricComponent : OutputComponent { public MetricComponent() : base("Metric", "Metric", "metric") { } public override System.Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0110"); }
public sealed class TextOutputComponent : OutputComponent { public TextOutputComponent() : base("Text Output", "Text", "textOutput") { } public override System.Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0111"); }
/// <summary>
/// Appends Horizontal and Bar style as inputs 16 and 17, which SolveInstance reads only for the bar
/// kind.
/// </summary>
public sealed class BarComponent : OutputComponent { public BarComponent() : base("Bar Chart", "Bar", "bar") { } public override System.Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0112"); protected override void RegisterInputParams(GH_InputParamManager p) { base.RegisterInputParams(p); p.AddBooleanParameter("Horizontal", "H", "Draw bars from left to right instead of bottom to top.", GH_ParamAccess.item, false); p.AddTextParameter("Bar style", "B", "Grouped places series side by side; Stacked piles them. Use Series mode for multiple branches.", GH_ParamAccess.item, "Grouped"); } }
public sealed class LineComponent : OutputComponent { public LineComponent() : base("Line Chart", "Line", "line") { } public override System.Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0113"); }
public sealed class DonutComponent : OutputComponent { public DonutComponent() : base("Donut Chart", "Donut", "donut") { } public override System.Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0114"); }
public sealed class TableComponent : OutputComponent { public TableComponent() : base("Table", "Table", "table") { } public override System.Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0115"); }
public sealed class ScatterComponent : OutputComponent { public ScatterComponent() : base("Scatter Plot", "Scatter", "scatter") { } public override System.Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0116"); }
public sealed class RadarComponent : OutputComponent { public RadarComponent() : base("Radar Chart", "Radar", "radar") { } public override System.Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0117"); }
