/*
 * Shared serializer helpers that use web defaults (camelCase names, case-insensitive reading) with
 * compact output; Read throws when a document deserializes to null.
 */
using System.Text.Json;

namespace MinoTo.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = false };
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T Read<T>(string value) => JsonSerializer.Deserialize<T>(value, Options) ?? throw new JsonException("Empty document");
}
