/*
 * Checks the docked panel from end to end. The command shows its form and the page renders a
 * component's widget. When the ui folder beside the assembly is missing, the panel shows an error
 * and a Retry display button, and the button recovers once the folder is back.
 */
using System.Windows.Forms;
using MinoTo.Grasshopper;
using MinoTo.Rhino;
using Rhino;
using Xunit;

namespace MinoTo.Tests;

public class PanelTests
{
    /// <summary>
    /// Works the same way as PageTests.Page: it pumps for up to 10 s and returns the script's
    /// result as JSON.
    /// </summary>
    static string Evaluate(RhinoHost rhino, StudioPanel panel, string script)
    {
        var result = panel.EvaluateForVerification(script);
        Assert.True(rhino.Gh.Until(() => result.IsCompleted, 10000));
        return result.Result;
    }

    [Fact]
    public void CommandOpensThePanelAndThePageShowsTheSnapshot()
    {
        var number = new NumberComponent();
        using var rhino = new RhinoHost(number);
        Assert.True(RhinoApp.RunScript("EldatoMinoTo", false));
        var panel = StudioPanel.Current!;
        Assert.True(panel.FindForm()!.Visible);
        // Waiting on Error as well ends a failed load early, and the next assertion reports it.
        Assert.True(rhino.Gh.Until(() => panel.Ready || panel.Error is not null, 60000), "page load timed out");
        Assert.Null(panel.Error);
        // The page asks for the snapshot with ready and renders one widget per component.
        var widget = $"document.querySelector('[data-id=\"{number.InstanceGuid}\"]')?.dataset.kind";
        // Optional chaining gives undefined until the widget exists; the kind then comes back as
        // the JSON string "number", quotes included.
        Assert.True(rhino.Gh.Until(() => Evaluate(rhino, panel, widget) == "\"number\"", 20000), Evaluate(rhino, panel, "document.body.innerText"));
        // A positive count shows that the page has sent the host at least one message.
        Assert.True(panel.ReceivedMessages > 0);
    }

    [Fact]
    public void MissingUiFolderShowsRetryDisplay()
    {
        var ui = Path.Combine(Path.GetDirectoryName(typeof(StudioPanel).Assembly.Location)!, "ui");
        using var rhino = new RhinoHost(new NumberComponent());
        StudioPanel panel;
        // The folder is renamed, not deleted, and the finally block puts it back even when the
        // wait fails, so later tests still find the page.
        Directory.Move(ui, ui + ".hidden");
        try
        {
            RhinoApp.RunScript("EldatoMinoTo", false);
            panel = StudioPanel.Current!;
            Assert.True(rhino.Gh.Until(() => panel.Error is not null));
        }
        finally { Directory.Move(ui + ".hidden", ui); }
        Assert.Contains("Packaged UI is missing", panel.Error);
        var retry = panel.Controls.OfType<Button>().Single(b => b.Text == "Retry display");
        Assert.True(retry.Visible);
        // Retry rebuilds the browser, which now finds the page.
        retry.PerformClick();
        Assert.True(rhino.Gh.Until(() => panel.Ready, 60000));
        Assert.False(retry.Visible);
    }
}
