/*
 * Replaces the stock attributes of supported native controls in the active, non-nested canvas
 * document with subclasses that catch right-clicks and show a menu built here. It puts the
 * original attributes back when objects leave the document or on shutdown. Ensure makes the swaps,
 * and the bindings map records each swapped object's original and replacement so Restore can undo
 * them. A right mouse-down inside a wrapped object goes to Show, which defers building the menu
 * from the object's own items, publish items and conversion items. Only one such menu is kept open
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_IO.Serialization;

namespace MinoTo.Grasshopper
{
    public static class NativeMenus
    {
        /// <summary>
        /// Pairs the attributes an object had before the swap with the instance installed in their
        /// place.
        /// </summary>
        private sealed record Binding(IGH_Attributes Original, IGH_Attributes Extended);
        /// <summary>
        /// Keyed by document object. An entry exists only while the replacement is believed
        /// installed; Restore drops it, and so does Ensure when the object's attributes were
        /// replaced by something else.
        /// </summary>
        private static readonly Dictionary<IGH_DocumentObject, Binding> bindings = new();
        /// <summary>
        /// The single menu currently shown; showing a new one disposes this one first.
        /// </summary>
        private static ToolStripDropDownMenu? open;

        /// <summary>
        /// Can be called repeatedly: objects that still carry their replacement are skipped, so
        /// repeated calls only handle new or changed objects.
        /// </summary>
        public static void Ensure()
        {
            var canvas = Instances.ActiveCanvas;
            // A capture, active object, interaction or widget, or any held mouse button, means a
            // gesture is in progress, so no attributes are swapped underneath it.
            if (canvas == null || canvas.Capture || canvas.ActiveObject != null || canvas.ActiveInteraction != null || canvas.ActiveWidget != null ||
                Control.MouseButtons != System.Windows.Forms.MouseButtons.None) return;
            var document = canvas.Document;
            // Iterates a snapshot because Restore removes entries. If the document is null or
            // nested, every binding is restored; otherwise only those whose objects left the
            // document.
            foreach (var record in bindings.ToArray())
                if (document?.Nested != false || !document.Objects.Contains(record.Key)) Restore(record.Key, record.Value);
            if (document?.Nested != false) return;
            foreach (var obj in document.Objects.Where(NativeControls.Supports))
            {
                if (bindings.TryGetValue(obj, out var binding))
                {
                    // The replacement is still installed, so there is nothing to do. If the
                    // attributes differ, something else replaced them, so the stale binding is
                    // dropped and the object is considered afresh below.
                    if (ReferenceEquals(obj.Attributes, binding.Extended)) continue;
                    bindings.Remove(obj);
                }
                var original = obj.Attributes;
                // The exact-type checks wrap only objects still using the stock attributes class.
                // Derived attribute classes installed elsewhere, or unlisted object types, give
                // null and are left alone.
                IGH_Attributes? extended = obj switch
                {
                    GH_NumberSlider n when original.GetType() == typeof(GH_NumberSliderAttributes) => new NumberAttributes(n),
                    GH_BooleanToggle t when original.GetType() == typeof(GH_BooleanToggleAttributes) => new ToggleAttributes(t),
                    GH_ValueList l when original.GetType() == typeof(GH_ValueListAttributes) => new ListAttributes(l),
                    GH_MultiDimensionalSlider p when original.GetType() == typeof(GH_MultiDimensionalSliderAttributes) => new PointAttributes(p),
                    GH_ColourSwatch c when original.GetType() == typeof(GH_ColourSwatchAttributes) => new ColorAttributes(c),
                    GH_ButtonObject b when original.GetType() == typeof(GH_ButtonObjectAttributes) => new ButtonAttributes(b),
                    GH_Panel m when original.GetType() == typeof(GH_PanelAttributes) => new PanelAttributes(m),
                    _ => null
                };
                if (extended == null) continue;
                // State is copied before the assignment and the binding is stored after it, so the
                // replacement starts with the same stored settings, position and selection.
                CopyState(original, extended);
                obj.Attributes = extended;
                obj.OnAttributesChanged();
                bindings[obj] = new(original, extended);
            }
        }

        /// <summary>
        /// Writes the source into an in-memory chunk and reads it into the target. It then copies
        /// pivot and selection explicitly and expires the layout so bounds are recomputed.
        /// </summary>
        private static void CopyState(IGH_Attributes source, IGH_Attributes target)
        {
            var chunk = new GH_LooseChunk("Attributes");
            source.Write(chunk);
            target.Read(chunk);
            target.Pivot = source.Pivot;
            target.Selected = source.Selected;
            target.ExpireLayout();
        }

        /// <summary>
        /// Swaps the original back only if the replacement is still installed; attributes installed
        /// later by other code stay in place. The binding is removed either way.
        /// </summary>
        private static void Restore(IGH_DocumentObject obj, Binding binding)
        {
            if (ReferenceEquals(obj.Attributes, binding.Extended))
            {
                CopyState(binding.Extended, binding.Original);
                obj.Attributes = binding.Original;
                obj.OnAttributesChanged();
            }
            bindings.Remove(obj);
        }

        /// <summary>
        /// Disposes any open menu, then restores every binding from a snapshot, since Restore edits
        /// the dictionary while the loop runs.
        /// </summary>
        public static void Shutdown()
        {
            open?.Dispose();
            open = null;
            foreach (var record in bindings.ToArray()) Restore(record.Key, record.Value);
        }

        /// <summary>
        /// Starts with the object's own items, then inserts publish items right after the first
        /// item whose text contains both "Publish" and "Remote", ignoring case, or at the end if
        /// none does. For example, with 10 own items and a match at index 6, after becomes 7; with
        /// no match it stays 10. Conversion items are appended last.
        /// </summary>
        public static ToolStripDropDownMenu BuildMenu(IGH_DocumentObject obj)
        {
            var menu = new ToolStripDropDownMenu();
            obj.AppendMenuItems(menu);
            var after = menu.Items.Count;
            for (var i = 0; i < menu.Items.Count; i++)
                if (menu.Items[i].Text?.Contains("Publish", StringComparison.OrdinalIgnoreCase) == true &&
                    menu.Items[i].Text.Contains("Remote", StringComparison.OrdinalIgnoreCase))
                {
                    after = i + 1;
                    break;
                }
            Session.AppendPublishItems(menu, obj, after);
            NativeConversion.AppendMenu(menu, obj);
            return menu;
        }

        /// <summary>
        /// True only for a right-button press inside the object's bounds on a document that exists
        /// and is not nested; a null document gives false.
        /// </summary>
        private static bool IsMenu(GH_Canvas canvas, GH_CanvasMouseEvent e, IGH_DocumentObject obj) =>
            e.Button == System.Windows.Forms.MouseButtons.Right && canvas.Document?.Nested == false && obj.Attributes.Bounds.Contains(e.CanvasLocation);

        /// <summary>
        /// Returns Handled at once so the canvas stops processing the press. The menu appears
        /// later, at the control-space location captured now.
        /// </summary>
        private static GH_ObjectResponse Show(GH_Canvas canvas, GH_CanvasMouseEvent e, IGH_DocumentObject obj)
        {
            var document = canvas.Document;
            var location = e.ControlLocation;
            // The menu is shown on a later message-loop turn so the mouse-down handling finishes
            // first. By then the canvas may be disposed, switched to another document, or the
            // object deleted, which is checked before showing.
            canvas.BeginInvoke(new Action(() =>
            {
                if (canvas.IsDisposed || !ReferenceEquals(canvas.Document, document) || document?.Objects.Contains(obj) != true) return;
                open?.Dispose();
                open = BuildMenu(obj);
                open.Show(canvas, location);
            }));
            return GH_ObjectResponse.Handled;
        }

        /// <summary>
        /// Each wrapper differs only in its base type. A right press accepted by IsMenu goes to
        /// Show, and every other press goes to the base handler.
        /// </summary>
        private sealed class NumberAttributes : GH_NumberSliderAttributes
        {
            public NumberAttributes(GH_NumberSlider owner) : base(owner) { }
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => NativeMenus.IsMenu(sender, e, Owner) ? NativeMenus.Show(sender, e, Owner) : base.RespondToMouseDown(sender, e);
            /// <summary>
            /// Every right-button release is reported as handled, including ones outside the
            /// bounds, so the base release handling never runs for the right button.
            /// </summary>
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => e.Button == System.Windows.Forms.MouseButtons.Right ? GH_ObjectResponse.Handled : base.RespondToMouseUp(sender, e);
        }
        private sealed class ToggleAttributes : GH_BooleanToggleAttributes
        {
            public ToggleAttributes(GH_BooleanToggle owner) : base(owner) { }
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => NativeMenus.IsMenu(sender, e, Owner) ? NativeMenus.Show(sender, e, Owner) : base.RespondToMouseDown(sender, e);
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => e.Button == System.Windows.Forms.MouseButtons.Right ? GH_ObjectResponse.Handled : base.RespondToMouseUp(sender, e);
        }
        private sealed class ListAttributes : GH_ValueListAttributes
        {
            public ListAttributes(GH_ValueList owner) : base(owner) { }
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => NativeMenus.IsMenu(sender, e, Owner) ? NativeMenus.Show(sender, e, Owner) : base.RespondToMouseDown(sender, e);
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => e.Button == System.Windows.Forms.MouseButtons.Right ? GH_ObjectResponse.Handled : base.RespondToMouseUp(sender, e);
        }
        private sealed class PointAttributes : GH_MultiDimensionalSliderAttributes
        {
            public PointAttributes(GH_MultiDimensionalSlider owner) : base(owner) { }
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => NativeMenus.IsMenu(sender, e, Owner) ? NativeMenus.Show(sender, e, Owner) : base.RespondToMouseDown(sender, e);
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => e.Button == System.Windows.Forms.MouseButtons.Right ? GH_ObjectResponse.Handled : base.RespondToMouseUp(sender, e);
        }
        private sealed class ColorAttributes : GH_ColourSwatchAttributes
        {
            public ColorAttributes(GH_ColourSwatch owner) : base(owner) { }
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => NativeMenus.IsMenu(sender, e, Owner) ? NativeMenus.Show(sender, e, Owner) : base.RespondToMouseDown(sender, e);
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => e.Button == System.Windows.Forms.MouseButtons.Right ? GH_ObjectResponse.Handled : base.RespondToMouseUp(sender, e);
        }
        private sealed class ButtonAttributes : GH_ButtonObjectAttributes
        {
            public ButtonAttributes(GH_ButtonObject owner) : base(owner) { }
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => NativeMenus.IsMenu(sender, e, Owner) ? NativeMenus.Show(sender, e, Owner) : base.RespondToMouseDown(sender, e);
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => e.Button == System.Windows.Forms.MouseButtons.Right ? GH_ObjectResponse.Handled : base.RespondToMouseUp(sender, e);
        }
        /// <summary>
        /// Panels use the same press and release routing as the other wrapped controls.
        /// </summary>
        private sealed class PanelAttributes : GH_PanelAttributes
        {
            public PanelAttributes(GH_Panel owner) : base(owner) { }
            public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => NativeMenus.IsMenu(sender, e, Owner) ? NativeMenus.Show(sender, e, Owner) : base.RespondToMouseDown(sender, e);
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => e.Button == System.Windows.Forms.MouseButtons.Right ? GH_ObjectResponse.Handled : base.RespondToMouseUp(sender, e);
        }
    }
}
