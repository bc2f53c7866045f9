/*
 * Tests SavedState round-trips and field checks, Layout validation of presets, palette, logo,
 * tabs, sections and placements, and how StudioStyle and StyleTransfer validate and apply a style.
 * Each Bad helper starts from a known-good object, makes one change, and expects Parse or Validate
 * to throw with the given message start.
 */
using System.Buffers.Binary;
using Xunit;
using static MinoTo.Core.Tests.Check;

namespace MinoTo.Core.Tests;

public class StateTests
{
    /// <summary>
    /// Returns a PNG data URL built from 24 bytes: a fixed eight-byte prefix, zeros, then width at
    /// offset 16 and height at offset 20, both big-endian. A smaller length cuts the encoded bytes,
    /// so length 20 drops the height field.
    /// </summary>
    static string Logo(uint width, uint height, int length = 24)
    {
        var bytes = new byte[24];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(16), width);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(20), height);
        return "data:image/png;base64," + Convert.ToBase64String(bytes, 0, length);
    }

    [Fact]
    public void DefaultStateLoadsAgainAndLeavesWidgetMembershipOpen()
    {
        // A default SavedState read back keeps WidgetIds null (membership left unset) and a
        // one-colour palette.
        var state = SavedState.Parse(Json.Write(new SavedState()));
        Assert.Null(state.WidgetIds);
        Assert.Equal(new[] { "#3763F5" }, state.Layout.ColorPalette);
        var ids = new HashSet<string> { Id() };
        // SchemaVersion 3 comes back as 8, and 9 is refused below. The integer Value 2 is read
        // back as the double 2.0.
        var again = SavedState.Parse(Json.Write(new SavedState { WidgetIds = ids, SchemaVersion = 3, Value = 2 }));
        Assert.Equal(ids, again.WidgetIds);
        Assert.Equal(8, again.SchemaVersion);
        Assert.Equal(2.0, again.Value);
    }

    [Fact]
    public void ParseRejectsEachInvalidSavedField()
    {
        string a = new('a', 64);
        void Bad(string start, string json) => Throws(start, () => SavedState.Parse(json));
        Bad("Invalid native publication", """{"nativeInputs":null}""");
        Bad("This configuration needs a newer", """{"schemaVersion":9}""");
        // Each case breaks one field: a repeated key, a 64-character key of g where one of a
        // passes, index 50001, a duplicated chart selection, a bad family child, a null layout, an
        // object value, and a malformed widget ID.
        Bad("Invalid checklist", $$"""{"selectionKeys":["{{a}}","{{a}}"]}""");
        Bad("Invalid checklist", $$"""{"selectionKeys":["{{new string('g', 64)}}"]}""");
        Bad("Invalid output selection", """{"outputSelection":{"index":50001,"path":[]}}""");
        Bad("Invalid chart multi-selection", """{"outputSelectionItems":[{"index":1,"path":[0]},{"index":1,"path":[0]}]}""");
        Bad("Invalid saved input family", """{"inputFamily":{"children":[{"id":"x"}]}}""");
        Bad("Invalid saved layout", """{"layout":null}""");
        Bad("Invalid saved value", """{"value":{"a":1}}""");
        Bad("Invalid widget membership", """{"widgetIds":["x"]}""");
        // An unknown top-level field such as "later" is kept in FutureFields instead of causing a
        // failure.
        var kept = SavedState.Parse($$$"""{"selectionKeys":["{{{a}}}"],"value":"text","later":{"x":1}}""");
        Assert.Equal("text", kept.Value);
        Assert.True(kept.FutureFields!.ContainsKey("later"));
    }

    [Fact]
    public void LayoutValidateChecksPresetsPaletteAndLogo()
    {
        new Layout().Validate();
        new Layout { LogoDataUrl = Logo(512, 128) }.Validate();
        void Bad(string start, Action<Layout> change) { var l = new Layout(); change(l); Throws(start, l.Validate); }
        Bad("Choose Stack, Rows", l => l.Preset = "Stack");
        Bad("Choose one of the supported display style", l => l.CardStyle = "transparent"); // only sections may be transparent
        Bad("Choose a theme", l => l.AccentColor = "#FFF");
        // The palette needs one to twelve entries. An empty list fails, and #FFF fails where
        // #3763F5 passes.
        Bad("Choose one to twelve", l => l.ColorPalette = []);
        Bad("Choose one to twelve", l => l.ColorPalette = ["#3763F5", "#FFF"]);
        Bad("The logo must be a small embedded PNG", l => l.LogoDataUrl = "data:image/jpeg;base64,AAAA");
        Bad("Invalid logo image", l => l.LogoDataUrl = "data:image/png;base64,@@");
        // Twenty bytes end before the height field at offset 20, so the image is judged invalid
        // rather than too large.
        Bad("Invalid PNG logo", l => l.LogoDataUrl = Logo(1, 1, 20));
        Bad("The logo must fit within", l => l.LogoDataUrl = Logo(513, 1));
    }

    [Fact]
    public void LayoutValidateChecksTabsSectionsAndPlacements()
    {
        string t1 = Id(), t2 = Id(), s1 = Id(), s2 = Id();
        // Builds two tabs with distinct orders, one section per tab with both bound to group g,
        // the unnamed section, and one widget in s1 and t1.
        Layout Tabbed() => new()
        {
            Tabs = { [t1] = new LayoutTab("One", 0, "name:One"), [t2] = new LayoutTab("Two", 1, null, "Building2") },
            Sections = { [s1] = new LayoutSection(GroupBinding: "g", TabId: t1), [s2] = new LayoutSection(GroupBinding: "g", TabId: t2), [""] = new LayoutSection() },
            Widgets = { [Id()] = new Placement(SectionId: s1, TabId: t1, Span: 6) },
        };
        Tabbed().Validate(); // one group may be wired once in each tab
        void Bad(string start, Action<Layout> change) { var l = Tabbed(); change(l); Throws(start, l.Validate); }
        // Tab keys must be valid IDs, and t2 may not reuse the third value that t1 already has.
        Bad("Invalid tab directory", l => l.Tabs["tab"] = new LayoutTab("Three"));
        Bad("Invalid tab directory", l => l.Tabs[t2] = new LayoutTab("Two", 1, "name:One"));
        Bad("Unknown icon", l => l.Tabs[t2] = new LayoutTab("Two", Icon: "rocket"));
        // All four report the same message: a second binding of g in t1, a binding on the unnamed
        // section, a section in an unknown tab, and a section key that is not an ID.
        Bad("Use at most 128 named sections", l => l.Sections[Id()] = new LayoutSection(GroupBinding: "g", TabId: t1));
        Bad("Use at most 128 named sections", l => l.Sections[""] = new LayoutSection(GroupBinding: "h"));
        Bad("Use at most 128 named sections", l => l.Sections[Id()] = new LayoutSection(TabId: Id()));
        Bad("Use at most 128 named sections", l => l.Sections["main"] = new LayoutSection());
        Bad("Invalid widget placement", l => l.Widgets[Id()] = new Placement(Span: 5));
        Bad("Invalid widget placement", l => l.Widgets[Id()] = new Placement(SectionId: Id()));
        Bad("The widget and its section must belong to the same tab", l => l.Widgets[Id()] = new Placement(SectionId: s1, TabId: t2));
    }

    [Fact]
    public void StyleAppliesToACopyAndTransferNamesDistinctTargets()
    {
        new StudioStyle().Validate();
        var target = new Layout { LogoDataUrl = Logo(10, 10), Theme = "dark" };
        var palette = new List<string> { "#112233" };
        // Apply returns a separate Layout. Adding to the palette list afterwards does not reach
        // the result, the target stays dark, and includeLogo false keeps the target's logo.
        var styled = new StudioStyle(AccentColor: "#445566", ColorPalette: palette).Apply(target, includeLogo: false);
        palette.Add("#FFFFFF");
        Assert.Equal(("light", "#445566", target.LogoDataUrl), (styled.Theme, styled.AccentColor, styled.LogoDataUrl));
        Assert.Equal(new[] { "#112233" }, styled.ColorPalette);
        Assert.Equal("dark", target.Theme);
        // With includeLogo true, the style's null logo replaces the target's, and a default style
        // brings back the default palette.
        var plain = new StudioStyle().Apply(target, includeLogo: true);
        Assert.Null(plain.LogoDataUrl);
        Assert.Equal(new Layout().ColorPalette, plain.ColorPalette);
        Throws("Choose one of the supported display style", () => new StudioStyle(Density: "tight").Validate());

        new StyleTransfer(new StudioStyle(), [Id(), Id()]).Validate();
        var one = Id();
        // A transfer needs at least one target and no repeats, and it validates its style as well.
        Throws("Choose distinct existing Panels", () => new StyleTransfer(new StudioStyle(), []).Validate());
        Throws("Choose distinct existing Panels", () => new StyleTransfer(new StudioStyle(), [one, one]).Validate());
        Throws("Choose a theme", () => new StyleTransfer(new StudioStyle(AccentColor: "red"), [one]).Validate());
    }
}
