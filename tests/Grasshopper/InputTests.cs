/*
 * Drives each input component through Host: set its inputs, pump, send a page command, then read
 * both its outputs and its published widget JSON. Cases cover text length limits, toggles,
 * dropdown modes, checklist order, button pulses and counts, timed sequences, and the right-click
 * menu for secondary inputs.
 */
using System.Windows.Forms;
using Grasshopper.Kernel.Parameters;
using MinoTo.Grasshopper;
using Xunit;

namespace MinoTo.Tests;

public class InputTests
{
    [Fact]
    public void TextInputInSubmitModeTakesTextAndRejectsTextOverTheMaximumLength()
    {
        var text = new TextInputComponent();
        using var host = new Host(text);
        Host.Set(text, "Show submit button", [true]);
        Host.Set(text, "Submit button text", ["Go"]);
        Host.Set(text, "Maximum length", [5]);
        host.Pump();
        Assert.Equal("accepted", Host.Status(host.Send("setInput", text, new { value = "hello" })));
        Assert.Equal(["hello"], Host.Output(text, "Value"));
        var widget = host.Widget(text);
        Assert.Equal(("submit", "Go", 5), ((string)widget["textCommitMode"]!, (string)widget["submitButtonText"]!, (int)widget["maxLength"]!));

        // Six characters against a maximum of 5 are refused, and the output keeps the earlier
        // value.
        var ack = host.Send("setInput", text, new { value = "hello!" });
        Assert.Equal(("rejected", "Text exceeds the configured maximum length."), (Host.Status(ack), (string)ack!["error"]!));
        Assert.Equal(["hello"], Host.Output(text, "Value"));
    }

    [Fact]
    public void ToggleSetInThePageComesOut()
    {
        var toggle = new ToggleComponent();
        using var host = new Host(toggle);
        Assert.Equal(["False"], Host.Output(toggle, "Value"));
        Assert.Equal("accepted", Host.Status(host.Send("setInput", toggle, new { value = true })));
        Assert.Equal(["True"], Host.Output(toggle, "Value"));
        Assert.True((bool)host.Widget(toggle)["value"]!);
    }

    [Fact]
    public void DropdownKeyGivesItsValueAndIndexInEachMode()
    {
        var dropdown = new DropdownComponent();
        using var host = new Host(dropdown);
        Host.Set(dropdown, "Values", ["low", 2.5, true]);
        host.Pump();
        var options = host.Widget(dropdown)["options"]!.AsArray();
        // Mixed values are labelled by their text form. Commands pick an option by its key, not by
        // its label or position.
        Assert.Equal(["low", "2.5", "True"], options.Select(o => (string)o!["label"]!));
        Assert.Equal("accepted", Host.Status(host.Send("setInput", dropdown, new { value = (string)options[1]!["key"]! })));
        Assert.Equal(["2.5"], Host.Output(dropdown, "Value"));
        Assert.Equal(["1"], Host.Output(dropdown, "Index"));

        // Mode 1 and 2 map to sequence and cycle. In each mode the third key gives index 2 and
        // value true, and the loop selects the first key again before switching mode.
        foreach (var (code, mode) in new[] { (1, "sequence"), (2, "cycle") })
        {
            Host.Set(dropdown, "Mode", [code]);
            host.Pump();
            Assert.Equal("accepted", Host.Status(host.Send("setInput", dropdown, new { value = (string)options[2]!["key"]! })));
            var widget = host.Widget(dropdown);
            Assert.Equal((mode, 2, true), ((string)widget["optionMode"]!, (int)widget["index"]!, (bool)widget["value"]!));
            Assert.Equal(["True"], Host.Output(dropdown, "Value"));
            Assert.Equal(["2"], Host.Output(dropdown, "Index"));
            host.Send("setInput", dropdown, new { value = (string)options[0]!["key"]! });
        }
    }

    [Fact]
    public void ChecklistGivesTheCheckedValuesAndIndicesInValuesOrder()
    {
        var checklist = new ChecklistComponent();
        using var host = new Host(checklist);
        Host.Set(checklist, "Values", ["a", "b", "c"]);
        host.Pump();
        var keys = host.Widget(checklist)["options"]!.AsArray().Select(o => (string)o!["key"]!).ToArray();
        // Keys are sent in reverse order, yet outputs and selectedKeys follow the order of Values:
        // a and c, indices 0 and 2.
        Assert.Equal("accepted", Host.Status(host.Send("setInput", checklist, new { value = new[] { keys[2], keys[0] } })));
        Assert.Equal(["a", "c"], Host.Output(checklist, "Values"));
        Assert.Equal(["0", "2"], Host.Output(checklist, "Indices"));
        Assert.Equal([keys[0], keys[2]], host.Widget(checklist)["selectedKeys"]!.AsArray().Select(k => (string)k!));
    }

