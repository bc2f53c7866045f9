/*
 * Temporarily restyles the Grasshopper canvas skin from the first eligible CanvasStyleComponent in
 * the active document, and puts the earlier skin values back when that document or component
 * changes. Reconcile compares the active document and the component's id, dark and schematic flags
 * with the last recorded pair; on any difference it calls Restore and then Apply. Apply writes
 * each skin setting through Own, which records a Value holding the setting read before the write.
 * The static lease, owner and current tie these calls together, and Restore can also be called on
 * its own to undo everything.
 */
namespace MinoTo.Grasshopper;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using global::Grasshopper;
using global::Grasshopper.GUI.Canvas;
using global::Grasshopper.Kernel;
using MinoTo.Core;

public static class CanvasStyling
{
    /// <summary>
    /// Every Value written since the last Restore, in the order written.
    /// </summary>
    static readonly List<IValue> lease = [];
    /// <summary>
    /// Document whose style is currently applied, or null when none is.
    /// </summary>
    static GH_Document owner;
    /// <summary>
    /// Id, dark and schematic flags of the applied component, or null when no component qualified.
    /// </summary>
    static (Guid Id, bool Dark, bool Schematic)? current;

    /// <summary>
    /// Building the Value reads the setting before Apply writes it, so the recorded original is the
    /// pre-style value.
    /// </summary>
    static T Own<T>(Func<T> read, Action<T> write, T desired)
    {
        Value<T> own = new(read, write);
        lease.Add(own);
        own.Apply(desired);
        return desired;
    }

    /// <summary>
    /// CanvasStyleDefaults supplies an ARGB int per setting name and mode.
    /// </summary>
    static Color DefaultColor(string name, bool dark) => Color.FromArgb(CanvasStyleDefaults.Color(name, dark));

    /// <summary>
    /// Palettes are stored as a Palette record of three ARGB ints, so Value's equality check
    /// compares colours rather than palette objects; the prefix expands to three names, e.g.
    /// "Component_Normal_Selected_Fill_Color".
    /// </summary>
    static void OwnPalette(Func<GH_PaletteStyle> read, Action<GH_PaletteStyle> write, string prefix, bool dark) =>
        Own(
            () => new Palette(read().Fill.ToArgb(), read().Edge.ToArgb(), read().Text.ToArgb()),
            p => write(new(Color.FromArgb(p.Fill), Color.FromArgb(p.Edge), Color.FromArgb(p.Text))),
            new Palette(
                DefaultColor(prefix + "_Fill_Color", dark).ToArgb(),
                DefaultColor(prefix + "_Edge_Color", dark).ToArgb(),
                DefaultColor(prefix + "_Text_Color", dark).ToArgb()));

    public static void Reconcile()
    {
        GH_Document document = Instances.ActiveCanvas?.Document;
        // A nested, disabled or unregistered document counts as no document, which leaves style
        // null so only the restore runs.
        if (document is null || document.Nested || !document.Enabled || !Instances.DocumentServer.Contains(document))
            document = null;

        // Only the first unlocked, ready, style-enabled component counts, and any later ones are
        // ignored.
        CanvasStyleComponent style = document?.Objects
            .OfType<CanvasStyleComponent>()
            .FirstOrDefault(c => !c.Locked && c.Ready && c.StyleEnabled);

        (Guid Id, bool Dark, bool Schematic)? signature = style is null
            ? null
            : (style.InstanceGuid, style.DarkMode, style.SchematicView);

        // An unchanged document and signature return early, so repeated calls neither rewrite the
        // skin nor add duplicate entries to lease. Toggling DarkMode on the same component changes
        // the signature and falls through to restyle.
        if (ReferenceEquals(document, owner) && Nullable.Equals(signature, current))
            return;

        // Restoring first means the new Values capture the unstyled originals rather than the
        // previous style's colours.
        Restore();
        owner = document;
        current = signature;
        if (style is not null)
            Apply(style.DarkMode, style.SchematicView);
        Instances.ActiveCanvas?.Invalidate();
    }

    /// <summary>
    /// Clearing owner and current makes the next Reconcile treat its document as new and reapply.
    /// </summary>
    public static void Restore()
    {
        foreach (IValue value in lease)
            value.Restore();
        lease.Clear();
        owner = null;
        current = null;
    }

