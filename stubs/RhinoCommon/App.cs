// Stand-in for the CAD host (Rhino): the application, its main window with a plain top view, views and panels.
using System.Drawing;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino
{
    public static class RhinoApp
    {
        static MainWindow? main;
        internal static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);

        static RhinoApp() => Application.Idle += (sender, args) => Idle?.Invoke(sender, args);

        public static event EventHandler? Idle;
        public static event EventHandler? Closing;

        /// <summary>Host side: the main window, made on first use; the host's part shows it.</summary>
        public static Form MainWindow()
        {
            if (main is { IsDisposed: false }) return main;
            main = new MainWindow();
            main.FormClosed += (sender, args) => Closing?.Invoke(sender, EventArgs.Empty);
            return main;
        }

        public static IntPtr MainWindowHandle() => MainWindow().Handle;

        /// <summary>
        /// If the main window exists, has a handle and is on another thread, the call is queued
        /// with BeginInvoke and the args go along. Otherwise this stub calls the delegate at once
        /// as an Action and drops args, whereas Rhino passes them on.
        /// </summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (main is { IsDisposed: false, IsHandleCreated: true } && main.InvokeRequired) main.BeginInvoke(method, args);
            else ((Action)method)();
        }

        /// <summary>
        /// This stub prints to the console, not to Rhino's command history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Host side: runs a command of a loaded plug-in by its English name on the active document.</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) WriteLine(script);
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || !Commands.TryGetValue(script.Trim(), out var command)) { WriteLine($"Unknown command: {script}"); return false; }
            return command.Run(doc, RunMode.Scripted) == Result.Success;
        }

        internal static void Redraw() => main?.View.Invalidate();
    }

    sealed class MainWindow : Form
    {
        internal readonly ModelView View = new() { Dock = DockStyle.Fill };

        internal MainWindow()
        {
            Text = "Rhino (stand-in)";
            ClientSize = new Size(640, 480);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(40, 40);
            Controls.Add(View);
        }
    }

    /// <summary>The top view of the active document: a labelled mark per object; click selects, Ctrl+click adds.</summary>
    sealed class ModelView : Control
    {
        RhinoView? hovered;

        internal ModelView()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(235, 235, 235);
        }

        static RhinoView? Current => RhinoDoc.ActiveDoc?.ActiveView;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var view = Current;
            if (view is null) { e.Graphics.DrawString("No document", Font, Brushes.Gray, 8, 8); return; }
            var viewport = view.ActiveViewport;
            viewport.Size = ClientSize;
            var origin = viewport.WorldToClient(new Point3d(0, 0, 0));
            e.Graphics.DrawLine(Pens.LightCoral, 0, origin.Y, Width, origin.Y);
            e.Graphics.DrawLine(Pens.LightGreen, origin.X, 0, origin.X, Height);
            foreach (var o in view.Document.Objects.List)
            {
                var color = o.IsSelected ? Color.Goldenrod : Color.Black;
                using var pen = new Pen(color, o.IsSelected ? 2 : 1);
                using var brush = new SolidBrush(color);
                var points = o.Geometry.Points.Select(viewport.WorldToClient).ToArray();
                if (points.Length > 1) e.Graphics.DrawLines(pen, points);
                var mark = points[0];
                e.Graphics.FillRectangle(brush, mark.X - 3, mark.Y - 3, 7, 7);
                var label = o.Attributes.Name.Length > 0 ? o.Attributes.Name : o.Id.ToString().Substring(0, 8);
                e.Graphics.DrawString(label, Font, brush, mark.X + 6, mark.Y - 16);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var view = Current;
            if (hovered is not null && hovered != view) hovered.LeaveMouse();
            hovered = view;
            view?.MoveMouse(e.Location);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered?.LeaveMouse();
            hovered = null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            var view = Current;
            if (view is null || e.Button != MouseButtons.Left) return;
            view.ActiveViewport.GetFrustumLine(e.X, e.Y, out var line);
            var hit = view.Document.Objects.Hits(view.ActiveViewport, line.From).FirstOrDefault();
            if ((ModifierKeys & Keys.Control) == 0)
                foreach (var o in view.Document.Objects.List) o.IsSelected = false;
            if (hit is not null) hit.IsSelected = true;
        }
    }
}

namespace Rhino.Display
{
    public sealed class RhinoView
    {
        internal RhinoView(RhinoDoc document)
        {
            Document = document;
            ActiveViewport = new RhinoViewport();
        }

        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; }

