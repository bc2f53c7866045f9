/*
 * Supplies 24x24 component icons. The main Bitmap is loaded eagerly, while each per-kind icon is
 * wrapped in Lazy so it is built on first request and then reused. Three kinds, scatter, radar and
 * json, are drawn in code, and the rest are embedded PNG resources that must already be 24x24 or
 * Load throws. For returns the main Bitmap for a null or unlisted kind.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MinoTo.Grasshopper;

internal static class StudioIcon
{
    /// <summary>
    /// Only this image is resized, so its embedded source may be any size.
    /// </summary>
    public static readonly Bitmap Bitmap = Load("MinoTo.Icon.png", resize: true);
    /// <summary>
    /// The keys are ordinal and case-sensitive, so "Number" is not found and falls back to the main
    /// Bitmap.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Lazy<Bitmap>> Icons = new Dictionary<string, Lazy<Bitmap>>(StringComparer.Ordinal)
    {
        ["dashboard"] = Icon("dashboard"),
        ["window"] = Icon("window"),
        ["filePicker"] = Icon("filePicker"),
        ["folderPicker"] = Icon("folderPicker"),
        ["geometryPicker"] = Icon("geometryPicker"),
        ["geometrySelector"] = Icon("geometrySelector"),
        ["geometryHover"] = Icon("geometryHover"),
        ["imagePreview"] = Icon("imagePreview"),
        ["imageGallery"] = Icon("imageGallery"),
        ["sankey"] = Icon("sankey"),
        ["number"] = Icon("number"),
        ["textInput"] = Icon("textInput"),
        ["toggle"] = Icon("toggle"),
        ["dropdown"] = Icon("dropdown"),
        ["checklist"] = Icon("checklist"),
        ["button"] = Icon("button"),
        ["sequence"] = Icon("sequence"),
        ["metric"] = Icon("metric"),
        ["textOutput"] = Icon("textOutput"),
        ["bar"] = Icon("bar"),
        ["line"] = Icon("line"),
        ["donut"] = Icon("donut"),
        ["table"] = Icon("table"),
        ["scatter"] = new(() => Draw("scatter")),
        ["radar"] = new(() => Draw("radar")),
        ["json"] = new(() => Draw("json")),
        ["canvasStyle"] = Icon("canvasStyle"),
    };
    public static Bitmap For(string? kind) => kind is not null && Icons.TryGetValue(kind, out var b) ? b.Value : Bitmap;
    /// <summary>
    /// For example, kind "number" loads the resource "MinoTo.ComponentIcons.number.png".
    /// </summary>
    private static Lazy<Bitmap> Icon(string kind) => new(() => Load($"MinoTo.ComponentIcons.{kind}.png"));
    private static Bitmap Draw(string kind)
    {
        // A 32-bit ARGB canvas keeps the pixels that are not drawn transparent.
        var bitmap = new Bitmap(24, 24, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var charcoal = new Pen(Color.FromArgb(62, 67, 63), 1.5f);
        using var sage = new SolidBrush(Color.FromArgb(101, 131, 107));
        // The scatter icon is an L-shaped pair of axes with five dots of 3.4 pixel diameter, each
        // centred on its point by offsetting 1.7 pixels.
        if (kind == "scatter")
        {
            graphics.DrawLines(charcoal, [new PointF(4, 3), new PointF(4, 20), new PointF(22, 20)]);
            foreach (var p in new[] { new PointF(7, 15), new PointF(11, 11), new PointF(14, 14), new PointF(17, 6), new PointF(20, 9) })
                graphics.FillEllipse(sage, p.X - 1.7f, p.Y - 1.7f, 3.4f, 3.4f);
        }
        else if (kind == "radar")
        {
            // The radar icon is a pentagon with spokes drawn from the centre at (12, 12) to each
            // corner, overlaid with a smaller filled pentagon at alpha 120.
            var points = new[] { new PointF(12, 2), new PointF(22, 9), new PointF(18, 21), new PointF(6, 21), new PointF(2, 9) };
            graphics.DrawPolygon(charcoal, points);
            foreach (var p in points) graphics.DrawLine(charcoal, new PointF(12, 12), p);
            using var translucent = new SolidBrush(Color.FromArgb(120, 101, 131, 107));
            graphics.FillPolygon(translucent, [new PointF(12, 5), new PointF(19, 10), new PointF(16, 18), new PointF(9, 17), new PointF(5, 10)]);
        }
        else
        {
            // Any other kind, which in the table is only json, is drawn as a pair of braces with
            // two dots between them.
            graphics.DrawLines(charcoal, [new PointF(8, 3), new PointF(5, 3), new PointF(5, 9), new PointF(3, 12), new PointF(5, 15), new PointF(5, 21), new PointF(8, 21)]);
            graphics.DrawLines(charcoal, [new PointF(16, 3), new PointF(19, 3), new PointF(19, 9), new PointF(21, 12), new PointF(19, 15), new PointF(19, 21), new PointF(16, 21)]);
            graphics.FillEllipse(sage, 10, 6, 4, 4);
            graphics.FillEllipse(sage, 10, 14, 4, 4);
        }
        return bitmap;
    }
    private static Bitmap Load(string resourceName, bool resize = false)
    {
        // A missing resource throws at once, which for the eager Bitmap field happens during type
        // initialization.
        using var stream = typeof(StudioIcon).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Missing embedded icon: {resourceName}");
        using var source = new Bitmap(stream);
        // Without resizing, the source must be exactly 24x24 and is copied as 32-bit ARGB; any
        // other size throws.
        return resize
            ? new Bitmap(source, new Size(24, 24))
            : (source.Width == 24 && source.Height == 24 ? source.Clone(new Rectangle(0, 0, 24, 24), System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                : throw new InvalidOperationException($"Icon must be 24x24: {resourceName}"));
    }
}
