// Stand-in for the visual programming editor (Grasshopper): the canvas control, its mouse events, skin and slider base.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation, Point controlLocation)
    {
        public MouseButtons Button { get; } = button;
        public PointF CanvasLocation { get; } = canvasLocation;
        public Point ControlLocation { get; } = controlLocation;
    }
}

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float, Integer, Even, Odd }

    public class GH_SliderBase
    {
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1M;
        public decimal Value { get; set; } = 0.25M;
        public decimal SnapDistance { get; set; }
        public int DecimalPlaces { get; set; } = 3;
        public GH_SliderAccuracy Type { get; set; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_ObjectResponse { Ignored, Handled }

    public class GH_PaletteStyle(Color fill, Color edge, Color text)
    {
        public Color Fill { get; } = fill;
        public Color Edge { get; } = edge;
        public Color Text { get; } = text;
    }

    /// <summary>The canvas colours; each field reads back exactly what was written.</summary>
    public static class GH_Skin
    {
        public static GH_PaletteStyle palette_normal_standard = new(Color.FromArgb(200, 200, 200), Color.Black, Color.Black);
        public static GH_PaletteStyle palette_normal_selected = new(Color.FromArgb(160, 210, 120), Color.DarkGreen, Color.Black);
        public static GH_PaletteStyle palette_hidden_standard = new(Color.FromArgb(140, 140, 140), Color.Black, Color.Black);
        public static GH_PaletteStyle palette_hidden_selected = new(Color.FromArgb(120, 170, 90), Color.DarkGreen, Color.Black);
        public static GH_PaletteStyle palette_locked_standard = new(Color.FromArgb(220, 220, 220), Color.Gray, Color.Gray);
        public static GH_PaletteStyle palette_locked_selected = new(Color.FromArgb(200, 220, 190), Color.Gray, Color.Gray);
        public static GH_PaletteStyle palette_warning_standard = new(Color.FromArgb(255, 140, 20), Color.Black, Color.Black);
        public static GH_PaletteStyle palette_warning_selected = new(Color.FromArgb(200, 220, 60), Color.DarkGreen, Color.Black);
        public static GH_PaletteStyle palette_error_standard = new(Color.FromArgb(200, 0, 0), Color.Black, Color.White);
        public static GH_PaletteStyle palette_error_selected = new(Color.FromArgb(160, 160, 40), Color.DarkGreen, Color.White);
        public static GH_PaletteStyle palette_black_standard = new(Color.FromArgb(40, 40, 40), Color.Black, Color.White);
        public static GH_PaletteStyle palette_black_selected = new(Color.FromArgb(60, 100, 40), Color.Black, Color.White);
        public static GH_PaletteStyle palette_pink_standard = new(Color.FromArgb(240, 170, 200), Color.Purple, Color.Black);
        public static GH_PaletteStyle palette_pink_selected = new(Color.FromArgb(200, 210, 140), Color.DarkGreen, Color.Black);
        public static Color wire_default = Color.FromArgb(150, 0, 0, 0);
        public static Color wire_empty = Color.FromArgb(180, 255, 60, 0);
        public static Color wire_selected_a = Color.FromArgb(125, 210, 40);
        public static Color wire_selected_b = Color.FromArgb(50, 0, 0, 0);
        public static Color panel_back = Color.FromArgb(255, 250, 90);
        public static Color group_back = Color.FromArgb(150, 170, 135, 255);
        public static Color canvas_back = Color.FromArgb(212, 208, 200);
        public static Color canvas_grid = Color.FromArgb(30, 0, 0, 0);
        public static Color canvas_edge = Color.Black;
        public static Color canvas_shade = Color.FromArgb(80, 0, 0, 0);
        public static Color canvas_mono_color = Color.FromArgb(235, 235, 235);
        public static int canvas_grid_col = 150;
        public static int canvas_grid_row = 50;
        public static int canvas_shade_size = 30;
        public static bool canvas_mono;
    }

    /// <summary>
    /// Shows a document: each object is a plain labelled box at its attributes' bounds (canvas and
    /// control coordinates are the same). Mouse events go to the attributes of the object under the
    /// pointer; a right button released on an object the attributes did not handle shows the
    /// object's own menu.
    /// </summary>
    public class GH_Canvas : Control
    {
        GH_Document? document;

        public GH_Canvas() => DoubleBuffered = true;

        /// <summary>Setting a document also serves it (Instances.DocumentServer).</summary>
        public GH_Document? Document
        {
            get => document;
            set
            {
                document = value;
                if (value is not null) Instances.DocumentServer.AddDocument(value);
                Invalidate();
            }
        }

        public IGH_DocumentObject? ActiveObject => null;
        /// <summary>
        /// ActiveInteraction always gives null in this stub, whereas Grasshopper's canvas reports
        /// the mouse interaction in progress, such as a wire being dragged.
        /// </summary>
        public object? ActiveInteraction => null;
        public object? ActiveWidget => null;
        /// <summary>The object menu shown by the last right-click that reached no attribute handler.</summary>
        public ToolStripDropDown? ObjectMenu { get; private set; }

        /// <summary>For the host's part: a press and release of a mouse button at a canvas point.</summary>
        public void SimulateClick(MouseButtons button, PointF location)
        {
            var e = new MouseEventArgs(button, 1, (int)location.X, (int)location.Y, 0);
            OnMouseDown(e);
            OnMouseUp(e);
        }

        IGH_DocumentObject? At(Point location) => document?.Objects.LastOrDefault(o => o.Attributes?.Bounds.Contains(location) == true);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            var obj = At(e.Location);
            if (obj is null || obj.Attributes.RespondToMouseDown(this, new GH_CanvasMouseEvent(e.Button, e.Location, e.Location)) == GH_ObjectResponse.Handled) return;
            if (e.Button == MouseButtons.Left)
                foreach (var other in document!.Objects.Where(o => o.Attributes is not null)) other.Attributes.Selected = other == obj || ModifierKeys.HasFlag(Keys.Shift) && other.Attributes.Selected;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var obj = At(e.Location);
            if (obj is null || obj.Attributes.RespondToMouseUp(this, new GH_CanvasMouseEvent(e.Button, e.Location, e.Location)) == GH_ObjectResponse.Handled) return;
            if (e.Button != MouseButtons.Right) return;
            ObjectMenu?.Dispose();
            ObjectMenu = new ToolStripDropDownMenu();
            obj.AppendMenuItems(ObjectMenu);
            ObjectMenu.Show(this, e.Location);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(GH_Skin.canvas_back);
            if (document is null) return;
            using var wire = new Pen(GH_Skin.wire_default, 2);
            foreach (var target in document.Objects.OfType<GH_ActiveObject>())
                foreach (var source in target.Inputs.SelectMany(p => p.Sources))
                    if (((IGH_DocumentObject?)(source as GH_DocumentObject)?.owner ?? source).Attributes is { } from && target.Attributes is { } to)
                        g.DrawLine(wire, from.Bounds.Right, from.Bounds.Top + from.Bounds.Height / 2, to.Bounds.Left, to.Bounds.Top + to.Bounds.Height / 2);
            foreach (var obj in document.Objects.Where(o => o.Attributes is not null))
            {
                var errors = (obj as GH_ActiveObject)?.RuntimeMessages(GH_RuntimeMessageLevel.Error) ?? [];
                var warnings = (obj as GH_ActiveObject)?.RuntimeMessages(GH_RuntimeMessageLevel.Warning) ?? [];
                var style = obj.Attributes.Selected ? GH_Skin.palette_normal_selected : errors.Count > 0 ? GH_Skin.palette_error_standard
                    : warnings.Count > 0 ? GH_Skin.palette_warning_standard : GH_Skin.palette_normal_standard;
                var box = obj.Attributes.Bounds;
                using var fill = new SolidBrush(style.Fill);
                using var edge = new Pen(style.Edge);
                using var text = new SolidBrush(style.Text);
                g.FillRectangle(fill, box);
                g.DrawRectangle(edge, box.X, box.Y, box.Width, box.Height);
                g.DrawString(obj.NickName + (obj is GH_Component { Message: { Length: > 0 } message } ? "\n" + message : "") + string.Concat(errors.Concat(warnings).Take(1).Select(m => "\n" + m)), Font, text, box);
            }
        }
    }
}
