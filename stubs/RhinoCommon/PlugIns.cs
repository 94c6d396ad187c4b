// Stand-in for Rhino 8's RhinoCommon (no registry serves it): the plug-in base class, with the
// calls through which a host program loads a plug-in at start-up and shuts it down, as Rhino does.
namespace Rhino.PlugIns;

public enum PlugInLoadTime { WhenNeeded, AtStartup }

public enum LoadReturnCode { Success, ErrorShowDialog }

public abstract class PlugIn
{
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected virtual void OnShutdown() { }

    public bool LoadAtStartup(out string errorMessage)
    {
        errorMessage = LoadTime == PlugInLoadTime.AtStartup ? "" : "The plug-in does not load at start-up.";
        return errorMessage == "" && OnLoad(ref errorMessage) == LoadReturnCode.Success;
    }

    public void Shutdown() => OnShutdown();
}
