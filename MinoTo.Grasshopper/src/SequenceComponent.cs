/*
 * Dropdown that can step through its options on a timer. ConfigureSequence reads Interval and
 * Wrap. Action handles play, pause, next, previous and reset by toggling Playing or applying an
 * option key. The due map holds a TickCount64 deadline per widget ID. Reschedule and play set
 * deadlines, IsDue reads them, ReconcileInputRuntime drops IDs that are no longer live, and Stop
 * clears them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using MinoTo.Core;

namespace MinoTo.Grasshopper;

public sealed class SequenceComponent : DropdownComponent
{
    /// <summary>
    /// A missing ID reads as 0 in IsDue, so it counts as due at once.
    /// </summary>
    private readonly Dictionary<string, long> due = new();
    public SequenceComponent() : base("Sequence Input", "Sequence", "sequence") { }
    public override Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0106");
    public long NextDue { get; set; }
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Playback stops and deadlines are cleared before loading, so old timers do not carry
        // over.
        Stop();
        return base.Read(reader);
    }
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        base.RegisterInputParams(p);
        p.AddIntegerParameter("Interval", "ms", "Milliseconds between automatic steps, at least 100. The next step waits for the current Grasshopper solution.", GH_ParamAccess.item, 1000);
        p.AddBooleanParameter("Wrap", "W", "If true, continue from the first choice after the last; otherwise stop at the end.", GH_ParamAccess.item, false);
    }
    protected override void ConfigureSequence(IGH_DataAccess da)
    {
        var interval = 1000;
        var wrap = false;
        ReadData(da, 6, ref interval);
        ReadData(da, 7, ref wrap);
        // For example, an input of 40 becomes 100 and triggers a warning, while 1000 passes
        // unchanged.
        View.Interval = Math.Max(100, interval);
        View.Wrap = wrap;
        if (interval < 100) Warn("Interval clamped to 100 ms.");
        // A sequence with no options or with an error cannot keep playing.
        if (View.Options.Count == 0 || View.Error is not null) View.Playing = false;
    }
    /// <summary>
    /// Returns the children when there are any, otherwise the view itself, keeping only those that
    /// are playing.
    /// </summary>
    public IEnumerable<Widget> PlayingViews => (View.Children ?? [View]).Where(v => v.Playing);
    protected override void ReconcileInputRuntime(HashSet<string> liveIds)
    {
        foreach (var id in due.Keys.Where(id => !liveIds.Contains(id)).ToArray()) due.Remove(id);
    }
    public void Reschedule()
    {
        // For example, at tick 5000 with an interval of 1000, the view becomes due at 6000.
        foreach (var v in PlayingViews) due[v.Id] = Environment.TickCount64 + v.Interval;
    }
    public bool IsDue(Widget v) => due.GetValueOrDefault(v.Id) <= Environment.TickCount64;
    public void Action(string action)
    {
        // Pause skips the options check, so an empty sequence can still be paused.
        ValidateAction(action);
        if (action == "pause") { View.Playing = false; return; }
        if (View.Options.Count == 0) throw new InvalidDataException("Connect values before using the sequence.");
        if (action == "play")
        {
            View.Playing = true;
            // Only the top view's deadline is set here. Children get theirs through Reschedule.
            NextDue = Environment.TickCount64 + View.Interval;
            due[View.Id] = NextDue;
            return;
        }
        var selected = action switch { "next" => View.Index + 1, "previous" => View.Index - 1, "reset" => 0, _ => throw new InvalidDataException("Unknown sequence action.") };
        if (selected < 0 || selected >= View.Options.Count)
        {
            // With 4 options, next from the last gives (4+4)%4 = 0, and previous from the first
            // gives (-1+4)%4 = 3. Without wrap, the index is clamped and playback stops.
            if (View.Wrap) selected = (selected + View.Options.Count) % View.Options.Count;
            else { selected = Math.Clamp(selected, 0, View.Options.Count - 1); View.Playing = false; }
        }
        Apply(View.Options[selected].Key);
    }
    public void ValidateAction(string action)
    {
        if (action is not ("play" or "pause" or "next" or "previous" or "reset")) throw new InvalidDataException("Unknown sequence action.");
        if (action is not "pause" && View.Options.Count == 0) throw new InvalidDataException("Connect values before using the sequence.");
    }
    public void Stop()
    {
        View.Playing = false;
        foreach (var child in View.Children ?? []) child.Playing = false;
        NextDue = 0;
        due.Clear();
    }
}
