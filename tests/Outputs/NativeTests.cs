/*
 * Checks that Grasshopper's own input objects can be published to a MinoTo dashboard panel and
 * then driven by messages from the page, and that a published native slider can be converted into
 * a MinoTo number component. Each test builds the objects and hands them to a Host, which places
 * them in a document. It then acts through context-menu clicks or sent messages. Results are read
 * back both from the host's widget snapshot and from the native objects themselves.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using MinoTo.Grasshopper;
using Rhino.Geometry;
using Xunit;

namespace MinoTo.Tests;

public class NativeTests
{
    [Fact]
    public void NativeControlsArePublishedAndDrivenFromThePage()
    {
        var slider = new GH_NumberSlider { NickName = "Width" };
        // Maximum 10 and one decimal place are what the published widget must report as max 10 and
        // step 0.1.
        slider.Slider.Maximum = 10;
        slider.Slider.DecimalPlaces = 1;
        var toggle = new GH_BooleanToggle();
        var list = new GH_ValueList();
        list.ListItems.Add(new GH_ValueListItem("One", "1") { Selected = true });
        list.ListItems.Add(new GH_ValueListItem("Two", "2"));
        var text = new GH_Panel { UserText = "hi" };
        var button = new GH_ButtonObject();
        var swatch = new GH_ColourSwatch();
        // Only the X interval is set here. The point sent later is 5, 0.5, 0.25, and it must be
        // accepted on all three axes.
        var point = new GH_MultiDimensionalSlider { XInterval = new Interval(0, 10) };
        IGH_DocumentObject[] natives = [slider, toggle, list, text, button, swatch, point];
        var panel = new DashboardComponent();
        using var host = new Host([.. natives, panel]);
        // Before publishing, the snapshot lists no widgets, so membership comes only from the menu
        // click below.
        Assert.Empty(host.Snapshot()["widgets"]!.AsArray());

        // With all seven selected, one right-click on the slider offers to publish the whole
        // selection, and the menu text gives the count.
        foreach (var native in natives) native.Attributes.Selected = true;
        host.Click(host.RightClick(slider), "Publish 7 selected inputs to Panel 1");
        // Kinds come back in the order of natives, one per object type.
        Assert.Equal(["number", "toggle", "nativeList", "textInput", "nativeButton", "nativeColor", "nativePoint"], natives.Select(n => (string?)host.Widget(n)["kind"]));
        Assert.Equal(("Width", 10.0, 0.1), ((string?)host.Widget(slider)["label"], (double)host.Widget(slider)["max"]!, (double)host.Widget(slider)["step"]!));

        // The page picks list items by the key the snapshot gives, so the key of the second option
        // is read back first.
        var two = (string)host.Widget(list)["options"]![1]!["key"]!;
        // Each native type takes its own value shape: a number, a bool, an array of option keys, a
        // string, a hex colour string, or three numbers for the point.
        foreach (var (native, value) in new (IGH_DocumentObject, object)[] { (slider, 7.3), (toggle, true), (list, new[] { two }), (text, "hello"), (swatch, "#FF000080"), (point, new[] { 5.0, 0.5, 0.25 }) })
            Assert.Equal("accepted", Host.Status(host.Send("setInput", native, new { value })));
        Assert.Equal((7.3m, true, "hello"), (slider.Slider.Value, toggle.Value, text.UserText));
        Assert.Equal([false, true], list.ListItems.Select(i => i.Selected));
        // The colour string lands as red with alpha 0x80, and the widget later reports the same
        // string back.
        Assert.Equal(Color.FromArgb(0x80, 255, 0, 0), swatch.SwatchColour);
        Assert.Equal((5.0, 0.5, 0.25), (point.X, point.Y, point.Z));
        Assert.Equal(("#FF000080", 7.3, true), ((string?)host.Widget(swatch)["value"], (double)host.Widget(slider)["value"]!, (bool)host.Widget(toggle)["value"]!));
        // 11 exceeds the Maximum of 10, so it is rejected and the slider keeps 7.3.
        var outside = host.Send("setInput", slider, new { value = 11 });
        Assert.Equal(("rejected", "Value is outside the native slider range."), (Host.Status(outside), (string?)outside!["error"]));

        // The press is seen by exactly one solution; the next one releases it.
        var pressed = new List<bool>();
        // Recording ButtonDown at each solution end shows how many solutions saw the press.
        host.Doc.SolutionEnd += (_, _) => pressed.Add(button.ButtonDown);
        Assert.Equal("accepted", Host.Status(host.Send("triggerButton", button, new { })));
        Assert.Equal([true, false], pressed);
    }

    [Fact]
    public void ConvertingANativeSliderKeepsValueWiresAndMembershipInOneUndoRecord()
    {
        var slider = new GH_NumberSlider { NickName = "Width" };
        slider.Slider.Maximum = 10;
        slider.Slider.Value = 4;
        slider.Slider.DecimalPlaces = 0;
        slider.Slider.Type = GH_SliderAccuracy.Integer;
        var sink = new Param_Number();
        sink.AddSource(slider);
        var panel = new DashboardComponent();
        // Listing the slider's guid in NativeInputs publishes it without a menu click. After
        // conversion, that entry must move to WidgetIds under the new component's id.
        panel.State.NativeInputs.Add(slider.InstanceGuid.ToString());
        using var host = new Host(slider, sink, panel);
        Assert.Equal("number", (string?)host.Widget(slider)["kind"]);
        // This count is taken before the conversion, so the end of the test can check that exactly
        // one record was added.
        var records = host.Doc.UndoUtil.Records.Count;

        var menu = host.RightClick(slider);
        // The menu already lists the publish item for Panel 1 before conversion.
        Assert.Contains(menu.Items.Cast<System.Windows.Forms.ToolStripItem>(), i => i.Text == "Publish to Panel 1");
        host.Click(menu, "Convert to MinoTo component");
        var number = host.Doc.Objects.OfType<NumberComponent>().Single();
        Assert.DoesNotContain(slider, host.Doc.Objects);
        // The downstream param's only source is now the new component's first output, so the wire
        // was moved and not duplicated.
        Assert.Same(number.Params.Output[0], sink.Sources.Single());
        Assert.Equal(["4"], Host.Output(number, "Value"));
        Assert.Equal(["4"], sink.VolatileData.AllData(true).Select(v => v.ToString()));
        // The new component takes the slider's place on the canvas.
        Assert.Equal(slider.Attributes.Pivot, number.Attributes.Pivot);
        Assert.Equal(("Width", 4.0, 10.0), ((string?)host.Widget(number)["label"], (double)host.Widget(number)["value"]!, (double)host.Widget(number)["max"]!));
        Assert.Equal(new[] { number.InstanceGuid.ToString() }, panel.State.WidgetIds);
        Assert.Empty(panel.State.NativeInputs);
        Assert.Equal("Convert to MinoTo", host.Doc.UndoUtil.Records.Skip(records).Single().Name);
    }
}