    [Fact]
    public void ButtonPulseLastsOneSolutionAndClicksAreCounted()
    {
        var button = new ButtonComponent();
        using var host = new Host(button);
        var pulses = new List<string>();
        // Records the Pulse output at the end of every solution, so the list shows how many
        // solutions the pulse lasted.
        host.Doc.SolutionEnd += (_, _) => pulses.Add(Host.Output(button, "Pulse").Single());
        Assert.Equal("accepted", Host.Status(host.Send("triggerButton", button, new { })));
        // One click gives True in one solution and False in the next.
        Assert.Equal(["True", "False"], pulses);
        Assert.Equal("accepted", Host.Status(host.Send("triggerButton", button, new { })));
        Assert.Equal(["2"], Host.Output(button, "Event count"));
        var widget = host.Widget(button);
        Assert.Equal((false, 2), ((bool)widget["value"]!, (int)widget["eventCount"]!));
    }

    [Fact]
    public void SequencePlaysOnTheTimerWrapsAndPauses()
    {
        var sequence = new SequenceComponent();
        using var host = new Host(sequence);
        Host.Set(sequence, "Values", ["a", "b", "c"]);
        Host.Set(sequence, "Interval", [100]);
        Host.Set(sequence, "Wrap", [true]);
        host.Pump();
        Assert.Equal("accepted", Host.Status(host.Send("sequenceAction", sequence, new { action = "play" })));
        Assert.True((bool)host.Widget(sequence)["playing"]!);
        // The list is seeded with a, and a value is added only when it differs from the last one
        // seen. Four entries therefore mean the sequence passed c and wrapped back to a.
        var seen = new List<string> { "a" };
        Assert.True(host.Until(() =>
        {
            var value = Host.Output(sequence, "Value").Single();
            if (value != seen.Last()) seen.Add(value);
            return seen.Count == 4;
        }));
        Assert.Equal(["a", "b", "c", "a"], seen);

        Assert.Equal("accepted", Host.Status(host.Send("sequenceAction", sequence, new { action = "pause" })));
        var paused = Host.Output(sequence, "Value");
        // Waits out a timeout of 400 with a condition that never holds, then checks that the value
        // has not moved.
        host.Until(() => false, 400);
        Assert.Equal(paused, Host.Output(sequence, "Value"));
        Assert.False((bool)host.Widget(sequence)["playing"]!);
    }

    [Fact]
    public void ComponentMenuShowsAndHidesOptionalPorts()
    {
        var number = new NumberComponent();
        var bar = new BarComponent();
        using var host = new Host(number, bar);
        // Looks up an entry under the Secondary inputs submenu of the number component's
        // right-click menu.
        ToolStripMenuItem Item(string text) => host.RightClick(number).Items.OfType<ToolStripMenuItem>()
            .First(i => i.Text == "Secondary inputs").DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == text);
        Assert.False(Item("Step").Checked);
        host.Click(host.RightClick(number), "Step");
        Assert.True(number.IsInputVisible("Step"));
        Assert.True(Item("Step").Checked);
        host.Click(host.RightClick(number), "Decimals");
        // Wires Decimals to a new integer parameter so the hide command keeps it. Step is shown
        // but unwired, so it is removed, and the wired entry is disabled with a "(wired)" suffix.
        number.Params.Input.First(p => p.Name == "Decimals").AddSource(host.Add(new Param_Integer(), -200));
        host.Click(host.RightClick(number), "Hide unwired secondary inputs");
        Assert.Equal(["Label", "Default", "Minimum", "Maximum", "Decimals"], number.Params.Input.Select(p => p.Name));
        Assert.False(Item("Decimals (wired)").Enabled);

        // The bar's optional output is added by one click and removed by the next.
        host.Click(host.RightClick(bar), "Selected path");
        Assert.Contains(bar.Params.Output, p => p.Name == "Selected path");
        host.Click(host.RightClick(bar), "Selected path");
        Assert.DoesNotContain(bar.Params.Output, p => p.Name == "Selected path");
    }
}
