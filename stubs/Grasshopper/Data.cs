// Stand-in for the visual programming editor (Grasshopper): data trees, goo types and the stock parameters.
using System.Collections;
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path
    {
        public GH_Path(int index) : this(new[] { index }) { }
        public GH_Path(params int[] args) => Indices = (int[])args.Clone();
        public int[] Indices { get; }
        public override bool Equals(object? obj) => obj is GH_Path path && Indices.SequenceEqual(path.Indices);
        public override int GetHashCode() => Indices.Aggregate(17, (hash, i) => hash * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";

        internal static GH_Path Parse(string text) =>
            new(text.Trim('{', '}').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray());

        /// <summary>Paths sort index by index; a shorter path sorts before a longer one it starts.</summary>
        internal static int Compare(GH_Path a, GH_Path b)
        {
            for (int i = 0; i < Math.Min(a.Indices.Length, b.Indices.Length); i++)
                if (a.Indices[i] != b.Indices[i]) return a.Indices[i].CompareTo(b.Indices[i]);
            return a.Indices.Length.CompareTo(b.Indices.Length);
        }
    }

    public interface IGH_Structure
    {
        int DataCount { get; }
        int PathCount { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>Branches kept in path order; Paths and Branches stay index-aligned.</summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        readonly List<GH_Path> paths = new();
        readonly List<List<T>> branches = new();

        public IList<GH_Path> Paths => paths.AsReadOnly();
        public IList<List<T>> Branches => branches.AsReadOnly();
        public int DataCount => branches.Sum(b => b.Count);
        public int PathCount => paths.Count;
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => branches.SelectMany(b => b).Where(x => !skipNulls || x is not null).Cast<IGH_Goo>();
        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);

        public List<T> get_Branch(GH_Path path)
        {
            int index = paths.IndexOf(path);
            return index < 0 ? null : branches[index];
        }

        public List<T> EnsurePath(GH_Path path)
        {
            if (get_Branch(path) is { } existing) return existing;
            int at = paths.FindIndex(p => GH_Path.Compare(p, path) > 0);
            if (at < 0) at = paths.Count;
            var branch = new List<T>();
            paths.Insert(at, path);
            branches.Insert(at, branch);
            return branch;
        }

        public void Clear()
        {
            paths.Clear();
            branches.Clear();
        }

        internal void Write(GH_IWriter writer)
        {
            for (int i = 0; i < paths.Count; i++)
            {
                var chunk = writer.CreateChunk("Branch", i);
                chunk.SetString("Path", paths[i].ToString());
                chunk.SetInt32("Count", branches[i].Count);
                for (int j = 0; j < branches[i].Count; j++)
                    if (GooCast.Text(branches[i][j]) is { } text) chunk.SetString("Item", j, text);
            }
        }

        internal void Read(GH_IReader reader)
        {
            Clear();
            for (int i = 0; reader.FindChunk("Branch", i) is { } chunk; i++)
            {
                var branch = EnsurePath(GH_Path.Parse(chunk.GetString("Path")));
                for (int j = 0; j < chunk.GetInt32("Count"); j++)
                    branch.Add(chunk.ItemExists("Item", j) && GooCast.Parse(chunk.GetString("Item", j)) is T item ? item : default!);
            }
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        /// <summary>
        /// IGH_Goo here has only CastTo, whereas Grasshopper's interface also carries members such
        /// as IsValid, TypeName, Duplicate and CastFrom.
        /// </summary>
        bool CastTo<Q>(out Q target);
    }

    public interface IGH_GeometricGoo : IGH_Goo { }

    public abstract class GH_Goo<T>(T value) : IGH_Goo
    {
        /// <summary>
        /// Value is read-only here and is set only by the constructor; in Grasshopper,
        /// GH_Goo&lt;T&gt;.Value can also be assigned.
        /// </summary>
        public T Value { get; } = value;
        public virtual bool CastTo<Q>(out Q target)
        {
            if (this is Q self) { target = self; return true; }
            return GooCast.Cast(Value, out target);
        }
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// These goo types can be built only from a value here, whereas Grasshopper's also have
    /// parameterless and copy constructors.
    /// </summary>
    public class GH_Number(double value) : GH_Goo<double>(value);
    public class GH_Integer(int value) : GH_Goo<int>(value);
    public class GH_Boolean(bool value) : GH_Goo<bool>(value);
    public class GH_String(string value) : GH_Goo<string>(value);
    public class GH_Colour(Color value) : GH_Goo<Color>(value);
    public class GH_ObjectWrapper(object value) : GH_Goo<object>(value);
    sealed class GH_GeometryGoo(GeometryBase value) : GH_Goo<GeometryBase>(value), IGH_GeometricGoo;

    /// <summary>The conversions between CLR values and goo that casts, params and the data access share.</summary>
    static class GooCast
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static bool To<Q>(IGH_Goo goo, out Q target)
        {
            if (goo is Q direct) { target = direct; return true; }
            return goo.CastTo(out target);
        }

        public static IGH_Goo? Wrap(object? value) => value switch
        {
            null => null,
            IGH_Goo goo => goo,
            bool b => new GH_Boolean(b),
            int i => new GH_Integer(i),
            double d => new GH_Number(d),
            string s => new GH_String(s),
            Color c => new GH_Colour(c),
            _ => new GH_ObjectWrapper(value)
        };

        public static bool Cast<Q>(object? value, out Q target)
        {
            target = default!;
            if (value is IGH_Goo goo) return goo.CastTo(out target);
            object? result = value is Q ? value : null;
            if (result is null && value is not null)
                try { result = Convert(value, typeof(Q)); }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { }
            if (result is not Q cast) return false;
            target = cast;
            return true;
        }

        static object? Convert(object v, Type t) =>
            t == typeof(string) ? System.Convert.ToString(v, Invariant)
            : t == typeof(double) ? System.Convert.ToDouble(v, Invariant)
            : t == typeof(int) ? (v is double d ? (int)Math.Round(d) : System.Convert.ToInt32(v, Invariant))
            : t == typeof(bool) ? System.Convert.ToBoolean(v, Invariant)
            : t == typeof(Color) ? (v is string html ? ColorTranslator.FromHtml(html) : v is int argb ? Color.FromArgb(argb) : null)
            : t == typeof(GH_String) ? new GH_String((string)Convert(v, typeof(string))!)
            : t == typeof(GH_Number) ? new GH_Number((double)Convert(v, typeof(double))!)
            : t == typeof(GH_Integer) ? new GH_Integer((int)Convert(v, typeof(int))!)
            : t == typeof(GH_Boolean) ? new GH_Boolean((bool)Convert(v, typeof(bool))!)
            : t == typeof(GH_Colour) && Convert(v, typeof(Color)) is Color colour ? new GH_Colour(colour)
            : null;

        /// <summary>The saved form of a persistent item: a type letter and the invariant text.</summary>
        public static string? Text(IGH_Goo? goo) => goo switch
        {
            GH_Number n => "N" + n.Value.ToString("R", Invariant),
            GH_Integer i => "I" + i.Value.ToString(Invariant),
            GH_Boolean b => "B" + b.Value,
            GH_Colour c => "C" + c.Value.ToArgb().ToString(Invariant),
            GH_String s => "S" + s.Value,
            _ => null
        };

        public static IGH_Goo Parse(string text) => text[0] switch
        {
            'N' => new GH_Number(double.Parse(text.Substring(1), Invariant)),
            'I' => new GH_Integer(int.Parse(text.Substring(1), Invariant)),
            'B' => new GH_Boolean(bool.Parse(text.Substring(1))),
            'C' => new GH_Colour(Color.FromArgb(int.Parse(text.Substring(1), Invariant))),
            _ => new GH_String(text.Substring(1))
        };
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Boolean : GH_PersistentParam<GH_Boolean>;
    public class Param_String : GH_PersistentParam<GH_String>;
    public class Param_Integer : GH_PersistentParam<GH_Integer>;
    public class Param_Number : GH_PersistentParam<GH_Number>;
    public class Param_Colour : GH_PersistentParam<GH_Colour>;
    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>;
    /// <summary>
    /// Param_Geometry here derives from GH_Param and so holds no persistent data, unlike
    /// Grasshopper's, which is a persistent geometry parameter.
    /// </summary>
    public class Param_Geometry : GH_Param<IGH_GeometricGoo>;
}
