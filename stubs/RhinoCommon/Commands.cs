// Stand-in for the CAD host (Rhino): plug-ins, commands, getters and picking.
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel }

    public enum RunMode { Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        /// <summary>Host side: loads the plug-in and registers the commands its assembly declares.</summary>
        public static LoadReturnCode Load(PlugIn plugIn)
        {
            var error = "";
            var code = plugIn.OnLoad(ref error);
            foreach (var type in plugIn.GetType().Assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var command = (Command)Activator.CreateInstance(type);
                RhinoApp.Commands[command.EnglishName] = command;
            }
            return code;
        }

        /// <summary>Host side: shuts the plug-in down, as the host does when it closes.</summary>
        public static void Shutdown(PlugIn plugIn) => plugIn.OnShutdown();
    }
}

namespace Rhino.Input
{
    public enum GetResult { Cancel, Object }
}

namespace Rhino.Input.Custom
{
    public enum PickStyle { PointPick }

    public enum PickMode { Wireframe, Shaded }

    public sealed class PickContext : IDisposable
    {
        public RhinoView? View { get; set; }
        public PickStyle PickStyle { get; set; }
        public PickMode PickMode { get; set; }
        public bool PickGroupsEnabled { get; set; }
        public bool SubObjectSelectionEnabled { get; set; }
        public Line PickLine { get; set; }
        public void SetPickTransform(Transform transform) { }
        public void UpdateClippingPlanes() { }
        public void Dispose() { }
    }

    /// <summary>Takes the objects already selected in the active document, as with a pre-selection; none selected cancels.</summary>
    public sealed class GetObject : IDisposable
    {
        ObjRef[] objects = [];
        Result result = Result.Cancel;

        public bool SubObjectSelect { get; set; }
        public bool GroupSelect { get; set; }
        public void SetCommandPrompt(string prompt) { }

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var selected = RhinoDoc.ActiveDoc?.Objects.GetSelectedObjects(false, false).ToArray() ?? [];
            if (selected.Length == 0 || selected.Length < minimumNumber) { result = Result.Cancel; return GetResult.Cancel; }
            objects = [.. selected.Select(o => new ObjRef(o))];
            result = Result.Success;
            return GetResult.Object;
        }

        public Result CommandResult() => result;
        public int ObjectCount => objects.Length;
        public ObjRef Object(int index) => objects[index];
        public void Dispose() { foreach (var o in objects) o.Dispose(); }
    }
}

namespace Rhino.FileIO
{
    /// <summary>Makes the namespace exist; the project imports it and uses nothing from it.</summary>
    internal static class FileIOStandIn;
}

namespace Rhino.Render
{
    /// <summary>Makes the namespace exist; the project imports it and uses nothing from it.</summary>
    internal static class RenderStandIn;
}
