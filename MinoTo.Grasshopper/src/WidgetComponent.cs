/*
 * Base Grasshopper component for Studio widgets. It keeps a fixed array of every input port the
 * widget can have, shows only the primary ones on the canvas, and keeps the rest as standalone
 * parameters whose stored values are still read. Reads therefore use "original" indices into that
 * array, never live port positions. Each solve starts in Begin, which fills the shared View from
 * Label, Group, Visible, tooltip and icon inputs. Input-style widgets solve through SolveInputs
 * instead: it turns the Label name tree into a family of child controls and runs the subclass
 * solve once per child, with View and State swapped to that child. Edits from the panel are first
 * validated into returned actions and applied later, and Write/Read persist state, hidden ports
 * and selection outputs while migrating older archives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using MinoTo.Core;

namespace MinoTo.Grasshopper;

/// <summary>
/// Shared behaviour for every widget. Subclasses define the inputs
/// that make sense for their kind; editable widgets override
/// <see cref="PrepareInput"/>, whose edit <see cref="Apply"/> runs.
/// </summary>
public abstract class WidgetComponent : GH_Component, IGH_VariableParameterComponent
{
  /// <summary>
  /// Every input parameter in creation order, shown or hidden. Subclass ports come first, then
  /// Tooltip, Show tooltip and the kind-specific ports. An "original index" means a position in
  /// this array, and it stays stable when ports are hidden or reordered.
  /// </summary>
  IGH_Param[] allInputs;
  /// <summary>
  /// Names of inputs that stay registered on the canvas and can never be hidden or removed through
  /// the variable-parameter interface.
  /// </summary>
  HashSet<string> primary;
  /// <summary>
  /// Persisted widget state; for input families it also holds the InputFamily with each child's
  /// value.
  /// </summary>
  SavedState rootState = new();
  /// <summary>
  /// Non-null only while one family child is being solved or edited; during that time State
  /// resolves to it instead of rootState.
  /// </summary>
  SavedState childState;
  /// <summary>
  /// Branch path of the child currently being solved; SetInputOutput appends to this path while it
  /// is set.
  /// </summary>
  GH_Path outputPath;
  /// <summary>
  /// One output tree per registered output, filled per child during SolveInputs and written to the
  /// ports at the end of the solve.
  /// </summary>
  GH_Structure<IGH_Goo>[] familyOutputs;
  bool visibilityMigrated;
  /// <summary>
  /// Selection or geometry outputs in role order, including hidden ones. The role index, not the
  /// live port index, decides what each output carries.
  /// </summary>
  IGH_Param[] selectionOutputs = [];
  /// <summary>
  /// Set when an archive has no secondary-outputs chunk. It is consumed once after the component
  /// joins a document, to hide the unwired secondary outputs.
  /// </summary>
  bool compactLegacyOutputs;
  /// <summary>
  /// InstanceGuid for which the selection-output identities were issued. When a copy gets a new
  /// InstanceGuid, the mismatch triggers fresh guids for the hidden outputs.
  /// </summary>
  Guid selectionOutputOwner;
  /// <summary>
  /// Raw saved JSON that SavedState.Parse rejected. While it is set, configuration is blocked,
  /// every solve fails, and Write stores this text unchanged in place of State.
  /// </summary>
  string incompatible;

  /// <summary>
  /// Writes always go to rootState. Reads see the child state while a family child is active.
  /// </summary>
  public SavedState State { get => childState ?? rootState; private set => rootState = value; }
  public Widget View { get; protected set; } = new();
  protected bool ReadFromArchive { get; private set; }

  public bool ConfigurationAvailable => incompatible is null;

  protected WidgetComponent(string name, string nick, string kind, string category)
    : base(name, nick, WidgetDescriptions.For(kind, name), "Eldato", category)
  {
    // The base constructor has already registered the subclass ports, so InitializeInputs can
    // append the shared ports after them.
    View.Kind = kind;
    InitializeInputs(kind);
    InitializeSecondaryOutputs();
    // Placeholder text only; UpdateStudioStatus replaces it after each solve.
    Message = kind == "dashboard" ? "Studio layout" : "Shown in Studio";
  }

  /// <summary>
  /// Groups the ribbon icons by kind; any unlisted kind falls into the primary band.
  /// </summary>
  public override GH_Exposure Exposure => View?.Kind switch
  {
    "dropdown" or "checklist" => GH_Exposure.secondary,
    "sequence" or "button" => GH_Exposure.tertiary,
    "filePicker" or "folderPicker" or "geometryPicker" => GH_Exposure.quarternary,
    "sankey" or "bar" or "line" or "donut" or "radar" or "scatter" => GH_Exposure.secondary,
    "json" or "table" => GH_Exposure.tertiary,
    "imagePreview" or "imageGallery" => GH_Exposure.quarternary,
    _ => GH_Exposure.primary
  };
  protected override System.Drawing.Bitmap Icon => StudioIcon.For(View?.Kind ?? "");

  /// <summary>Common, always-present input ports.</summary>
  protected void Common(GH_InputParamManager p)
  {
    // Metric widgets take a list with an empty default, one label per data branch. Every other
    // kind takes a single item defaulting to the component name.
    p.AddTextParameter("Label", "L", this is MetricComponent
      ? "One label for each data branch, in branch order. A single label is reused for every branch; empty labels use series names or branch paths."
      : "Name shown above this widget in MinoTo. Input components also accept a list or tree of names to create multiple controls.",
      this is MetricComponent ? GH_ParamAccess.list : GH_ParamAccess.item, this is MetricComponent ? "" : Name);
    p.AddTextParameter("Group", "G", "Optional section name for this widget. A wired Group determines its section in MinoTo.", GH_ParamAccess.item, "");
    p.AddBooleanParameter("Visible", "V", "Set to false to hide this widget in MinoTo without deleting it from Grasshopper.", GH_ParamAccess.item, true);
  }

  /// <summary>Returns false after reporting invalid data or an incompatible configuration.</summary>
  protected bool Begin(IGH_DataAccess da)
  {
    // The Id ties the panel's state to this component instance. RenderRevision grows by one on
    // every solve, so PrepareOutputSelection can reject a selection made against an older render.
    View.Id = InstanceGuid.ToString();
    View.RenderRevision++;
    View.Error = null;
    View.Warning = null;
    string label = Name;
    string group = "";
    bool visible = true;
    // Input kinds skip Label here because SolveInputs reads port 0 as the name tree. Metric
    // widgets keep their whole label list.
    if (this is MetricComponent)
    {
      var labels = new List<string>();
      ReadList(da, 0, labels, allowRetired: false);
      View.MetricLabels = labels;
    }
    else if (!IsInput) ReadData(da, 0, ref label, allowRetired: false);
    if (this is not DashboardComponent)
    {
      // Group and Visible are retired in Relevant, so they are read with allowRetired. Visible is
      // read only when wired; an unwired stored false is left for NeedsVisibilityMigration rather
      // than applied here.
      ReadData(da, 1, ref group, allowRetired: true);
      if (Port(2).SourceCount > 0) ReadData(da, 2, ref visible, allowRetired: true);
    }
    View.Label = label;
    View.Group = group;
    View.Visible = visible;
    // Records whether a Group wire exists, separately from its value, which may be empty.
    View.GroupWired = Port(1).SourceCount > 0;
    var tooltip = "";
    var showTooltip = false;
    // Tooltip and Show tooltip are found by name because their original index depends on how many
    // ports the subclass registered.
    ReadData(da, Array.FindIndex(allInputs, p => p.Name == "Tooltip"), ref tooltip);
    ReadData(da, Array.FindIndex(allInputs, p => p.Name == "Show tooltip"), ref showTooltip);
    // Keeps at most the first 2000 characters; for example, a 2500-character tooltip is cut to
    // 2000.
    View.Tooltip = tooltip.Length <= 2000 ? tooltip : tooltip[..2000];
    // The info icon needs both the switch and tooltip text that is not just whitespace.
    View.ShowTooltips = showTooltip && !string.IsNullOrWhiteSpace(View.Tooltip);
    View.Icon = null;
    // Only some kinds have a single Icon port. When it is missing, View.Icon stays null.
    int iconIndex = Array.FindIndex(allInputs, p => p.Name == "Icon");
    if (iconIndex >= 0)
    {
      var icon = "";
      ReadData(da, iconIndex, ref icon);
      // An icon name that WidgetIcons.Normalize rejects with InvalidDataException fails the whole
      // solve with that message.
      try { View.Icon = WidgetIcons.Normalize(icon); }
      catch (InvalidDataException e) { Fail(e.Message); return false; }
    }
    // Checked after the label and group have been read, so the failed widget still shows its name.
    if (incompatible is not null)
    {
      Fail("Configuration requires a newer MinoTo version; preserved on save.");
      return false;
    }
    return true;
  }

  /// <summary>Reads the Icons list input for choice widgets.</summary>
  protected List<string> ReadChoiceIcons(IGH_DataAccess da)
  {
    // Returns an empty list for kinds without an Icons list port.
    var icons = new List<string>();
    int index = Array.FindIndex(allInputs, p => p.Name == "Icons");
    if (index >= 0) ReadList(da, index, icons);
    return icons;
  }

  /// <summary>
  /// Records the error on View for the panel as well as on the canvas.
  /// </summary>
  protected void Fail(string message)
  {
    View.Error = message;
    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
  }

  protected void Warn(string message)
  {
    View.Warning = message;
    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
  }

  /// <summary>Refreshes the canvas message with this widget's publishing status.</summary>
  internal void UpdateStudioStatus(DashboardComponent owner)
  {
    // Counts the dashboards in this document for which Session.Includes reports this widget. Two
    // such dashboards give "In 2 panels", one gives "In 1 panel" and none gives "Not published".
    var count = OnPingDocument()?.Objects.OfType<DashboardComponent>().Count(d => Session.Includes(d, this)) ?? 0;
    var message = ConfigurationAvailable
      ? this is DashboardComponent dashboard ? dashboard.DashboardName : (View.Visible
        ? (count == 0 ? "Not published" : $"In {count} panel{(count == 1 ? "" : "s")}")
        : "Hidden in Studio")
      : "Update required";
    // Leaving early avoids a layout expiry, and the redraw it causes, when the message text is
    // unchanged.
    if (Message == message) return;
    Message = message;
    Attributes?.ExpireLayout();
  }

  protected override void AfterSolveInstance()
  {
    base.AfterSolveInstance();
    // Passes the dashboard with the lowest InstanceGuid, or null when the document has none.
    UpdateStudioStatus(OnPingDocument()?.Objects.OfType<DashboardComponent>().OrderBy(c => c.InstanceGuid).FirstOrDefault());
  }

  /// <summary>Adds the selection outputs for chart and gallery widgets.</summary>
  protected void RegisterSelectionOutputs(GH_OutputParamManager p)
  {
    // Only these chart and gallery kinds get the index and path outputs.
    if (this is not (BarComponent or LineComponent or DonutComponent or ScatterComponent or RadarComponent or SankeyComponent or ImageGalleryComponent)) return;
    p.AddIntegerParameter("Selected index", "I", "Indices of selected source items, starting at 0. Returns -1 when nothing is selected.", GH_ParamAccess.list);
    p.AddTextParameter("Selected path", "P", "Grasshopper branch path for each selected item, in selection order. Empty for Gallery and Sankey nodes.", GH_ParamAccess.list);
  }

  protected void EmitSelection(IGH_DataAccess da)
  {
    // Builds the current selection from the multi-item list. It falls back to the single
    // OutputSelection and drops every entry OutputSelections.Valid rejects for the current View.
    View.CanSelect = OutputSelections.Supports(View.Kind);
    View.SelectedOutputs = (State.OutputSelectionItems ?? (State.OutputSelection is null ? [] : [State.OutputSelection]))
      .Where(s => OutputSelections.Valid(View, s)).ToList();
    View.SelectedOutput = View.SelectedOutputs.FirstOrDefault();
    if (!View.CanSelect) return;
    // Role 0 carries indices and role 1 carries paths; hidden roles (index < 0) are skipped. An
    // empty selection emits -1 or "". A path [0, 2] is written as {0;2}, and an empty path as "".
    for (var roleIndex = 0; roleIndex < selectionOutputs.Length; roleIndex++)
    {
      var index = Params.Output.IndexOf(selectionOutputs[roleIndex]);
      if (index < 0) continue;
      if (roleIndex == 0) da.SetDataList(index, View.SelectedOutputs.Count == 0 ? new[] { -1 } : View.SelectedOutputs.Select(s => s.Index));
      else da.SetDataList(index, View.SelectedOutputs.Count == 0 ? new[] { "" } : View.SelectedOutputs.Select(s => s.Path.Length == 0 ? "" : "{" + string.Join(';', s.Path) + "}"));
    }
  }

  /// <summary>
  /// All validation runs here and throws before any state changes. The returned action only stores
  /// the result.
  /// </summary>
  public Action PrepareOutputSelection(JsonElement payload)
  {
    // The payload must carry the renderRevision of the current solve. After any re-solve, an older
    // selection is refused.
    if (!OutputSelections.Supports(View.Kind) || payload.GetProperty("renderRevision").GetInt64() != View.RenderRevision)
      throw new InvalidDataException("Chart data changed. Select an item in the current preview.");
    var selection = Json.Read<OutputSelection>(payload.GetRawText());
    // A missing or null selectionMode counts as "replace".
    var mode = payload.TryGetProperty("selectionMode", out var modeValue) ? modeValue.GetString() ?? "replace" : "replace";
    // A gallery holds one selected image, so only replace is accepted.
    if (View.Kind == "imageGallery" && mode != "replace") throw new InvalidDataException("Gallery accepts one selection.");
    // The new selection is computed now from the current SelectedOutputs. Running the action later
    // does not recompute it.
    var result = OutputSelections.Update(View, View.SelectedOutputs, selection, mode);
    return () =>
    {
      // Stores both the list and its first item, the same two fields EmitSelection reads back.
      State.OutputSelectionItems = result;
      State.OutputSelection = result.FirstOrDefault();
    };
  }

  /// <summary>Subclasses return the edit; <see cref="Apply"/> executes it.</summary>
  public virtual Action PrepareInput(object value) => throw new InvalidDataException("This widget is read only.");
  /// <summary>
  /// Prepares and runs the edit at once, so validation errors surface to the caller of Apply.
  /// </summary>
  public void Apply(object value) => PrepareInput(value)();

  /// <summary>
  /// Outside a child context, a family with exactly one child mirrors the root value into that
  /// child. Otherwise the next SolveInputs would restore the child's older value.
  /// </summary>
  public void SetStateValue(object value)
  {
    State.Value = value;
    State.HasValue = true;
    if (childState is null && rootState.InputFamily?.Children.Count == 1)
    {
      var child = rootState.InputFamily.Children[0];
      child.Value = value;
      child.HasValue = true;
      child.SelectionKey = State.SelectionKey;
    }
  }

  public override bool Write(GH_IO.Serialization.GH_IWriter writer)
  {
    // An unreadable configuration is written back verbatim so saving does not destroy it.
    writer.SetString("MinoTo", incompatible ?? Json.Write(State));
    writer.SetBoolean("MinoToVisibilityMigrated", visibilityMigrated);
    // Records whether port 4 is already the integer Mode, so Read can recreate the matching port
    // type before loading.
    if (this is OutputComponent) writer.SetBoolean("MinoToIntegerMode", Port(4) is Param_Integer);
    // Saved inverted: true means the dashboard no longer needs the tab migration.
    if (this is DashboardComponent dashboard) writer.SetBoolean("MinoToLayoutTabs", !dashboard.NeedsTabMigration);
    WriteHiddenInputs(writer);
    WriteSecondaryOutputs(writer);
    return base.Write(writer);
  }

  public override bool Read(GH_IO.Serialization.GH_IReader reader)
  {
    // Lets AddedToDocument tell a loaded dashboard from a newly placed one.
    ReadFromArchive = true;
    if (this is DashboardComponent dashboardLayout)
      dashboardLayout.NeedsTabMigration = !reader.ItemExists("MinoToLayoutTabs") || !reader.GetBoolean("MinoToLayoutTabs");
    visibilityMigrated = reader.ItemExists("MinoToVisibilityMigrated") && reader.GetBoolean("MinoToVisibilityMigrated");
    // Must run before base.Read so port 4 has the archived type when the stored parameter data is
    // loaded into it.
    PrepareArchivedMode(reader);
    // An archive without the hidden-inputs chunk stored its ports only by position.
    bool legacyInputs = reader.FindChunk("MinoToHiddenInputs") is null;
    // Captured before base.Read, which can replace the registered outputs.
    var legacyOutputs = selectionOutputs.Length == 0 ? Params.Output.ToArray() : selectionOutputs;
    incompatible = null;
    // Starts from an empty state so a failed parse does not keep the previous state.
    State = new SavedState();
    if (reader.ItemExists("MinoTo"))
    {
      var raw = reader.GetString("MinoTo");
      try { State = SavedState.Parse(raw); }
      catch { incompatible = raw; } // keep unknown future configurations verbatim
    }
    var ok = base.Read(reader);
    if (legacyInputs)
    {
      // Legacy path: re-registers each input that has a positional param_input chunk and turns
      // every input without one into a hidden standalone parameter.
      Params.Clear();
      for (int i = 0; i < allInputs.Length; i++)
      {
        var chunk = reader.FindChunk("param_input", i);
        if (chunk is not null)
        {
          allInputs[i].Attributes = new GH_LinkedParamAttributes(allInputs[i], Attributes);
          allInputs[i].Read(chunk);
          Params.RegisterInputParam(allInputs[i]);
        }
        else MakeStandalone(allInputs[i]);
      }
      // Every legacy output is re-registered whether or not its chunk exists; missing chunks keep
      // the constructor defaults.
      for (int i = 0; i < legacyOutputs.Length; i++)
      {
        legacyOutputs[i].Attributes = new GH_LinkedParamAttributes(legacyOutputs[i], Attributes);
        var chunk = reader.FindChunk("param_output", i);
        if (chunk is not null) legacyOutputs[i].Read(chunk);
        Params.RegisterOutputParam(legacyOutputs[i]);
      }
      Params.OnParametersChanged();
    }
    ReadHiddenInputs(reader);
    ReadSecondaryOutputs(reader);
    // Applied last because the archived port data may carry an older access mode, description or
    // name.
    if (this is MetricComponent)
    {
      allInputs[0].Access = GH_ParamAccess.list;
      allInputs[0].Description = "One label for each data branch. A single label is reused for every branch; empty labels use series names or branch paths.";
    }
    if (this is DashboardComponent)
    {
      allInputs[0].Name = "Name";
      allInputs[0].NickName = "Name";
    }
    return ok;
  }

  public override void AddedToDocument(GH_Document document)
  {
    base.AddedToDocument(document);
    // A pasted or duplicated component gets fresh guids for its hidden outputs before anything
    // else refers to them.
    EnsureOutputIdentities();
    Session.Ensure();
    // Only a dashboard placed new, not one loaded from a file, is queued as a new container.
    if (this is DashboardComponent && !ReadFromArchive) Session.QueueNewContainer(document, InstanceGuid);
    // Compaction waits for the next scheduled solution. The check skips it if the component is no
    // longer in that document by then.
    document.ScheduleSolution(1, d => { if (OnPingDocument() == d) { CompactIrrelevantInputs(); CompactLegacyOutputs(); } });
  }
  protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
  {
    base.AppendAdditionalComponentMenuItems(menu);
    AppendInputMenu(menu);
    AppendOutputMenu(menu);
    if (this is DashboardComponent dashboard)
      Menu_AppendItem(menu, "Open " + dashboard.DashboardName, (_, _) => Session.OpenDashboard(dashboard.InstanceGuid.ToString()));
    else Session.AppendPublishItems(menu, this, -1);
    // HostLink.OpenPanel may be null, in which case the item does nothing.
    Menu_AppendItem(menu, "Open MinoTo", (_, _) => HostLink.OpenPanel?.Invoke());
    if (this is OutputComponent or JsonComponent or ImagePreviewComponent or ImageGalleryComponent or SankeyComponent)
      Menu_AppendItem(menu, "Quick Preview", (_, _) => Session.OpenPreview(InstanceGuid.ToString()));
  }

  public override void CreateAttributes()
  {
    base.CreateAttributes();
    RebindPortAttributes();
  }

  /// <summary>
  /// Each registered port needs linked attributes whose parent is this component's current
  /// attributes. CreateAttributes replaces that parent, so stale links are rebuilt here.
  /// </summary>
  void RebindPortAttributes()
  {
    if (Attributes is null || Params is null) return;
    foreach (var param in Params.Input.Concat(Params.Output))
      if (param.Attributes is not GH_LinkedParamAttributes || param.Attributes.Parent != Attributes)
        param.Attributes = new GH_LinkedParamAttributes(param, Attributes);
  }

  /// <summary>
  /// Hidden parameters get floating attributes so they are no longer laid out as part of this
  /// component, while they keep their persistent data.
  /// </summary>
  static void MakeStandalone(IGH_Param p)
  {
    p.Attributes = null;
    p.Attributes = new GH_FloatingParamAttributes(p);
  }

  void InitializeInputs(string kind)
  {
    // Appended to every kind; Relevant later retires them for dashboards.
    var tooltip = new Param_String
    {
      Name = "Tooltip",
      NickName = "Tip",
      Description = "Optional help shown when someone points to or focuses the widget's info icon. Plain text only.",
      Access = GH_ParamAccess.item,
      Optional = true
    };
    var showTooltip = new Param_Boolean
    {
      Name = "Show tooltip",
      NickName = "ShowTooltip",
      Description = "Show the widget's info icon when Tooltip has text. Off by default.",
      Access = GH_ParamAccess.item
    };
    // Stored default false, so the info icon stays off until switched on.
    showTooltip.PersistentData.Append(new GH_Boolean(false));
    Params.RegisterInputParam(tooltip);
    Params.RegisterInputParam(showTooltip);
    if (kind == "number")
    {
      // Number widgets only; DisplayInputs places this port after original index 3.
      var randomize = new Param_Boolean
      {
        Name = "Randomize",
        Description = "Give each newly created slider in a named input family a random starting value on the step grid. Existing values stay unchanged; Reset uses Default.",
        Access = GH_ParamAccess.item
      };
      randomize.PersistentData.Append(new GH_Boolean(false));
      Params.RegisterInputParam(randomize);
    }
    if (kind == "textInput")
    {
      // No stored default, so older definitions with this port unset can keep their previous
      // submit behaviour.
      Params.RegisterInputParam(new Param_Boolean
      {
        Name = "Show submit button",
        NickName = "Submit",
        Description = "False: update Grasshopper while typing. True: update only after clicking Submit. Older definitions with this input unset keep their previous Enter/blur or multiline Apply behavior.",
        Access = GH_ParamAccess.item,
        Optional = true
      });
      Params.RegisterInputParam(new Param_String
      {
        Name = "Submit button text",
        NickName = "SubmitText",
        Description = "Text on the submit button, such as Send or Go. Leave empty for Submit. Up to 80 plain-text characters.",
        Access = GH_ParamAccess.item,
        Optional = true
      });
    }
    if (kind == "dropdown")
      Params.RegisterInputParam(new Param_Integer
      {
        Name = "Mode",
        NickName = "Mode",
        Description = "0 = Dropdown (choose directly), 1 = Value sequence (step and stop at either end), 2 = Value cycle (step and wrap around).",
        Access = GH_ParamAccess.item,
        Optional = true
      });
    if (kind == "dashboard")
    {
      // Legacy dashboard setting with stored default true; LegacyDockable and ReadLegacyDockable
      // read it at original index 5.
      var dockable = new Param_Boolean
      {
        Name = "Dockable",
        NickName = "Dock",
        Description = "Legacy setting for older definitions: true opens a Rhino dockable panel; false opens a separate window.",
        Access = GH_ParamAccess.item
      };
      dockable.PersistentData.Append(new GH_Boolean(true));
      Params.RegisterInputParam(dockable);
      Params.RegisterInputParam(new Param_String
      {
        Name = "Tabs",
        NickName = "Tabs",
        Description = "Legacy tab names for older definitions. New tabs are edited in MinoTo's layout editor.",
        Access = GH_ParamAccess.list,
        Optional = true
      });
      Params.RegisterInputParam(new Param_String
      {
        Name = "Tab keys",
        NickName = "TabKeys",
        Description = "Legacy stable identifiers matching Tabs. Keep existing wires to preserve older layouts.",
        Access = GH_ParamAccess.list,
        Optional = true
      });
    }
    if (kind is "imageGallery" or "imagePreview")
    {
      var gallery = kind == "imageGallery";
      Params.RegisterInputParam(new Param_String
      {
        Name = gallery ? "Titles" : "Title",
        Description = "Optional title shown with each image. For a gallery, give titles in Paths order; up to 200 characters per image.",
        Access = gallery ? GH_ParamAccess.list : GH_ParamAccess.item,
        Optional = true
      });
      Params.RegisterInputParam(new Param_String
      {
        Name = gallery ? "Subtitles" : "Subtitle",
        Description = "Optional plain-text caption below each image. Up to three lines and 600 characters are shown per image.",
        Access = gallery ? GH_ParamAccess.list : GH_ParamAccess.item,
        Optional = true
      });
      var expanded = new Param_Boolean
      {
        Name = "Allow expanded view",
        Description = "Allow clicking an image to open a larger viewer. Choosing a gallery item does not open it automatically.",
        Access = GH_ParamAccess.item,
        Optional = true
      };
      expanded.PersistentData.Append(new GH_Boolean(true));
      Params.RegisterInputParam(expanded);
    }
    if (kind == "geometryPicker")
    {
      var buttonText = new Param_String
      {
        Name = "ButtonText",
        NickName = "ButtonText",
        Description = "Text on the geometry selection button. Leave blank for Select geometry; up to 80 plain-text characters.",
        Access = GH_ParamAccess.item,
        Optional = true
      };
      buttonText.PersistentData.Append(new GH_String("Select geometry"));
      Params.RegisterInputParam(buttonText);
    }
    // Choice kinds get a list (one icon per value), and the others a single Icon. Geometry pickers
    // store a default icon name.
    if (kind is "geometryPicker" or "button" or "metric" or "dropdown" or "checklist")
    {
      var choices = kind is "dropdown" or "checklist";
      var icon = new Param_String
      {
        Name = choices ? "Icons" : "Icon",
        NickName = "Icon",
        Description = "Optional Lucide icon name, e.g. ruler or building-2. Blank means no icon. Open the in-panel icon picker for all supported names. PascalCase names also work."
          + (choices ? " Supply one entry per value; blank entries omit an icon." : ""),
        Access = choices ? GH_ParamAccess.list : GH_ParamAccess.item,
        Optional = true
      };
      Params.RegisterInputParam(icon);
      if (kind == "geometryPicker") icon.PersistentData.Append(new GH_String("box"));
    }
    // Snapshot taken once all ports are registered. From here on, original indices refer to this
    // array.
    allInputs = Params.Input.ToArray();
    ConfigureNameTree();
    UpdatePortLabels();
    // Names of the ports always shown for each kind; unknown kinds keep only Data.
    primary = (kind switch
    {
      "geometryPicker" or "filePicker" or "folderPicker" or "button" => new[] { "Label" },
      "imagePreview" => new[] { "Path" },
      "imageGallery" => new[] { "Paths", "Mode" },
      "sankey" => new[] { "Nodes", "Sources", "Targets", "Weights" },
      "number" => new[] { "Default", "Minimum", "Maximum" },
      "toggle" or "textInput" => new[] { "Default" },
      "checklist" or "dropdown" => new[] { "Values" },
      "sequence" => new[] { "Values", "Interval" },
      "dashboard" => new[] { "Name" },
      "metric" => new[] { "Data", "Reduction" },
      "scatter" => new[] { "Data", "Mode", "X values" },
      "table" => new[] { "Data", "Headers" },
      "donut" or "radar" or "bar" or "line" => new[] { "Data", "Mode" },
      _ => new[] { "Data" }
    }).ToHashSet();
    // Input kinds also keep Label visible because it carries the name tree.
    if (IsInput) primary.Add("Label");
    // Every non-primary port leaves the canvas but keeps its stored value for later reads.
    foreach (var param in allInputs.Where(p => !primary.Contains(p.Name)))
    {
      Params.UnregisterInputParameter(param, false);
      MakeStandalone(param);
    }
    OrderVisibleInputs();
    Params.OnParametersChanged();
  }

  /// <summary>
  /// Reads the stored value of original index 5. A missing or non-boolean value counts as true.
  /// </summary>
  protected bool LegacyDockable()
  {
    if (allInputs.Length > 5 && allInputs[5] is Param_Boolean dockable)
      return dockable.PersistentData.AllData(true).FirstOrDefault() is not GH_Boolean value || value.Value;
    return true;
  }

  protected void ReadContainerTabs(IGH_DataAccess da)
  {
    if (this is not DashboardComponent dashboard) return;
    var tabs = new List<string>();
    var keys = new List<string>();
    // Original indices 6 and 7 are treated as Tabs and Tab keys.
    bool wired = allInputs[6].SourceCount > 0 || allInputs[7].SourceCount > 0;
    // Legacy tab lists are read only while wired or while a migration is pending. Otherwise empty
    // lists are passed along with wired = false.
    if (wired || dashboard.NeedsTabMigration)
    {
      ReadList(da, 6, tabs, allowRetired: true);
      ReadList(da, 7, keys, allowRetired: true);
    }
    dashboard.SetTabSource(wired, tabs, keys);
  }

  protected bool ReadLegacyDockable(IGH_DataAccess da)
  {
    bool dockable = true;
    // A visible Dockable port reads solve data; a hidden one falls back to its stored value.
    int index = Params.Input.IndexOf(allInputs[5]);
    if (index >= 0) da.GetData(index, ref dockable);
    else dockable = LegacyDockable();
    return dockable;
  }

  IGH_Param Port(int originalIndex) => allInputs[originalIndex];

  /// <summary>
  /// Resolution order: a port Relevant retires returns false unless allowRetired is set. Input
  /// families read one shared value from a tree port, taken from wired data or from stored data
  /// when the port is hidden. Other widgets read through da when the port is registered, else from
  /// the first stored item. For example, a hidden Unit port storing "mm" still yields "mm". It
  /// returns false, leaving value unchanged, when nothing can be cast to T.
  /// </summary>
  protected bool ReadData<T>(IGH_DataAccess da, int originalIndex, ref T value, bool allowRetired = false)
  {
    var param = Port(originalIndex);
    if (!allowRetired && !Relevant(param.Name)) return false;
    int index = Params.Input.IndexOf(param);
    if (IsInput && param.Access == GH_ParamAccess.tree)
    {
      var items = (index < 0 ? PersistentItems(param) : param.VolatileData.AllData(true)).ToArray();
      // A family-wide setting must be a single value; for example, a Minimum with two items throws
      // instead of choosing one.
      if (items.Length > 1) throw new InvalidDataException(param.Name + " is shared by the input family; supply one value.");
      var item = items.FirstOrDefault();
      if (item is not null && item.CastTo(out T shared))
      {
        value = shared;
        return true;
      }
      return false;
    }
    if (index >= 0) return da.GetData(index, ref value);
    var stored = PersistentItems(param).FirstOrDefault();
    if (stored is not null && stored.CastTo(out T result))
    {
      value = result;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Same resolution as ReadData but collects every castable item into values, which is appended to
  /// rather than cleared. Items are added directly when already of type T and otherwise cast; items
  /// that fail both are skipped.
  /// </summary>
  protected bool ReadList<T>(IGH_DataAccess da, int originalIndex, List<T> values, bool allowRetired = false)
  {
    var param = Port(originalIndex);
    if (!allowRetired && !Relevant(param.Name)) return false;
    int index = Params.Input.IndexOf(param);
    if (IsInput && param.Access == GH_ParamAccess.tree)
    {
      // One list of choices is shared by the whole family; wired data split over two or more
      // branches throws.
      if (index >= 0 && param.VolatileData.PathCount > 1)
        throw new InvalidDataException(param.Name + " uses one shared list of choices for every input name.");
      foreach (var goo in index < 0 ? PersistentItems(param) : param.VolatileData.AllData(true))
        if (goo is T direct) values.Add(direct);
        else if (goo.CastTo(out T cast)) values.Add(cast);
      // Returns true only when at least one item was added.
      return values.Count > 0;
    }
    if (index >= 0) return da.GetDataList(index, values);
    foreach (var goo in PersistentItems(param))
      if (goo is T direct) values.Add(direct);
      else if (goo.CastTo(out T cast)) values.Add(cast);
    return values.Count > 0;
  }

  /// <summary>
  /// A retired port yields an empty tree and false. A hidden port yields its stored tree, or an
  /// empty tree when the stored type differs from T.
  /// </summary>
  protected bool ReadTree<T>(IGH_DataAccess da, int originalIndex, out GH_Structure<T> tree) where T : IGH_Goo
  {
    var param = Port(originalIndex);
    if (!Relevant(param.Name))
    {
      tree = new GH_Structure<T>();
      return false;
    }
    int index = Params.Input.IndexOf(param);
    if (index >= 0) return da.GetDataTree(index, out tree);
    tree = Persistent(param) as GH_Structure<T> ?? new GH_Structure<T>();
    return true;
  }

  /// <summary>
  /// PersistentData lives on the typed parameter classes, so each supported parameter type is
  /// matched separately; any other type gives null.
  /// </summary>
  static object Persistent(IGH_Param p) => p switch
  {
    Param_String text => text.PersistentData,
    Param_Number number => number.PersistentData,
    Param_Integer integer => integer.PersistentData,
    Param_Boolean boolean => boolean.PersistentData,
    Param_Colour colour => colour.PersistentData,
    Param_GenericObject generic => generic.PersistentData,
    _ => null
  };

  /// <summary>
  /// Flattens whatever stored tree Persistent returns into goo items; unknown shapes give an empty
  /// sequence.
  /// </summary>
  static IEnumerable<IGH_Goo> PersistentItems(IGH_Param p) => Persistent(p) switch
  {
    GH_Structure<GH_String> text => text.AllData(true).Cast<IGH_Goo>(),
    GH_Structure<GH_Number> number => number.AllData(true).Cast<IGH_Goo>(),
    GH_Structure<GH_Integer> integer => integer.AllData(true).Cast<IGH_Goo>(),
    GH_Structure<GH_Boolean> boolean => boolean.AllData(true).Cast<IGH_Goo>(),
    GH_Structure<GH_Colour> colour => colour.AllData(true).Cast<IGH_Goo>(),
    GH_Structure<IGH_Goo> generic => generic.AllData(true),
    _ => Array.Empty<IGH_Goo>()
  };

  /// <summary>
  /// Decides per kind whether a port applies. Tabs, Tab keys, Dockable, Group and Visible always
  /// return false: they are read only with allowRetired and stay visible only while wired. Names
  /// not listed apply to every kind.
  /// </summary>
  bool Relevant(string name) => name switch
  {
    "Tabs" or "Tab keys" => false,
    "Dockable" => false,
    "Group" or "Visible" => false,
    "Tooltip" or "Show tooltip" => View.Kind != "dashboard",
    "Legend" => View.Kind is "bar" or "line" or "donut" or "scatter" or "radar",
    "X label" or "Y label" => View.Kind is "bar" or "line" or "scatter",
    "X values" => View.Kind is "scatter" or "line",
    "Unit" or "Format" or "Reduction" => View.Kind == "metric",
    "Column types" => View.Kind == "table",
    "Series names" => View.Kind is "bar" or "line" or "donut" or "scatter" or "radar",
    "Headers" => View.Kind == "table",
    "Labels" => View.Kind is "sankey" or "checklist" or "dropdown" or "sequence" or "bar" or "line" or "donut" or "radar" or "table" or "scatter",
    "Colors" => View.Kind is "sankey" or "metric" or "bar" or "line" or "donut" or "radar" or "scatter" or "textOutput",
    _ => true
  };

  /// <summary>
  /// The ports offered in the "Secondary inputs" menu: relevant and not primary, whether currently
  /// shown or hidden.
  /// </summary>
  public IReadOnlyList<string> SecondaryInputNames =>
    allInputs.Where(p => Relevant(p.Name) && !primary.Contains(p.Name)).Select(p => p.Name).ToList();

  public bool IsInputVisible(string name) => Params.Input.Any(p => p.Name == name);

  public void SetInputVisible(string name, bool visible)
  {
    // Accepts the older plural name as an alias.
    if (name == "Show tooltips") name = "Show tooltip";
    var param = allInputs.FirstOrDefault(p => p.Name == name) ?? throw new InvalidDataException("Unknown input.");
    if (visible && !Relevant(name)) throw new InvalidDataException("This setting does not apply to this component.");
    // Primary ports and wired ports refuse to hide, so a wire is never left without a visible
    // port.
    if (!visible && (primary.Contains(name) || param.SourceCount > 0))
      throw new InvalidDataException("Primary or wired inputs cannot be hidden.");
    if (Params.Input.Contains(param) == visible) return;
    // The insertion index is the number of visible ports that come before this one in display
    // order. With Label, Data and Format visible and Unit hidden between Data and Format, the
    // count is 2, giving Label, Data, Unit, Format.
    if (visible)
      Params.RegisterInputParam(param, DisplayInputs.TakeWhile(x => x != param).Count(Params.Input.Contains));
    else
    {
      Params.UnregisterInputParameter(param, false);
      MakeStandalone(param);
    }
    RebindPortAttributes();
    Params.OnParametersChanged();
    Attributes?.ExpireLayout();
  }

  void AppendInputMenu(ToolStripDropDown menu)
  {
    // The submenu is disabled while the configuration is incompatible.
    var submenu = Menu_AppendItem(menu, "Secondary inputs");
    submenu.Enabled = ConfigurationAvailable;
    foreach (var name in SecondaryInputNames)
    {
      var param = allInputs.First(p => p.Name == name);
      bool visible = Params.Input.Contains(param);
      // Wired entries are shown but disabled. The visible flag is captured when the menu is built,
      // and the click toggles from that state.
      Menu_AppendItem(submenu.DropDown, name + (param.SourceCount > 0 ? " (wired)" : ""),
        (_, _) => Session.ScheduleCanvasEdit(this, "Show or hide Studio input", () => SetInputVisible(name, !visible)),
        param.SourceCount == 0, visible).ToolTipText = "Hidden inputs keep their values. Wired inputs stay visible.";
    }
    Menu_AppendItem(submenu.DropDown, "Show all", (_, _) => Session.ScheduleCanvasEdit(this, "Show Studio inputs", () =>
    {
      foreach (var input in SecondaryInputNames) SetInputVisible(input, true);
    }));
    // Primary ports are skipped. Ports that are already hidden return early in SetInputVisible.
    Menu_AppendItem(submenu.DropDown, "Hide unwired secondary inputs", (_, _) => Session.ScheduleCanvasEdit(this, "Compact Studio inputs", () =>
    {
      foreach (var input in allInputs.Where(p => !primary.Contains(p.Name) && p.SourceCount == 0))
        SetInputVisible(input.Name, false);
    }));
  }

  /// <summary>
  /// Each hidden port is written to a sub-chunk named after the port. Version 2 marks that the
  /// table Mode migration in ReadHiddenInputs has already run.
  /// </summary>
  void WriteHiddenInputs(GH_IO.Serialization.GH_IWriter writer)
  {
    var chunk = writer.CreateChunk("MinoToHiddenInputs");
    chunk.SetInt32("Version", 2);
    foreach (var param in allInputs.Where(p => !Params.Input.Contains(p)))
      param.Write(chunk.CreateChunk(param.Name));
  }

  /// <summary>
  /// For each slot, prefers the port base.Read registered, so its wires stay attached, and replaces
  /// the constructor's instance with it. Older names still match: Show tooltips, a table's Labels,
  /// and a dashboard's Label. Ports not registered are loaded from their hidden chunk, trying the
  /// old names as well.
  /// </summary>
  void ReadHiddenInputs(GH_IO.Serialization.GH_IReader reader)
  {
    var hidden = reader.FindChunk("MinoToHiddenInputs");
    for (int i = 0; i < allInputs.Length; i++)
    {
      var name = allInputs[i].Name;
      var shown = Params.Input.FirstOrDefault(p => p.Name == name
        || name == "Show tooltip" && p.Name == "Show tooltips"
        || View.Kind == "table" && name == "Headers" && p.Name == "Labels"
        || this is DashboardComponent && name == "Name" && p.Name == "Label");
      if (shown is not null && this is DashboardComponent && name == "Name")
      {
        shown.Name = "Name";
        shown.NickName = "N";
      }
      if (shown is not null) allInputs[i] = shown;
      else
      {
        var chunk = hidden?.FindChunk(name)
          ?? (name == "Show tooltip" ? hidden?.FindChunk("Show tooltips") : null)
          ?? (View.Kind == "table" && name == "Headers" ? hidden?.FindChunk("Labels") : null);
        if (chunk is not null) allInputs[i].Read(chunk);
      }
      // Renames a port loaded under the plural alias back to the current name.
      if (name == "Show tooltip") allInputs[i].Name = name;
    }
    // Table widgets: slot 5 becomes the Headers list port. Archives older than Version 2 whose
    // unwired Mode stores "Separate" are switched to "Series", and Headers is forced visible.
    if (View.Kind == "table")
    {
      allInputs[5].Name = "Headers";
      allInputs[5].Access = GH_ParamAccess.list;
      allInputs[5].NickName = "Headers";
      if ((hidden is null || !hidden.ItemExists("Version") || hidden.GetInt32("Version") < 2)
        && allInputs[4].SourceCount == 0 && allInputs[4] is Param_String mode
        && mode.PersistentData.AllData(true).FirstOrDefault()?.ToString() == "Separate")
      {
        mode.PersistentData.Clear();
        mode.PersistentData.Append(new GH_String("Series"));
      }
      SetInputVisible("Headers", true);
    }
    // Input families always show Label because it is the name tree.
    if (IsInput) SetInputVisible("Label", true);
    ConfigureNameTree();
    OrderVisibleInputs();
    UpdatePortLabels();
    RebindPortAttributes();
  }

  /// <summary>
  /// Nicknames become the name's words in PascalCase, splitting on space, slash and hyphen. For
  /// example "X values" becomes "XValues" and "Maximum length" becomes "MaxLength".
  /// </summary>
  void UpdatePortLabels()
  {
    foreach (var param in allInputs.Concat(Params.Output))
    {
      var name = param.Name == "Maximum length" ? "Max length" : param.Name;
      param.NickName = string.Concat(name.Split(new[] { ' ', '/', '-' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
    }
  }

  /// <summary>
  /// Runs once the component is in a document. It converts a text Mode to integer, hides registered
  /// ports that are unwired and no longer relevant, and then relabels legacy ports that are still
  /// wired.
  /// </summary>
  internal void CompactIrrelevantInputs()
  {
    if (!ConfigurationAvailable) return;
    MigrateIntegerMode();
    var retired = Params.Input.Where(p => !Relevant(p.Name) && p.SourceCount == 0).ToArray();
    if (retired.Length == 0)
    {
      UpdateLegacyPortDescriptions();
      return;
    }
    foreach (var param in retired)
    {
      Params.UnregisterInputParameter(param, false);
      MakeStandalone(param);
    }
    RebindPortAttributes();
    Params.OnParametersChanged();
    Attributes?.ExpireLayout();
    UpdateLegacyPortDescriptions();
  }

  /// <summary>
  /// Finds the first hidden, relevant, non-primary input lying in display order between the visible
  /// neighbours of the gap at index. For a gap between Data and Format with Unit hidden between
  /// them, Unit is returned; an empty span gives null.
  /// </summary>
  IGH_Param InsertionCandidate(GH_ParameterSide side, int index)
  {
    if (side == GH_ParameterSide.Output) return OutputInsertionCandidate(index);
    if (!ConfigurationAvailable || side != GH_ParameterSide.Input || index < 0 || index > Params.Input.Count) return null;
    var ordered = DisplayInputs.ToArray();
    int after = index == 0 ? -1 : Array.IndexOf(ordered, Params.Input[index - 1]);
    int before = index == Params.Input.Count ? ordered.Length : Array.IndexOf(ordered, Params.Input[index]);
    for (int i = after + 1; i < before; i++)
      if (Relevant(ordered[i].Name) && !primary.Contains(ordered[i].Name) && !Params.Input.Contains(ordered[i]))
        return ordered[i];
    return null;
  }

  /// <summary>
  /// Fractional sort keys move ports without renumbering. A table puts Headers and then Data right
  /// after the port at original index 3. A number widget puts Randomize after index 3. OrderBy
  /// keeps the original order among equal keys.
  /// </summary>
  IEnumerable<IGH_Param> DisplayInputs => View.Kind switch
  {
    "table" => allInputs.OrderBy(p => p.Name == "Headers" ? 3d : p.Name == "Data" ? 3.5 : Array.IndexOf(allInputs, p)),
    "number" => allInputs.OrderBy(p => p.Name == "Randomize" ? 3.5 : Array.IndexOf(allInputs, p)),
    _ => allInputs
  };

  /// <summary>
  /// Reorders the canvas ports by unregistering all visible ones and registering them again in
  /// display order; nothing happens when the order already matches.
  /// </summary>
  void OrderVisibleInputs()
  {
    var ordered = DisplayInputs.Where(Params.Input.Contains).ToArray();
    if (Params.Input.SequenceEqual(ordered)) return;
    foreach (var param in ordered) Params.UnregisterInputParameter(param, false);
    foreach (var param in ordered) Params.RegisterInputParam(param);
    RebindPortAttributes();
    Params.OnParametersChanged();
    Attributes?.ExpireLayout();
  }

  public bool CanInsertParameter(GH_ParameterSide side, int index) => InsertionCandidate(side, index) is not null;

  public bool CanRemoveParameter(GH_ParameterSide side, int index) => ConfigurationAvailable && (
    side == GH_ParameterSide.Input && index >= 0 && index < Params.Input.Count
      && !primary.Contains(Params.Input[index].Name) && Params.Input[index].SourceCount == 0
    || side == GH_ParameterSide.Output && index >= 0 && index < Params.Output.Count
      && SecondaryOutput(Params.Output[index]) && Params.Output[index].Recipients.Count == 0);

  /// <summary>
  /// Returns an existing hidden port rather than a new one, so the zoomable "+" reveals a hidden
  /// input or output.
  /// </summary>
  public IGH_Param CreateParameter(GH_ParameterSide side, int index) => InsertionCandidate(side, index);

  /// <summary>
  /// Does no cleanup of its own; it only reports whether removal at that index is allowed.
  /// </summary>
  public bool DestroyParameter(GH_ParameterSide side, int index) => CanRemoveParameter(side, index);

  /// <summary>
  /// Points each role at the registered output with the same guid, in case the registered instance
  /// changed. Any unregistered input or output that still has linked attributes is made standalone.
  /// </summary>
  public void VariableParameterMaintenance()
  {
    for (int i = 0; i < selectionOutputs.Length; i++)
    {
      var output = Params.Output.FirstOrDefault(p => p.InstanceGuid == selectionOutputs[i].InstanceGuid);
      if (output is not null) selectionOutputs[i] = output;
    }
    RebindPortAttributes();
    foreach (var param in allInputs.Where(p => !Params.Input.Contains(p)).Concat(selectionOutputs.Where(p => !Params.Output.Contains(p))))
      if (param.Attributes is GH_LinkedParamAttributes) MakeStandalone(param);
  }

  /// <summary>
  /// Valid only inside the per-child solve callback, and reset afterwards.
  /// </summary>
  protected bool NewFamilyChild { get; private set; }
  protected object PreviousChildValue { get; private set; }

  protected bool IsInput => View.Kind is "number" or "textInput" or "toggle" or "dropdown" or "button" or "sequence";

  /// <summary>
  /// Input families use tree access on every input and output. One solve then sees the whole name
  /// tree, and SolveInputs builds the output trees itself.
  /// </summary>
  void ConfigureNameTree()
  {
    if (!IsInput) return;
    allInputs[0].Access = GH_ParamAccess.tree;
    allInputs[0].Description = "Input name, list or tree. One control per item; output preserves its paths and order.";
    allInputs[0].Optional = true;
    foreach (var param in allInputs.Skip(1)) param.Access = GH_ParamAccess.tree;
    foreach (var param in Params.Output) param.Access = GH_ParamAccess.tree;
  }

  /// <summary>
  /// Entry point for input-style widgets. Begin fills the root View. The name tree is then
  /// reconciled into family children, and for each child View, State and outputPath are swapped
  /// before calling solve. Afterwards each child's values are copied back and the assembled trees
  /// are written to the outputs.
  /// </summary>
  protected void SolveInputs(IGH_DataAccess da, Action solve)
  {
    try
    {
      if (!Begin(da)) return;
    }
    catch (Exception e)
    {
      Fail(e.Message);
      return;
    }
    var root = View;
    try
    {
      // Each path of the name tree becomes a Branch; null names become "".
      ReadTree(da, 0, out GH_Structure<GH_String> namesTree);
      var branches = namesTree.Paths.Select((p, i) => new Branch(p.Indices,
        namesTree.Branches[i].Select(n => (object)(n?.Value ?? "")).ToList())).ToList();
      var family = rootState.InputFamily ??= new InputFamily();
      // An empty StructureVersion means the family has never been reconciled. It is used below to
      // seed a single child from the pre-family root value.
      bool firstStructure = family.StructureVersion.Length == 0;
      var previousIds = family.Children.Select(c => c.Id).ToHashSet();
      // True when repeated names made some children ambiguous and they were reset; this triggers
      // the warning below.
      bool reset = family.Reconcile(branches, root.Kind == "number");
      // Hook for subclasses to drop runtime data for children whose ids are gone.
      ReconcileInputRuntime(family.Children.Select(c => c.Id).ToHashSet());
      if (firstStructure && family.Children.Count == 1)
      {
        var only = family.Children[0];
        only.Value = rootState.Value;
        only.HasValue = rootState.HasValue;
        only.SelectionKey = rootState.SelectionKey;
      }
      // Earlier child views by id, which carry over Playing and the previous value.
      var previousViews = root.Children?.ToDictionary(c => c.Id) ?? new Dictionary<string, Widget>();
      root.Children = new List<Widget>();
      root.StructureVersion = family.StructureVersion;
      familyOutputs = Params.Output.Select(_ => new GH_Structure<IGH_Goo>()).ToArray();
      // Every name path is created up front so that empty name branches still produce empty output
      // branches.
      da.DisableGapLogic();
      foreach (var path in namesTree.Paths)
        foreach (var output in familyOutputs) output.EnsurePath(path);
      foreach (var child in family.Children)
      {
        NewFamilyChild = !previousIds.Contains(child.Id);
        PreviousChildValue = previousViews.GetValueOrDefault(child.Id)?.Value;
        // Each child view copies the root's shared display settings and keeps its own id and
        // label.
        View = new Widget
        {
          Id = child.Id,
          Kind = root.Kind,
          Label = child.Label,
          Group = root.Group,
          GroupWired = root.GroupWired,
          Visible = root.Visible,
          Tooltip = root.Tooltip,
          ShowTooltips = root.ShowTooltips,
          Icon = root.Icon,
          RenderRevision = root.RenderRevision,
          Playing = previousViews.GetValueOrDefault(child.Id)?.Playing ?? false
        };
        // During solve, State resolves to this child state.
        childState = new SavedState { Value = child.Value, HasValue = child.HasValue, SelectionKey = child.SelectionKey };
        outputPath = new GH_Path(child.Path);
        solve();
        child.Value = childState.Value;
        child.HasValue = childState.HasValue;
        child.SelectionKey = childState.SelectionKey;
        // Pads each output so the child occupies its own item slot. With child.Item 2 and only two
        // items in the branch, a null is appended so the next child lines up at item 3.
        foreach (var output in familyOutputs)
          if (output.get_Branch(outputPath).Count <= child.Item)
            output.Append(new GH_ObjectWrapper((object)null), outputPath);
        root.Children.Add(View);
      }
      View = root;
      // With exactly one child, the root View becomes a deep copy of that child made by a JSON
      // round trip. It keeps the component's own id and the child list, and its value is passed
      // through Values.Unbox.
      if (family.Children.Count == 1)
      {
        var children = root.Children;
        var id = root.Id;
        root = Json.Read<Widget>(Json.Write(children[0]));
        root.Id = id;
        root.Children = children;
        root.StructureVersion = family.StructureVersion;
        root.Value = Values.Unbox(root.Value);
        View = root;
      }
      root.Label = family.Children.Count == 1 ? family.Children[0].Label : Name;
      if (reset)
        Warn("Repeated names changed structure; ambiguous controls were reset. Use unique names to retain values through moves.");
      // Output trees are set in the same order as Params.Output.
      for (int i = 0; i < familyOutputs.Length; i++) da.SetDataTree(i, familyOutputs[i]);
    }
    catch (Exception e)
    {
      View = root;
      root.Children = new List<Widget>();
      Fail(e.Message);
    }
    finally
    {
      View = root;
      childState = null;
      familyOutputs = null;
      outputPath = null;
      NewFamilyChild = false;
      PreviousChildValue = null;
    }
  }

  protected virtual void ReconcileInputRuntime(HashSet<string> liveIds)
  {
  }

  /// <summary>
  /// Outside a family loop the value goes straight to the port. Inside, it is wrapped as goo and
  /// appended at the current child's path. A long within int range becomes an integer; a larger one
  /// is wrapped as an object.
  /// </summary>
  protected void SetInputOutput(IGH_DataAccess da, int index, object value)
  {
    if (familyOutputs is null || outputPath is null)
    {
      da.SetData(index, value);
      return;
    }
    IGH_Goo goo = value switch
    {
      bool b => new GH_Boolean(b),
      int i => new GH_Integer(i),
      long l when l is >= int.MinValue and <= int.MaxValue => new GH_Integer((int)l),
      double d => new GH_Number(d),
      string s => new GH_String(s),
      _ => new GH_ObjectWrapper(value)
    };
    familyOutputs[index].Append(goo, outputPath);
  }

  /// <summary>
  /// Routes a panel edit to one family child. Widgets without a family run prepare directly.
  /// Without a childId, only a single-child family is accepted. The child View and State are
  /// swapped in during prepare and restored in finally, even when prepare throws.
  /// </summary>
  public Action PrepareFamilyCommand(JsonElement payload, Func<Action> prepare)
  {
    if (rootState.InputFamily is null) return prepare();
    InputChild child;
    if (payload.TryGetProperty("childId", out var childId))
      child = rootState.InputFamily.Resolve(childId.GetString() ?? "", payload.GetProperty("structureVersion").GetString() ?? "");
    else if (rootState.InputFamily.Children.Count == 1)
      child = rootState.InputFamily.Children[0];
    else
      throw new InvalidDataException("Select an exact child input before editing.");
    var rootView = View;
    var selected = rootView.Children?.SingleOrDefault(v => v.Id == child.Id) ?? throw new InvalidDataException("Input is unavailable.");
    View = selected;
    childState = new SavedState { Value = child.Value, HasValue = child.HasValue, SelectionKey = child.SelectionKey };
    Action edit;
    try
    {
      edit = prepare();
    }
    finally
    {
      View = rootView;
      childState = null;
    }
    return () =>
    {
      View = selected;
      // State is rebuilt from the child's values at apply time, not from those seen during
      // prepare.
      childState = new SavedState { Value = child.Value, HasValue = child.HasValue, SelectionKey = child.SelectionKey };
      try
      {
        edit();
        // Copies the edited state back into the family child so the next solve starts from it.
        child.Value = State.Value;
        child.HasValue = State.HasValue;
        child.SelectionKey = State.SelectionKey;
      }
      finally
      {
        View = rootView;
        childState = null;
      }
    };
  }

  /// <summary>
  /// Finds widgets whose unwired Visible port stores false. Begin ignores that stored value, so a
  /// migration has to apply it.
  /// </summary>
  internal bool NeedsVisibilityMigration =>
    ConfigurationAvailable && !visibilityMigrated && this is not DashboardComponent && Port(2).SourceCount == 0
    && Port(2) is Param_Boolean visible
    && visible.PersistentData.AllData(true).FirstOrDefault() is GH_Boolean value && !value.Value;

  internal void FinishVisibilityMigration() => visibilityMigrated = true;

  /// <summary>
  /// True when any registered legacy port is unwired. It is also true for an output widget whose
  /// unwired text Mode converts cleanly item by item; any unconvertible item returns false.
  /// </summary>
  internal bool NeedsPortMigration
  {
    get
    {
      if (!ConfigurationAvailable) return false;
      if (Params.Input.Any(p => (p.Name is "Group" or "Visible" or "Tabs" or "Tab keys") && p.SourceCount == 0)) return true;
      if (this is not OutputComponent || Port(4) is not Param_String mode || mode.SourceCount > 0) return false;
      try
      {
        // A missing item counts as "Separate".
        foreach (var item in mode.PersistentData.AllData(true)) TreeModes.FromLegacy(item?.ToString() ?? "Separate");
        return true;
      }
      catch (InvalidDataException)
      {
        return false;
      }
    }
  }

  /// <summary>
  /// Before base.Read, an output widget whose archive lacks a true integer-mode flag gets a text
  /// Mode port at slot 4, so the archived text data has a matching port. It defaults to "Series"
  /// for tables and "Separate" otherwise, and stays hidden if the integer port was hidden.
  /// </summary>
  void PrepareArchivedMode(GH_IO.Serialization.GH_IReader reader)
  {
    if (this is not OutputComponent || reader.ItemExists("MinoToIntegerMode") && reader.GetBoolean("MinoToIntegerMode")) return;
    var current = Port(4);
    int index = Params.Input.IndexOf(current);
    var legacy = new Param_String
    {
      Name = "Mode",
      NickName = "Mode",
      Description = "Legacy text Mode. 0 = Separate (one view per branch), 1 = Series (align branches by item index), 2 = Flatten (combine branches in order). Other codes are invalid.",
      Access = GH_ParamAccess.item
    };
    legacy.PersistentData.Append(new GH_String(this is TableComponent ? "Series" : "Separate"));
    if (index >= 0)
    {
      Params.UnregisterInputParameter(current, false);
      Params.RegisterInputParam(legacy, index);
    }
    else MakeStandalone(legacy);
    allInputs[4] = legacy;
  }

  /// <summary>
  /// A text Mode goes through FromLegacy and then FromCode. An integer Mode defaults to 1 (Series)
  /// for tables and the listed charts, and to 0 for the rest.
  /// </summary>
  protected string ReadOutputMode(IGH_DataAccess da)
  {
    if (Port(4) is Param_String)
    {
      var legacy = "Separate";
      ReadData(da, 4, ref legacy);
      return TreeModes.FromCode(TreeModes.FromLegacy(legacy));
    }
    int code = this is TableComponent or BarComponent or LineComponent or DonutComponent or ScatterComponent or RadarComponent ? 1 : 0;
    ReadData(da, 4, ref code);
    return TreeModes.FromCode(code);
  }

  /// <summary>
  /// Replaces an unwired text Mode with an integer port holding the converted code at each stored
  /// path. If any item fails to convert, the text port is left in place. The old InstanceGuid and
  /// port settings are reused, and an empty result gets code 0.
  /// </summary>
  void MigrateIntegerMode()
  {
    if (this is not OutputComponent || Port(4) is not Param_String old || old.SourceCount > 0) return;
    (GH_Path Path, GH_Integer[] Codes)[] branches;
    try
    {
      branches = old.PersistentData.Paths.Select((path, i) => (new GH_Path(path.Indices),
        old.PersistentData.Branches[i].Select(v => new GH_Integer(TreeModes.FromLegacy(v?.Value ?? "Separate"))).ToArray())).ToArray();
    }
    catch (InvalidDataException)
    {
      return;
    }
    var mode = new Param_Integer
    {
      Name = "Mode",
      NickName = "Mode",
      Description = "0 = Separate (one view per branch), 1 = Series (align branches by item index), 2 = Flatten (combine branches in order). Other codes are invalid.",
      Access = old.Access,
      Optional = old.Optional,
      Reverse = old.Reverse,
      Simplify = old.Simplify,
      DataMapping = old.DataMapping
    };
    mode.NewInstanceGuid(old.InstanceGuid);
    foreach (var (path, codes) in branches)
    {
      mode.PersistentData.EnsurePath(path);
      foreach (var code in codes) mode.PersistentData.Append(code, path);
    }
    if (mode.PersistentData.DataCount == 0) mode.PersistentData.Append(new GH_Integer(0));
    int index = Params.Input.IndexOf(old);
    if (index >= 0)
    {
      Params.UnregisterInputParameter(old, false);
      Params.RegisterInputParam(mode, index);
    }
    else MakeStandalone(mode);
    allInputs[4] = mode;
    RebindPortAttributes();
    Params.OnParametersChanged();
    Attributes?.ExpireLayout();
  }

  /// <summary>
  /// Wired legacy ports keep working but are renamed with a "Legacy" nickname and explain how to
  /// retire them.
  /// </summary>
  void UpdateLegacyPortDescriptions()
  {
    foreach (var param in allInputs.Where(p => p.SourceCount > 0 && (p.Name is "Group" or "Visible" or "Tabs" or "Tab keys")))
    {
      param.NickName = param.Name + "Legacy";
      param.Description = "Legacy wire retained for definition compatibility. Configure interface layout in Studio. Disconnect this wire to retire the port.";
    }
    if (this is OutputComponent && Port(4) is Param_String mode)
    {
      mode.NickName = "ModeLegacy";
      mode.Description = "Legacy text wire retained. Accepts Separate/Series/Flatten or 0/1/2. New and unwired inputs use Integer. 0 = Separate (one view per branch), 1 = Series (align branches by item index), 2 = Flatten (combine branches in order). Other codes are invalid.";
    }
  }

  bool GeometryOutputs => View.Kind == "geometryPicker";

  /// <summary>
  /// Role names, in the order of selectionOutputs.
  /// </summary>
  string[] OutputRoles => View.Kind == "geometryPicker"
    ? new[] { "Geometry", "GUID", "User text keys", "User text values" }
    : new[] { "Selected index", "Selected path" };

  /// <summary>
  /// For geometry pickers the first role (Geometry) is primary. For chart and gallery widgets every
  /// role is secondary.
  /// </summary>
  bool SecondaryOutput(IGH_Param p) =>
    selectionOutputs.Contains(p) && (!GeometryOutputs || Array.IndexOf(selectionOutputs, p) > 0);

  /// <summary>
  /// Gives -1 for an unknown role or a hidden output.
  /// </summary>
  protected int VisibleOutputIndex(int role) =>
    role < 0 || role >= selectionOutputs.Length ? -1 : Params.Output.IndexOf(selectionOutputs[role]);

  /// <summary>
  /// Issues new guids for the hidden outputs once per InstanceGuid, so copies do not share
  /// identities with the source component.
  /// </summary>
  void EnsureOutputIdentities()
  {
    if (selectionOutputOwner == InstanceGuid) return;
    foreach (var output in selectionOutputs.Where(p => !Params.Output.Contains(p))) output.NewInstanceGuid();
    selectionOutputOwner = InstanceGuid;
  }

  void InitializeSecondaryOutputs()
  {
    // Snapshots the outputs the subclass registered as roles and hides the secondary ones, so
    // chart selection outputs start hidden.
    if (!OutputSelections.Supports(View.Kind) && !GeometryOutputs) return;
    selectionOutputs = Params.Output.ToArray();
    selectionOutputOwner = InstanceGuid;
    foreach (var output in selectionOutputs.Where(SecondaryOutput))
    {
      Params.UnregisterOutputParameter(output, false);
      MakeStandalone(output);
    }
    Params.OnParametersChanged();
  }

  /// <summary>
  /// Throws for an unknown role through OutputRole.
  /// </summary>
  public bool IsOutputVisible(string role) =>
    selectionOutputs.Length != 0 && Params.Output.Contains(selectionOutputs[OutputRole(role)]);

  int OutputRole(string role)
  {
    int index = Array.IndexOf(OutputRoles, role);
    if (index < 0) throw new InvalidDataException("Unknown output role.");
    return index;
  }

  public void SetOutputVisible(string role, bool visible)
  {
    // Refused while the configuration is incompatible and for kinds without selection outputs.
    if (!ConfigurationAvailable || selectionOutputs.Length == 0) throw new InvalidDataException("No configurable selection outputs.");
    EnsureOutputIdentities();
    var output = selectionOutputs[OutputRole(role)];
    if (!SecondaryOutput(output) && !visible) throw new InvalidDataException("This is a primary output and cannot be hidden.");
    if (!visible && output.Recipients.Count > 0) throw new InvalidDataException("Connected outputs must stay visible.");
    if (Params.Output.Contains(output) == visible) return;
    // The insertion position is the number of visible outputs before this role, the same scheme
    // SetInputVisible uses.
    if (visible)
      Params.RegisterOutputParam(output, selectionOutputs.TakeWhile(p => p != output).Count(Params.Output.Contains));
    else
    {
      Params.UnregisterOutputParameter(output, false);
      MakeStandalone(output);
    }
    RebindPortAttributes();
    Params.OnParametersChanged();
    Attributes?.ExpireLayout();
  }

  /// <summary>
  /// Returns the first hidden role between the roles of the two visible neighbours of the gap, or
  /// null when none lies there.
  /// </summary>
  IGH_Param OutputInsertionCandidate(int index)
  {
    if (!ConfigurationAvailable || index < 0 || index > Params.Output.Count) return null;
    int after = index == 0 ? -1 : Array.IndexOf(selectionOutputs, Params.Output[index - 1]);
    int before = index == Params.Output.Count ? selectionOutputs.Length : Array.IndexOf(selectionOutputs, Params.Output[index]);
    return selectionOutputs.Skip(after + 1).Take(Math.Max(0, before - after - 1)).FirstOrDefault(p => !Params.Output.Contains(p));
  }

  /// <summary>
  /// Records each role's guid and owner, so Read can match outputs by identity. Hidden outputs are
  /// written under their role index.
  /// </summary>
  void WriteSecondaryOutputs(GH_IO.Serialization.GH_IWriter writer)
  {
    if (selectionOutputs.Length == 0) return;
    var chunk = writer.CreateChunk("MinoToSecondaryOutputs");
    chunk.SetInt32("Version", 1);
    chunk.SetGuid("Owner", InstanceGuid);
    for (int i = 0; i < selectionOutputs.Length; i++)
    {
      chunk.SetGuid("Identity", i, selectionOutputs[i].InstanceGuid);
      if (!Params.Output.Contains(selectionOutputs[i])) selectionOutputs[i].Write(chunk.CreateChunk("Hidden", i));
    }
  }

  /// <summary>
  /// Matches each role to a restored output by the saved guid. Archives without identities fall
  /// back to position for geometry and to parameter type for the others. Roles not found load their
  /// hidden chunk.
  /// </summary>
  void ReadSecondaryOutputs(GH_IO.Serialization.GH_IReader reader)
  {
    if (selectionOutputs.Length == 0) return;
    var chunk = reader.FindChunk("MinoToSecondaryOutputs");
    compactLegacyOutputs = chunk is null;
    selectionOutputOwner = chunk is not null && chunk.ItemExists("Owner") ? chunk.GetGuid("Owner") : InstanceGuid;
    for (int i = 0; i < selectionOutputs.Length; i++)
    {
      var output = chunk is not null && chunk.ItemExists("Identity", i)
        ? Params.Output.FirstOrDefault(p => p.InstanceGuid == chunk.GetGuid("Identity", i))
        : GeometryOutputs
          ? Params.Output.ElementAtOrDefault(i)
          : Params.Output.FirstOrDefault(p => i == 0 ? p is Param_Integer : p is Param_String);
      if (output is not null) selectionOutputs[i] = output;
      else
      {
        var hidden = chunk?.FindChunk("Hidden", i);
        if (hidden is not null) selectionOutputs[i].Read(hidden);
      }
    }
    // Geometry roles 2 and 3 (user text keys and values) use tree access; every other role uses
    // list access.
    for (int i = 0; i < selectionOutputs.Length; i++)
      selectionOutputs[i].Access = !GeometryOutputs || i < 2 ? GH_ParamAccess.list : GH_ParamAccess.tree;
    // Renames the older geometry output name to GUID.
    if (View.Kind == "geometryPicker" && selectionOutputs[1].Name == "Object IDs")
    {
      selectionOutputs[1].Name = "GUID";
      selectionOutputs[1].NickName = "GUID";
    }
    VariableParameterMaintenance();
  }

  void CompactLegacyOutputs()
  {
    // Runs at most once per load.
    if (!compactLegacyOutputs) return;
    compactLegacyOutputs = false;
    for (int i = 0; i < selectionOutputs.Length; i++)
      if (SecondaryOutput(selectionOutputs[i]) && selectionOutputs[i].Recipients.Count == 0)
        SetOutputVisible(OutputRoles[i], false);
  }

  void AppendOutputMenu(ToolStripDropDown menu)
  {
    if (selectionOutputs.Length == 0) return;
    var submenu = Menu_AppendItem(menu, "Secondary outputs");
    submenu.Enabled = ConfigurationAvailable;
    // Only secondary roles are listed; the primary Geometry output never appears in this menu.
    foreach (var role in OutputRoles.Where((_, i) => SecondaryOutput(selectionOutputs[i])))
    {
      var output = selectionOutputs[OutputRole(role)];
      bool visible = Params.Output.Contains(output);
      Menu_AppendItem(submenu.DropDown, role + (output.Recipients.Count > 0 ? " (wired)" : ""),
        (_, _) => Session.ScheduleCanvasEdit(this, "Show or hide selection output", () => SetOutputVisible(role, !visible)),
        output.Recipients.Count == 0, visible);
    }
  }
}
