/*
 * Defines a Grasshopper component that sets up a MinoTo panel, and a window variant that differs
 * only in kind name, identifier, icon and being never dockable. The component keeps an automatic
 * name and a legacy-window flag, writes both into the definition archive, and restores them on
 * read. When the component is added to a document, it picks the lowest free "Kind n" name that no
 * other dashboard component uses. DashboardName shows the user's label unless that label is blank
 * or one of the default labels. Tab names and keys are held as arrays that SetTabSource replaces
 * as a whole.
 */
using Grasshopper.Kernel;
using GH_IO.Serialization;
using System.Linq;
using System.Windows.Forms;

namespace MinoTo.Grasshopper;

public class DashboardComponent : WidgetComponent
{
    private bool legacyWindow;
    public DashboardComponent() : this("Panel") { }
    public string[] TabNames { get; private set; } = Array.Empty<string>();
    public string[] TabKeys { get; private set; } = Array.Empty<string>();
    private string automaticName = "";
    protected DashboardComponent(string kind) : base(kind, kind, "dashboard", "Setup") { }
    protected virtual string ContainerKind => "Panel";
    internal bool NeedsTabMigration { get; set; }
    public bool TabsWired { get; private set; }
    public string? TabNotice { get; set; }
    public override Guid ComponentGuid => new("222fd157-5cab-4d99-bad7-81ba8ccf0100");
    /// <summary>
    /// Only the legacy-window flag decides this, and the window subclass overrides it to always be
    /// false.
    /// </summary>
    public virtual bool Dockable => !legacyWindow;
    /// <summary>
    /// Blank and default labels fall back to the automatic name. For example, a label of "Panel"
    /// with no automatic name gives "Panel 1", while a label of "Site A" gives "Site A".
    /// </summary>
    public string DashboardName => string.IsNullOrWhiteSpace(View.Label) || View.Label is "Dashboard" or "Panel" or "Window" or "Eldato MinoTo"
        ? (automaticName.Length == 0 ? $"{ContainerKind} 1" : automaticName) : View.Label;
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        writer.SetString("MinoToPanelName", automaticName);
        writer.SetBoolean("MinoToLegacyWindow", legacyWindow);
        return base.Write(writer);
    }
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // An archive without the key leaves the name empty, so AddedToDocument assigns a fresh
        // one.
        automaticName = reader.ItemExists("MinoToPanelName") ? reader.GetString("MinoToPanelName") : "";
        legacyWindow = reader.ItemExists("MinoToLegacyWindow") && reader.GetBoolean("MinoToLegacyWindow");
        var read = base.Read(reader);
        // The flag is derived from LegacyDockable only when the archive has no stored flag, and
        // this call runs after base.Read has restored the base state.
        if (!reader.ItemExists("MinoToLegacyWindow")) legacyWindow = !LegacyDockable();
        Name = ContainerKind;
        // Archives that still carry the nickname "Dashboard" are renamed to "Panel", and the
        // component name is reset to its kind on every read.
        if (NickName == "Dashboard") NickName = "Panel";
        return read;
    }
    public override void AddedToDocument(GH_Document document)
    {
        // A freshly placed component, not one loaded from an archive, gets a new empty ordinal
        // WidgetIds set whenever another dashboard component already exists in the document.
        if (!ReadFromArchive && document.Objects.OfType<DashboardComponent>().Any(d => d != this))
            State.WidgetIds = new(StringComparer.Ordinal);
        // Names of every other dashboard component are compared ignoring case, so "panel 2" blocks
        // "Panel 2".
        var used = document.Objects.OfType<DashboardComponent>().Where(d => d != this).Select(d => d.DashboardName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An automatic name that is empty or already taken is replaced. For example, if "Panel 1"
        // and "Panel 2" are used, n rises to 3 and the name becomes "Panel 3".
        if (automaticName.Length == 0 || used.Contains(automaticName))
        {
            int n = 1;
            while (used.Contains($"{ContainerKind} {n}")) n++;
            automaticName = $"{ContainerKind} {n}";
        }
        // The base call runs only after the automatic name is settled.
        base.AddedToDocument(document);
    }
    public void SetTabSource(bool driven, List<string> names, List<string> keys)
    {
        // ToArray stores new arrays, so later edits to the caller's lists do not change TabNames
        // or TabKeys.
        TabsWired = driven;
        TabNames = names.ToArray();
        TabKeys = keys.ToArray();
    }
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        // Only Name is marked optional; an empty value makes DashboardName use the automatic name.
        p.AddTextParameter("Name", "N", "Name shown for this panel or window. Leave empty for an automatic name such as Panel 1.", GH_ParamAccess.item, "");
        p[0].Optional = true;
        p.AddTextParameter("Group", "G", "Legacy setting kept for older definitions. Organize widgets in MinoTo's layout editor.", GH_ParamAccess.item, "");
        p.AddBooleanParameter("Visible", "V", "Legacy setting kept for older definitions. Use widget visibility in MinoTo instead.", GH_ParamAccess.item, true);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) { }
    protected override void SolveInstance(IGH_DataAccess da)
    {
        if (!Begin(da)) return;
        ReadContainerTabs(da);
        // The Dockable input is honoured only for definitions read from an archive that still show
        // that input.
        if (ReadFromArchive && IsInputVisible("Dockable")) legacyWindow = !ReadLegacyDockable(da);
        // Truncation runs before trimming, so a 210-character label is cut to 200 characters and
        // may then end up shorter once its whitespace is trimmed.
        if (View.Label.Length > 200) { View.Label = View.Label[..200]; Warn("Panel names are limited to 200 characters."); }
        View.Label = View.Label.Trim();
    }
    // Shared behavior lives in this base component; Panel and Window expose the two supported Grasshopper icons.
}

public sealed class WindowComponent : DashboardComponent
{
    public WindowComponent() : base("Window") { }
    protected override string ContainerKind => "Window";
    public override bool Dockable => false;
    public override Guid ComponentGuid => new("71a62251-3ec9-40fd-8636-2454d116ac08");
    protected override System.Drawing.Bitmap Icon => StudioIcon.For("window");
}
