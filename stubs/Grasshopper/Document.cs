// Stand-in for the visual programming editor (Grasshopper): the document, its solutions, the document server and undo records.
using System.Collections;
using System.Collections.ObjectModel;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Holds objects and wires. Solutions run later on the UI thread from a WinForms timer, never
    /// re-entrantly: the scheduled callbacks first, then every expired object in wire order.
    /// </summary>
    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);
        public delegate void SolutionEndEventHandler(object sender, GH_SolutionEventArgs e);
        public delegate void ObjectsAddedEventHandler(object sender, GH_DocObjectEventArgs e);
        public delegate void ObjectsDeletedEventHandler(object sender, GH_DocObjectEventArgs e);
        public event SolutionEndEventHandler? SolutionEnd;
        public event ObjectsAddedEventHandler? ObjectsAdded;
        public event ObjectsDeletedEventHandler? ObjectsDeleted;

        readonly List<IGH_DocumentObject> objects = new();
        readonly List<GH_ScheduleDelegate> callbacks = new();
        readonly System.Windows.Forms.Timer timer = new();
        DateTime due = DateTime.MaxValue;
        bool solving;

        public GH_Document()
        {
            Objects = objects.AsReadOnly();
            timer.Tick += (_, _) => NewSolution();
        }

        public static bool EnableSolutions { get; set; } = true;
        /// <summary>
        /// Always true here, so a document is never switched off; in Grasshopper Enabled can be
        /// set, and a disabled document does not solve.
        /// </summary>
        public bool Enabled { get; } = true;
        public bool Nested { get; }
        public string? FilePath { get; set; }
        public string DisplayName => FilePath is null ? "unnamed" : Path.GetFileNameWithoutExtension(FilePath);
        /// <summary>
        /// Does nothing in this stub; in Grasshopper it marks the document as modified, so that it
        /// counts as having unsaved changes.
        /// </summary>
        public void Modified() { }
        public GH_UndoUtility UndoUtil { get; } = new();
        public IList<IGH_DocumentObject> Objects { get; }
        /// <summary>True while a solution waits on the timer; a host pumps WinForms until it is false.</summary>
        public bool SolutionScheduled => timer.Enabled;

        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            callbacks.Add(callback);
            RequestSolution(delay);
        }

        internal void RequestSolution(int delay)
        {
            var at = DateTime.UtcNow.AddMilliseconds(Math.Max(1, delay));
            if (timer.Enabled && at >= due) return;
            due = at;
            timer.Stop();
            timer.Interval = Math.Max(1, delay);
            timer.Start();
        }

        /// <summary>Runs a solution now (the timer calls this); a call during a solution waits for the next one.</summary>
        void NewSolution()
        {
            if (solving) { RequestSolution(1); return; }
            timer.Stop();
            due = DateTime.MaxValue;
            if (!EnableSolutions) return;
            solving = true;
            try
            {
                var run = callbacks.ToArray();
                callbacks.Clear();
                foreach (var callback in run)
                    try { callback(this); }
                    catch (Exception e) { Console.Error.WriteLine("Scheduled solution callback failed: " + e); }
                foreach (var obj in objects.OfType<GH_ActiveObject>().ToArray()) Solve(obj);
            }
            finally { solving = false; }
            SolutionEnd?.Invoke(this, new GH_SolutionEventArgs());
            if (Instances.ActiveCanvas?.Document == this) Instances.ActiveCanvas.Invalidate();
        }

        void Solve(GH_ActiveObject obj)
        {
            if (!obj.expired || obj.document != this) return;
            obj.expired = false;
            foreach (var input in obj.Inputs)
                foreach (var source in input.Sources)
                    Solve((GH_ActiveObject?)((GH_DocumentObject)source).owner ?? (GH_ActiveObject)source);
            obj.Compute();
        }

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, objects.Count);

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (objects.Contains(obj)) return false;
            var o = (GH_DocumentObject)obj;
            if (o.Attributes is null) o.CreateAttributes();
            objects.Insert(Math.Min(index, objects.Count), obj);
            o.document = this;
            o.AddedToDocument(this);
            ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(obj));
            obj.ExpireSolution(update);
            return true;
        }

        /// <summary>Removing an object also cuts its wires on both ends.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!objects.Remove(obj)) return false;
            var o = (GH_ActiveObject)obj;
            foreach (var port in o.Inputs.Concat(o.Outputs).Distinct())
            {
                port.RemoveAllSources();
                foreach (var recipient in port.Recipients.ToArray())
                {
                    recipient.RemoveSource(port);
                    recipient.ExpireSolution(false);
                }
            }
            o.document = null;
            ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(obj));
            if (update) RequestSolution(1);
            return true;
        }

        /// <summary>For the host's part: writes every object (and its wires) to a file.</summary>
        public void Save(string path)
        {
            var root = new GH_LooseChunk("Definition");
            for (int i = 0; i < objects.Count; i++) objects[i].Write(root.CreateChunk("Object", i));
            File.WriteAllText(path, root.Serialize());
            FilePath = path;
        }

        /// <summary>For the host's part: reads a file written by Save into a new document.</summary>
        public static GH_Document Open(string path)
        {
            var root = GH_LooseChunk.Deserialize(File.ReadAllText(path));
            var read = new List<GH_ActiveObject>();
            for (int i = 0; root.FindChunk("Object", i) is { } chunk; i++)
            {
                var obj = (GH_ActiveObject)Activator.CreateInstance(Type.GetType(chunk.GetString("TypeName"), true));
                obj.CreateAttributes();
                obj.Read(chunk);
                read.Add(obj);
            }
            var ports = new Dictionary<Guid, IGH_Param>();
            foreach (var port in read.SelectMany(o => o.Inputs.Concat(o.Outputs))) ports[port.InstanceGuid] = port;
            foreach (var port in ports.Values) ((IParamData)port).Connect(ports);
            var doc = new GH_Document { FilePath = path };
            foreach (var obj in read) doc.AddObject(obj, false);
            return doc;
        }
    }

    public class GH_SolutionEventArgs : EventArgs { }

    public class GH_DocObjectEventArgs : EventArgs
    {
        internal GH_DocObjectEventArgs(params IGH_DocumentObject[] objects) => Objects = new ReadOnlyCollection<IGH_DocumentObject>(objects);
        public ReadOnlyCollection<IGH_DocumentObject> Objects { get; }
    }

    /// <summary>The open documents. A document becomes served when a canvas shows it, or through AddDocument.</summary>
    public sealed class GH_DocumentServer
    {
        public delegate void DocumentRemovedEventHandler(GH_DocumentServer sender, GH_Document doc);
        public event DocumentRemovedEventHandler? DocumentRemoved;
        readonly List<GH_Document> documents = new();

        public bool Contains(GH_Document doc) => documents.Contains(doc);
        public void AddDocument(GH_Document doc) { if (!documents.Contains(doc)) documents.Add(doc); }
        public void RemoveDocument(GH_Document doc) { if (documents.Remove(doc)) DocumentRemoved?.Invoke(this, doc); }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
        void DisableGapLogic();
    }

    /// <summary>Reads a component's collected input trees as CLR values and wraps what it sets into goo.</summary>
    sealed class GH_DataAccess(GH_Component component) : IGH_DataAccess
    {
        IGH_Structure? Input(int index) => index >= 0 && index < component.Params.Input.Count ? component.Params.Input[index].VolatileData : null;

        public bool GetData<T>(int index, ref T destination)
        {
            // Takes the first item of the whole input tree, with all branches flattened.
            // Grasshopper instead runs SolveInstance once per iteration and hands each item in
            // turn.
            if (Input(index)?.AllData(true).FirstOrDefault() is not { } goo || !GooCast.To(goo, out T value)) return false;
            destination = value;
            return true;
        }

        /// <summary>
        /// Gathers the items of every branch into one list and silently skips items that do not
        /// cast. Grasshopper gives only the list of the current iteration's branch.
        /// </summary>
        public bool GetDataList<T>(int index, List<T> list)
        {
            var data = Input(index);
            if (data is null) return false;
            foreach (var goo in data.AllData(true))
                if (GooCast.To(goo, out T value)) list.Add(value);
            return data.DataCount > 0;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            var data = Input(index);
            if (data is null) return false;
            foreach (var path in data.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (var item in data.get_Branch(path)) branch.Add(item is IGH_Goo goo && GooCast.To(goo, out T value) ? value : default!);
            }
            return true;
        }

        /// <summary>
        /// Always appends under path {0}, whatever the inputs' paths. Grasshopper places the item
        /// by the path of the current iteration.
        /// </summary>
        public bool SetData(int paramIndex, object data) => Output(paramIndex, p => p.Add(GooCast.Wrap(data), new GH_Path(0)));

        public bool SetDataList(int paramIndex, IEnumerable data) => Output(paramIndex, p =>
        {
            var path = new GH_Path(0);
            p.Ensure(path);
            foreach (var item in data) p.Add(GooCast.Wrap(item), path);
        });

        public bool SetDataTree(int paramIndex, IGH_Structure tree) => Output(paramIndex, p =>
        {
            foreach (var path in tree.Paths)
            {
                p.Ensure(path);
                foreach (var item in tree.get_Branch(path)) p.Add(GooCast.Wrap(item), path);
            }
        });

        /// <summary>
        /// Does nothing in this stub. In Grasshopper it switches off the filling-in of outputs that
        /// an iteration leaves unset.
        /// </summary>
        public void DisableGapLogic() { }

        bool Output(int index, Action<IParamData> write)
        {
            if (index < 0 || index >= component.Params.Output.Count) return false;
            write((IParamData)component.Params.Output[index]);
            return true;
        }
    }

    public static class GH_Convert
    {
        public static IGH_GeometricGoo? ObjRefToGeometry(Rhino.DocObjects.ObjRef objRef) =>
            objRef.Object()?.Geometry is { } geometry ? new GH_GeometryGoo(geometry) : null;
    }
}

namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction { }

    public class GH_UndoRecord(string name)
    {
        public string Name { get; } = name;
        public Guid Guid { get; } = Guid.NewGuid();
        public List<IGH_UndoAction> Actions { get; } = new();
        public void AddAction(IGH_UndoAction action) => Actions.Add(action);
    }

    /// <summary>Records undo events in order; they are kept, never replayed.</summary>
    public class GH_UndoUtility
    {
        public List<GH_UndoRecord> Records { get; } = new();

        public Guid RecordEvent(GH_UndoRecord record)
        {
            Records.Add(record);
            return record.Guid;
        }

        public Guid RecordAddObjectEvent(string name, IGH_DocumentObject obj)
        {
            var record = new GH_UndoRecord(name);
            record.AddAction(new GH_AddObjectAction(obj));
            return RecordEvent(record);
        }
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    public class GH_GenericObjectAction : IGH_UndoAction { public GH_GenericObjectAction(IGH_DocumentObject obj) { } }
    public class GH_AddObjectAction : IGH_UndoAction { public GH_AddObjectAction(IGH_DocumentObject obj) { } }
    public class GH_RemoveObjectAction : IGH_UndoAction { public GH_RemoveObjectAction(IGH_DocumentObject obj) { } }
    public class GH_WireAction : IGH_UndoAction { public GH_WireAction(IGH_Param param) { } }
}
