/*
 * Moves three Boolean canvas-style settings from Grasshopper inputs into public read-only
 * properties and a status message, with no outputs. Each solve reads the inputs, copies them to
 * StyleEnabled, DarkMode and SchematicView, and sets Ready. Loading from a file clears Ready until
 * the next solve. The context menu shows the same three settings. For an input with no wire,
 * clicking an item flips its stored value inside a scheduled solution, so the component re-solves
 * with it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;

namespace MinoTo.Grasshopper;

public sealed class CanvasStyleComponent : GH_Component
{
    private const string FormatVersionName = "MinoToCanvasStyleVersion";
    /// <summary>
    /// Written with the base data on save; Read does not check it.
    /// </summary>
    private const int FormatVersion = 1;

    public CanvasStyleComponent()
        : base(
            "Eldato Canvas Style",
            "Canvas Style",
            "Style the open Grasshopper canvas with Eldato's light or dark colors. Optionally use a plain schematic background.",
            "Eldato",
            "Miscellaneous")
    {
    }

    public override Guid ComponentGuid => new("11fce624-5bc1-47dc-9e03-7a1b840c11bd");

    protected override Bitmap Icon => StudioIcon.For("canvasStyle");
    public bool StyleEnabled { get; private set; } = true;
    public bool DarkMode { get; private set; }
    public bool SchematicView { get; private set; }
    /// <summary>
    /// Lets readers tell whether the three properties come from a completed solve rather than
    /// defaults or pre-load values.
    /// </summary>
    public bool Ready { get; private set; }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddBooleanParameter(
            "Enable Eldato Style", "EnableEldatoStyle",
            "Turn Eldato canvas colors on or off. Turning them off restores the previous Grasshopper appearance.",
            GH_ParamAccess.item,
            true);
        p.AddBooleanParameter(
            "Dark Mode", "DarkMode",
            "Use Eldato's dark canvas colors instead of its light colors.",
            GH_ParamAccess.item,
            false);
        p.AddBooleanParameter(
            "Schematic View", "SchematicView",
            "Use a plain canvas background without the grid, border or shadow.",
            GH_ParamAccess.item,
            false);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // These match the registered defaults, and GetData leaves a local unchanged when it finds
        // no data.
        bool styleEnabled = true;
        bool darkMode = false;
        bool schematicView = false;
        da.GetData(0, ref styleEnabled);
        da.GetData(1, ref darkMode);
        da.GetData(2, ref schematicView);
        StyleEnabled = styleEnabled;
        DarkMode = darkMode;
        SchematicView = schematicView;
        Ready = true;
        // Example: enabled, dark and schematic gives "Dark · Schematic". Disabled gives "Style
        // off" whatever the other two are.
        Message = styleEnabled
            ? (darkMode ? "Dark" : "Light") + (schematicView ? " · Schematic" : "")
            : "Style off";
    }

    public override bool Write(GH_IWriter writer)
    {
        writer.SetInt32(FormatVersionName, FormatVersion);
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        Ready = false;
        return base.Read(reader);
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        string[] names = ["Enable Eldato Style", "Dark Mode", "Schematic View"];
        // This snapshot is taken when the menu is built, and a click stores the negation of it.
        bool[] values = [StyleEnabled, DarkMode, SchematicView];
        for (int i = 0; i < names.Length; i++)
        {
            // A per-iteration copy, so each click handler keeps its own input index.
            int port = i;
            // Wired inputs are disabled because their wire supplies the value instead of the
            // stored data.
            var item = new ToolStripMenuItem(names[i])
            {
                Checked = values[i],
                Enabled = Params.Input[i].SourceCount == 0,
                ToolTipText = Params.Input[i].SourceCount == 0
                    ? "Change the saved Boolean input."
                    : "Controlled by its Grasshopper wire.",
            };
            item.Click += (_, _) =>
            {
                GH_Document? document = OnPingDocument();
                if (document is null) return;
                document.ScheduleSolution(1, d =>
                {
                    // The document, membership or wiring may change before the callback runs, so
                    // each is checked again. An input wired in the meantime is left alone.
                    if (OnPingDocument() != d || !d.Objects.Contains(this) || Params.Input[port].SourceCount != 0) return;
                    // Recorded before the change so undo brings back the earlier stored value.
                    RecordUndoEvent("Change canvas style");
                    var parameter = (Param_Boolean)Params.Input[port];
                    parameter.PersistentData.Clear();
                    parameter.PersistentData.Append(new GH_Boolean(!values[port]));
                    // Passing false expires without starting a new solution, because the scheduled
                    // solution already runs.
                    parameter.ExpireSolution(false);
                    d.Modified();
                    ExpireSolution(false);
                });
            };
            menu.Items.Add(item);
        }
    }
}
