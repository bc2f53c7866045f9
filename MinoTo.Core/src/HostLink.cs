/*
 * Static hook table linking this core code to its host. The host assigns the delegates, the core
 * calls them, and each stays null until assigned. Publish sends outgoing JSON to every Outgoing
 * subscriber. All of this state is static, so it is shared by the whole process.
 */
namespace MinoTo.Core;

public static class HostLink
{
    /// <summary>Raised with each JSON message published through <see cref="Publish"/>.</summary>
    public static event Action<string>? Outgoing;
    public static Action<bool>? WatchGeometryHover { get; set; }
    public static Func<uint, Guid?>? HoveredGeometry { get; set; }
    public static Func<uint, GeometrySelection?>? PickGeometry { get; set; }
    public static Func<PathDialogRequest, string?>? PickPath { get; set; }
    public static Func<string, bool, Task<ImagePreviewData>>? RequestGalleryAsset { get; set; }
    public static Func<string, int, ImagePreviewData>? LoadGalleryImage { get; set; }
    public static Func<string, ImagePreviewData>? LoadImage { get; set; }
    public static Action? Shutdown { get; set; }
    public static Action<string>? Receive { get; set; }
    public static Action? OpenPanel { get; set; }
    public static Action<string, string, string, bool>? OpenDashboard { get; set; }
    public static Action<string, IReadOnlyList<DashboardInfo>>? DashboardRegistry { get; set; }
    public static Action<string, string, string>? OpenPreview { get; set; }
    public static Action<string, IReadOnlyList<DashboardInfo>>? PreviewRegistry { get; set; }
    public static Action<string, string>? PreviewClosed { get; set; }
    /// <summary>
    /// With no subscribers the message is dropped silently. Handlers run synchronously in the order
    /// they subscribed, and an exception in one stops the rest.
    /// </summary>
    public static void Publish(string json) => Outgoing?.Invoke(json);
}
