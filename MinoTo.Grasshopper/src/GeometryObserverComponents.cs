/*
 * Grasshopper components that watch the active Rhino document, either its selection or the object
 * under the pointer, and output the observed objects' geometry, IDs and user text. The abstract
 * base owns four outputs and one Enable input but shows only Geometry and GUID at first. The other
 * ports are kept as detached parameters, which the context menu, SetOutputVisible and
 * SetEnableVisible put back in a fixed order. Reconcile polls a JSON digest of the observed state
 * and schedules a refresh only when the digest changes, and SolveInstance rebuilds the outputs and
 * stores the same digest. Write and Read save the hidden ports, and a missing or unknown save
 * version leaves the component inert.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;

namespace MinoTo.Grasshopper;

public abstract class GeometryObserverComponent : GH_Component, IGH_VariableParameterComponent
{
    private readonly string kind;
    /// <summary>
    /// Every output in canonical order Geometry, GUID, User text keys, User text values, whether
    /// registered or hidden; indices 0 to 3 serve as roles throughout.
    /// </summary>
    private IGH_Param[] outputs = Array.Empty<IGH_Param>();
    private Param_Boolean enable;
    /// <summary>
    /// compatible turns false when Read finds no version-1 port chunk, after which the component
    /// neither solves nor edits ports; pending stays true from a scheduled refresh until its
    /// callback runs.
    /// </summary>
    private bool compatible = true, pending;
    /// <summary>
    /// InstanceGuid that the hidden ports were last aligned with; a mismatch means the component
    /// has a new identity, see Identities.
    /// </summary>
    private Guid portOwner;
    /// <summary>
    /// Digest of the last captured state, or the message of the last capture error; Reconcile
    /// compares against it.
    /// </summary>
    private string fingerprint = "";
    private long nextCheck;

    public bool ObservationEnabled { get; private set; } = true;
    protected abstract Guid[] Observe(RhinoDoc model);
    public bool CanInsertParameter(GH_ParameterSide side, int index) => Candidate(side, index) != null;
    public IGH_Param CreateParameter(GH_ParameterSide side, int index) => Candidate(side, index);
    /// <summary>
    /// Positions 0 and 1 always hold Geometry and GUID because those can't be hidden, so only the
    /// metadata ports beyond them can go, and only when unwired; on the input side only an
    /// unconnected Enable can go.
    /// </summary>
    public bool CanRemoveParameter(GH_ParameterSide side, int index) => compatible && (side == GH_ParameterSide.Input
        ? index == 0 && enable.SourceCount == 0 : index > 1 && index < Params.Output.Count
        && Params.Output[index].Recipients.Count == 0);
    /// <summary>
    /// Destroying needs only the same checks, because the port object stays in outputs for later
    /// reinsertion.
    /// </summary>
    public bool DestroyParameter(GH_ParameterSide side, int index) => CanRemoveParameter(side, index);

    /// <summary>
    /// The base constructor registers every parameter first, so the body can take them and detach
    /// Enable and both metadata outputs; the nickname drops the prefix, so "Geometry Hover" becomes
    /// "Hover".
    /// </summary>
    protected GeometryObserverComponent(string name, string kind) : base(name,
        name.Replace("Geometry ", ""), kind == "geometryHover"
        ? "Output the geometry and ID of the Rhino object under the pointer. Outputs clear when nothing is hovered."
        : "Output the geometry and IDs of the Rhino objects currently selected. Outputs update as the selection changes.",
        "Eldato", "Interactive")
    {
        this.kind = kind;
        outputs = Params.Output.ToArray();
        enable = (Param_Boolean)Params.Input[0];
        // Hidden ports start out owned by this instance, so Identities leaves them alone until
        // InstanceGuid changes.
        portOwner = InstanceGuid;
        // Detached ports get floating attributes so they no longer carry attributes linked to the
        // component.
        Params.UnregisterInputParameter(enable, false);
        Standalone(enable);
        foreach (var port in outputs.Skip(2))
        {
            Params.UnregisterOutputParameter(port, false);
            Standalone(port);
        }
        Params.OnParametersChanged();
    }

    protected override System.Drawing.Bitmap Icon => StudioIcon.For(kind);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddBooleanParameter("Enable", "Enable", "True watches Rhino selection or hover. False stops watching and clears outputs. Defaults to true.",
            GH_ParamAccess.item, true);
        // Optional, so an unwired Enable raises no missing-input warning and uses its default of
        // true.
        p[0].Optional = true;
    }

    private static void Standalone(IGH_Param p)
    {
        p.Attributes = null;
        p.Attributes = new GH_FloatingParamAttributes(p);
    }

    /// <summary>
    /// Canvas position of the port with the given role index, or -1 while that port is hidden.
    /// </summary>
    private int VisibleOutputIndex(int role) => Params.Output.IndexOf(outputs[role]);

    /// <summary>
    /// When InstanceGuid differs from portOwner, hidden outputs and a hidden Enable get new
    /// identities so they don't share IDs with the component they came from; registered ports are
    /// left as they are.
    /// </summary>
    private void Identities()
    {
        if (portOwner == InstanceGuid) return;
        foreach (var p in outputs.Where(p => !Params.Output.Contains(p))) p.NewInstanceGuid();
        if (!Params.Input.Contains(enable)) enable.NewInstanceGuid();
        portOwner = InstanceGuid;
    }

    public void SetOutputVisible(string role, bool visible)
    {
        Identities();
        // Role names map to indices 0 to 3 in outputs; an unknown name gives -1 and is rejected
        // below.
        int index = Array.IndexOf(new[] { "Geometry", "GUID", "User text keys", "User text values" }, role);
        if (!compatible || index < 0) throw new InvalidDataException("Unknown or unavailable output.");
        var port = outputs[index];
        if (!visible && index < 2) throw new InvalidDataException("Geometry and GUID are primary outputs and cannot be hidden.");
        if (!visible && port.Recipients.Count > 0) throw new InvalidDataException("Connected outputs must stay visible.");
        if (Params.Output.Contains(port) == visible) return;
        // Inserts after the visible ports that come before it in canonical order. For example,
        // showing User text values (index 3) while keys are hidden counts two visible ports among
        // the first three, so it goes to position 2.
        if (visible) Params.RegisterOutputParam(port, outputs.Take(index).Count(Params.Output.Contains));
        else
        {
            Params.UnregisterOutputParameter(port, false);
            Standalone(port);
        }
        // Relinks visible ports and refloats hidden ones before listeners and the layout see the
        // change.
        VariableParameterMaintenance();
        Params.OnParametersChanged();
        Attributes?.ExpireLayout();
    }

    public void SetEnableVisible(bool visible)
    {
        Identities();
        if (!visible && enable.SourceCount > 0) throw new InvalidDataException("Connected Enable must stay visible.");
        if (Params.Input.Contains(enable) == visible) return;
        // Enable is the only possible input, so plain registration puts it at position 0.
        if (visible) Params.RegisterInputParam(enable);
        else
        {
            Params.UnregisterInputParameter(enable, false);
            Standalone(enable);
        }
        VariableParameterMaintenance();
        Params.OnParametersChanged();
        Attributes?.ExpireLayout();
    }

    /// <summary>
    /// Returns the hidden port that fits at a canvas position without breaking canonical order: the
    /// first hidden port strictly between the neighbours' canonical indices. With Geometry and GUID
    /// visible, index 2 gives a range of 1 to 4 (keys, or values if keys show); index 1 gives 0 to
    /// 1, which is empty, so the result is null.
    /// </summary>
    private IGH_Param Candidate(GH_ParameterSide side, int index)
    {
        if (!compatible) return null;
        Identities();
        if (side == GH_ParameterSide.Input)
            return index == 0 && !Params.Input.Contains(enable) ? enable : null;
        // An index equal to Count means appending after the last port.
        if (index < 0 || index > Params.Output.Count) return null;
        int previous = index == 0 ? -1 : Array.IndexOf(outputs, Params.Output[index - 1]);
        int next = index == Params.Output.Count ? outputs.Length : Array.IndexOf(outputs, Params.Output[index]);
        return outputs.Skip(previous + 1).Take(Math.Max(0, next - previous - 1)).FirstOrDefault(p => !Params.Output.Contains(p));
    }

    /// <summary>
    /// Repoints the stored ports at the registered parameters with the same InstanceGuid, since the
    /// registered objects can be different ones. It then gives every registered port linked
    /// attributes and puts floating attributes back on any detached port that still has linked
    /// ones.
    /// </summary>
    public void VariableParameterMaintenance()
    {
        // Returns early while enable is still unassigned, as when this runs before the constructor
        // body.
        if (enable is null) return;
        for (int i = 0; i < outputs.Length; i++)
            if (Params.Output.FirstOrDefault(p => p.InstanceGuid == outputs[i].InstanceGuid) is { } existing) outputs[i] = existing;
        // A Boolean in position 0 can only be Enable.
        if (Params.Input.FirstOrDefault() is Param_Boolean boolean) enable = boolean;
        foreach (var p in Params.Input.Concat(Params.Output))
            if (Attributes != null) p.Attributes = new GH_LinkedParamAttributes(p, Attributes);
        foreach (var p in outputs.Where(p => !Params.Output.Contains(p))
            .Concat(Params.Input.Contains(enable) ? Array.Empty<IGH_Param>() : new[] { enable }))
            if (p.Attributes is GH_LinkedParamAttributes) Standalone(p);
    }

    public override void CreateAttributes()
    {
        base.CreateAttributes();
        VariableParameterMaintenance();
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        // Enabled only while Enable is unconnected and checked while it shows; the toggle runs
        // later as a scheduled canvas edit.
        Menu_AppendItem(menu, "Enable input", (_, _) => Session.ScheduleCanvasEdit(this, "Show Enable input",
            () => SetEnableVisible(!Params.Input.Contains(enable))), enable.SourceCount == 0, Params.Input.Contains(enable));
        foreach (string role in new[] { "User text keys", "User text values" })
        {
            var port = outputs[role == "User text keys" ? 2 : 3];
            Menu_AppendItem(menu, role, (_, _) => Session.ScheduleCanvasEdit(this, "Show metadata output",
                () => SetOutputVisible(role, !Params.Output.Contains(port))), port.Recipients.Count == 0,
                Params.Output.Contains(port));
        }
    }

    /// <summary>
    /// Saves a version-1 chunk with the component's InstanceGuid as owner and each port's identity;
    /// the hidden Enable and hidden outputs also write their full state into subchunks.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // Renews stale hidden identities before they are recorded.
        Identities();
        var chunk = writer.CreateChunk("MinoToObservationPorts");
        chunk.SetInt32("Version", 1);
        chunk.SetGuid("Owner", InstanceGuid);
        chunk.SetGuid("EnableIdentity", enable.InstanceGuid);
        if (!Params.Input.Contains(enable)) enable.Write(chunk.CreateChunk("Enable"));
        for (int i = 0; i < outputs.Length; i++)
        {
            chunk.SetGuid("Identity", i, outputs[i].InstanceGuid);
            if (!Params.Output.Contains(outputs[i])) outputs[i].Write(chunk.CreateChunk("Hidden", i));
        }
        return base.Write(writer);
    }

    /// <summary>
    /// Runs the base first so the registered ports exist, then matches outputs to them by saved
    /// identity and restores hidden ones from their subchunks; an unknown or missing version
    /// returns false.
    /// </summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        bool read = base.Read(reader);
        var chunk = reader.FindChunk("MinoToObservationPorts");
        if (chunk?.GetInt32("Version") != 1) { compatible = false; return false; }
        compatible = true;
        portOwner = chunk.GetGuid("Owner");
        for (int i = 0; i < outputs.Length; i++)
        {
            var existing = Params.Output.FirstOrDefault(p => p.InstanceGuid == chunk.GetGuid("Identity", i));
            if (existing != null) outputs[i] = existing;
            else if (chunk.FindChunk("Hidden", i) is { } hidden) outputs[i].Read(hidden);
        }
        if (Params.Input.FirstOrDefault() is Param_Boolean boolean) enable = boolean;
        else if (chunk.FindChunk("Enable") is { } savedEnable) enable.Read(savedEnable);
        // Short saved nicknames are widened to the current ones, but only where the port still has
        // its default name.
        if (enable.Name == "Enable" && enable.NickName == "E") enable.NickName = "Enable";
        if (outputs[0].Name == "Geometry" && outputs[0].NickName == "G") outputs[0].NickName = "Geometry";
        if (outputs[2].Name == "User text keys" && outputs[2].NickName == "Keys") outputs[2].NickName = "UserTextKeys";
        if (outputs[3].Name == "User text values" && outputs[3].NickName == "Values") outputs[3].NickName = "UserTextValues";
        // A component nickname still equal to the full name is shortened as in the constructor.
        if (NickName == Name) NickName = Name.Replace("Geometry ", "");
        VariableParameterMaintenance();
        // With the digest cleared, the next Reconcile sees a change; observation is on again until
        // the next solve reads Enable.
        fingerprint = "";
        pending = false;
        ObservationEnabled = true;
        return read;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGeometryParameter("Geometry", "Geometry",
            "Geometry of the selected or hovered Rhino objects, in the same order as GUID. Empty when watching is off.",
            GH_ParamAccess.list);
        p.AddTextParameter("GUID", "GUID",
            "IDs of the selected or hovered Rhino objects, sorted by ID. Empty when no object is observed.",
            GH_ParamAccess.list);
        p.AddTextParameter("User text keys", "UserTextKeys",
            "User text names for each object, in one branch per GUID. Object attribute text takes precedence over geometry text.",
            GH_ParamAccess.tree);
        p.AddTextParameter("User text values", "UserTextValues",
            "User text values matching User text keys, in the same branch and order.", GH_ParamAccess.tree);
    }

    /// <summary>
    /// Returns the sorted IDs, one key branch and one value branch per ID, and a JSON digest of
    /// everything the outputs depend on.
    /// </summary>
    private (Guid[], GH_Structure<GH_String>, GH_Structure<GH_String>, string) Capture()
    {
        var model = RhinoDoc.ActiveDoc;
        // IDs are de-duplicated and sorted, and at most 1025 are taken, so exceeding the 1024
        // limit shows without materializing more.
        var observed = model == null || !ObservationEnabled ? Array.Empty<Guid>()
            : Observe(model).Distinct().Order().Take(1025).ToArray();
        if (observed.Length > 1024) throw new InvalidDataException("Observe at most 1024 Rhino objects at once.");
        var keys = new GH_Structure<GH_String>();
        var values = new GH_Structure<GH_String>();
        for (int i = 0; i < observed.Length; i++)
        {
            var path = new GH_Path(i);
            // Every ID gets branch {i}, even with no user text or no object, so branch i always
            // matches GUID item i.
            keys.EnsurePath(path);
            values.EnsurePath(path);
            var ro = model!.Objects.FindId(observed[i]);
            if (ro == null) continue;
            var merged = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // Geometry strings go in first, so an attribute entry with the same key overwrites
            // them; ordinal sorting puts "B" before "a".
            foreach (var source in new[] { ro.Geometry.GetUserStrings(), ro.Attributes.GetUserStrings() })
                foreach (var key in source.AllKeys.Where(k => k != null)) merged[key!] = source[key] ?? "";
            foreach (var metadata in merged)
            {
                keys.Append(new GH_String(metadata.Key), path);
                values.Append(new GH_String(metadata.Value), path);
            }
        }
        // The digest changes with the document, ID set, user text, branch sizes or geometry CRC,
        // so edits to observed geometry also count as changes; with no document, observed is empty
        // and model! is never reached.
        string digest = Core.Json.Write(new
        {
            runtime = model?.RuntimeSerialNumber,
            ids = observed,
            keys = keys.AllData(true).Select(k => k.ToString()),
            values = values.AllData(true).Select(v => v.ToString()),
            branches = keys.Branches.Select(b => b.Count),
            modified = observed.Select(id => model!.Objects.FindId(id)?.Geometry.DataCRC(0))
        });
        return (observed, keys, values, digest);
    }

    /// <summary>
    /// A polling check: at most once per 100 ms and never while a refresh is pending, it recomputes
    /// the digest and schedules a geometry refresh only when the digest differs.
    /// </summary>
    internal void Reconcile()
    {
        if (pending || !compatible || Environment.TickCount64 < nextCheck) return;
        nextCheck = Environment.TickCount64 + 100;
        string current;
        try { current = Capture().Item4; }
        catch (InvalidDataException error) { current = error.Message; }
        if (current == fingerprint) return;
        fingerprint = current;
        pending = true;
        Session.ScheduleGeometryRefresh(this, () => pending = false);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        if (!compatible) return;
        bool value = true;
        int enableIndex = Params.Input.IndexOf(enable);
        if (enableIndex >= 0) da.GetData(enableIndex, ref value);
        else value = enable.PersistentData.AllData(true).OfType<GH_Boolean>().FirstOrDefault()?.Value ?? true;
        // Set before Capture, which reads it.
        ObservationEnabled = value;
        try
        {
            var (ids, keys, values, digest) = Capture();
            // Storing the digest keeps Reconcile from scheduling another refresh for the state
            // just output.
            fingerprint = digest;
            var model = RhinoDoc.ActiveDoc;
            var geometry = new List<IGH_GeometricGoo>();
            foreach (var id in ids)
            {
                var ro = model?.Objects.FindId(id);
                // A null keeps Geometry aligned with GUID when an ID no longer resolves.
                if (ro == null) { geometry.Add(null); continue; }
                using var objRef = new Rhino.DocObjects.ObjRef(ro);
                geometry.Add(GH_Convert.ObjRefToGeometry(objRef));
            }
            // Geometry and GUID can't be hidden, so their indices are valid; the metadata ports
            // are skipped while hidden.
            da.SetDataList(VisibleOutputIndex(0), geometry);
            da.SetDataList(VisibleOutputIndex(1), ids.Select(id => id.ToString()));
            int keysPort = VisibleOutputIndex(2);
            if (keysPort >= 0) da.SetDataTree(keysPort, keys);
            int valuesPort = VisibleOutputIndex(3);
            if (valuesPort >= 0) da.SetDataTree(valuesPort, values);
        }
        catch (InvalidDataException error) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error.Message); }
    }
}

public sealed class GeometrySelectorComponent : GeometryObserverComponent
{
    public GeometrySelectorComponent() : base("Geometry Selector", "geometrySelector") { }
    public override Guid ComponentGuid => new("58bc81ae-6d97-4e0b-b512-b1bdd02c1cc5");
    /// <summary>
    /// The two false arguments leave out lights and grips.
    /// </summary>
    protected override Guid[] Observe(RhinoDoc model) =>
        model.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToArray();
}

public sealed class GeometryHoverComponent : GeometryObserverComponent
{
    public GeometryHoverComponent() : base("Geometry Hover", "geometryHover") { }
    public override Guid ComponentGuid => new("4c4f769e-d9f1-4a71-b0b3-bb4bcb351847");
    protected override Guid[] Observe(RhinoDoc model)
    {
        // The hovered ID comes from a host-supplied callback, keyed by the document's runtime
        // serial number; if there is no callback or nothing is hovered, the result is empty.
        var id = Core.HostLink.HoveredGeometry?.Invoke(model.RuntimeSerialNumber);
        return id != null && model.Objects.FindId(id.Value) != null ? new[] { id.Value } : Array.Empty<Guid>();
    }
}
