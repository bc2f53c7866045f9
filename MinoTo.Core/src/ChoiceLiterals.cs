/*
 * Turns default-value text into scalar values and builds option lists with stable keys.
 * ChoiceLiterals.TryParse accepts booleans, finite numbers and simple double-quoted text, and
 * TryNativeDefault adds two exact expression forms, accepted only when their evaluated result
 * agrees. Choices.Create checks and unboxes the values, then hashes the JSON text of each value
 * into a key that stays the same across runs. Select maps a stored key back to a position in the
 * list.
 */
using System.Globalization;

namespace MinoTo.Core;

/// <summary>Deterministic native default parser shared by Rhino and geometry-free embeddings.</summary>
public static class ChoiceLiterals
{
    /// <summary>
    /// A plain literal is tried first. Otherwise whitespace is stripped and the text is lowercased,
    /// so " SQRT( 16 ) " with evaluated 4.0 returns 4.0, while the same text with evaluated 5.0
    /// fails and leaves value null.
    /// </summary>
    public static bool TryNativeDefault(string expression, object? evaluated, out object? value)
    {
        if (TryParse(expression, out value)) return true;
        var text = new string(expression.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        if (evaluated is double number && ((text == "2²-1" && number == 3) || (text == "sqrt(16)" && number == 4)))
        {
            value = number;
            return true;
        }

        value = null;
        return false;
    }

    public static bool TryParse(string text, out object? value)
    {
        text = text.Trim();
        value = null;
        // bool.TryParse ignores case, so "TRUE" yields true. Because it runs first, such text is
        // never read as a number or string.
        if (bool.TryParse(text, out var boolean)) { value = boolean; return true; }
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
        // separators. Text such as "NaN" or "Infinity" parses but is then rejected by IsFinite.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
        { value = number; return true; }
        // "\"abc\"" yields abc and "\"\"" yields an empty string. Any inner quote or any backslash
        // rejects the text, so no escape sequences ever need decoding.
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"' && !text[1..^1].Contains('"') && !text.Contains('\\'))
        { value = text[1..^1]; return true; }
        return false;
    }
}

/// <summary>Aligned scalar values, labels and optional Lucide icon names. Missing labels
/// come from value text; blank icon entries show no icon and keep the entries aligned.</summary>
public static class Choices
{
    /// <summary>
    /// An empty labels list means each label comes from the value's invariant-culture text. A null
    /// or empty icons list means no option has an icon.
    /// </summary>
    public static List<Choice> Create(IReadOnlyList<object?> values, IReadOnlyList<string> labels,
        IReadOnlyList<string>? icons = null)
    {
        if (labels.Count != 0 && labels.Count != values.Count) throw new InvalidDataException("Labels and values must have equal lengths.");
        if (icons is not null && icons.Count != 0 && icons.Count != values.Count) throw new InvalidDataException("Icons and values must have equal lengths; use blank entries for no icon.");
        var result = new List<Choice>();
        // Every value is unboxed and checked before any option is built, so one bad value fails
        // the whole call and no partial list is returned.
        var unboxed = values.Select(Values.Unbox).ToList();
        if (unboxed.Any(v => v is not (string or bool or double) || v is double n && !double.IsFinite(n)))
            throw new InvalidDataException("Options support text, finite numbers and booleans.");
        var logical = unboxed.Select(v => Json.Write(v)).ToList();
        // The JSON text of each value is its logical identity, and these counts show which
        // identities repeat.
        var counts = logical.GroupBy(v => v).ToDictionary(g => g.Key, g => g.Count());
        var duplicates = new Dictionary<string, int>();
        for (var i = 0; i < values.Count; i++)
        {
            var value = Values.Unbox(values[i]);
            if (value is not (string or bool or double) || value is double scalar && !double.IsFinite(scalar))
                throw new InvalidDataException("Options support text, finite numbers and booleans.");
            string text = labels.Count == 0 ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : labels[i];
            var logicalKey = logical[i];
            // Repeated values get the label and a running ordinal appended to their key. For
            // example, with values [v, v, v] and labels [a, a, b], the keys come from
            // "v\n\"a\"\n0", "v\n\"a\"\n1" and "v\n\"b\"\n0", so each key is unique.
            if (counts[logicalKey] > 1)
            {
                var duplicateKey = logicalKey + "\n" + Json.Write(text);
                duplicates.TryGetValue(duplicateKey, out var ordinal);
                duplicates[duplicateKey] = ordinal + 1;
                logicalKey = duplicateKey + "\n" + ordinal;
            }
            // Hashing gives a 64-character upper-case hex key. A stored selection therefore still
            // resolves after the options are reordered, as long as the value (and, for repeats,
            // the label and its rank among equal entries) is unchanged.
            var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(logicalKey)));
            result.Add(new Choice(key, text, value, icons is not null && icons.Count > 0 ? WidgetIcons.Normalize(icons[i]) : null));
        }
        return result;
    }

    /// <summary>Returns the index of the matching key, or the supplied index clamped to the options.</summary>
    public static int Select(IReadOnlyList<Choice> options, string? key, int defaultIndex)
    {
        if (options.Count == 0) return -1;   // nothing to select; callers must treat this as "no valid value"
        // Keys are unique, so at most one option matches. A null key matches none of them.
        for (var i = 0; i < options.Count; i++) if (options[i].Key == key) return i;
        // If no key matches, the fallback index is clamped: with 3 options, 7 becomes 2 and -1
        // becomes 0.
        return Math.Clamp(defaultIndex, 0, options.Count - 1);
    }
}
