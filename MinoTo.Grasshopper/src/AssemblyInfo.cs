using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace MinoTo.Grasshopper;

public sealed class AssemblyInfo : GH_AssemblyInfo
{
    public override string Name => "Eldato MinoTo";
    public override string Description => "Local controls and dashboards for Grasshopper.";
    public override Guid Id => new("7e724615-972c-407a-b80f-a7a33f7cae01");
    public override string AuthorName => "Eldato";
    public override string AuthorContact => string.Empty;
    public override Bitmap? Icon => StudioIcon.Bitmap;
}
