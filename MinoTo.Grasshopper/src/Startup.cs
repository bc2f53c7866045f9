/*
 * Runs Session.Ensure when Grasshopper loads the assembly, then continues loading.
 */
using Grasshopper.Kernel;

namespace MinoTo.Grasshopper;

public sealed class Startup : GH_AssemblyPriority {
  public override GH_LoadingInstruction PriorityLoad() { Session.Ensure(); return GH_LoadingInstruction.Proceed; }
}
