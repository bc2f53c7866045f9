/*
 * Grasshopper component that shows a list of input values as checkboxes and outputs the checked
 * ones. SolveInstance resets the view, reads values, labels, default indices and icons, and builds
 * options through Choices.Create. It then resolves the checked keys from stored state and defaults
 * via SelectionModes.Checklist. PrepareSelection validates an incoming key array against the
 * current options and returns a deferred action that writes State.SelectionKeys, the same state
 * SolveInstance reads.
 */
using System.IO;
using System.Text.Json;
using Grasshopper.Kernel;
using GhGoo = Grasshopper.Kernel.Types;
using ChoiceModel = MinoTo.Core.Choice;
using MinoTo.Core;

namespace MinoTo.Grasshopper;

public sealed class ChecklistComponent : WidgetComponent {
  public ChecklistComponent() : base("Checklist Input", "Checklist", "checklist", "Inputs") { }
  public override Guid ComponentGuid => new("aa470701-4058-43a3-b25e-2a14e4cef105");
  protected override void RegisterInputParams(GH_InputParamManager p) {
    Common(p);
    p.AddGenericParameter("Values", "V", "Choices to show as checkboxes: text, finite numbers or Booleans.", GH_ParamAccess.list);
    p[3].Optional = true;
    p.AddTextParameter("Labels", "L", "Optional display text for each checkbox, in Values order.", GH_ParamAccess.list);
    p[4].Optional = true;
    p.AddIntegerParameter("Default indices", "I", "Positions to check initially, starting at 0.", GH_ParamAccess.list);
    p[5].Optional = true;
  }
  protected override void RegisterOutputParams(GH_OutputParamManager p) {
    p.AddGenericParameter("Values", "V", "Checked values in their original Values order and type.", GH_ParamAccess.list);
    p.AddIntegerParameter("Indices", "I", "Positions of checked values, starting at 0.", GH_ParamAccess.list);
  }
  protected override void SolveInstance(IGH_DataAccess da) {
    if (!Begin(da)) return;
    // Reset before reading so that, if option building throws, the view is left with no options
    // and nothing checked.
    View.Multiple = true; View.Options = []; View.SelectedKeys = [];
    List<GhGoo.IGH_Goo> values = [];
    List<string> labels = [];
    List<int> initial = [];
    var icons = ReadChoiceIcons(da);
    ReadList(da, 3, values);
    ReadList(da, 4, labels);
    ReadList(da, 5, initial);
    try {
      View.Options = Choices.Create([.. values.Select(OutputComponent.Primitive)], labels, icons);
      View.SelectedKeys = SelectionModes.Checklist(View.Options, State.SelectionKeys, initial);
      // Indices follow Options order, not selection order: with keys a, b, c and selected {c, a},
      // this yields [0, 2].
      var indices = View.Options.Select((o, i) => (o, i)).Where(x => View.SelectedKeys.Contains(x.o.Key)).Select(x => x.i).ToList();
      da.SetDataList(0, indices.Select(i => View.Options[i].Value));
      da.SetDataList(1, indices);
    } catch (InvalidDataException ex) { Fail(ex.Message); }
  }
  /// <summary>
  /// Validation happens now; the returned action only assigns, so a rejected request never touches
  /// State. An empty array is accepted and clears the selection.
  /// </summary>
  public Action PrepareSelection(JsonElement value) {
    if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > View.Options.Count)
      throw new InvalidDataException("Checklist requires selected option keys.");
    var keys = value.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : throw new InvalidDataException("Option key required.")).ToList();
    // Duplicate keys are rejected, and so is any key missing from the current options.
    if (keys.Distinct().Count() != keys.Count || keys.Any(k => !View.Options.Any(o => o.Key == k)))
      throw new InvalidDataException("A selected option no longer exists.");
    return () => State.SelectionKeys = keys;
  }
}
