using MinoTo.Core;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.IO;
using System.Linq;

namespace MinoTo.Rhino;

// Reuse Rhino's native GetObject so the pickup interaction behaves like the
// selection built into Rhino.
internal static class GeometryPicking
{
    public static GeometrySelection? Pick(uint serial)
    {
        var doc = RhinoDoc.ActiveDoc;
        // Guards against a selection request made for a model that has since been replaced.
        if (doc is null || doc.RuntimeSerialNumber != serial)
            throw new InvalidDataException("The Rhino model changed. Choose geometry again.");

        // Whole objects only; grouped objects are selected together.
        using var picker = new GetObject { SubObjectSelect = false, GroupSelect = true };
        picker.SetCommandPrompt("Select geometry for MinoTo; press Enter to finish");
        // At least one object, no upper limit.
        picker.GetMultiple(1, 0);
        if (picker.CommandResult() != Result.Success) return null;
        return new GeometrySelection(serial,
            [.. Enumerable.Range(0, picker.ObjectCount).Select(i => picker.Object(i).ObjectId).Distinct()]);
    }
}
