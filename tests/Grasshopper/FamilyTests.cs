/*
 * Checks that a toggle with three labels publishes one child control per label. It also checks
 * that setInput must name a child ID together with the structure version it was read under.
 */
using MinoTo.Grasshopper;
using Xunit;

namespace MinoTo.Tests;

public class FamilyTests
{
    [Fact]
    public void ThreeLabelsMakeThreeControlsAddressedByChildIdAndStructureVersion()
    {
        var toggle = new ToggleComponent();
        using var host = new Host(toggle);
        Host.Set(toggle, "Label", ["a", "b", "c"]);
        host.Pump();
        var widget = host.Widget(toggle);
        var children = widget["children"]!.AsArray();
        Assert.Equal(["a", "b", "c"], children.Select(c => (string)c!["label"]!));
        string version = (string)widget["structureVersion"]!, b = (string)children[1]!["id"]!;
        Assert.Equal("accepted", Host.Status(host.Send("setInput", toggle, new { value = true, childId = b, structureVersion = version })));
        Assert.Equal(["False", "True", "False"], Host.Output(toggle, "Value"));
        Assert.True((bool)host.Widget(toggle)["children"]![1]!["value"]!);
        // Without childId and structureVersion, the edit is rejected.
        Assert.Equal("rejected", Host.Status(host.Send("setInput", toggle, new { value = false })));

        Host.Set(toggle, "Label", ["a", "b", "c", "d"]);
        host.Pump();
        // After a fourth label is added, the old version is refused. The outputs keep b true and
        // add d as False.
        var ack = host.Send("setInput", toggle, new { value = false, childId = b, structureVersion = version });
        Assert.Equal(("rejected", "Input names changed. Refresh before editing."), (Host.Status(ack), (string)ack!["error"]!));
        Assert.Equal(["False", "True", "False", "False"], Host.Output(toggle, "Value"));
    }
}
