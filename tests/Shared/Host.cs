using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using System.Text.Json.Nodes;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using MinoTo.Core;
using MinoTo.Grasshopper;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MinoTo.Tests;

/// <summary>
/// Plays the host's part for a test: a stand-in document shown on the canvas, the Grasshopper plug-in
/// loaded, commands sent as the page sends them, and WinForms pumped until the document is idle.
/// </summary>
public sealed class Host : IDisposable
{
    public readonly GH_Document Doc = new();
    public readonly GH_Canvas Canvas;
    public readonly List<JsonNode> Messages = new();
    readonly Form form = new() { Width = 900, Height = 700 };

    public Host(params IGH_DocumentObject[] objects)
    {
        Canvas = new GH_Canvas { Document = Doc, Dock = DockStyle.Fill };
        form.Controls.Add(Canvas);
        form.Show();
        var y = 20;
        foreach (var obj in objects) Add(obj, y += 60);
        Instances.ActiveCanvas = Canvas;
        HostLink.Outgoing += Record;
        new Startup().PriorityLoad();
        Pump();
    }

    public T Add<T>(T obj, int y = 20) where T : IGH_DocumentObject
    {
        Doc.AddObject(obj, false);
        obj.Attributes.Pivot = new PointF(40, y);
        return obj;
    }

    void Record(string json) => Messages.Add(JsonNode.Parse(json)!);

    /// <summary>Runs WinForms, idle events and timers until nothing is scheduled or queued.</summary>
    public void Pump(int rounds = 400)
    {
        for (var i = 0; i < rounds; i++)
        {
            Application.DoEvents();
            Application.RaiseIdle(EventArgs.Empty);
            Thread.Sleep(5);
            if (i > 3 && !Doc.SolutionScheduled && Session.PendingCommands == 0) return;
        }
    }

