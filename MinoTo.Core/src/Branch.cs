/*
 * Pairs an integer path with a list of values; Name renders path [0, 2] as "{0;2}".
 */
namespace MinoTo.Core;

public sealed record Branch(int[] Path, List<object?> Values)
{
    public string Name => "{" + string.Join(";", Path) + "}";
}
