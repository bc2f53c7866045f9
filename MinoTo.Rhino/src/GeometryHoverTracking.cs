/*
 * Tracks which Rhino object lies under the mouse. Mouse events only record the view and point and
 * mark them dirty. Watch, called by the host, switches tracking and picks at the last point once
 * the wait has passed. Current hands out the picked id only for the model it was picked in.
 */
using MinoTo.Core;
using System;
using System.Linq;

namespace MinoTo.Rhino;

// Mouse movement stores only the last position; synchronization later picks at most
// once every 100 ms.
internal sealed class GeometryHoverTracking : global::Rhino.UI.MouseCallback
{
    /// <summary>
    /// One shared callback whose Enabled flag is switched through Watch.
    /// </summary>
    internal static readonly GeometryHoverTracking Instance = new();

    private global::Rhino.Display.RhinoView? view;
    private System.Drawing.Point point;
    private bool dirty;
    private long nextPick;
    /// <summary>
    /// Runtime serial of the document the id was picked in; zero after Clear.
    /// </summary>
    private uint serial;
    private Guid? id;

    protected override void OnMouseMove(
        global::Rhino.UI.MouseCallbackEventArgs e)
    {
        view = e.View;
        point = e.ViewportPoint;
        dirty = true;
    }

    protected override void OnMouseLeave(
        global::Rhino.UI.MouseCallbackEventArgs e) => Clear();

    private void Clear()
    {
        view = null;
        dirty = false;
        serial = 0;
        id = null;
    }

    /// <summary>
    /// Returns null when tracking is off or the caller's model serial differs, so an id from
    /// another document is not reported.
    /// </summary>
    internal Guid? Current(uint modelSerial) =>
        Enabled && serial == modelSerial ? id : null;

    internal void Watch(bool enabled)
    {
        if (Enabled != enabled) { Enabled = enabled; Clear(); }
        // dirty is cleared before picking, so a burst of movement yields one pick until the mouse
        // moves again.
        if (!enabled || !dirty || Environment.TickCount64 < nextPick) return;
        nextPick = Environment.TickCount64 + 100;
        dirty = false;
        if (view is not null) UpdateAt(view, point);
    }

    internal void UpdateAt(
        global::Rhino.Display.RhinoView target, System.Drawing.Point viewportPoint)
    {
        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        // Clears state when the target view shows a document other than the active one.
        if (!Enabled || doc is null || target.Document != doc)
        {
            Clear();
            return;
        }
        serial = doc.RuntimeSerialNumber;
        // The serial is set before picking, so a failed frustum line below leaves a null id for
        // this model.
        id = null;
        try
        {
            using var context = new global::Rhino.Input.Custom.PickContext
            {
                View = target,
                PickStyle = global::Rhino.Input.Custom.PickStyle.PointPick,
            };
            context.PickMode = target.ActiveViewport.DisplayMode.DisplayAttributes
                .ShadingEnabled
                    ? global::Rhino.Input.Custom.PickMode.Shaded
                    : global::Rhino.Input.Custom.PickMode.Wireframe;
            context.PickGroupsEnabled = false;
            context.SubObjectSelectionEnabled = false;
            context.SetPickTransform(target.ActiveViewport.GetPickTransform(viewportPoint));
            if (!target.ActiveViewport.GetFrustumLine(viewportPoint.X, viewportPoint.Y, out var line)) return;
            context.PickLine = line;
            context.UpdateClippingPlanes();
            var refs = doc.Objects.PickObjects(context);
            try
            {
                // Takes the first visible, unlocked object among the picked references; every
                // reference is disposed even if the query throws.
                id = refs.Select(h => h.Object())
                    .Where(o => o is not null && !o.IsHidden && !o.IsLocked)
                    .Select(o => (Guid?)o!.Id)
                    .FirstOrDefault();
            }
            finally
            {
                foreach (var objRef in refs) objRef.Dispose();
            }
        }
        catch (ObjectDisposedException)
        {
            Clear();
        }
    }
}
