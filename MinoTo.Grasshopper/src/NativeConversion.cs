/*
 * Replaces a native Grasshopper input control (Boolean toggle, number slider, unwired text panel
 * or value list) with a matching MinoTo widget component, or adds a read-only text output beside a
 * wired panel. Reason decides whether a source can convert; its verdict drives both the context
 * menu and Create. A menu click goes to Schedule, which defers ConvertNow into a scheduled
 * solution. ConvertNow builds the target with Create and records one undo record before changing
 * anything. It then adds the target, moves dashboard membership and layout to the new id, rewires
 * recipients and finally removes the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Rhino;

namespace MinoTo.Grasshopper;

public static class NativeConversion
{
    /// <summary>
    /// Returns null when the source can convert, otherwise a message for the user; the first two
    /// checks apply to every parameter before the per-type cases.
    /// </summary>
    public static string? Reason(IGH_DocumentObject source)
    {
        // Wired sources are rejected unless they are panels, which then take the preview path in
        // the first panel case.
        if (source is not IGH_Param p || (p.SourceCount != 0 && source is not GH_Panel)) return "Wired source controls cannot be converted.";
        if (p.Reverse || p.Simplify || p.DataMapping != GH_DataMapping.None) return "Keep native data mapping settings by publishing this control.";
        switch (source)
        {
            case GH_Panel panel when panel.SourceCount > 0: return null;
            // An unwired panel converts only with plain multiline text of at most 100000
            // characters, the same limit Create gives the text input.
            case GH_Panel panel when !panel.Properties.SpecialCodes && panel.Properties.Multiline && !panel.Properties.StreamContents && panel.UserText.Length <= 100000: return null;
            case GH_BooleanToggle: return null;
            // Integer bounds must be whole numbers: an Integer slider with minimum 0.5 fails here
            // and falls to the slider message. Values with magnitude 1e15 or more are also
            // refused.
            case GH_NumberSlider n when !n.IsExpression && n.Slider.DecimalPlaces <= 12 && n.Slider.SnapDistance == 0M && n.Slider.Type <= GH_SliderAccuracy.Integer && (double)n.Slider.Minimum < (double)n.Slider.Maximum && (n.Slider.Type != GH_SliderAccuracy.Integer || (n.Slider.Minimum == decimal.Truncate(n.Slider.Minimum) && n.Slider.Maximum == decimal.Truncate(n.Slider.Maximum))) && Math.Abs((double)n.Slider.Value) < 1e15: return null;
            // Every item must resolve to a literal, and an empty list is refused.
            case GH_ValueList vl when vl.ListItems.Count > 0 && vl.ListItems.All(i => ItemLiteral(i, out _)): return null;
            case GH_Panel: return "Conversion requires one multiline text value, no special codes and no streaming. Publishing preserves all native modes.";
            case GH_NumberSlider: return "Expression, special rounding/snapping, fractional integer bounds or extreme-range sliders must stay native.";
            case GH_ValueList: return "Literal text, number or Boolean values and the stock GH numeric examples can convert. Other expressions stay native.";
            default: return "No equivalent Studio component with the same native semantics. Publish this control instead.";
        }
    }
    /// <summary>
    /// Fills value with the literal that Create later stores in the widget's Values input.
    /// </summary>
    static bool ItemLiteral(GH_ValueListItem item, out object value)
        => MinoTo.Core.ChoiceLiterals.TryNativeDefault(item.Expression, OutputComponent.Primitive(item.Value), out value);
    public static void AppendMenu(System.Windows.Forms.ToolStripDropDown menu, IGH_DocumentObject source)
    {
        var reason = Reason(source);
        // A panel with sources gets the preview label and tooltip; every other source gets the
        // replace wording.
        var item = new System.Windows.Forms.ToolStripMenuItem(source is GH_Panel p && p.SourceCount > 0 ? "Convert to Studio Text preview" : "Convert to MinoTo component") { Enabled = reason is null, ToolTipText = reason ?? (source is GH_Panel q && q.SourceCount > 0 ? "Create a read-only Studio Text output; retain this native Panel and all its wires and formatting. One Undo restores publication." : "Replace this native control; preserve values, output wires, panel membership and placement. One Grasshopper Undo restores it.") };
        item.Click += (_, _) => Schedule(source);
        menu.Items.Add(item);
        // When conversion is blocked, a second disabled item shows the reason as text.
        if (reason is not null) menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(reason) { Enabled = false });
    }
    /// <summary>
    /// Writes one persistent value into the named input; an input that was hidden is shown for the
    /// write and hidden again, so its visibility ends as it started.
    /// </summary>
    static void Set(WidgetComponent c, string name, object value)
    {
        bool wasVisible = c.IsInputVisible(name);
        if (!wasVisible) c.SetInputVisible(name, true);
        var p = c.Params.Input.First(p => p.Name == name);
        // The casts throw if value has the wrong type, and an input of any other parameter type is
        // left unchanged.
        switch (p) { case Param_String s: s.PersistentData.Clear(); s.PersistentData.Append(new GH_String((string)value)); break;
                     case Param_Number n: n.PersistentData.Clear(); n.PersistentData.Append(new GH_Number(Convert.ToDouble(value))); break;
                     case Param_Integer i: i.PersistentData.Clear(); i.PersistentData.Append(new GH_Integer(Convert.ToInt32(value))); break;
                     case Param_Boolean b: b.PersistentData.Clear(); b.PersistentData.Append(new GH_Boolean((bool)value)); break; }
        if (!wasVisible) c.SetInputVisible(name, false);
    }
    public static WidgetComponent Create(IGH_DocumentObject source)
    {
        // Re-checks Reason because Create is public and may be called without the menu.
        var reason = Reason(source); if (reason is not null) throw new InvalidDataException(reason);
        WidgetComponent c; switch (source)
        {
            case GH_BooleanToggle t: c = new ToggleComponent(); c.SetStateValue(t.Value); break;
            case GH_NumberSlider n:
                c = new NumberComponent(); Set(c, "Minimum", (double)n.Slider.Minimum); Set(c, "Maximum", (double)n.Slider.Maximum);
                // The step comes from the decimal places: 2 decimals give a step of 0.01, and an
                // Integer slider gives 0 decimals and a step of 1.
                var dec = n.Slider.Type == GH_SliderAccuracy.Integer ? 0 : n.Slider.DecimalPlaces;
                var step = Math.Pow(10, -dec); var native = (double)n.Slider.Value;
                // Aborts when ClampStep over the min/max/step grid moves the current value by more
                // than 1e-10.
                if (Math.Abs(MinoTo.Core.Values.ClampStep(native, (double)n.Slider.Minimum, (double)n.Slider.Maximum, step) - native) > 1e-10) throw new InvalidDataException("The native slider uses an incompatible tick grid. Publish it instead.");
                Set(c, "Step", step); Set(c, "Decimals", dec); Set(c, "Default", native);
                c.SetStateValue(native); break;
            case GH_Panel p when p.SourceCount > 0:
                c = new TextOutputComponent();
                // The wired panel becomes the Data source of the new output, and the panel itself
                // is kept.
                c.Params.Input.First(x => x.Name == "Data").AddSource(p);
                break;
            case GH_Panel p:
                c = new TextInputComponent(); Set(c, "Multiline", true); Set(c, "Maximum length", 100000); Set(c, "Show submit button", true);
                c.SetStateValue(p.UserText); break;
            case GH_ValueList vl:
                // Check lists become checklists; every other list mode becomes a dropdown.
                c = vl.ListMode != GH_ValueListMode.CheckList ? new DropdownComponent() : new ChecklistComponent();
                var values = (Param_GenericObject)c.Params.Input.First(p => p.Name == "Values");
                // Labels is shown while it is filled and hidden again after the loop.
                c.SetInputVisible("Labels", true);
                var labels = (Param_String)c.Params.Input.First(p => p.Name == "Labels");
                var literals = new List<object>();
                foreach (var item in vl.ListItems)
                {
                    // The result is ignored because Reason has already confirmed that every item
                    // yields a literal.
                    ItemLiteral(item, out var literal); literals.Add(literal);
                    values.PersistentData.Append(literal switch { string s => new GH_String(s), bool b => new GH_Boolean(b), double d => new GH_Number(d), _ => throw new InvalidDataException("Unsupported literal") });
                    labels.PersistentData.Append(new GH_String(item.Name));
                }
                if (c is ChecklistComponent)
                {
                    var choices = MinoTo.Core.Choices.Create(literals, vl.ListItems.Select(i => i.Name).ToList(), null);
                    // Keeps the keys of the selected items by index: if items 0 and 2 are
                    // selected, the keys of choices 0 and 2 are stored.
                    c.State.SelectionKeys = vl.ListItems.Select((item, i) => (item, i)).Where(x => x.item.Selected).Select(x => choices[x.i].Key).ToList();
                }
                else
                {
                    // Sequence maps to mode 1, Cycle to 2, and any other mode to 0.
                    Set(c, "Mode", vl.ListMode == GH_ValueListMode.Sequence ? 1 : vl.ListMode == GH_ValueListMode.Cycle ? 2 : 0);
                    var selected = vl.ListItems.FindIndex(i => i.Selected);
                    // The first selected item becomes the default; a list with nothing selected
                    // cannot convert.
                    if (selected < 0) throw new InvalidDataException("Choose a native list value before converting.");
                    Set(c, "Default index", selected);
                    c.State.SelectionKey = MinoTo.Core.Choices.Create(literals, vl.ListItems.Select(i => i.Name).ToList(), null)[selected].Key;
                }
                c.SetInputVisible("Labels", false); break;
            default: throw new InvalidDataException("Unsupported conversion.");
        }
        // A blank nickname falls back to the object's Name.
        var label = string.IsNullOrWhiteSpace(source.NickName) ? source.Name : source.NickName; Set(c, "Label", label); c.NickName = label;
        // Attributes must exist before the pivot is set; the target takes the source's position.
        c.CreateAttributes(); c.Attributes.Pivot = source.Attributes.Pivot; return c;
    }
    public static void Schedule(IGH_DocumentObject source)
    {
        // Acts only for a top-level document that is shown on the active canvas.
        var d = source.OnPingDocument(); if (d is null || d.Nested || Instances.ActiveCanvas?.Document != d) return;
        // The conversion runs 10 ms later inside a solution. Canvas, presence and enabled state
        // are checked again, and failures are written to the Rhino command line instead of
        // propagating.
        d.ScheduleSolution(10, doc => { if (Instances.ActiveCanvas?.Document == doc && doc.Objects.Contains(source) && doc.Enabled && GH_Document.EnableSolutions) { try { ConvertNow(doc, source); } catch (System.Exception ex) { RhinoApp.WriteLine("MinoTo conversion: " + ex.Message); } } });
    }
    public static WidgetComponent ConvertNow(GH_Document document, IGH_DocumentObject source)
    {
        if (!document.Objects.Contains(source)) throw new InvalidDataException("Source was removed.");
        var target = Create(source); var param = (IGH_Param)source;
        bool keepNative = source is GH_Panel && param.SourceCount > 0;
        // A kept panel stays in place, and its preview is placed 180 units to the right.
        if (keepNative) target.Attributes.Pivot = new(source.Attributes.Pivot.X + 180, source.Attributes.Pivot.Y);
        // Snapshots each recipient's full source list before rewiring so the order can be rebuilt
        // later.
        var wires = param.Recipients.Select(p => (p, Sources: p.Sources.ToArray())).ToArray();
        var dashboards = document.Objects.OfType<DashboardComponent>().ToArray();
        // Fails before any change if any dashboard lacks its configuration.
        if (dashboards.Any(o => !o.ConfigurationAvailable)) throw new InvalidDataException("A panel requires a newer version; its membership is preserved.");
        // The record captures the remove, add, wire and dashboard states before the mutations
        // below, so a single Undo reverses them all.
        var record = new GH_UndoRecord("Convert to MinoTo");
        if (!keepNative) record.AddAction(new GH_RemoveObjectAction(source));
        record.AddAction(new GH_AddObjectAction(target));
        foreach (var wire in wires.Where(_ => !keepNative)) record.AddAction(new GH_WireAction(wire.p));
        foreach (var o in dashboards) record.AddAction(new GH_GenericObjectAction(o));
        document.UndoUtil.RecordEvent(record);
        document.AddObject(target, false, int.MaxValue);
        foreach (var o in dashboards)
        {
            // Removing the source id tells whether it was published. WidgetIds, if unset, is
            // seeded from the existing widgets except the target, and the target is added only for
            // a published source.
            bool wasPublished = o.State.NativeInputs.Remove(source.InstanceGuid.ToString());
            o.State.WidgetIds ??= [.. document.Objects.OfType<WidgetComponent>().Where(c => c is not DashboardComponent && c != target).Select(c => c.InstanceGuid.ToString())];
            if (wasPublished) o.State.WidgetIds.Add(target.InstanceGuid.ToString());
            // Moves the source's dashboard placement to the new id.
            if (o.State.Layout.Widgets.Remove(source.InstanceGuid.ToString(), out var placement)) o.State.Layout.Widgets[target.InstanceGuid.ToString()] = placement;
            o.ExpireSolution(false);
        }
        foreach (var wire in wires.Where(_ => !keepNative))
        {
            wire.p.RemoveAllSources();
            // Rebuilds the sources in their original order, putting the target's first output in
            // the source's slot.
            foreach (var s in wire.Sources) wire.p.AddSource(s == param ? target.Params.Output[0] : s);
            wire.p.ExpireSolution(false);
        }
        // The source is removed last, after all wires have moved.
        if (!keepNative) document.RemoveObject(source, false);
        target.ExpireSolution(false); document.Modified(); return target;
    }
}
