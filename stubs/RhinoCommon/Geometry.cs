// Stand-in for the CAD host (Rhino): geometry types of Rhino.Geometry.
using System.Collections.Specialized;
using System.Text;

namespace Rhino.Geometry;

public struct Point3d(double x, double y, double z)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Z { get; } = z;
    public override string ToString() => $"{X},{Y},{Z}";
}

public struct Interval(double t0, double t1)
{
    public double T0 { get; } = t0;
    public double T1 { get; } = t1;
    public bool IsValid => !double.IsNaN(T0) && !double.IsInfinity(T0) && !double.IsNaN(T1) && !double.IsInfinity(T1);
    public double Length => T1 - T0;
    public double NormalizedParameterAt(double intervalParameter) => (intervalParameter - T0) / (T1 - T0);
}

public struct Line(Point3d from, Point3d to)
{
    public Point3d From { get; } = from;
    public Point3d To { get; } = to;
}

/// <summary>Opaque here: the pick transform is stored by the pick context and not read.</summary>
public struct Transform;

/// <summary>Geometry with user strings and a CRC over its points and strings.</summary>
public abstract class GeometryBase
{
    readonly NameValueCollection userStrings = new();

    public bool SetUserString(string key, string value)
    {
        userStrings[key] = value;
        return true;
    }
    public string GetUserString(string key) => userStrings[key];
    public NameValueCollection GetUserStrings() => new(userStrings);

    /// <summary>
    /// The CRC here is taken over a text form of the points and the user strings, so its values
    /// differ from the ones RhinoCommon computes for the same geometry and can only be compared
    /// with others made by this code.
    /// </summary>
    public uint DataCRC(uint currentRemainder)
    {
        var text = new StringBuilder();
        foreach (var p in Points) text.Append(p.X.ToString("R")).Append(',').Append(p.Y.ToString("R")).Append(',').Append(p.Z.ToString("R")).Append(';');
        foreach (var key in userStrings.AllKeys.OrderBy(k => k, StringComparer.Ordinal)) text.Append(key).Append('=').Append(userStrings[key]).Append('\n');
        return Crc32.Update(currentRemainder, Encoding.UTF8.GetBytes(text.ToString()));
    }

    /// <summary>The points the view draws and picks (one for a point, two for a line).</summary>
    internal abstract Point3d[] Points { get; }
}

public sealed class PointGeometry(Point3d location) : GeometryBase
{
    public Point3d Location { get; } = location;
    internal override Point3d[] Points => [Location];
}

public sealed class LineCurve(Line line) : GeometryBase
{
    public Line Line { get; } = line;
    internal override Point3d[] Points => [Line.From, Line.To];
}

static class Crc32
{
    static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    internal static uint Update(uint crc, byte[] bytes)
    {
        crc = ~crc;
        foreach (var b in bytes) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
}
