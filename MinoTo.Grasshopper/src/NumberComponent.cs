/*
 * Drives a MinoTo number slider from Grasshopper by reading the default, bounds, step and decimals
 * inputs, choosing a current value, snapping it with Values.ClampStep and sending it to the
 * output. The value comes from stored state first; when initialization is on, a new family child
 * gets a random sample and an existing child gets the previous child's value; otherwise the
 * default is used. PrepareInput and the reset menu use the View bounds and the cached default set
 * during the last solve, so they depend on a solve having run.
 */
using Grasshopper.Kernel;
using MinoTo.Core;
using System.Linq;
using System.Windows.Forms;

namespace MinoTo.Grasshopper;

public sealed class NumberComponent : WidgetComponent
{
    /// <summary>
    /// This is cached on each solve so that the reset menu can reuse the last Default input.
    /// </summary>
    private double defaultValue;
    public NumberComponent() : base("Number Input", "Number", "number", "Inputs") { }
    public override Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0101");
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        Common(p);
        p.AddNumberParameter("Default", "D", "Starting value before this slider is changed in MinoTo.", GH_ParamAccess.item, 0);
        p.AddNumberParameter("Minimum", "Min", "Lowest value the slider can produce.", GH_ParamAccess.item, 0);
        p.AddNumberParameter("Maximum", "Max", "Highest value the slider can produce.", GH_ParamAccess.item, 100);
        p.AddNumberParameter("Step", "S", "Amount added or removed with each slider step.", GH_ParamAccess.item, 1);
        p.AddIntegerParameter("Decimals", "P", "Number of decimal places shown in MinoTo; 0 to 12.", GH_ParamAccess.item, 2);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddNumberParameter("Value", "V", "Current number chosen in MinoTo.", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess da) => SolveInputs(da, () =>
    {
        double def = 0, min = 0, max = 100, step = 1; int decimals = 2;
        // Indices 3 to 7 are read into the locals in this order: Default, Minimum, Maximum, Step,
        // Decimals.
        this.ReadData(da, 3, ref def, false); this.ReadData(da, 4, ref min, false); this.ReadData(da, 5, ref max, false); this.ReadData(da, 6, ref step, false); this.ReadData(da, 7, ref decimals, false);
        // Non-finite view bounds and step, such as NaN or infinity, fall back to the registered
        // defaults of 0, 100 and 1.
        defaultValue = def; View.Min = double.IsFinite(min) ? min : 0; View.Max = double.IsFinite(max) ? max : 100; View.Step = double.IsFinite(step) ? step : 1;
        // For example, 15 decimals become 12 and -1 becomes 0.
        View.Decimals = Math.Clamp(decimals, 0, 12);
        try {
            // Index 10 is read as the initialize flag, which is false when nothing is supplied.
            bool initialize = false; this.ReadData(da, 10, ref initialize, false);
            double value = State.HasValue ? Values.Number(State.Value)
                : initialize && NewFamilyChild ? NumericInitialization.Sample(min, max, step, View.Decimals, Random.Shared.NextDouble())
                : initialize && PreviousChildValue is not null ? Values.Number(PreviousChildValue)
                : def;
            var clamped = Values.ClampStep(value, min, max, step);
            // A sampled or inherited value is stored once, so later solves find State.HasValue and
            // do not sample again.
            if (initialize && !State.HasValue) SetStateValue(clamped);
            if (clamped != value) Warn("Value adjusted to bounds/step.");
            View.Value = clamped;
            SetInputOutput(da, 0, clamped);
        }
        catch (Exception e) { Fail(e.Message); }
    });
    /// <summary>
    /// The incoming value is converted and snapped against the current View bounds immediately, and
    /// the returned action only stores it.
    /// </summary>
    public override Action? PrepareInput(object? value) { var n = Values.ClampStep(Values.Number(value), View.Min, View.Max, View.Step); return () => SetStateValue(n); }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        // The reset runs as a scheduled canvas edit, and the item is enabled only while
        // configuration is available and the view has no error.
        Menu_AppendItem(menu, "Reset to Default", (_, _) => Session.ScheduleCanvasEdit(this, "Reset Studio numbers to Default", () =>
        {
            // A view without children is treated as a single widget, and each widget's default is
            // snapped to that widget's own bounds and step.
            var values = (View.Children ?? new List<Widget> { View })
                .ToDictionary(v => v.Id, v => Values.ClampStep(defaultValue, v.Min, v.Max, v.Step));
            // Family children are written directly and flagged HasValue, while a single widget
            // goes through SetStateValue.
            if (State.InputFamily is { } family)
                foreach (var child in family.Children) { child.Value = values[child.Id]; child.HasValue = true; }
            else SetStateValue(values[View.Id]);
        }), ConfigurationAvailable && View.Error is null);
    }
}
