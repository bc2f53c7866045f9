/*
 * Builds a Rhino document with four tagged objects, loads the plug-in and runs its startup, then
 * opens the given definition or builds a sample one in which the components hold preset data and a
 * few are wired. The canvas form and the EldatoMinoTo command wait for the main window's Shown
 * event, and Application.Run blocks until that window closes; only then is the definition saved
 * and the plug-in shut down, in that order. Set and Wire find inputs by their Name, and Print runs
 * through the SolutionEnd handler after every solution.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using MinoTo.Grasshopper;
using MinoTo.Rhino;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace MinoTo.Example;

/// <summary>
/// Plays the host's part and no more: the Rhino stand-in's main window with a few objects, the
/// Grasshopper canvas in a form of its own, both plug-ins loaded as their hosts load them, a
/// definition on the canvas and the EldatoMinoTo command run. The console stands in for the
/// editor's output display. Argument: a definition file, opened when it exists and saved on exit.
/// </summary>
static class Program
{
    /// <summary>
    /// Windows Forms requires a single-threaded apartment on the thread that runs the message loop.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // The path is made absolute at once, so the save on exit goes to the same place even if
        // the working directory changes.
        var file = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
        var main = RhinoApp.MainWindow();
        // The document is made active before objects are added and before the plug-ins load, so
        // anything that reads ActiveDoc during loading finds it filled.
        RhinoDoc.ActiveDoc = RhinoDoc.Create();
        AddObjects(RhinoDoc.ActiveDoc);

        var plugin = new Plugin();
        PlugIn.Load(plugin);
        Console.WriteLine($"Loaded {new AssemblyInfo().Name}");
        new Startup().PriorityLoad();

        // The images are made before the branch below, so a definition saved by an earlier run
        // finds its image files again at the same temp paths.
        var images = MakeImages();
        // A file argument that does not exist yet still gets the sample document, and the file is
        // created when it is saved on exit.
        var doc = file is not null && File.Exists(file) ? GH_Document.Open(file) : Build(images);
        // The handler stays attached for the whole run, so every solution prints a fresh snapshot,
        // including solutions started from the panel.
        doc.SolutionEnd += (_, _) => Print(doc);
        var canvas = new GH_Canvas { Document = doc, Dock = DockStyle.Fill };
        var editor = new Form
        {
            Text = "Grasshopper (stand-in): " + doc.DisplayName,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(0, 540),
            Size = new Size(1600, 460),
        };
        editor.Controls.Add(canvas);
        // Code that looks up Instances.ActiveCanvas finds this canvas.
        Instances.ActiveCanvas = canvas;
        // Deferred to Shown so the editor form and the command appear only after the main window
        // is on screen; the true argument asks for the command to be echoed.
        main.Shown += (_, _) =>
        {
            editor.Show();
            RhinoApp.RunScript("EldatoMinoTo", true);
        };
        // Blocks until the main window closes, so the save and shutdown below run only after that.
        Application.Run(main);

        // Saved before Shutdown, while the plug-in's components are still loaded.
        if (file is not null) { doc.Save(file); Console.WriteLine("Saved " + file); }
        PlugIn.Shutdown(plugin);
    }

    static void AddObjects(RhinoDoc doc)
    {
        // Two points and two lines; each gets one attribute user string under its own key.
        Add(doc, new PointGeometry(new Point3d(-10, 6, 0)), "Column A", "material", "steel");
        Add(doc, new PointGeometry(new Point3d(-4, 6, 0)), "Column B", "material", "concrete");
        Add(doc, new LineCurve(new Line(new Point3d(-10, -3, 0), new Point3d(6, -3, 0))), "Beam", "load", "12 kN");
        Add(doc, new LineCurve(new Line(new Point3d(4, 8, 0), new Point3d(10, 2, 0))), "Brace", "phase", "2");
    }

    static void Add(RhinoDoc doc, GeometryBase geometry, string name, string key, string value)
    {
        var attributes = new ObjectAttributes { Name = name };
        attributes.SetUserString(key, value);
        // The geometry carries its own "source" user string, separate from the attribute one set
        // above.
        geometry.SetUserString("source", "example");
        doc.Objects.Add(geometry, attributes);
    }

    /// <summary>Small PNGs for the image preview and gallery, made again at every start.</summary>
    static string[] MakeImages()
    {
        // A fixed temp subfolder is reused each run, and CreateDirectory does nothing when the
        // folder already exists.
        var folder = Path.Combine(Path.GetTempPath(), "minoto-example");
        Directory.CreateDirectory(folder);
        Color[] colors = [Color.SteelBlue, Color.IndianRed, Color.SeaGreen, Color.Goldenrod];
        return colors.Select((color, i) =>
        {
            var path = Path.Combine(folder, $"image{i + 1}.png");
            using var bitmap = new Bitmap(240, 160);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
                // The circle moves 20 pixels right per image, so its left edge is at x = 70, 90,
                // 110 and 130 for images 1 to 4.
                g.FillEllipse(Brushes.White, 70 + 20 * i, 40, 80, 80);
                g.DrawString($"Image {i + 1}", SystemFonts.DefaultFont, Brushes.White, 8, 8);
            }
            bitmap.Save(path, ImageFormat.Png);
            return path;
        }).ToArray();
    }

    /// <summary>One component of each kind; a few inputs wired into output widgets.</summary>
    static GH_Document Build(string[] images)
    {
        var number = new NumberComponent();
        var text = new TextInputComponent();
        var toggle = new ToggleComponent();
        var dropdown = new DropdownComponent();
        var checklist = new ChecklistComponent();
        var button = new ButtonComponent();
        var sequence = new SequenceComponent();
        var picker = new GeometryPickerComponent();
        var filePicker = new FilePickerComponent();
        var folderPicker = new FolderPickerComponent();
        // The slider's range top is 10, its value 4, and it shows one decimal.
        var slider = new GH_NumberSlider { NickName = "Slider" };
        slider.Slider.Maximum = 10;
        slider.Slider.Value = 4;
        slider.Slider.DecimalPlaces = 1;
        var nativeToggle = new GH_BooleanToggle { NickName = "Switch", Value = true };
        var metric = new MetricComponent();
        var textOutput = new TextOutputComponent();
        var bar = new BarComponent();
        var line = new LineComponent();
        var donut = new DonutComponent();
        var scatter = new ScatterComponent();
        var radar = new RadarComponent();
        var table = new TableComponent();
        var json = new JsonComponent();
        var image = new ImagePreviewComponent();
        var gallery = new ImageGalleryComponent();
        var sankey = new SankeyComponent();
        var panel = new DashboardComponent();
        var window = new WindowComponent();
        var style = new CanvasStyleComponent();
        var selection = new GeometrySelectorComponent();
        var hover = new GeometryHoverComponent();

        // IGH_Goo is given explicitly because Set casts to GH_PersistentParam<T>, which is not
        // covariant. If T were inferred as GH_String, an input whose persistent type is IGH_Goo
        // would fail the cast.
        Set<IGH_Goo>(dropdown, "Values", new GH_String("Small"), new GH_String("Medium"), new GH_String("Large"));
        Set<IGH_Goo>(checklist, "Values", new GH_Number(3), new GH_Number(5), new GH_Number(8), new GH_Number(13));
        // Default indices 0 and 2 point at 3 and 8 in the values above.
        checklist.SetInputVisible("Default indices", true);
        Set(checklist, "Default indices", new GH_Integer(0), new GH_Integer(2));
        Set<IGH_Goo>(sequence, "Values", new GH_String("Mon"), new GH_String("Tue"), new GH_String("Wed"), new GH_String("Thu"));
        Set<IGH_Goo>(line, "Data", new GH_Number(2), new GH_Number(5), new GH_Number(3), new GH_Number(8), new GH_Number(6));
        Set<IGH_Goo>(donut, "Data", new GH_Number(40), new GH_Number(35), new GH_Number(25));
        Set<IGH_Goo>(scatter, "Data", new GH_Number(1), new GH_Number(4), new GH_Number(2), new GH_Number(7));
        Set(scatter, "X values", new GH_Number(1), new GH_Number(2), new GH_Number(3), new GH_Number(4));
        Set<IGH_Goo>(radar, "Data", new GH_Number(4), new GH_Number(3), new GH_Number(5), new GH_Number(2), new GH_Number(4));
        Set(json, "Data", new GH_String("""{"project":"Example","levels":[1,2,3],"site":{"area":1200,"open":true}}"""));
        // The three lists below line up by index: Sun to Roof 60, Sun to Walls 40, Roof to Room
        // 20, Walls to Room 15.
        Set(sankey, "Nodes", new GH_String("Sun"), new GH_String("Roof"), new GH_String("Walls"), new GH_String("Room"));
        Set(sankey, "Sources", new GH_String("Sun"), new GH_String("Sun"), new GH_String("Roof"), new GH_String("Walls"));
        Set(sankey, "Targets", new GH_String("Roof"), new GH_String("Walls"), new GH_String("Room"), new GH_String("Room"));
        Set(sankey, "Weights", new GH_Number(60), new GH_Number(40), new GH_Number(20), new GH_Number(15));
        Set(image, "Path", new GH_String(images[0]));
        // Every generated image goes to the gallery, while only the first feeds the preview.
        Set(gallery, "Paths", images.Select(p => new GH_String(p)).ToArray());
        // Output index 0 is the first output of each source component.
        Wire(number.Params.Output[0], metric, "Data");
        Wire(text.Params.Output[0], textOutput, "Data");
        Wire(checklist.Params.Output[0], bar, "Data");
        // The slider and the toggle are parameters themselves, so they are wired directly, and
        // both feed the same table input.
        Wire(slider, table, "Data");
        Wire(nativeToggle, table, "Data");

        var doc = new GH_Document();
        IGH_DocumentObject[] objects =
        [
            panel, window, style, selection, hover, slider, nativeToggle,
            number, text, toggle, dropdown, checklist, button, sequence, picker, filePicker, folderPicker,
            metric, textOutput, bar, line, donut, scatter, radar, table, json, image, gallery, sankey,
        ];
        for (var i = 0; i < objects.Length; i++)
        {
            doc.AddObject(objects[i], false);
            // Objects are laid out ten per row, 160 apart across and 140 down: index 10, the
            // eleventh object, sits at (10, 150).
            objects[i].Attributes.Pivot = new PointF(10 + 160 * (i % 10), 10 + 140 * (i / 10));
        }
        // Published as the canvas menu publishes them; the Window shows a few outputs of its own.
        panel.State.NativeInputs.UnionWith([slider.InstanceGuid.ToString(), nativeToggle.InstanceGuid.ToString()]);
        // The Window's list is replaced outright, whereas the panel's native inputs above are
        // added to its existing set.
        window.State.WidgetIds = [metric.InstanceGuid.ToString(), bar.InstanceGuid.ToString(), textOutput.InstanceGuid.ToString()];
        return doc;
    }

    static void Set<T>(GH_Component component, string input, params T[] values) where T : class, IGH_Goo
    {
        // First throws when no input has that name, and the cast throws when the input's
        // persistent type is not exactly T.
        var data = ((GH_PersistentParam<T>)component.Params.Input.First(p => p.Name == input)).PersistentData;
        // Cleared first so the given values replace any existing data rather than being added to
        // it.
        data.Clear();
        foreach (var value in values) data.Append(value);
    }

    /// <summary>
    /// Uses the same lookup by Name as Set, so a missing input name makes First throw.
    /// </summary>
    static void Wire(IGH_Param source, GH_Component target, string input) =>
        target.Params.Input.First(p => p.Name == input).AddSource(source);

    /// <summary>Each component's outputs, one line per component, after every solution.</summary>
    static void Print(GH_Document doc)
    {
        Console.WriteLine("-- solution");
        foreach (var obj in doc.Objects)
        {
            // A component lists its outputs; any other object is printed as its own single
            // parameter.
            var outputs = obj is GH_Component component ? component.Params.Output : [(IGH_Param)obj];
            // Branches are flattened into one list, and null items print as "null".
            Console.WriteLine($"{obj.NickName}: " + string.Join("; ", outputs.Select(p =>
                $"{p.NickName}=[{string.Join(", ", p.VolatileData.AllData(false).Select(g => g?.ToString() ?? "null"))}]")));
        }
    }
}
