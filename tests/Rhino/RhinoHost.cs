using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino;
using Rhino.PlugIns;

namespace MinoTo.Tests;

/// <summary>
/// Plays Rhino's part as well: an active model in the main window, the Rhino plug-in loaded at
/// start-up (panel registered, HostLink hooks filled), then Grasshopper through <see cref="Host"/>.
/// </summary>
public sealed class RhinoHost : IDisposable
{
    public readonly RhinoDoc Model = RhinoDoc.Create();
    public readonly Host Gh;
    readonly MinoTo.Rhino.Plugin plugin = new();

    // Browser profile and prepared pages go to a folder of the tests' own.
    static RhinoHost() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "minoto-rhino-tests"));

    public RhinoHost(params IGH_DocumentObject[] objects)
    {
        RhinoDoc.ActiveDoc = Model;
        RhinoApp.MainWindow().Show();
        Xunit.Assert.Equal(LoadReturnCode.Success, PlugIn.Load(plugin));
        Gh = new Host(objects);
    }

    /// <summary>Answers the next modal dialog with this title from a timer, while its modal loop runs.</summary>
    public static void Answer(string title, Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        var end = DateTime.UtcNow.AddSeconds(20);
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (dialog is null && DateTime.UtcNow < end) return;
            timer.Dispose();
            if (dialog is not null) answer(dialog);
        };
        timer.Start();
    }

    public void Dispose()
    {
        // Plug-in shutdown closes previews and windows, then shuts the Grasshopper session down.
        PlugIn.Shutdown(plugin);
        Gh.Dispose();
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
        Gh.Pump(20);
        RhinoDoc.ActiveDoc = null;
    }
}
