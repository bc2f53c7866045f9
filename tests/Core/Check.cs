using Xunit;

namespace MinoTo.Core.Tests;

static class Check
{
    /// <summary>Asserts that the action is refused with a message starting with the given text.</summary>
    public static void Throws(string start, Action action) => Assert.StartsWith(start, Assert.Throws<InvalidDataException>(action).Message);
    public static string Id() => Guid.NewGuid().ToString();
}
