/*
 * Holds the dashboard layout model: records for tabs, sections and widget placements, plus a
 * Layout class with style settings. Validate checks the whole object and throws
 * InvalidDataException at the first rule it breaks. The checks run in order: tabs first, then
 * style values, logo, theme, sections and finally widgets. Later checks rely on earlier ones,
 * because sections and widgets look up tab keys and widgets look up section keys.
 */
using System.IO;

namespace MinoTo.Core;

/// <summary>How and where a Module's output appears within its tab.</summary>
public sealed record Placement(
    string Group = "",
    int Order = 0,
    bool Hidden = false,
    string SectionId = "",
    int Span = 12,
    bool OverrideGroup = false,
    string TabId = "");

/// <summary>
/// A layout group presented either as a card or as a pill in a horizontal tab bar.
/// </summary>
public sealed record LayoutSection(
    string Title = "Section",
    int Order = 0,
    bool Collapsed = false,
    string? GroupBinding = null,
    int? Columns = null,
    string? CardStyle = null,
    string TabId = "",
    string? Icon = null);

/// <summary>A low-level dashboard area that wires to existing Module groups.</summary>
public sealed record LayoutTab(string Title, int Order = 0, string? Binding = null, string? Icon = null);

/// <summary>Dashboard presentation and widget placement metadata.</summary>
public sealed class Layout
{
    /// <summary>
    /// Validate accepts at most 64 tabs, and each key must parse as a GUID.
    /// </summary>
    public Dictionary<string, LayoutTab> Tabs { get; set; } = [];
    /// <summary>
    /// Validate accepts only "stack", "rows" or "sidebar", matched case-sensitively.
    /// </summary>
    public string Preset { get; set; } = "stack";
    public string Theme { get; set; } = "light";
    public string AccentColor { get; set; } = "#3763F5";

    /// <summary>Ordered accent colors. The first color remains AccentColor for compatibility.</summary>
    public List<string> ColorPalette { get; set; } = ["#3763F5"];

    /// <summary>Small embedded logo data URL shown beside app elements.</summary>
    public string? LogoDataUrl { get; set; }

    /// <summary>
    /// Density, Corners, TextSize and CardStyle each accept only the three or two names listed in
    /// Validate.
    /// </summary>
    public string Density { get; set; } = "comfortable";
    public string Corners { get; set; } = "rounded";
    public string TextSize { get; set; } = "medium";
    public string CardStyle { get; set; } = "outline";
    /// <summary>
    /// Keys are GUID strings, or "" for a section that may not bind a group.
    /// </summary>
    public Dictionary<string, LayoutSection> Sections { get; set; } = [];
    /// <summary>
    /// Holds up to 10000 placements, each pointing to a tab and section by key or by "" for none.
    /// </summary>
    public Dictionary<string, Placement> Widgets { get; set; } = [];

