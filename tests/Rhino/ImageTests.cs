/*
 * Loads real files through the Rhino host: a 640 by 320 PNG and a text file in a fresh temp
 * folder, shown by a preview and a gallery. Request sends the page's asset request, then waits for
 * the galleryAsset message with the same request id and returns its data. The folder is deleted in
 * finally.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json.Nodes;
using MinoTo.Grasshopper;
using Xunit;

namespace MinoTo.Tests;

public class ImageTests
{
    /// <summary>Asks for an image as the page does when its card shows, and waits for the asset.</summary>
    static JsonNode? Request(RhinoHost rhino, WidgetComponent component, int index)
    {
        var requestId = Guid.NewGuid().ToString();
        var version = (string?)rhino.Gh.Widget(component)["galleryVersion"];
        // The asset comes later as its own message, so the immediate reply has status none.
        Assert.Equal("none", Host.Status(rhino.Gh.Send("requestGalleryAsset", component, new { index, version, expanded = false, requestId })));
        // Matching on requestId ignores replies to earlier requests.
        JsonNode? Asset() => rhino.Gh.Messages.LastOrDefault(m => (string?)m["type"] == "galleryAsset" && (string?)m["requestId"] == requestId);
        Assert.True(rhino.Gh.Until(() => Asset() is not null));
        return Asset()!["data"];
    }

    [Fact]
    public void PreviewAndGalleryImagesLoadOnRequestAndABadFileGivesAnError()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "minoto-" + Guid.NewGuid().ToString("N"))).FullName;
        var photo = Path.Combine(folder, "photo.png");
        using (var bitmap = new Bitmap(640, 320)) bitmap.Save(photo, ImageFormat.Png);
        var notes = Path.Combine(folder, "notes.txt");
        File.WriteAllText(notes, "not an image");
        var preview = new ImagePreviewComponent();
        var gallery = new ImageGalleryComponent();
        try
        {
            using var rhino = new RhinoHost(preview, gallery);
            Host.Set(preview, "Path", [photo]);
            Host.Set(gallery, "Paths", [photo, notes]);
            rhino.Gh.Pump();
            Assert.Equal("deferred", (string?)rhino.Gh.Widget(preview)["image"]!["status"]);

            // A thumbnail's longest side is at most 384 pixels.
            var image = Request(rhino, preview, 0)!;
            Assert.Equal("ready", (string?)image["status"]);
            // 640 by 320 scales down to 384 by 192, keeping the 2:1 ratio.
            Assert.Equal("384 × 192", (string?)image["message"]);
            Assert.StartsWith("data:image/png;base64,", (string?)image["dataUrl"]);

            Assert.Equal("ready", (string?)Request(rhino, gallery, 0)!["status"]);
            // The text file under the second gallery entry is not a readable image, so its asset
            // reports an error.
            var error = Request(rhino, gallery, 1)!;
            Assert.Equal("error", (string?)error["status"]);
            Assert.Equal("Use a PNG, JPEG, BMP, GIF or TIFF image.", (string?)error["message"]);
        }
        finally { Directory.Delete(folder, true); }
    }
}
