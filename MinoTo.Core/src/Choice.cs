/*
 * Immutable option record holding a key, a display label, a value and an optional icon.
 */
namespace MinoTo.Core;

public sealed record Choice(string Key, string Label, object? Value, string? Icon = null);
