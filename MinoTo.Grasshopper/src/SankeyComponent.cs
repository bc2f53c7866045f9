/*
 * Sankey chart widget. Six lists are read: node IDs, connection sources, targets, weights, labels
 * and colors. SankeyGraph.Create turns them into the diagram, with colors converted to hex strings
 * first. The previous chart is cleared up front, so a failed build leaves no chart and reports the
 * validation message instead. Selection outputs are emitted in both cases.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using MinoTo.Core;

namespace MinoTo.Grasshopper;

public sealed class SankeyComponent : WidgetComponent
{
    public SankeyComponent() : base("Sankey Chart", "Sankey", "sankey", "Outputs") { }
    public override Guid ComponentGuid => new("aa470701-4058-43a3-b25e-2a14e4cef104");

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        Common(p);
        p.AddTextParameter("Nodes", "N", "Unique, nonempty IDs for the diagram's nodes; up to 128.", GH_ParamAccess.list);
        // Every list input is optional, so SankeyGraph.Create decides what unconnected inputs
        // mean.
        p[3].Optional = true;
        p.AddTextParameter("Sources", "S", "Starting node ID for each connection, in Weights order.", GH_ParamAccess.list);
        p[4].Optional = true;
        p.AddTextParameter("Targets", "T", "Ending node ID for each connection. Connections to the same node or cycles are not allowed.", GH_ParamAccess.list);
        p[5].Optional = true;
        p.AddNumberParameter("Weights", "W", "Positive size of each connection, matched to Sources and Targets; up to 512 connections.", GH_ParamAccess.list);
        p[6].Optional = true;
        p.AddTextParameter("Labels", "L", "Optional display name for each node, in Nodes order. IDs appear when omitted.", GH_ParamAccess.list);
        p[7].Optional = true;
        p.AddColourParameter("Colors", "C", "Optional node colors in Nodes order. If there are fewer colors than nodes, colors repeat.", GH_ParamAccess.list);
        p[8].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) => RegisterSelectionOutputs(p);

    protected override void SolveInstance(IGH_DataAccess da)
    {
        if (!Begin(da)) return;
        // Cleared before reading, so a chart from an earlier solve cannot outlive a failed build.
        View.Sankey = null;
        var ids = new List<string>();
        var sources = new List<string>();
        var targets = new List<string>();
        var values = new List<double>();
        var labels = new List<string>();
        var colors = new List<Color>();
        ReadList(da, 3, ids);
        ReadList(da, 4, sources);
        ReadList(da, 5, targets);
        ReadList(da, 6, values);
        ReadList(da, 7, labels);
        ReadList(da, 8, colors);
        try
        {
            // Alpha comes last. For example, opaque red (R 255, G 0, B 0, A 255) becomes
            // "#FF0000FF".
            View.Sankey = SankeyGraph.Create(ids, sources, targets, values, labels, [.. colors.Select(c => $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}")]);
        }
        catch (InvalidDataException exception)
        {
            Fail(exception.Message);
        }
        // Runs after both success and failure.
        EmitSelection(da);
    }
}
