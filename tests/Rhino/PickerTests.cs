/*
 * Exercises the pickers through the same commands the page sends. The geometry picker takes the
 * current Rhino selection and outputs GUIDs, geometry types and merged user text. The file and
 * folder pickers open native dialogs, which Answer fills from a timer armed before Send triggers
 * them. A cancelled dialog leaves the previous path in place.
 */
using System.Windows.Forms;
using MinoTo.Grasshopper;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace MinoTo.Tests;

public class PickerTests
{
    [Fact]
    public void SelectedRhinoObjectsComeOutOfTheGeometryPicker()
    {
        var picker = new GeometryPickerComponent();
        // These outputs are turned on before the host is built, so they are part of the component
        // when it solves.
        foreach (var role in new[] { "GUID", "User text keys", "User text values" }) picker.SetOutputVisible(role, true);
        using var rhino = new RhinoHost(picker);
        // The line carries user text on both its attributes and its geometry: room is A against B,
        // and level exists only on the geometry.
        var attributes = new ObjectAttributes { Name = "column" };
        attributes.SetUserString("room", "A");
        var line = new LineCurve(new Line(new Point3d(0, 0, 0), new Point3d(3, 0, 0)));
        line.SetUserString("room", "B");
        line.SetUserString("level", "2");
        var id = rhino.Model.Objects.Add(line, attributes);
        // This point is never selected, so the geometryCount of 1 below shows that only selected
        // objects are taken.
        rhino.Model.Objects.Add(new PointGeometry(new Point3d(5, 5, 0)));
        // With nothing selected, Rhino's picking ends without a selection.
        Assert.Equal("cancelled", Host.Status(rhino.Gh.Send("pickGeometry", picker, new { })));
        Assert.Empty(Host.Output(picker, "GUID"));

        rhino.Model.Objects.FindId(id)!.IsSelected = true;

        Assert.Equal("accepted", Host.Status(rhino.Gh.Send("pickGeometry", picker, new { })));
        Assert.Equal([id.ToString()], Host.Output(picker, "GUID"));
        Assert.Equal(["Rhino.Geometry.LineCurve"], Host.Output(picker, "Geometry"));
        // Attribute text wins over geometry text of the same name.
        Assert.Equal(["level", "room"], Host.Output(picker, "User text keys"));
        // Keys come sorted, level before room, and values follow their keys: level gives 2, and
        // room gives A from the attributes, not B.
        Assert.Equal(["2", "A"], Host.Output(picker, "User text values"));
        Assert.Equal(1, (int)rhino.Gh.Widget(picker)["geometryCount"]!);
    }

    [Fact]
    public void FileAndFolderChosenInTheNativeDialogsComeOut()
    {
        // A unique temp folder keeps runs apart, and the finally block deletes it with everything
        // in it.
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "minoto-" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(root, "plan.csv");
        File.WriteAllText(file, "a,b");
        var chosen = Directory.CreateDirectory(Path.Combine(root, "chosen")).FullName;
        var files = new FilePickerComponent();
        var folders = new FolderPickerComponent();
        try
        {
            using var rhino = new RhinoHost(files, folders);
            Host.Set(files, "Extension filter", [".csv"]);
            Host.Set(folders, "Default path", [root]);
            // Pumping lets both components solve with their new inputs before any command is sent.
            rhino.Gh.Pump();
            // Types the file's path into the file name box and presses Open.
            RhinoHost.Answer("Choose a file for MinoTo", dialog =>
            {
                // Requiring the exact ComboBox type with DropDown style picks the editable file
                // name box, not a derived or list-only combo box.
                dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                dialog.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
            });
            // Answer is armed before Send because the dialog runs modally inside Send, and the
            // timer acts on it from within that modal loop.
            Assert.Equal("accepted", Host.Status(rhino.Gh.Send("pickPath", files, new { })));
            Assert.Equal([file], Host.Output(files, "Path"));

            // Opens My Computer and the folders down to the chosen one, selects it and presses OK.
            RhinoHost.Answer("Browse For Folder", dialog =>
            {
                var tree = dialog.Controls.OfType<TreeView>().Single();
                var node = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "My Computer");
                // Walks down one level at a time, expanding each node so its children exist, until
                // the node's path equals the chosen folder.
                while (node.Tag as string != chosen)
                {
                    node.Expand();
                    // The trailing slashes keep prefixes whole: for /tmp/a/chosen, a sibling
                    // /tmp/a/cho is not matched, because "/tmp/a/chosen/" does not start with
                    // "/tmp/a/cho/".
                    node = node.Nodes.Cast<TreeNode>().First(n => n.Tag is string p && (chosen + "/").StartsWith(p.TrimEnd('/') + "/"));
                }
                tree.SelectedNode = node;
                dialog.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            });
            Assert.Equal("accepted", Host.Status(rhino.Gh.Send("pickPath", folders, new { })));
            Assert.Equal([chosen], Host.Output(folders, "Path"));

            RhinoHost.Answer("Choose a file for MinoTo", dialog => dialog.Controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick());
            Assert.Equal("cancelled", Host.Status(rhino.Gh.Send("pickPath", files, new { })));
            // The cancelled pick leaves Path holding the earlier file.
            Assert.Equal([file], Host.Output(files, "Path"));
        }
        finally { Directory.Delete(root, true); }
    }
}
