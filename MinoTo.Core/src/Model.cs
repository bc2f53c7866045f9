/*
 * Copies a visual style onto layouts, validates style-transfer requests, and maps tree-mode codes
 * and icon names to canonical values. StudioStyle.Apply works on a serialized-then-deserialized
 * copy of the target, overwrites its style fields and validates it. StudioStyle.Validate and
 * StyleTransfer.Validate reuse that path, throwing InvalidDataException on bad input.
 */
namespace MinoTo.Core;

public sealed record StudioStyle(
    string? Theme = "light",
    string? AccentColor = "#59836f",
    string? Density = "comfortable",
    string? Corners = "subtle",
    string? TextSize = "medium",
    string? CardStyle = "outline",
    string? LogoDataUrl = null,
    List<string>? ColorPalette = null)
{
    public Layout Apply(Layout target, bool includeLogo)
    {
        var result = Json.Read<Layout>(Json.Write(target));
        // A null palette falls back to a default Layout's palette; ToList gives the result its own
        // list rather than sharing this style's list.
        result.ColorPalette = ColorPalette?.ToList() ?? new Layout().ColorPalette;
        result.Theme = Theme; result.AccentColor = AccentColor; result.Density = Density;
        result.Corners = Corners; result.TextSize = TextSize; result.CardStyle = CardStyle;
        // Without includeLogo the logo already on the target is kept.
        if (includeLogo) result.LogoDataUrl = LogoDataUrl;
        result.Validate(); return result;
    }
    /// <summary>
    /// Applies the style to a blank layout so Layout.Validate checks every field, logo included;
    /// the result is discarded.
    /// </summary>
    public void Validate() => Apply(new Layout(), true);
}
public sealed record StyleTransfer(StudioStyle Style, List<string> Targets, bool IncludeLogo = false)
{
    public void Validate()
    {
        // Each target must parse as a Guid. The duplicate check compares exact strings, so one
        // Guid written in upper and lower case counts as two targets.
        if (Style == null || Targets == null || Targets.Count is < 1 or > 128 || Targets.Any(id => !Guid.TryParse(id, out _)) || Targets.Distinct().Count() != Targets.Count)
            throw new InvalidDataException("Choose distinct existing Panels or Windows by identity.");
        Style.Validate();
    }
}
public static class TreeModes
{
    public const string Description = "0 = Separate (one view per branch), 1 = Series (align branches by item index), 2 = Flatten (combine branches in order). Other codes are invalid.";
    public static string FromCode(int code) => code switch { 0 => "Separate", 1 => "Series", 2 => "Flatten", _ => throw new InvalidDataException(Description) };
    /// <summary>
    /// Input is trimmed but matched case-sensitively, so " Series " gives 1 while "series" throws.
    /// </summary>
    public static int FromLegacy(string value) => value.Trim() switch { "Separate" or "0" => 0, "Series" or "1" => 1, "Flatten" or "2" => 2, _ => throw new InvalidDataException("Legacy Mode must be Separate, Series or Flatten, or an integer code. " + Description) };
}
public static class WidgetIcons
{
    public static readonly string[] Names =
    {
        "building-2", "ruler", "layers", "grid-3x3", "square-stack", "house", "map", "map-pin",
        "compass", "box", "cog", "wrench", "hammer", "hard-hat", "leaf", "sun", "droplets", "zap",
        "chart-column", "circle-help", "activity", "axis-3d", "blocks", "brick-wall", "cuboid",
        "drafting-compass", "folder-open", "image", "layout-grid", "move-3d", "panel-left",
        "scan-line", "shapes", "sliders-horizontal", "table-2", "workflow"
    };
    public const string Description = "Optional Lucide icon name, e.g. ruler or building-2. Blank means no icon. Open the in-panel icon picker for all supported names. PascalCase names also work.";
    /// <summary>
    /// Drops every non-alphanumeric character and lowercases, so "Building2", "building-2" and
    /// "building 2" all become "building2".
    /// </summary>
    internal static string Key(string text) => new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    public static string? Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        if (name.Length > 80 || name.Any(c => !(char.IsLetterOrDigit(c) || c is '-' or '_' or ' '))) throw new InvalidDataException("Use a supported Lucide icon name; blank means no icon.");
        // Returns the listed spelling, so "DraftingCompass" yields "drafting-compass".
        return Names.FirstOrDefault(n => Key(n) == Key(name)) ?? throw new InvalidDataException("Unknown icon. " + Description);
    }
}
