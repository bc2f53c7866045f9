/*
 * Turns JSON text into a preview made of the raw root text, a recursive node tree and the root's
 * top-level names paired with their raw values. Parse enforces size and depth limits, then builds
 * the tree through Node, which shares one counter by reference to cap the total node count.
 */
using System.Globalization;
using System.Text.Json;

namespace MinoTo.Core;

public static class JsonPreview
{
    public static JsonPreviewResult Parse(string text)
    {
        // The limit counts UTF-8 bytes, not characters; 262,144 bytes is 256 KiB.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 262_144) { throw new InvalidDataException("JSON exceeds 256 KiB. Reduce it upstream."); }
        // Nesting deeper than 32 levels makes JsonDocument.Parse throw a JsonException.
        using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
        var count = 0; var root = document.RootElement; var tree = Node(root, "Root", ref count);
        var names = new List<string>(); var items = new List<string>();
        // Arrays get invariant-culture index names such as "0" and "1", and a scalar root becomes
        // a single entry named Root.
        if (root.ValueKind == JsonValueKind.Object) { foreach (var property in root.EnumerateObject()) { names.Add(property.Name); items.Add(property.Value.GetRawText()); } }
        else if (root.ValueKind == JsonValueKind.Array) { var index = 0; foreach (var item in root.EnumerateArray()) { names.Add((index++).ToString(CultureInfo.InvariantCulture)); items.Add(item.GetRawText()); } }
        else { names.Add("Root"); items.Add(root.GetRawText()); }
        return new JsonPreviewResult(root.GetRawText(), tree, names, items);
    }
    static JsonPreviewNode Node(JsonElement element, string name, ref int count)
    {
        // The count includes every node, the root too, so the 10,001st node throws.
        if (++count > 10_000) { throw new InvalidDataException("JSON exceeds 10,000 preview nodes. Reduce it upstream."); }
        var children = new List<JsonPreviewNode>();
        if (element.ValueKind == JsonValueKind.Object) { foreach (var property in element.EnumerateObject()) { children.Add(Node(property.Value, property.Name, ref count)); } }
        else if (element.ValueKind == JsonValueKind.Array) { var index = 0; foreach (var child in element.EnumerateArray()) { children.Add(Node(child, (index++).ToString(CultureInfo.InvariantCulture), ref count)); } }
        // The kind is lowercased, for example "string"; containers carry a null value and scalars
        // their raw text, so string values keep their quotes.
        return new(name, element.ValueKind.ToString().ToLowerInvariant(), element.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? null : element.GetRawText(), children);
    }
}
