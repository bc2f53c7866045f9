/*
 * Parses the JSON text from its Data input, hands the parsed tree, text and starting expand depth
 * to the shared view, and outputs the top-level keys and values. Data and depth are read at
 * indexes 3 and 4 because Common registers three inputs before them. A parse failure reports the
 * error and sets only Valid.
 */
using System.IO;
using System.Text.Json;
using Grasshopper.Kernel;
using MinoTo.Core;

namespace MinoTo.Grasshopper;

public sealed class JsonComponent : WidgetComponent {
  public JsonComponent() : base("JSON Preview", "JSON", "json", "Outputs") { }
  public override System.Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0118");
  protected override void RegisterInputParams(GH_InputParamManager p) {
    Common(p);
    p.AddTextParameter("Data", "J", "JSON text to inspect as an expandable tree in MinoTo.", GH_ParamAccess.item, "{}");
    p.AddIntegerParameter("Expand depth", "E", "How many nested JSON levels start open, from 0 to 5.", GH_ParamAccess.item, 1);
  }
  protected override void RegisterOutputParams(GH_OutputParamManager p) {
    p.AddTextParameter("JSON", "J", "Input JSON after successful parsing.");
    p.AddTextParameter("Keys", "K", "Names of top-level object properties, or indices of top-level array items.", GH_ParamAccess.list);
    p.AddTextParameter("Values", "V", "Top-level values as JSON text, matched to Keys.", GH_ParamAccess.list);
    p.AddBooleanParameter("Valid", "OK", "True if Data is valid JSON; false when parsing fails.");
  }
  protected override void SolveInstance(IGH_DataAccess da) {
    if (!Begin(da)) return;
    // Cleared before reading, so a failed parse leaves no tree or text from an earlier solve on
    // the view.
    View.JsonTree = null; View.JsonText = null;
    var text = "{}"; var depth = 1; ReadData(da, 3, ref text); ReadData(da, 4, ref depth);
    // Out-of-range depths are pinned to the ends instead of rejected, so 9 becomes 5 and -2
    // becomes 0.
    View.ExpandDepth = System.Math.Clamp(depth, 0, 5);
    // Only JsonException and InvalidDataException are caught; on failure the JSON, Keys and Values
    // outputs stay unset, and any other exception propagates.
    try { var result = JsonPreview.Parse(text); View.JsonTree = result.Tree; View.JsonText = result.Json; da.SetData(0, result.Json); da.SetDataList(1, result.Keys); da.SetDataList(2, result.Values); da.SetData(3, true); }
    catch (System.Exception ex) when (ex is JsonException or InvalidDataException) { Fail("Invalid JSON: " + ex.Message); da.SetData(3, false); }
  }
}
