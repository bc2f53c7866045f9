/*
 * Drives the docked panel's page by evaluating scripts in it, and checks both directions of the
 * link: snapshots become widgets, and edits in the page come back as component outputs and saved
 * layout state. Open runs the command and waits for a marker element. Page evaluates one script
 * and pumps the Grasshopper loop until the result arrives. Wait repeats Page until the script
 * gives the JSON text true. Change and Click build scripts that fire bubbling DOM events, and W
 * builds the selector for one component's widget from its instance GUID.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using MinoTo.Grasshopper;
using MinoTo.Rhino;
using Rhino;
using Xunit;

namespace MinoTo.Tests;

/// <summary>The page as the program joins it: StudioPanel, the WebView2 stand-in, Chromium and the ui folder.</summary>
public class PageTests
{
    /// <summary>Opens the docked panel with the command and waits until the page shows this element of a snapshot.</summary>
    internal static StudioPanel Open(RhinoHost rhino, string shown = ".w")
    {
        Assert.True(RhinoApp.RunScript("EldatoMinoTo", false));
        var panel = StudioPanel.Current!;
        Assert.True(rhino.Gh.Until(() => panel.Ready, 60000), "page load timed out");
        // The double negation turns the element or null into a boolean, whose JSON is true; on
        // timeout the page's visible text becomes the failure message.
        Assert.True(Wait(rhino, panel, $"!!document.querySelector('{shown}')"), Page(rhino, panel, "document.body.innerText"));
        return panel;
    }

    /// <summary>Runs a script in the page and returns its value as JSON.</summary>
    internal static string Page(RhinoHost rhino, StudioPanel panel, string script)
    {
        var result = panel.EvaluateForVerification(script);
        // Until pumps the loop while it waits, for up to 10 s, and Result is read only after the
        // task has completed.
        Assert.True(rhino.Gh.Until(() => result.IsCompleted, 10000));
        return result.Result;
    }

    /// <summary>
    /// Compares with the JSON text of a boolean, so the script must return exactly true, not a
    /// truthy value such as 1 or an element.
    /// </summary>
    internal static bool Wait(RhinoHost rhino, StudioPanel panel, string script, int milliseconds = 20000) =>
        rhino.Gh.Until(() => Page(rhino, panel, script) == "true", milliseconds);

    /// <summary>Sets a control's value as a person's edit ends, with a change event.</summary>
    static string Change(string selector, string value) =>
        $"(e => {{ e.value = '{value}'; e.dispatchEvent(new Event('change', {{ bubbles: true }})); return true; }})(document.querySelector('{selector}'))";

    /// <summary>
    /// The boolean that dispatchEvent returns is the page's answer; the callers ignore it.
    /// </summary>
    static string Click(string selector) => $"document.querySelector('{selector}').dispatchEvent(new MouseEvent('click', {{ bubbles: true }}))";

    /// <summary>
    /// Matches the widget element whose data-id is the component's instance GUID; the escaped
    /// double quotes keep the selector valid inside the single-quoted strings of Change and Click.
    /// </summary>
    static string W(IGH_DocumentObject obj) => $".w[data-id=\"{obj.InstanceGuid}\"]";

    [Fact]
    public void EveryKindIsRenderedFromTheSnapshot()
    {
        // The four native controls are not widget components; their GUIDs go into the dashboard's
        // NativeInputs so that they appear as nativeButton, nativeList, nativePoint and
        // nativeColor.
        IGH_DocumentObject[] natives = [new GH_ButtonObject(), new GH_ValueList(), new GH_MultiDimensionalSlider(), new GH_ColourSwatch()];
        var dashboard = new DashboardComponent();
        dashboard.State.NativeInputs.UnionWith(natives.Select(n => n.InstanceGuid.ToString()));
        using var rhino = new RhinoHost([new NumberComponent(), new TextInputComponent(), new ToggleComponent(), new DropdownComponent(),
            new ChecklistComponent(), new ButtonComponent(), new SequenceComponent(), new GeometryPickerComponent(), new FilePickerComponent(),
            new FolderPickerComponent(), new MetricComponent(), new TextOutputComponent(), new BarComponent(), new LineComponent(),
            new DonutComponent(), new ScatterComponent(), new RadarComponent(), new TableComponent(), new JsonComponent(),
            new ImagePreviewComponent(), new ImageGalleryComponent(), new SankeyComponent(), .. natives, dashboard]);
        var panel = Open(rhino);
        // 22 widget components plus 4 natives give 26 kinds, and the dashboard itself adds none.
        // The array is kept in the order that JavaScript's default sort gives, so it can match the
        // page's sorted join.
        string[] kinds = ["bar", "button", "checklist", "donut", "dropdown", "filePicker", "folderPicker", "geometryPicker", "imageGallery",
            "imagePreview", "json", "line", "metric", "nativeButton", "nativeColor", "nativeList", "nativePoint", "number", "radar", "sankey",
            "scatter", "sequence", "table", "textInput", "textOutput", "toggle"];
        // The snapshot is checked first, so a mismatch here points at the host, and one below
        // points at rendering.
        Assert.Equal(kinds.Length, rhino.Gh.Snapshot()["widgets"]!.AsArray().Count);
        Assert.True(Wait(rhino, panel, $"document.querySelectorAll('.w').length === {kinds.Length}"));
        // Page returns JSON, so the joined string comes back wrapped in double quotes.
        Assert.Equal("\"" + string.Join(",", kinds) + "\"",
            Page(rhino, panel, "[...document.querySelectorAll('.w[data-kind]')].map(e => e.dataset.kind).sort().join()"));
    }

    [Fact]
    public void ChangingANumberInThePageChangesTheOutput()
    {
        var number = new NumberComponent();
        using var rhino = new RhinoHost(number);
        var panel = Open(rhino);
        // Change returns true only when it finds the number box; a missing element throws in the
        // page instead.
        Assert.Equal("true", Page(rhino, panel, Change(W(number) + " input[type=number]", "42")));
        // The edited value reaches the Value output as the text 42 once the component has solved
        // again.
        Assert.True(rhino.Gh.Until(() => Host.Output(number, "Value").SequenceEqual(["42"]), 10000));
        // The next snapshot moves the slider too.
        Assert.True(Wait(rhino, panel, $"document.querySelector('{W(number)} input[type=range]').value === '42'"));
    }

    [Fact]
    public void ClickingABarSetsTheSelectedIndex()
    {
        var bar = new BarComponent();
        // Data 3, 5, 2 gives three bars, and index 1 is the bar for 5; the Selected index output
        // is made visible so Output can read it.
        Host.Set(bar, "Data", [3.0, 5.0, 2.0]);
        bar.SetOutputVisible("Selected index", true);
        using var rhino = new RhinoHost(bar);
        var panel = Open(rhino);
        // The chart must have drawn its rect first, because Click's querySelector would return
        // null before then.
        Assert.True(Wait(rhino, panel, $"!!document.querySelector('{W(bar)} rect[data-index=\"1\"]')"));
        Page(rhino, panel, Click(W(bar) + " rect[data-index=\"1\"]"));
        Assert.True(rhino.Gh.Until(() => Host.Output(bar, "Selected index").SequenceEqual(["1"]), 10000));
        // After the next snapshot, the clicked bar carries the sel class.
        Assert.True(Wait(rhino, panel, $"!!document.querySelector('{W(bar)} rect.sel[data-index=\"1\"]')"));
    }

    [Fact]
    public void ASectionAddedAndAWidgetMovedInThePageAreSavedInThePanel()
    {
        var number = new NumberComponent();
        var dashboard = new DashboardComponent();
        using var rhino = new RhinoHost(number, dashboard);
        var panel = Open(rhino);
        // The first click on data-edit enters edit mode, where the add-section button is used.
        Page(rhino, panel, Click("[data-edit]"));
        Page(rhino, panel, Click("[data-add=section]"));
        // The empty key is not a new section, so waiting for any other key detects the added one,
        // and Single then requires that there is exactly one.
        Assert.True(rhino.Gh.Until(() => dashboard.State.Layout.Sections.Keys.Any(k => k != ""), 10000));
        var section = dashboard.State.Layout.Sections.Keys.Single(k => k != "");
        Assert.Equal("true", Page(rhino, panel, Change(W(number) + " .wt select", section)));
        Assert.True(rhino.Gh.Until(() => dashboard.State.Layout.Widgets[number.InstanceGuid.ToString()].SectionId == section, 10000));
        // Both the component's layout state and the next published snapshot must carry the new
        // sectionId.
        Assert.True(rhino.Gh.Until(() => (string?)rhino.Gh.Snapshot()["layout"]!["widgets"]![number.InstanceGuid.ToString()]!["sectionId"] == section));
        // Out of edit mode the widget shows in its new card.
        Page(rhino, panel, Click("[data-edit]"));
        Assert.True(Wait(rhino, panel, $"!!document.querySelector('section[data-section=\"{section}\"] {W(number)}')"));
    }

    [Fact]
    public void ApplyStyleFromThePageRestylesASecondPanel()
    {
        DashboardComponent[] panels = [new(), new()];
        using var rhino = new RhinoHost([new NumberComponent(), .. panels]);
        var panel = Open(rhino, "[data-edit]");
        // The page shows one of the two panels and styles the other.
        var first = panels.Single(p => p.InstanceGuid.ToString() == panel.DashboardId);
        var second = panels.Single(p => p != first);
        Page(rhino, panel, Click("[data-edit]"));
        // Choosing dark in the style editor restyles the shown dashboard before anything is
        // applied to the other one.
        Assert.Equal("true", Page(rhino, panel, Change(".editp .style select", "dark")));
        Assert.True(rhino.Gh.Until(() => first.State.Layout.Theme == "dark", 10000));
        // The input whose value is the second dashboard's GUID is ticked with the element's own
        // click(), which marks it as a target.
        Page(rhino, panel, $"document.querySelector('.editp input[value=\"{second.InstanceGuid}\"]').click()");
        Page(rhino, panel, Click("[data-apply]"));
        // After Apply, the ticked dashboard's theme also becomes dark.
        Assert.True(rhino.Gh.Until(() => second.State.Layout.Theme == "dark", 10000));
    }
}