    /// <summary>Keeps pumping until the condition holds, for timers and background work.</summary>
    public bool Until(Func<bool> done, int milliseconds = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!done() && DateTime.UtcNow < end) Pump(1);
        return done();
    }

    /// <summary>The latest snapshot, of the default dashboard or of the given one.</summary>
    public JsonNode Snapshot(string? dashboardId = null) =>
        Messages.Last(m => (string?)m["type"] == "snapshot" && (string?)m["dashboardId"] == (dashboardId ?? (string?)Default["dashboardId"]));

    JsonNode Default => JsonNode.Parse(Session.CurrentSnapshot)!;

    public JsonNode Widget(IGH_DocumentObject component, string? dashboardId = null) =>
        Snapshot(dashboardId)["widgets"]!.AsArray().First(w => (string?)w!["id"] == component.InstanceGuid.ToString())!;

    /// <summary>Sends a command with the envelope the page builds from the latest snapshot, pumps, and returns its ack.</summary>
    public JsonNode? Send(string type, IGH_DocumentObject? component, object payload, string? dashboardId = null)
    {
        var snapshot = dashboardId is null ? Default : Snapshot(dashboardId);
        var id = Guid.NewGuid().ToString();
        HostLink.Receive!(JsonSerializer.Serialize(new
        {
            protocolVersion = 1, messageId = id, type, payload,
            componentId = component?.InstanceGuid.ToString(),
            sessionId = (string?)snapshot["sessionId"], generation = (long?)snapshot["generation"],
            documentRevision = (long?)snapshot["documentRevision"], dashboardId = dashboardId ?? (string?)snapshot["dashboardId"],
        }));
        Pump();
        return Messages.LastOrDefault(m => (string?)m["messageId"] == id);
    }

    /// <summary>The envelope Send builds, for a test that alters it before handing it to Post.</summary>
    public JsonObject Envelope(string type, IGH_DocumentObject? component, object payload)
    {
        var snapshot = Default;
        return new JsonObject
        {
            ["protocolVersion"] = 1, ["messageId"] = Guid.NewGuid().ToString(), ["type"] = type,
            ["payload"] = JsonSerializer.SerializeToNode(payload), ["componentId"] = component?.InstanceGuid.ToString(),
            ["sessionId"] = (string?)snapshot["sessionId"], ["generation"] = (long?)snapshot["generation"],
            ["documentRevision"] = (long?)snapshot["documentRevision"], ["dashboardId"] = (string?)snapshot["dashboardId"],
        };
    }

    /// <summary>Sends an envelope into HostLink.Receive, pumps unless told not to, and returns the latest ack for it.</summary>
    public JsonNode? Post(JsonObject envelope, bool pump = true)
    {
        HostLink.Receive!(envelope.ToJsonString());
        if (pump) Pump();
        return Acks((string)envelope["messageId"]!).LastOrDefault();
    }

    public IEnumerable<JsonNode> Acks(string messageId) =>
        Messages.Where(m => (string?)m["type"] == "ack" && (string?)m["messageId"] == messageId);

    public static string Status(JsonNode? ack) => (string?)ack?["status"] ?? "none";

    /// <summary>The values of an output port after the last solution, as text.</summary>
    public static string[] Output(GH_Component component, string name) =>
        component.Params.Output.First(p => p.Name == name).VolatileData.AllData(false).Select(g => g?.ToString() ?? "").ToArray();

    /// <summary>
    /// Internalises values in a component input, one list per branch {0}, {1}, …, and expires the
    /// component; a hidden widget input is shown first. Pump afterwards to solve.
    /// </summary>
    public static void Set(GH_Component component, string input, params object[][] branches)
    {
        if (component is WidgetComponent widget) widget.SetInputVisible(input, true);
        switch (component.Params.Input.First(p => p.Name == input))
        {
            case Param_GenericObject p: Fill(p.PersistentData, branches, v => v is string s ? new GH_String(s) : v is bool b ? new GH_Boolean(b) : new GH_Number(Convert.ToDouble(v))); break;
            case Param_Number p: Fill(p.PersistentData, branches, v => new GH_Number(Convert.ToDouble(v))); break;
            case Param_Integer p: Fill(p.PersistentData, branches, v => new GH_Integer(Convert.ToInt32(v))); break;
            case Param_String p: Fill(p.PersistentData, branches, v => new GH_String((string)v)); break;
            case Param_Boolean p: Fill(p.PersistentData, branches, v => new GH_Boolean((bool)v)); break;
            case Param_Colour p: Fill(p.PersistentData, branches, v => new GH_Colour((Color)v)); break;
        }
        component.ExpireSolution(true);
    }

    static void Fill<T>(GH_Structure<T> data, object[][] branches, Func<object, T> goo) where T : IGH_Goo
    {
        data.Clear();
        for (var i = 0; i < branches.Length; i++)
        {
            data.EnsurePath(new GH_Path(i));
            foreach (var value in branches[i]) data.Append(goo(value), new GH_Path(i));
        }
    }

    /// <summary>
    /// Right-clicks an object on the canvas and returns the menu that opened: the canvas's own, or
    /// the one NativeMenus shows for a native control.
    /// </summary>
    public ToolStripDropDown RightClick(IGH_DocumentObject obj)
    {
        Canvas.SimulateClick(MouseButtons.Right, new PointF(obj.Attributes.Pivot.X + 5, obj.Attributes.Pivot.Y + 5));
        Pump();
        return NativeControls.Supports(obj)
            ? (ToolStripDropDown)typeof(NativeMenus).GetField("open", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)
            : Canvas.ObjectMenu!;
    }

    /// <summary>Clicks the menu item with this text (searching submenus too) and pumps.</summary>
    public void Click(ToolStripDropDown menu, string text)
    {
        static IEnumerable<ToolStripMenuItem> All(ToolStripItemCollection items) =>
            items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(All(i.DropDownItems)));
        All(menu.Items).First(i => i.Text == text).PerformClick();
        Pump();
    }

    public void Dispose()
    {
        Session.Shutdown();
        HostLink.Outgoing -= Record;
        Instances.DocumentServer.RemoveDocument(Doc);
        Instances.ActiveCanvas = null;
        form.Dispose();
    }
}