    public void Validate()
    {
        // This runs for every non-null tab and section before the null and count checks below.
        if (Tabs is not null) foreach (var tab in Tabs.Values) if (tab is not null) WidgetIcons.Normalize(tab.Icon);
        if (Sections is not null) foreach (var section in Sections.Values) if (section is not null) WidgetIcons.Normalize(section.Icon);
        // Each tab title must be non-blank and at most 200 characters, and each binding at most
        // 205. No two tabs may share a non-null binding, while any number may leave it null.
        if (Tabs is null || Tabs.Count > 64 || Tabs.Any(t => !Guid.TryParse(t.Key, out _) || t.Value is null || string.IsNullOrWhiteSpace(t.Value.Title) || t.Value.Title.Length > 200 || t.Value.Binding?.Length > 205) || Tabs.Values.Where(t => t.Binding is not null).GroupBy(t => t.Binding).Any(g => g.Count() > 1))
            throw new InvalidDataException("Invalid tab directory.");
        switch (Preset) { case "stack": case "rows": case "sidebar": break; default: throw new InvalidDataException("Choose Stack, Rows or Sidebar + main."); }
        switch (Density) { case "compact": case "comfortable": case "spacious": break; default: throw new InvalidDataException("Choose one of the supported display style presets."); }
        switch (Corners) { case "sharp": case "subtle": case "rounded": break; default: throw new InvalidDataException("Choose one of the supported display style presets."); }
        switch (TextSize) { case "small": case "medium": case "large": break; default: throw new InvalidDataException("Choose one of the supported display style presets."); }
        switch (CardStyle) { case "outline": case "soft": break; default: throw new InvalidDataException("Choose one of the supported display style presets."); }
        // Each entry needs '#' followed by exactly six hex digits, so "#3763F5" passes and "#FFF"
        // fails.
        if (ColorPalette is null || ColorPalette.Count is < 1 or > 12 || ColorPalette.Any(c => c is null || !System.Text.RegularExpressions.Regex.IsMatch(c, "^#[0-9a-fA-F]{6}$"))) throw new InvalidDataException("Choose one to twelve six-digit hex palette colors.");
        if (LogoDataUrl is not null)
        {
            // The length cap covers the whole data URL, prefix included, which keeps the decode
            // below bounded.
            if (!LogoDataUrl.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || LogoDataUrl.Length > 350_000)
                throw new InvalidDataException("The logo must be a small embedded PNG image.");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(LogoDataUrl["data:image/png;base64,".Length..]); }
            catch (FormatException) { throw new InvalidDataException("Invalid logo image."); }
            // The first 8 bytes must match the PNG signature. At least 24 bytes are needed so the
            // width and height fields at offsets 16 and 20 can be read.
            if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
                throw new InvalidDataException("Invalid PNG logo.");
            // PNG stores these fields big-endian. For example, 512 × 128 passes, while a width of
            // 513 or a height of 0 is rejected.
            uint width = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4));
            uint height = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
            if (width == 0 || width > 512 || height == 0 || height > 128)
                throw new InvalidDataException("The logo must fit within 512 × 128 pixels.");
        }
        switch (Theme) { case "light": case "dark": break; default: throw new InvalidDataException("Choose a theme and a six-digit hex accent color."); }
        // AccentColor is checked on its own with the same pattern as the palette entries.
        if (AccentColor is null || !System.Text.RegularExpressions.Regex.IsMatch(AccentColor, "^#[0-9a-fA-F]{6}$"))
            throw new InvalidDataException("Choose a theme and a six-digit hex accent color.");
        // A section with a non-empty TabId must name an existing tab, which relies on the earlier
        // check that Tabs is non-null. Duplicate bindings are counted per (TabId, GroupBinding),
        // so one group may be bound once in each tab.
        if (Sections is null || Sections.Count > 128 || Sections.Any(s => (s.Key != "" && !Guid.TryParse(s.Key, out _)) || s.Value is null || string.IsNullOrWhiteSpace(s.Value.Title) || s.Value.Title.Length > 200 || s.Value.GroupBinding?.Length > 200 || s.Value.TabId is null || (s.Value.TabId.Length > 0 && !Tabs.ContainsKey(s.Value.TabId)) || s.Value.Columns is < 1 or > 3 || s.Value.CardStyle is not null and not ("transparent" or "outline" or "soft") || (s.Key == "" && s.Value.GroupBinding is not null)) || Sections.Values.Where(s => s.GroupBinding is not null).GroupBy(s => (s.TabId, s.GroupBinding)).Any(g => g.Count() > 1))
            throw new InvalidDataException("Use at most 128 named sections, each up to 200 characters, with unique wired groups.");
        // Span must be exactly 4, 6 or 12. An empty TabId or SectionId means the widget is not
        // assigned to one.
        if (Widgets is null || Widgets.Count > 10000 || Widgets.Any(p => p.Value is null || p.Value.Group is null || p.Value.Group.Length > 200 || p.Value.Span is not (4 or 6 or 12) || p.Value.TabId is null || (p.Value.TabId.Length > 0 && !Tabs.ContainsKey(p.Value.TabId)) || p.Value.SectionId is null || (p.Value.SectionId.Length > 0 && !Sections.ContainsKey(p.Value.SectionId))))
            throw new InvalidDataException("Invalid widget placement or section.");
        // Indexing Sections is safe here because the previous check ensured every non-empty
        // SectionId exists. A widget in a section without a tab must itself have an empty TabId.
        if (Widgets.Values.Any(p => p.SectionId.Length > 0 && Sections[p.SectionId].TabId != p.TabId)) throw new InvalidDataException("The widget and its section must belong to the same tab.");
    }
}
