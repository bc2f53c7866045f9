/*
 * Tests a number input: a page value snapped to the step grid, and per-label random starts that
 * survive a new label and give way to the menu's reset.
 */
using System.Globalization;
using MinoTo.Grasshopper;
using Xunit;

namespace MinoTo.Tests;

public class NumberTests
{
    [Fact]
    public void ValueSetInThePageIsClampedToTheStepGridAndComesOut()
    {
        var number = new NumberComponent();
        using var host = new Host(number);
        Assert.Equal("accepted", Host.Status(host.Send("setInput", number, new { value = 42.3 })));
        Assert.Equal(["42"], Host.Output(number, "Value"));
        Assert.Equal(42, (double)host.Widget(number)["value"]!);
    }

    [Fact]
    public void RandomizeSeedsNewSlidersAndResetToDefaultFromTheMenu()
    {
        var number = new NumberComponent();
        using var host = new Host(number);
        Host.Set(number, "Default", [7.0]);
        Host.Set(number, "Step", [0.5]);
        Host.Set(number, "Randomize", [true]);
        Host.Set(number, "Label", ["a", "b", "c"]);
        host.Pump();
        var seeded = Host.Output(number, "Value");
        Assert.Equal(3, seeded.Length);
        // Each random start lies between 0 and 100 and is a multiple of the 0.5 step, and at least
        // one differs from the default 7.
        Assert.All(seeded, v => Assert.True(double.Parse(v, CultureInfo.InvariantCulture) is >= 0 and <= 100 and var x && x * 2 % 1 == 0, v));
        Assert.Contains(seeded, v => v != "7");
        // A new name gets its own start; the existing sliders keep theirs.
        Host.Set(number, "Label", ["a", "b", "c", "d"]);
        host.Pump();
        Assert.Equal(seeded, Host.Output(number, "Value").Take(3));

        host.Click(host.RightClick(number), "Reset to Default");
        // Reset to Default sets every slider, including the new d, to the Default input 7.
        Assert.Equal(["7", "7", "7", "7"], Host.Output(number, "Value"));
        Assert.All(host.Widget(number)["children"]!.AsArray(), c => Assert.Equal(7, (double)c!["value"]!));
    }
}
