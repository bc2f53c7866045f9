/*
 * Turns a local image file into a data-URI preview. Load checks that the file exists and has a
 * known extension, then consults a cache keyed by both limits and the full path; on a miss it
 * reads the bytes and hands them to Encode. Encode scales the image down, tries PNG and then JPEG
 * at falling qualities, and Ready packs the first encoding that fits into a base64 data URI, with
 * the pixel size as text. Expected failures come back as an "error" result instead of an
 * exception, and the cache is shared across threads under its own lock.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using MinoTo.Core;

namespace MinoTo.Rhino;

internal static partial class LocalMedia
{
    /// <summary>
    /// The extension is lowercased before the comparison, so ".PNG" passes. The check is by name
    /// only: a mislabelled file fails later in Image.FromStream and is reported as unreadable.
    /// </summary>
    private static readonly string[] imageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>
    /// Runs on the thread pool. The image is scaled so its longest side is at most maxPixels and
    /// encoded within maxBytes as PNG, or else as JPEG at falling quality.
    /// </summary>
    public static ImagePreviewData Load(string path, int maxBytes, int maxPixels)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return new("error", "Image file not found.");
            if (!imageExtensions.Contains(file.Extension.ToLowerInvariant()))
                return new("error", "Use a PNG, JPEG, BMP, GIF or TIFF image.");
            // Both limits are part of the key, so a thumbnail is never served for an expanded view;
            // an entry holds only while the file's length and last write time are unchanged.
            var key = $"{maxBytes}:{maxPixels}:{file.FullName}";
            // Write-time ticks are taken in UTC, so a time-zone change does not invalidate
            // entries.
            long length = file.Length, written = file.LastWriteTimeUtc.Ticks;
            lock (cache)
            {
                if (cache.TryGetValue(key, out var entry) && entry.Item1 == length && entry.Item2 == written)
                    return entry.Item3;
            }
            // The lock is not held while encoding, so two threads that miss on the same key may
            // both encode, and the later store overwrites the earlier one.
            var data = Encode(File.ReadAllBytes(file.FullName), maxBytes, maxPixels);
            lock (cache) cache[key] = (length, written, data);
            return data;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or OutOfMemoryException or ExternalException or NotSupportedException)
        {
            // Image.FromStream signals data that is not an image with ArgumentException, and GDI+
            // failures arrive as ExternalException; both end here.
            return new("error", "The image could not be read: " + ex.Message);
        }
    }

    private static ImagePreviewData Encode(byte[] bytes, int maxBytes, int maxPixels)
    {
        // The stream is disposed after the image, because GDI+ needs the stream of an image loaded
        // this way for as long as the image lives.
        using var stream = new MemoryStream(bytes);
        using var source = Image.FromStream(stream);
        // Images are only ever shrunk: a 2000×1000 image with maxPixels 500 gets scale 0.25 and
        // becomes 500×250, while a 300×200 image keeps scale 1.
        var scale = Math.Min(1.0, (double)maxPixels / Math.Max(source.Width, source.Height));
        // Each side is rounded and held to at least one pixel, so a 4000×3 image at maxPixels 400
        // gets height 1 rather than 0.
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        // A 32-bit ARGB target keeps transparency for the PNG attempt.
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, width, height);
        }
        using (var png = new MemoryStream())
        {
            bitmap.Save(png, ImageFormat.Png);
            // Lossless PNG is preferred whenever it fits within maxBytes.
            if (png.Length <= maxBytes) return Ready("image/png", png, width, height);
        }
        // The JPEG encoder is found by MIME type among the installed GDI+ codecs.
        var jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.MimeType == "image/jpeg");
        // Each quality re-encodes the same bitmap. With maxBytes 50,000 and outputs of 80,000,
        // 61,000 and 47,000 bytes, the third attempt, quality 55, is returned.
        foreach (var quality in new long[] { 85, 70, 55, 40 })
        {
            using var output = new MemoryStream();
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bitmap.Save(output, jpeg, parameters);
            if (output.Length <= maxBytes) return Ready("image/jpeg", output, width, height);
        }
        // This is reached only when even quality 40 is too large; the dimensions are not reduced
        // any further.
        return new("error", $"The image does not fit in {maxBytes:N0} bytes.");
    }

    /// <summary>
    /// GetBuffer avoids a copy, but the buffer can be longer than the data written, so the stream's
    /// length bounds the encoding.
    /// </summary>
    private static ImagePreviewData Ready(string mime, MemoryStream encoded, int width, int height) =>
        new("ready", $"{width} × {height}", $"data:{mime};base64,{Convert.ToBase64String(encoded.GetBuffer(), 0, (int)encoded.Length)}");
}
