/*
 * Records that describe image previews and gallery entries, plus a mapping from integer codes to
 * gallery mode names.
 */
namespace MinoTo.Core;

public sealed record ImagePreviewData(string Status, string Message, string? DataUrl = null);
public sealed record GalleryImage(string Label, ImagePreviewData Image, string Subtitle = "");
public static class GalleryModes
{
    /// <summary>
    /// Codes outside 0–2 throw instead of falling back to a default; for example, 3 raises
    /// InvalidDataException.
    /// </summary>
    public static string FromCode(int code) => code switch { 0 => "large", 1 => "small", 2 => "carousel", _ => throw new InvalidDataException("Gallery Mode: 0 = Large cards, 1 = Small cards, 2 = Carousel.") };
}
