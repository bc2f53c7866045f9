// Stand-in for the visual programming editor (Grasshopper): document objects, components, parameters and plug-in loading.
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;

namespace Grasshopper
{
    /// <summary>The editor's globals. The host's part sets the active canvas.</summary>
    public static class Instances
    {
        public static GH_Canvas? ActiveCanvas { get; set; }
        public static GH_DocumentServer DocumentServer { get; } = new();
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_Exposure { primary, secondary, tertiary, quarternary }
    /// <summary>
    /// Grasshopper also has Blank and Remark levels, which this stub lacks.
    /// </summary>
    public enum GH_RuntimeMessageLevel { Warning, Error }
    /// <summary>
    /// Grasshopper also has Abort, which stops a plug-in from loading. This stub offers only
    /// Proceed.
    /// </summary>
    public enum GH_LoadingInstruction { Proceed }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_DataMapping { None }

    public abstract class GH_InstanceDescription
    {
        public string Name { get; set; } = "";
        public string NickName { get; set; } = "";
        public string Description { get; set; } = "";
        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public void NewInstanceGuid() => InstanceGuid = Guid.NewGuid();
        public void NewInstanceGuid(Guid id) => InstanceGuid = id;
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        IGH_Attributes Attributes { get; set; }
        GH_Document? OnPingDocument();
        void ExpireSolution(bool recompute);
        Guid RecordUndoEvent(string name);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
        bool AppendMenuItems(ToolStripDropDown menu);
        void OnAttributesChanged();
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        /// <summary>The document holding this object, or for a port, the component owning it.</summary>
        internal GH_Document? document;
        internal GH_Component? owner;

        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public IGH_Attributes Attributes { get; set; }
        public virtual void CreateAttributes() { }
        public GH_Document? OnPingDocument() => owner is not null ? owner.OnPingDocument() : document;
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void ExpireSolution(bool recompute) { }
        public void OnAttributesChanged() => Instances.ActiveCanvas?.Invalidate();
        public virtual bool AppendMenuItems(ToolStripDropDown menu) => true;

        public Guid RecordUndoEvent(string name)
        {
            var record = new GH_UndoRecord(name);
            record.AddAction(new GH_GenericObjectAction(this));
            return OnPingDocument()?.UndoUtil.RecordEvent(record) ?? Guid.Empty;
        }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("TypeName", GetType().AssemblyQualifiedName);
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetString("Description", Description);
            Attributes?.Write(writer.CreateChunk("Attributes"));
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("InstanceGuid")) NewInstanceGuid(reader.GetGuid("InstanceGuid"));
            if (reader.ItemExists("Name")) Name = reader.GetString("Name");
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            if (reader.ItemExists("Description")) Description = reader.GetString("Description");
            if (reader.FindChunk("Attributes") is { } attributes) Attributes?.Read(attributes);
            return true;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler? click) => Menu_AppendItem(menu, text, click, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler? click, bool enabled) => Menu_AppendItem(menu, text, click, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler? click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click is not null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
    }

    /// <summary>An object that takes part in solutions: it is expired, then solved once per solution.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        internal readonly List<(GH_RuntimeMessageLevel Level, string Text)> messages = new();
        internal bool expired = true;

        /// <summary>
        /// Always false here, so no object is ever skipped for being locked. In Grasshopper Locked
        /// can be set, and a locked object does not solve.
        /// </summary>
        public bool Locked { get; }
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => messages.Add((level, text));
        /// <summary>The messages of the last solution; the canvas colours the object by the worst.</summary>
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        /// <summary>Ports that take data in (a component's inputs, or a floating param itself) and give data out.</summary>
        internal abstract IEnumerable<IGH_Param> Inputs { get; }
        internal abstract IEnumerable<IGH_Param> Outputs { get; }
        internal abstract void Compute();

