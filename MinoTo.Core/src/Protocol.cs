/*
 * Validates browser commands in stages. MessageId extracts only the message GUID without throwing,
 * Parse checks size, version, IDs, command type and payload shape, and ValidateContext compares a
 * parsed command with the current session, generation and revision. Values turns JSON elements
 * into plain primitives and snaps numbers onto a stepped range. NumericInitialization reuses those
 * range checks to map a unit sample onto a tick of that grid.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace MinoTo.Core;

/// <summary>Validated browser command.</summary>
public sealed record Command(int ProtocolVersion, string MessageId, string SessionId, long Generation, long DocumentRevision, string Type, string ComponentId, JsonElement Payload, string? DashboardId = null);

/// <summary>Protocol validation.</summary>
public static class Protocol
{
    /// <summary>
    /// The limit is 2 × 1024 × 1024 bytes, counted in UTF-8 bytes rather than string characters.
    /// </summary>
    public const int MaxBytes = 2_097_152;
    static readonly HashSet<string> Commands = new() { "ready", "requestGalleryAsset", "selectOutput", "pickGeometry", "clearGeometry", "triggerButton", "openDashboard", "pickPath", "setInput", "clearPath", "setLayout", "unpublish", "sequenceAction", "applyStyle", "selectDashboard" };

    public static string? MessageId(string json)
    {
        // Returns null instead of throwing for oversized input, invalid JSON, a non-object root,
        // or a messageId that is missing, not a string or not a GUID, so it can be called on input
        // that Parse rejects.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) return null;
        try { using var document = JsonDocument.Parse(json); return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("messageId", out var id) && id.ValueKind == JsonValueKind.String && Guid.TryParse(id.GetString(), out _) ? id.GetString() : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>Parse and validate an incoming message.</summary>
    public static Command Parse(string json)
    {
        // The size is checked before deserializing, so oversized input is never parsed.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new InvalidDataException("Message exceeds 2 MiB.");
        var c = Json.Read<Command>(json);
        if (c.ProtocolVersion != 1) throw new InvalidDataException("Unsupported protocol version.");
        if (!Guid.TryParse(c.MessageId, out _)) throw new InvalidDataException("Invalid message ID.");
        if (!Commands.Contains(c.Type)) throw new InvalidDataException("Unknown command.");
        // Only "ready" may omit a component GUID, and it also skips the identity check below.
        if (c.Type != "ready" && !Guid.TryParse(c.ComponentId, out _)) throw new InvalidDataException("Invalid component ID.");
        if (c.DashboardId is not null && !Guid.TryParse(c.DashboardId, out _)) throw new InvalidDataException("Invalid dashboard ID.");
        if (c.Payload.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Payload must be an object.");
        // Generation and revision must be zero or positive for every command except "ready".
        if (c.Type != "ready" && (!Guid.TryParse(c.SessionId, out _) || c.Generation < 0 || c.DocumentRevision < 0)) throw new InvalidDataException("Invalid document identity.");
        return c;
    }

    /// <summary>Version identity of a Command.</summary>
    public static void ValidateContext(Command c, string session, long generation, long revision, bool exists, bool solver)
    {
        if (c.SessionId != session || c.Generation != generation) throw new InvalidDataException("The definition changed. Refresh and try again.");
        // A revision newer than the server's always fails. The listed commands also need an exact
        // match, while the others may carry an older revision. Example with server revision 5:
        // setInput at 3 passes, selectOutput at 3 fails, and any command at 6 fails.
        if (c.DocumentRevision > revision || (c.Type is "selectOutput" or "pickGeometry" or "clearGeometry" or "pickPath" or "setLayout" or "unpublish" or "applyStyle" && c.DocumentRevision != revision)) throw new InvalidDataException("The definition changed. Retry with the current layout.");
        // The version checks run first, so a stale command reports a changed definition even if
        // its component is gone.
        if (!exists) throw new InvalidDataException("The component no longer exists.");
        if (!solver) throw new InvalidDataException("Enable the Grasshopper solver before editing controls.");
    }
}

/// <summary>Safe primitive extraction.</summary>
public static class Values
{
    /// <summary>
    /// JSON numbers always become double. Null, arrays and objects become null, and any other value
    /// passes through unchanged.
    /// </summary>
    public static object? Unbox(object? value) => value is JsonElement element ? element.ValueKind switch { JsonValueKind.String => element.GetString(), JsonValueKind.Number => element.GetDouble(), JsonValueKind.True => true, JsonValueKind.False => false, _ => null } : value;
    /// <summary>
    /// Only double and int are accepted, so a boxed long, float or decimal, a string or null
    /// throws.
    /// </summary>
    public static double Number(object? v) => Unbox(v) switch { double d => d, int i => i, _ => throw new InvalidDataException("A finite number is required.") };
    public static double ClampStep(double value, double min, double max, double step)
    {
        if (!double.IsFinite(value) || !double.IsFinite(min) || !double.IsFinite(max) || !double.IsFinite(step) || min > max || step <= 0) throw new InvalidDataException("Use finite numbers, min ≤ max and a positive step.");
        // Rounds to the nearest step counted from min, then clamps again because the rounded step
        // can overshoot max. Example: value 7.4, min 1, step 2 gives 3.2 steps, rounded to 3,
        // result 7. The grid value is rounded to 12 decimals, the most Decimals allows, so that
        // float error (0 + 3 × 0.1) gives back the value already on the grid (0.3).
        return Math.Clamp(Math.Round(min + Math.Round((Math.Clamp(value, min, max) - min) / step, MidpointRounding.AwayFromZero) * step, 12), min, max);
    }
}

public static class NumericInitialization
{
    public static double Sample(double min, double max, double step, int decimals, double unit)
    {
        // Called with min as the value only to reuse its argument checks; the result is discarded.
        Values.ClampStep(min, min, max, step);
        if (decimals is < 0 or > 12 || !double.IsFinite(unit) || unit is < 0 or >= 1) throw new InvalidDataException("Invalid numeric initialization settings.");
        if (Math.Round(min, decimals) != min || Math.Round(step, decimals) != step) throw new InvalidDataException("Randomize requires Minimum and Step to match Decimals.");
        // Counts whole steps after min. Example: min 0, max 0.3, step 0.1 gives
        // 2.9999999999999996, floored to 2.
        var ticks = Math.Floor((max - min) / step);
        if (!double.IsFinite(ticks) || ticks > 1e12) throw new InvalidDataException("Randomize supports at most one trillion discrete ticks.");
        // Recovers a tick lost to float error. In the example, 0 + 3 × 0.1 rounds to 0.3, which is
        // ≤ max, so ticks becomes 3.
        if (Math.Round(min + (ticks + 1) * step, decimals, MidpointRounding.AwayFromZero) <= max) ++ticks;
        // Picks one of ticks + 1 grid values, and Min keeps the index at or below ticks. Example:
        // unit 0.99 gives floor(3.96) = 3, so raw is 0.30000000000000004.
        var raw = min + Math.Min(ticks, Math.Floor(unit * (ticks + 1))) * step;
        var value = Math.Round(raw, decimals, MidpointRounding.AwayFromZero);
        // A large shift from rounding means the grid does not fall on the decimals; float noise
        // such as 0.30000000000000004 rounding to 0.3 stays within tolerance.
        if (Math.Abs(value - raw) > Math.Max(1e-10, step * 1e-8)) throw new InvalidDataException("Randomize requires Minimum and Step to match Decimals.");
        return Math.Clamp(value, min, max);
    }
}
