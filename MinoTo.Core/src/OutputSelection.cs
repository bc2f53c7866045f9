/*
 * Keeps a set of selected chart items consistent with a widget. Update passes the incoming item
 * through Validate, which turns the Index -1 item with an empty path into a clear-all and throws
 * for any item Valid rejects. It then drops stale entries from the current list before applying
 * the mode. Valid decides, per widget kind, what an item may point at.
 */
namespace MinoTo.Core;

/// <summary>Selected chart item, by index and branch path.</summary>
public sealed record OutputSelection(int Index, int[] Path);

/// <summary>Bounded selection semantics.</summary>
public static class OutputSelections
{
    public static List<OutputSelection> Update(Widget w, IEnumerable<OutputSelection> current, OutputSelection item, string mode)
    {
        if (mode is not ("replace" or "toggle" or "remove")) throw new InvalidDataException("Unknown selection mode.");
        var validated = Validate(w, item);
        if (validated is null) return [];
        // Entries in the current list that no longer match the widget are dropped without error,
        // whereas an invalid incoming item has already thrown in Validate.
        var result = current.Where(s => Valid(w, s)).ToList();
        if (mode == "replace") return [validated];
        // Items match when the index and each path element are equal. Toggle removes a present
        // item and adds an absent one, while remove only removes.
        var present = result.Any(s => s.Index == item.Index && s.Path.SequenceEqual(item.Path));
        result.RemoveAll(s => s.Index == item.Index && s.Path.SequenceEqual(item.Path));
        if (mode == "toggle" && !present) result.Add(validated);
        // The cap is checked on the resulting list, so replace and the clear-all item return
        // before reaching it.
        if (result.Count > 128) throw new InvalidDataException("Select at most 128 chart items.");
        return result;
    }

    public static bool Supports(string kind) => kind is "bar" or "line" or "donut" or "radar" or "scatter" or "sankey" or "imageGallery";
    public static bool Valid(Widget w, OutputSelection? selection)
    {
        if (selection is null || selection.Index < 0 || selection.Path is null || selection.Path.Length > 32 || w.Error is not null || !Supports(w.Kind)) return false;
        if (w.Kind == "imageGallery")
            return selection.Path.Length == 0 && selection.Index < w.Gallery.Count && w.Gallery[selection.Index].Image.Status is "ready" or "deferred";
        if (w.Kind == "sankey") return selection.Path.Length == 0 && w.Sankey is not null && selection.Index < w.Sankey.Nodes.Count;
        // If two branches share a path, SingleOrDefault throws instead of returning false.
        var branch = w.Data.SingleOrDefault(b => b.Path.SequenceEqual(selection.Path));
        return branch is not null && selection.Index < branch.Values.Count && branch.Values[selection.Index] is double or float or int or long or decimal;
    }

    public static OutputSelection? Validate(Widget w, OutputSelection selection)
    {
        if (selection.Index == -1 && selection.Path is []) return null;
        if (!Valid(w, selection)) throw new InvalidDataException("The selected item is unavailable. Select a current chart item.");
        return selection;
    }
}
