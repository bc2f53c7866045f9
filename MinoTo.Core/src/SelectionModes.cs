/*
 * Maps selection mode codes to names and works out which checklist options are ticked.
 */
namespace MinoTo.Core;

public static class SelectionModes
{
    public const string Description = "0 = Dropdown (choose directly), 1 = Value sequence (step and stop at either end), 2 = Value cycle (step and wrap around).";
    /// <summary>
    /// Any code other than 0, 1 or 2 throws, with the list of valid codes as the message.
    /// </summary>
    public static string FromCode(int code) => code switch { 0 => "dropdown", 1 => "sequence", 2 => "cycle", _ => throw new InvalidDataException(Description) };
    public static List<string> Checklist(IReadOnlyList<Choice> options, IReadOnlyList<string>? saved, IReadOnlyList<int> defaults)
    {
        if (options.Count > 10_000) throw new InvalidDataException("Checklist exceeds 10,000 options.");
        // Default indices are only checked when there is no saved selection, because saved keys
        // replace the defaults.
        if (saved is null && defaults.Any(i => i < 0 || i >= options.Count)) throw new InvalidDataException("Default checklist indices must refer to existing options.");
        var selected = saved is null ? defaults.Select(i => options[i].Key).ToHashSet() : saved.ToHashSet();
        // The result follows the order of the options, and saved keys that match no option are
        // dropped.
        return options.Where(o => selected.Contains(o.Key)).Select(o => o.Key).ToList();
    }
}
