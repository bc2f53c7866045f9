/*
 * Shared base for the file and folder pickers. SolveInstance uses a stored selection in State
 * ahead of the Default path input. It resolves the path against the saved document, checks the
 * extension for files, and marks the view ready, missing or empty depending on whether the path
 * exists. ValidateSelection vets a path chosen in a dialog, using the filter that the last solve
 * saved into the view.
 */
using System;
using System.IO;
using Grasshopper.Kernel;
using MinoTo.Core;

namespace MinoTo.Grasshopper;

public abstract class PathPickerComponent : WidgetComponent
{
    protected PathPickerComponent(string name, string kind) : base(name, name, kind, "Inputs") { }
    /// <summary>
    /// Folder mode tests Directory.Exists and skips every extension check.
    /// </summary>
    public bool Folder => this is FolderPickerComponent;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        Common(p);
        p.AddTextParameter("Default path", "Path", "Path shown before a file or folder is chosen. Relative paths are based on the saved Grasshopper file.", GH_ParamAccess.item, "");
        // Only file pickers have input 4, and SolveInstance reads the filter under the same
        // condition.
        if (this is not FolderPickerComponent)
            p.AddTextParameter("Extension filter", "Filter", "Optional allowed file types, such as .png;.jpg or *.txt. Leave empty to accept any file.", GH_ParamAccess.item, "");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Path", "P", "Absolute path of the chosen local file or folder. Empty when cleared; a missing selection keeps its last path.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        if (!Begin(da)) return;
        var path = "";
        var filter = "";
        ReadData(da, 3, ref path);
        if (!Folder) ReadData(da, 4, ref filter);
        View.ExtensionFilter = filter;
        // These are set before the try, so a failure leaves the value blank rather than holding
        // the previous path. The catch then sets the status to error.
        View.PathStatus = "empty";
        View.Value = "";
        try
        {
            // The result is discarded. The call vets the filter before any path work, and anything
            // it throws lands in the catch.
            LocalPaths.Extensions(filter);
            // A stored selection overrides the default input. A stored value that is not a string
            // becomes empty.
            if (State.HasValue) path = Values.Unbox(State.Value) as string ?? "";
            path = LocalPaths.Resolve(path, OnPingDocument()?.FilePath);
            if (!Folder) LocalPaths.ValidateExtension(path, filter);
            View.Value = path;
            // For example, a nonempty file path that no longer exists gives "missing". This only
            // warns, and the path is still output.
            View.PathStatus = path.Length == 0 ? "empty" : (Folder ? Directory.Exists(path) : File.Exists(path)) ? "ready" : "missing";
            if (View.PathStatus == "missing") Warn($"The selected {(Folder ? "folder" : "file")} no longer exists. Choose another path or clear the selection.");
            da.SetData(0, path);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            View.PathStatus = "error";
            Fail(exception.Message);
        }
    }

    /// <summary>
    /// An empty resolved path returns "". Otherwise the path must be absolute, match the filter
    /// (files only) and still exist.
    /// </summary>
    public string ValidateSelection(string? path)
    {
        var value = LocalPaths.Resolve(path, OnPingDocument()?.FilePath);
            if (value.Length == 0) return "";
        if (!Path.IsPathFullyQualified(path!)) throw new InvalidDataException("The dialog must return an absolute local path.");
        if (!Folder) LocalPaths.ValidateExtension(value, View.ExtensionFilter);
        if (!(Folder ? Directory.Exists(value) : File.Exists(value))) throw new InvalidDataException("The selected path no longer exists.");
        return value;
    }
}
