/*
 * Builds an image preview widget that does not load the image itself. SolveInstance reads the
 * path, title, subtitle and expand flag, resolves the path against the saved document, and stores
 * both the path and a SHA-256 hash of it as the gallery version. ResolveAsset later returns the
 * stored path only if the caller still holds that version. Resolution errors clear both values and
 * show an error status.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Grasshopper.Kernel;
using MinoTo.Core;

namespace MinoTo.Grasshopper;

public sealed class ImagePreviewComponent : WidgetComponent
{
    /// <summary>
    /// Path from the last successful solve. It is emptied on error, which makes ResolveAsset refuse
    /// every request.
    /// </summary>
    private string resolvedPath = "";
    public ImagePreviewComponent() : base("Image Preview", "Image", "imagePreview", "Outputs") { }
    public override Guid ComponentGuid => new("aa470701-4058-43a3-b25e-2a14e4cef103");
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        Common(p);
        p.AddTextParameter("Path", "P", "Path to one local PNG, JPEG, BMP, GIF or TIFF image. Relative paths are based on the saved Grasshopper file.", GH_ParamAccess.item, "");
    }
    public string ResolveAsset(int index, string version, bool expanded)
    {
        // A version mismatch means the path has changed since the view was sent. Index 0 is the
        // only accepted index, and expanded requests fail while expansion is off.
        if (index != 0 || version != View.GalleryVersion || resolvedPath.Length == 0 || View.Error is not null || (expanded && !View.AllowExpandedView)) throw new InvalidDataException("Image changed or expanded view is disabled.");
        return resolvedPath;
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => RegisterSelectionOutputs(p);
    protected override void SolveInstance(IGH_DataAccess da)
    {
        if (!Begin(da)) return;
        var path = "";
        var title = "";
        var subtitle = "";
        var canExpand = true;
        ReadData(da, 3, ref path);
        ReadData(da, 6, ref title);
        ReadData(da, 7, ref subtitle);
        ReadData(da, 8, ref canExpand);
        // For example, a 250-character title keeps characters 0 to 199. The subtitle is cut at 600
        // instead.
        View.ImageTitle = title.Length <= 200 ? title : title[..200];
        View.ImageSubtitle = subtitle.Length <= 600 ? subtitle : subtitle[..600];
        View.AllowExpandedView = canExpand;
        try
        {
            path = LocalPaths.Resolve(path, OnPingDocument()?.FilePath);
            resolvedPath = path;
            // The hex hash of the UTF-8 path changes whenever the resolved path changes.
            View.GalleryVersion = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
            View.Image = path.Length == 0 ? new("empty", "Connect an image path.") : new("deferred", "Image loads when visible.");
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or IOException)
        {
            resolvedPath = "";
            View.GalleryVersion = "";
            View.Image = new("error", exception.Message);
        }
        // Here this can only be the error status from the catch.
        if (View.Image.Status is not ("ready" or "empty" or "deferred")) Warn(View.Image.Message!);
    }
}
