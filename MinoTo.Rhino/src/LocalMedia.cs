/*
 * Opens Rhino-owned file or folder dialogs and loads image previews, with a lock-guarded cache
 * that Clear empties.
 */
using System.Collections.Concurrent;
using MinoTo.Core;
using Rhino;
using RhinoWindows = Rhino.UI;
using WinForms = System.Windows.Forms;

namespace MinoTo.Rhino;

internal static partial class LocalMedia
{
    private static readonly Dictionary<string, (long, long, ImagePreviewData)> cache = [];

    /// <summary>
    /// Returns the chosen path or null on cancel; the current path is preselected only when it
    /// already exists as a folder or file respectively.
    /// </summary>
    public static string? Pick(PathDialogRequest request)
    {
        if (request.Folder)
        {
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Choose a folder for MinoTo",
                UseDescriptionForTitle = true,
                SelectedPath = Directory.Exists(request.CurrentPath) ? request.CurrentPath : "",
            };
            return dialog.ShowDialog(new RhinoOwner()) == WinForms.DialogResult.OK
                ? dialog.SelectedPath : null;
        }
        using var open = new WinForms.OpenFileDialog
        {
            Title = "Choose a file for MinoTo",
            Filter = LocalPaths.DialogFilter(request.Filter),
            CheckFileExists = true, Multiselect = false,
            FileName = File.Exists(request.CurrentPath) ? request.CurrentPath : "",
        };
        return open.ShowDialog(new RhinoOwner()) == WinForms.DialogResult.OK ? open.FileName : null;
    }

    public static void Clear()
    {
        // Locks on the dictionary itself, so code using the cache must lock the same object.
        lock (cache) cache.Clear();
    }

    /// <summary>
    /// Defaults are 524,288 bytes as maxBytes, then 1024 as the third argument.
    /// </summary>
    public static ImagePreviewData Load(string path) =>
        Load(path, 524_288);

    public static ImagePreviewData Load(string path, int maxBytes) =>
        Load(path, maxBytes, 1024);

    /// <summary>
    /// Makes the dialogs modal to Rhino's main window.
    /// </summary>
    private sealed class RhinoOwner : WinForms.IWin32Window
    {
        public IntPtr Handle => RhinoApp.MainWindowHandle();
    }
}
