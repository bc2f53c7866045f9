/*
 * Two concrete pickers that differ only in name, widget kind and fixed GUID. PathPickerComponent
 * checks the type to choose file or folder behavior.
 */
using System;
using Grasshopper.Kernel;

namespace MinoTo.Grasshopper;

public sealed class FilePickerComponent : PathPickerComponent
{
    public FilePickerComponent() : base("File Picker", "filePicker") { }
    public override Guid ComponentGuid => new("aa470701-4058-43a3-b25e-2a14e4cef101");
}

public sealed class FolderPickerComponent : PathPickerComponent
{
    public FolderPickerComponent() : base("Folder Picker", "folderPicker") { }
    public override Guid ComponentGuid => new("aa470701-4058-43a3-b25e-2a14e4cef102");
}
