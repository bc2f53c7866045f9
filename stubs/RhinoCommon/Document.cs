// Stand-in for the CAD host (Rhino): the document, its objects and the object table.
using System.Collections.Specialized;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        static uint lastSerial;
        static RhinoDoc? active;

        RhinoDoc()
        {
            RuntimeSerialNumber = ++lastSerial;
            Objects = new ObjectTable(this);
            ActiveView = new RhinoView(this);
        }

        /// <summary>Host side: a new, empty document; set <see cref="ActiveDoc"/> to show it.</summary>
        public static RhinoDoc Create() => new();

        public static RhinoDoc? ActiveDoc
        {
            get => active;
            set { active = value; RhinoApp.Redraw(); }
        }

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }

        /// <summary>Host side: the document's view, shown by the main window while the document is active.</summary>
        public RhinoView ActiveView { get; }
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        static uint lastSerial;
        bool selected;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public uint RuntimeSerialNumber { get; } = ++lastSerial;
        public ObjectAttributes Attributes { get; }
        public GeometryBase Geometry { get; }

        public bool IsHidden { get; }
        public bool IsLocked { get; }

        /// <summary>Host side: selects the object.</summary>
        public bool IsSelected
        {
            get => selected;
            set { selected = value; RhinoApp.Redraw(); }
        }
    }

    public class ObjectAttributes
    {
        readonly NameValueCollection userStrings = new();

        /// <summary>Host side: the label the view draws beside the object.</summary>
        public string Name { get; set; } = "";

        public bool SetUserString(string key, string value)
        {
            userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => userStrings[key];
        public NameValueCollection GetUserStrings() => new(userStrings);
    }

    public sealed class ObjRef(RhinoObject rhinoObject) : IDisposable
    {
        public Guid ObjectId => rhinoObject.Id;
        public RhinoObject? Object() => rhinoObject;
        public void Dispose() { }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable
    {
        internal readonly List<RhinoObject> List = [];

        internal ObjectTable(RhinoDoc document) => Document = document;

        internal RhinoDoc Document { get; }

        /// <summary>Host side: adds an object and returns its id.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes? attributes = null)
        {
            var added = new RhinoObject(geometry, attributes ?? new ObjectAttributes());
            List.Add(added);
            RhinoApp.Redraw();
            return added.Id;
        }

        public RhinoObject? FindId(Guid id) => List.FirstOrDefault(o => o.Id == id);

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            List.Where(o => o.IsSelected).ToArray();

        /// <summary>References to every object near the pick line, nearest first.</summary>
        public ObjRef[] PickObjects(Rhino.Input.Custom.PickContext context) =>
            context.View is { } view && view.Document == Document
                ? [.. Hits(view.ActiveViewport, context.PickLine.From).Select(o => new ObjRef(o))]
                : [];

        /// <summary>Objects within a few pixels of a world point, in the top view's plane, nearest first.</summary>
        internal IEnumerable<RhinoObject> Hits(RhinoViewport viewport, Point3d at) =>
            List.Select(o => (o, distance: Distance(o.Geometry.Points, at)))
                .Where(x => x.distance <= viewport.PickRadius)
                .OrderBy(x => x.distance)
                .Select(x => x.o);

        static double Distance(Point3d[] points, Point3d at)
        {
            if (points.Length == 1) return Math.Sqrt(Square(points[0].X - at.X) + Square(points[0].Y - at.Y));
            var best = double.MaxValue;
            for (var i = 1; i < points.Length; i++)
            {
                Point3d a = points[i - 1], b = points[i];
                double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
                var t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((at.X - a.X) * dx + (at.Y - a.Y) * dy) / length));
                best = Math.Min(best, Math.Sqrt(Square(a.X + t * dx - at.X) + Square(a.Y + t * dy - at.Y)));
            }
            return best;
        }

        static double Square(double v) => v * v;
    }
}
