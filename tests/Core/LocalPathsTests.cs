/*
 * Checks how LocalPaths turns extension filters into normalised lists and dialog filters, checks a
 * chosen file against a filter, and resolves relative paths against the folder of the saved
 * definition.
 */
using Xunit;
using static MinoTo.Core.Tests.Check;

namespace MinoTo.Core.Tests;

public class LocalPathsTests
{
    [Fact]
    public void ExtensionsTrimEntriesDropEmptyOnesAndMatchThePattern()
    {
        // Entries split on semicolons and commas, lose surrounding spaces and a leading asterisk,
        // and are lower-cased. Repeats collapse, so "*.PNG" and " .png" both become ".png", and
        // the trailing empty entry disappears.
        Assert.Equal(new[] { ".png", ".jpg" }, LocalPaths.Extensions("*.PNG; .png,.jpg ;"));
        Assert.Equal(new[] { ".abcdefghijkl" }, LocalPaths.Extensions("*.ABCDEFGHIJKL"));
        Assert.Empty(LocalPaths.Extensions(" "));
        // These filters are all rejected: only separators, a wildcard extension, a missing dot,
        // thirteen letters (twelve pass above), an inner space, and 33 entries.
        foreach (var filter in new[] { " ; , ", "*.*", "png", ".abcdefghijklm", ".p g", string.Join(";", Enumerable.Range(0, 33).Select(i => $".e{i}")) })
            Throws("Use extensions such as", () => LocalPaths.Extensions(filter));
        Assert.Equal("All files (*.*)|*.*", LocalPaths.DialogFilter(""));
        Assert.Equal("Supported files (*.png;*.jpg)|*.png;*.jpg", LocalPaths.DialogFilter(".png,*.JPG"));
        LocalPaths.ValidateExtension("/srv/b.PNG", ".png");
        // An empty path is accepted instead of being compared with the list.
        LocalPaths.ValidateExtension("", ".png");
        Throws("The selected file does not match", () => LocalPaths.ValidateExtension("/srv/b.txt", ".png;.jpg"));
    }

    [Fact]
    public void ResolveTakesFullPathsAndPathsBesideTheSavedDefinition()
    {
        const string definition = "/srv/project/main.gh";
        Assert.Equal("/srv/project/data/x.csv", LocalPaths.Resolve("data/x.csv", definition));
        Assert.Equal("/srv/x.csv", LocalPaths.Resolve("../x.csv", definition));
        Assert.Equal("/srv/b.txt", LocalPaths.Resolve("/srv/a/../b.txt", ""));
        Assert.Equal("", LocalPaths.Resolve("  ", definition));
        foreach (var path in new[] { "file:///srv/a.png", @"\\server\share\a.png", "//server/share/a.png", "a\0b", new string('a', 32_768) })
            Throws("Choose a local filesystem path", () => LocalPaths.Resolve(path, definition));
        // A relative path can't be resolved without a definition path or with a bare definition
        // file name.
        Throws("Save the Grasshopper definition", () => LocalPaths.Resolve("data/x.csv", ""));
        Throws("Save the Grasshopper definition", () => LocalPaths.Resolve("data/x.csv", "main.gh"));
    }
}