        /// <summary>Host side: the mouse moved to a point of the view; enabled mouse callbacks hear of it.</summary>
        public void MoveMouse(Point viewportPoint) => MouseCallback.Raise(this, viewportPoint, false);

        /// <summary>Host side: the mouse left the view.</summary>
        public void LeaveMouse() => MouseCallback.Raise(this, Point.Empty, true);
    }

    /// <summary>A top view: world X to the right, world Y up, the origin at the centre, 20 pixels a unit.</summary>
    public sealed class RhinoViewport
    {
        const double Scale = 20;

        internal RhinoViewport() { }

        internal Size Size { get; set; } = new(640, 480);
        internal double PickRadius => 5 / Scale;

        public DisplayModeDescription DisplayMode { get; } = new();

        /// <summary>
        /// This stub returns the default Transform whatever the point, while Rhino builds the pick
        /// transform for that point.
        /// </summary>
        public Transform GetPickTransform(Point clientPoint) => default;

        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            double x = (screenX - Size.Width / 2) / Scale, y = (Size.Height / 2 - screenY) / Scale;
            worldLine = new Line(new Point3d(x, y, 1000), new Point3d(x, y, -1000));
            return true;
        }

        /// <summary>Host side: where a world point shows in the view.</summary>
        public Point WorldToClient(Point3d point) =>
            new((int)Math.Round(Size.Width / 2 + point.X * Scale), (int)Math.Round(Size.Height / 2 - point.Y * Scale));
    }

    public sealed class DisplayModeDescription
    {
        internal DisplayModeDescription() { }
        public DisplayPipelineAttributes DisplayAttributes { get; } = new();
    }

    public sealed class DisplayPipelineAttributes
    {
        internal DisplayPipelineAttributes() { }
        /// <summary>
        /// This stub is always false; in Rhino it follows the view's display mode.
        /// </summary>
        public bool ShadingEnabled => false;
    }
}

namespace Rhino.UI
{
    public enum PanelType { System }

    public static class Panels
    {
        static readonly Dictionary<Type, (string caption, Icon icon)> registered = [];
        static readonly Dictionary<Type, PanelForm> forms = [];

        /// <summary>
        /// This stub only records the caption and icon for the type; the plug-in and the panel type
        /// are ignored.
        /// </summary>
        public static void RegisterPanel(PlugIn plugin, Type type, string caption, Icon icon, PanelType panelType) =>
            registered[type] = (caption, icon);

        public static void OpenPanel(Type panelType) => OpenPanel(panelType, true);

        /// <summary>Shows the registered panel in a form beside the main window; a closed panel is hidden and shown again.</summary>
        public static void OpenPanel(Type panelType, bool makeSelectedPanel)
        {
            if (!registered.TryGetValue(panelType, out var entry)) return;
            if (!forms.TryGetValue(panelType, out var form) || form.IsDisposed)
            {
                var main = RhinoApp.MainWindow();
                form = new PanelForm
                {
                    Text = entry.caption,
                    Icon = entry.icon,
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(main.Right, main.Top),
                    Size = new Size(480, main.Height),
                };
                var panel = (Control)Activator.CreateInstance(panelType);
                panel.Dock = DockStyle.Fill;
                form.Controls.Add(panel);
                form.FormClosing += (sender, args) =>
                {
                    if (args.CloseReason != CloseReason.UserClosing) return;
                    args.Cancel = true;
                    ((Form)sender).Hide();
                };
                forms[panelType] = form;
            }
            form.Show();
            form.BringToFront();
        }

        /// <summary>Bringing the panel to the front activates it, as on Windows; Mono without a window manager never raises Activated.</summary>
        sealed class PanelForm : Form
        {
            public new void BringToFront() { base.BringToFront(); OnActivated(EventArgs.Empty); }
        }
    }

    public abstract class MouseCallback
    {
        static readonly List<MouseCallback> enabled = [];

        public bool Enabled
        {
            get => enabled.Contains(this);
            set { if (!value) enabled.Remove(this); else if (!Enabled) enabled.Add(this); }
        }

        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseLeave(MouseCallbackEventArgs e) { }

        internal static void Raise(RhinoView view, Point point, bool leave)
        {
            foreach (var callback in enabled.ToArray())
            {
                var args = new MouseCallbackEventArgs(view, point);
                if (leave) callback.OnMouseLeave(args); else callback.OnMouseMove(args);
            }
        }
    }

    public sealed class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, Point viewportPoint)
        {
            View = view;
            ViewportPoint = viewportPoint;
        }

        public RhinoView View { get; }
        public Point ViewportPoint { get; }
    }
}
