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
}