        public override void ExpireSolution(bool recompute)
        {
            if (owner is not null) { owner.ExpireSolution(recompute); return; }
            if (!expired)
            {
                expired = true;
                foreach (var output in Outputs) ((IParamData)output).Clear();
                foreach (var output in Outputs)
                    foreach (var recipient in output.Recipients.ToArray()) recipient.ExpireSolution(false);
            }
            if (recompute) OnPingDocument()?.RequestSolution(1);
        }
    }

    public abstract class GH_Component : GH_ActiveObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        protected abstract void RegisterInputParams(GH_InputParamManager p);
        protected abstract void RegisterOutputParams(GH_OutputParamManager p);
        protected abstract void SolveInstance(IGH_DataAccess da);
        protected virtual void AfterSolveInstance() { }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        /// <summary>
        /// Only the component's extra items are added here. Grasshopper's own version also fills
        /// the menu with its standard object items around them.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        public override void CreateAttributes()
        {
            Attributes = new GH_ComponentAttributes(this);
            foreach (var p in Params.Input.Concat(Params.Output)) p.Attributes = new GH_LinkedParamAttributes(p, Attributes);
        }

        internal override IEnumerable<IGH_Param> Inputs => Params.Input;
        internal override IEnumerable<IGH_Param> Outputs => Params.Output;

        /// <summary>One SolveInstance call over the data the inputs collect, then AfterSolveInstance.</summary>
        internal override void Compute()
        {
            messages.Clear();
            foreach (var input in Params.Input) ((IParamData)input).Collect();
            foreach (var output in Params.Output) ((IParamData)output).Clear();
            try { SolveInstance(new GH_DataAccess(this)); }
            catch (Exception e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message); }
            AfterSolveInstance();
        }

        public override bool Write(GH_IWriter writer)
        {
            for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
            return base.Write(writer);
        }

        /// <summary>The saved ports replace the constructed ones: each is made afresh from its chunk.</summary>
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var inputs = Ports(reader, "param_input");
            var outputs = Ports(reader, "param_output");
            Params.Clear();
            foreach (var p in inputs) Params.RegisterInputParam(p);
            foreach (var p in outputs) Params.RegisterOutputParam(p);
            return true;
        }

        List<IGH_Param> Ports(GH_IReader reader, string name)
        {
            var ports = new List<IGH_Param>();
            for (int i = 0; reader.FindChunk(name, i) is { } chunk; i++)
            {
                var port = (IGH_Param)Activator.CreateInstance(Type.GetType(chunk.GetString("TypeName"), true));
                if (Attributes is not null) port.Attributes = new GH_LinkedParamAttributes(port, Attributes);
                port.Read(chunk);
                ports.Add(port);
            }
            return ports;
        }
    }

    public class GH_ComponentParamServer
    {
        readonly GH_Component owner;
        internal GH_ComponentParamServer(GH_Component owner) => this.owner = owner;

        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();
        public bool RegisterInputParam(IGH_Param new_param) => Register(Input, new_param, Input.Count);
        public bool RegisterInputParam(IGH_Param new_param, int index) => Register(Input, new_param, index);
        public bool RegisterOutputParam(IGH_Param new_param) => Register(Output, new_param, Output.Count);
        public bool RegisterOutputParam(IGH_Param new_param, int index) => Register(Output, new_param, index);
        /// <summary>
        /// The isolate flag is ignored here and no wires are touched. In Grasshopper, passing true
        /// also cuts every wire to and from the param.
        /// </summary>
        public bool UnregisterInputParameter(IGH_Param param, bool isolate) => Unregister(Input, param);
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate) => Unregister(Output, param);
        public void OnParametersChanged() => owner.Attributes?.ExpireLayout();

        public void Clear()
        {
            foreach (var p in Input.Concat(Output)) ((GH_DocumentObject)p).owner = null;
            Input.Clear();
            Output.Clear();
        }

        bool Register(List<IGH_Param> ports, IGH_Param param, int index)
        {
            if (ports.Contains(param)) return false;
            ports.Insert(Math.Max(0, Math.Min(index, ports.Count)), param);
            ((GH_DocumentObject)param).owner = owner;
            return true;
        }

        static bool Unregister(List<IGH_Param> ports, IGH_Param param)
        {
            if (!ports.Remove(param)) return false;
            ((GH_DocumentObject)param).owner = null;
            return true;
        }
    }

    public class GH_InputParamManager
    {
        readonly GH_Component owner;
        internal GH_InputParamManager(GH_Component owner) => this.owner = owner;

        public IGH_Param this[int index] => owner.Params.Input[index];
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, new GH_Boolean(@default));
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access, null);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, new GH_String(@default));
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access, null);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, new GH_Integer(@default));
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access, null);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, new GH_Number(@default));
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access, null);
        public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Colour(), name, nickname, description, access, null);

        int Add<T>(GH_PersistentParam<T> param, string name, string nickname, string description, GH_ParamAccess access, T? @default) where T : class, IGH_Goo
        {
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            if (@default is not null) param.PersistentData.Append(@default);
            owner.Params.RegisterInputParam(param);
            return owner.Params.Input.Count - 1;
        }
    }

    public class GH_OutputParamManager
    {
        readonly GH_Component owner;
        internal GH_OutputParamManager(GH_Component owner) => this.owner = owner;

        public int AddBooleanParameter(string name, string nickname, string description) => Add(new Param_Boolean(), name, nickname, description, GH_ParamAccess.item);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access);
        public int AddTextParameter(string name, string nickname, string description) => Add(new Param_String(), name, nickname, description, GH_ParamAccess.item);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access);
        public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access);

        int Add(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
        {
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            owner.Params.RegisterOutputParam(param);
            return owner.Params.Output.Count - 1;
        }
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        bool Reverse { get; }
        bool Simplify { get; }
        GH_DataMapping DataMapping { get; }
        int SourceCount { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        IGH_Structure VolatileData { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        void NewInstanceGuid();
    }

    /// <summary>What the solver and the data access need from any param, whatever its goo type.</summary>
    interface IParamData
    {
        List<IGH_Param> RecipientList { get; }
        void Collect();
        void Clear();
        void Ensure(GH_Path path);
        void Add(IGH_Goo? goo, GH_Path path);
        void Connect(Dictionary<Guid, IGH_Param> ports);
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IParamData where T : class, IGH_Goo
    {
        readonly List<IGH_Param> sources = new(), recipients = new();
        readonly GH_Structure<T> volatileData = new();
        readonly List<Guid> savedSources = new();

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        /// <summary>
        /// Reverse and Simplify are stored and saved, but Collect never applies them. In
        /// Grasshopper, Reverse flips each list and Simplify shortens the data paths.
        /// </summary>
        public bool Reverse { get; set; }
        public bool Simplify { get; set; }
        /// <summary>
        /// This stub's enum has only None, so there is never any flattening or grafting.
        /// Grasshopper offers Flatten and Graft as well.
        /// </summary>
        public GH_DataMapping DataMapping { get; set; }
        public int SourceCount => sources.Count;
        public IList<IGH_Param> Sources => sources.AsReadOnly();
        public IList<IGH_Param> Recipients => recipients.AsReadOnly();
        public IGH_Structure VolatileData => volatileData;
        public override Guid ComponentGuid => GetType().GUID;
        public override void CreateAttributes() => Attributes = new GH_FloatingParamAttributes(this);

        public void AddSource(IGH_Param source)
        {
            if (sources.Contains(source)) return;
            sources.Add(source);
            ((IParamData)source).RecipientList.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            sources.Remove(source);
            ((IParamData)source).RecipientList.Remove(this);
        }

        public void RemoveAllSources()
        {
            foreach (var source in sources.ToArray()) RemoveSource(source);
        }

        /// <summary>The data a param holds when nothing is wired into it.</summary>
        internal virtual void Local(GH_Structure<T> data) { }

        internal override IEnumerable<IGH_Param> Inputs => [this];
        internal override IEnumerable<IGH_Param> Outputs => [this];
        internal override void Compute() => ((IParamData)this).Collect();

        T? Convert(IGH_Goo? goo) => goo is null ? null : goo as T ?? (goo.CastTo(out T cast) ? cast : null);

        List<IGH_Param> IParamData.RecipientList => recipients;
        void IParamData.Clear() => volatileData.Clear();
        void IParamData.Ensure(GH_Path path) => volatileData.EnsurePath(path);
        void IParamData.Add(IGH_Goo? goo, GH_Path path) => volatileData.Append(Convert(goo), path);

        void IParamData.Collect()
        {
            volatileData.Clear();
            if (sources.Count == 0) Local(volatileData);
            foreach (var source in sources)
                foreach (var path in source.VolatileData.Paths)
                {
                    var branch = volatileData.EnsurePath(path);
                    foreach (var item in source.VolatileData.get_Branch(path)) branch.Add(Convert(item as IGH_Goo));
                }
        }

        void IParamData.Connect(Dictionary<Guid, IGH_Param> ports)
        {
            foreach (var id in savedSources)
                if (ports.TryGetValue(id, out var source)) AddSource(source);
            savedSources.Clear();
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("Access", (int)Access);
            writer.SetBoolean("Optional", Optional);
            writer.SetBoolean("Reverse", Reverse);
            writer.SetBoolean("Simplify", Simplify);
            writer.SetInt32("Mapping", (int)DataMapping);
            for (int i = 0; i < sources.Count; i++) writer.SetGuid("Source", i, sources[i].InstanceGuid);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Access"))
            {
                Access = (GH_ParamAccess)reader.GetInt32("Access");
                Optional = reader.GetBoolean("Optional");
                Reverse = reader.GetBoolean("Reverse");
                Simplify = reader.GetBoolean("Simplify");
                DataMapping = (GH_DataMapping)reader.GetInt32("Mapping");
            }
            savedSources.Clear();
            for (int i = 0; reader.ItemExists("Source", i); i++) savedSources.Add(reader.GetGuid("Source", i));
            return true;
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        public GH_Structure<T> PersistentData { get; } = new();

        internal override void Local(GH_Structure<T> data)
        {
            foreach (var path in PersistentData.Paths) data.EnsurePath(path).AddRange(PersistentData.get_Branch(path));
        }

        public override bool Write(GH_IWriter writer)
        {
            PersistentData.Write(writer.CreateChunk("PersistentData"));
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.FindChunk("PersistentData") is { } data) PersistentData.Read(data);
            return true;
        }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; }
        bool Selected { get; set; }
        IGH_Attributes Parent { get; }
        void ExpireLayout();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    /// <summary>Where an object sits on the canvas: a plain box at its pivot.</summary>
    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        protected GH_Attributes(T owner) => Owner = owner;

        public T Owner { get; }
        public PointF Pivot { get; set; }
        /// <summary>
        /// A fixed 120 by 30 box at the pivot. Grasshopper computes the bounds in its layout step
        /// from the object's content.
        /// </summary>
        public virtual RectangleF Bounds => new(Pivot.X, Pivot.Y, 120, 30);
        public bool Selected { get; set; }
        public virtual IGH_Attributes Parent => null;
        /// <summary>
        /// Does nothing in this stub. In Grasshopper it marks the layout as stale, so that it is
        /// recomputed before the next draw.
        /// </summary>
        public void ExpireLayout() { }
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignored;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignored;

        public bool Write(GH_IWriter writer)
        {
            writer.SetDouble("PivotX", Pivot.X);
            writer.SetDouble("PivotY", Pivot.Y);
            writer.SetBoolean("Selected", Selected);
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("PivotX")) Pivot = new PointF((float)reader.GetDouble("PivotX"), (float)reader.GetDouble("PivotY"));
            if (reader.ItemExists("Selected")) Selected = reader.GetBoolean("Selected");
            return true;
        }
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";
        public virtual string Description => "";
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual Guid Id => Guid.Empty;
        public virtual Bitmap? Icon => null;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}

namespace Grasshopper.Kernel.Attributes
{
    sealed class GH_ComponentAttributes(GH_Component owner) : GH_Attributes<GH_Component>(owner)
    {
        /// <summary>
        /// For example, 3 inputs and 2 outputs give a 140 by 72 box: 24 + 16 × 3. Grasshopper sizes
        /// components from their text and ports instead.
        /// </summary>
        public override RectangleF Bounds => new(Pivot.X, Pivot.Y, 140, 24 + 16 * Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count)));
    }

    public class GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : GH_Attributes<IGH_Param>(owner)
    {
        public override IGH_Attributes Parent => parent;
    }

    public class GH_FloatingParamAttributes(IGH_Param owner) : GH_Attributes<IGH_Param>(owner);
}