    private static void Apply(bool dark, bool schematic)
    {
        OwnPalette(() => GH_Skin.palette_normal_standard, v => GH_Skin.palette_normal_standard = v, "Component_Normal_Deselected", dark);
        OwnPalette(() => GH_Skin.palette_normal_selected, v => GH_Skin.palette_normal_selected = v, "Component_Normal_Selected", dark);
        OwnPalette(() => GH_Skin.palette_hidden_standard, v => GH_Skin.palette_hidden_standard = v, "Component_Hidden_Deselected", dark);
        OwnPalette(() => GH_Skin.palette_hidden_selected, v => GH_Skin.palette_hidden_selected = v, "Component_Hidden_Selected", dark);
        OwnPalette(() => GH_Skin.palette_locked_standard, v => GH_Skin.palette_locked_standard = v, "Component_Disabled_Deselected", dark);
        OwnPalette(() => GH_Skin.palette_locked_selected, v => GH_Skin.palette_locked_selected = v, "Component_Disabled_Selected", dark);
        OwnPalette(() => GH_Skin.palette_warning_standard, v => GH_Skin.palette_warning_standard = v, "Component_Warning_Deselected", dark);
        OwnPalette(() => GH_Skin.palette_warning_selected, v => GH_Skin.palette_warning_selected = v, "Component_Warning_Selected", dark);
        OwnPalette(() => GH_Skin.palette_error_standard, v => GH_Skin.palette_error_standard = v, "Component_Error_Deselected", dark);
        OwnPalette(() => GH_Skin.palette_error_selected, v => GH_Skin.palette_error_selected = v, "Component_Error_Selected", dark);
        OwnPalette(() => GH_Skin.palette_black_standard, v => GH_Skin.palette_black_standard = v, "Component_Label_Deselected", dark);
        OwnPalette(() => GH_Skin.palette_black_selected, v => GH_Skin.palette_black_selected = v, "Component_Label_Selected", dark);
        // The pink palettes take fill and edge from the defaults but keep their current text
        // colour.
        Own(
            () => new Palette(
                GH_Skin.palette_pink_standard.Fill.ToArgb(),
                GH_Skin.palette_pink_standard.Edge.ToArgb(),
                GH_Skin.palette_pink_standard.Text.ToArgb()),
            p => GH_Skin.palette_pink_standard = new(Color.FromArgb(p.Fill), Color.FromArgb(p.Edge), Color.FromArgb(p.Text)),
            new Palette(
                DefaultColor("Galapagos_Deselected_Fill_Color", dark).ToArgb(),
                DefaultColor("Galapagos_Deselected_Edge_Color", dark).ToArgb(),
                GH_Skin.palette_pink_standard.Text.ToArgb()));
        Own(
            () => new Palette(
                GH_Skin.palette_pink_selected.Fill.ToArgb(),
                GH_Skin.palette_pink_selected.Edge.ToArgb(),
                GH_Skin.palette_pink_selected.Text.ToArgb()),
            p => GH_Skin.palette_pink_selected = new(Color.FromArgb(p.Fill), Color.FromArgb(p.Edge), Color.FromArgb(p.Text)),
            new Palette(
                DefaultColor("Galapagos_Selected_Fill_Color", dark).ToArgb(),
                DefaultColor("Galapagos_Selected_Edge_Color", dark).ToArgb(),
                GH_Skin.palette_pink_selected.Text.ToArgb()));
        Own(() => GH_Skin.wire_default, v => GH_Skin.wire_default = v, DefaultColor("Wire_Normal_Color", dark));
        Own(() => GH_Skin.wire_empty, v => GH_Skin.wire_empty = v, DefaultColor("Wire_Empty_Color", dark));
        Own(() => GH_Skin.wire_selected_a, v => GH_Skin.wire_selected_a = v, DefaultColor("Wire_Selected_Start_Color", dark));
        Own(() => GH_Skin.wire_selected_b, v => GH_Skin.wire_selected_b = v, DefaultColor("Wire_Selected_End_Color", dark));
        Own(() => GH_Skin.panel_back, v => GH_Skin.panel_back = v, DefaultColor("Panel_Default_Color", dark));
        Own(() => GH_Skin.group_back, v => GH_Skin.group_back = v, DefaultColor("Group_Default_Color", dark));
        Own(() => GH_Skin.canvas_back, v => GH_Skin.canvas_back = v, DefaultColor("Canvas_Background_Color", dark));
        Own(() => GH_Skin.canvas_grid, v => GH_Skin.canvas_grid = v, DefaultColor("Canvas_Gridline_Color", dark));
        Own(() => GH_Skin.canvas_edge, v => GH_Skin.canvas_edge = v, DefaultColor("Canvas_Edge_Color", dark));
        Own(() => GH_Skin.canvas_shade, v => GH_Skin.canvas_shade = v, DefaultColor("Canvas_Shadow_Color", dark));
        Own(() => GH_Skin.canvas_mono_color, v => GH_Skin.canvas_mono_color = v, DefaultColor("Monochromatic_Color", dark));
        // Grid size and shadow size ignore the dark flag.
        Own(() => GH_Skin.canvas_grid_col, v => GH_Skin.canvas_grid_col = v, CanvasStyleDefaults.GridWidth);
        Own(() => GH_Skin.canvas_grid_row, v => GH_Skin.canvas_grid_row = v, CanvasStyleDefaults.GridHeight);
        Own(() => GH_Skin.canvas_shade_size, v => GH_Skin.canvas_shade_size = v, CanvasStyleDefaults.ShadowSize);
        // The schematic flag alone switches the canvas to monochrome.
        Own(() => GH_Skin.canvas_mono, v => GH_Skin.canvas_mono = v, schematic);
    }

    private interface IValue
    {
        void Restore();
    }

    /// <summary>
    /// Binds one skin setting's getter and setter to the value it had before styling and the value
    /// written.
    /// </summary>
    private sealed class Value<T> : IValue
    {
        private Func<T> read;
        private Action<T> write;
        private readonly T original;
        private T applied;

        public Value(Func<T> read, Action<T> write)
        {
            this.read = read;
            this.write = write;
            // Both fields start as the current reading, so a Value that is never applied restores
            // to what it already holds.
            original = this.read();
            applied = this.read();
        }

        public void Apply(T value)
        {
            applied = value;
            write(value);
        }

        public void Restore()
        {
            // The original goes back only if the setting still holds what Apply wrote; a change
            // made elsewhere in the meantime is left in place.
            if (EqualityComparer<T>.Default.Equals(read(), applied))
                write(original);
        }
    }

    /// <summary>
    /// Record equality compares Fill, Edge and Text by value.
    /// </summary>
    private sealed record Palette(int Fill, int Edge, int Text);
}
